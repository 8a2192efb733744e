/*
 * Poses four-legged suits after the normal suit update. QuadrupedSuit overrides AfterPose, which
 * SuitReplacement.LateUpdate calls each frame. The override registers the live model with
 * HeldOnBack whenever the model instance changes. It then runs QuadrupedPose.Apply on the model
 * and its shadow with the same prefab, spec and controller transform. Each concrete suit names its
 * prefab and supplies one static QuadrupedSpec of bone names from its own rig; shiny variants
 * inherit the spec and change only the prefab.
 */
using UnityEngine;
using ModelReplacement;

namespace PelroMex;

public abstract class QuadrupedSuit : SuitReplacement {

    /// <summary>
    /// Loaded lazily on the first AfterPose and kept for later frames; QuadrupedPose receives it
    /// alongside the live model.
    /// </summary>
    GameObject prefab;
    /// <summary>
    /// Records the model instance HeldOnBack was last registered for; a mismatch with
    /// replacementModel triggers registration again.
    /// </summary>
    GameObject registered;

    /// <summary>
    /// Each subclass returns a static spec, so every instance of a suit shares one set of bone
    /// names.
    /// </summary>
    private protected abstract QuadrupedSpec Quad { get; }

    protected override void AfterPose() {
        if (prefab == null) prefab = Assets.MainAssetBundle.LoadAsset<GameObject>(PrefabName);

        // The rig can be rebuilt while the suit is on; the held joint follows the live rig.
        if (registered != replacementModel && replacementModel != null) {
            HeldOnBack.Register(this, replacementModel);
            registered = replacementModel;
        }

        // This is null when there is no controller, and the same value is passed for both the
        // model and the shadow.
        Transform fwd = controller != null ? controller.transform : null;

        QuadrupedPose.Apply(replacementModel, prefab, Quad, fwd, true);
        // The shadow gets the same call, differing only in the last flag.
        QuadrupedPose.Apply(replacementModelShadow, prefab, Quad, fwd, false);
    }
}

public class MRABSOL : QuadrupedSuit {
    protected override string PrefabName => "Absol";

    /// <summary>
    /// Bone names must match the Absol prefab's rig. MirrorCopy pairs each front-limb bone with the
    /// hind-limb bone on the opposite side, and FrontLegs lists the upper, lower and paw bone for
    /// each side.
    /// </summary>
    static readonly QuadrupedSpec Spec = new() {
        LockToRest = new[] { "Spine1", "Spine2" },
        KeepWorld = new[] { "Head", "FakeArm1.L", "FakeArm1.R" },
        Body = "Waist",
        MirrorCopy = new[] {
            ("LArm", "RThigh"), ("LForeArm", "RLeg"), ("LHand", "RToeA1"),
            ("RArm", "LThigh"), ("RForeArm", "LLeg"), ("RHand", "LToeA1")
        },
        FrontLegs = new[] {
            ("LArm", "LForeArm", "LHand"),
            ("RArm", "RForeArm", "RHand")
        },
        HindPaws = new[] { "LToeA1", "RToeA1" }
    };

    private protected override QuadrupedSpec Quad => Spec;
}

/// <summary>
/// Inherits MRABSOL's spec, so the shiny prefab needs the same bone names.
/// </summary>
public class MRABSOLSHINY : MRABSOL { protected override string PrefabName => "AbsolShiny"; }

public class MRGOLDENHAMSTER : QuadrupedSuit {
    protected override string PrefabName => "GoldenHamster";

    /// <summary>
    /// Same layout as Absol's spec, using this rig's bone names.
    /// </summary>
    static readonly QuadrupedSpec Spec = new() {
        LockToRest = new[] { "hara_bone", "mune_bone" },
        KeepWorld = new[] { "atama_bone", "FakeArm1.L", "FakeArm1.R" },
        Body = "koshi_bone",
        MirrorCopy = new[] {
            ("L_ude_bone_1", "R_asi_bone_1"), ("L_ude_bone_2", "R_asi_bone_2"), ("L_hand", "R_asi_bone_3"),
            ("R_ude_bone_1", "L_asi_bone_1"), ("R_ude_bone_2", "L_asi_bone_2"), ("R_hand", "L_asi_bone_3")
        },
        FrontLegs = new[] {
            ("L_ude_bone_1", "L_ude_bone_2", "L_hand"),
            ("R_ude_bone_1", "R_ude_bone_2", "R_hand")
        },
        HindPaws = new[] { "L_asi_bone_3", "R_asi_bone_3" }
    };

    private protected override QuadrupedSpec Quad => Spec;
}

/// <summary>
/// Derives from SuitReplacement directly, so it gets no quadruped posing.
/// </summary>
public class MRRENAMON : SuitReplacement { protected override string PrefabName => "Renamon"; }

public class MRSHINX : QuadrupedSuit {
    protected override string PrefabName => "Shinx";

    static readonly QuadrupedSpec Spec = new() {
        LockToRest = new[] { "spine" },
        KeepWorld = new[] { "neck", "head", "FakeArm1.L", "FakeArm1.R" },
        Body = "hips",
        MirrorCopy = new[] {
            ("Left_Arm", "Right_UpLeg"), ("Left_ForeArm", "Right_Leg"), ("Left_Hand", "Right_Foot"),
            ("Right_Arm", "Left_UpLeg"), ("Right_ForeArm", "Left_Leg"), ("Right_Hand", "Left_Foot")
        },
        FrontLegs = new[] {
            ("Left_Arm", "Left_ForeArm", "Left_Hand"),
            ("Right_Arm", "Right_ForeArm", "Right_Hand")
        },
        HindPaws = new[] { "Left_Foot", "Right_Foot" }
    };

    private protected override QuadrupedSpec Quad => Spec;
}

/// <summary>
/// Inherits MRSHINX's spec, so the shiny prefab needs the same bone names.
/// </summary>
public class MRSHINXSHINY : MRSHINX { protected override string PrefabName => "ShinxShiny"; }

public class MRSPOTTEDPUPPY : QuadrupedSuit {
    protected override string PrefabName => "SpottedPuppy";

    static readonly QuadrupedSpec Spec = new() {
        LockToRest = new[] { "Spine" },
        KeepWorld = new[] { "Head", "FakeArm1.L", "FakeArm1.R" },
        Body = "Root",
        MirrorCopy = new[] {
            ("L_FrontUpper", "R_BackThigh"), ("L_FrontLower", "R_BackShin"), ("L_FrontFoot", "R_BackFoot"),
            ("R_FrontUpper", "L_BackThigh"), ("R_FrontLower", "L_BackShin"), ("R_FrontFoot", "L_BackFoot")
        },
        FrontLegs = new[] {
            ("L_FrontUpper", "L_FrontLower", "L_FrontFoot"),
            ("R_FrontUpper", "R_FrontLower", "R_FrontFoot")
        },
        HindPaws = new[] { "L_BackFoot", "R_BackFoot" }
    };

    private protected override QuadrupedSpec Quad => Spec;
}
