/*
 * Configures where cosmetics sit on these models. Bind creates the config entries and must run
 * first, because Apply, AnchorsFor and IsFace read them. Apply runs once per model load: it
 * reloads the config and gives each slot's humanoid bone a RotationOffset that carries the slot's
 * show flag. Each frame, PlaceOnAnchors collects the model's Cosmetic_* transforms, cached per
 * model instance, and hands them to MoreCompanyBridge.Place. IsFace decides whether a head
 * cosmetic goes to the Hat or Face anchor, and PlaceOne snaps one cosmetic onto an anchor.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ModelReplacement;

namespace PelroMex;

static class CosmeticTuning {
    // Blender bone axes (x right, y forward, z up) in Unity space.
    static readonly Quaternion BlenderToUnity = Quaternion.Euler(270f, 0f, 0f);

    // MoreCompany cosmetic types; 100 = our custom "Face" slot.
    internal const int FaceKey = 100;
    /// <summary>
    /// Bind sets this to the slot that uses FaceKey; until then FaceShown reports true.
    /// </summary>
    static Slot faceSlot;

    // Head cosmetics whose id carries one of these words go on the Face anchor
    // (glasses, goggles, masks, monocles...); everything else stays on Hat.
    static ConfigEntry<string> faceKeywords;
    /// <summary>
    /// Ids listed here count as face cosmetics even without a keyword match, unless hatIds also
    /// lists them.
    /// </summary>
    static ConfigEntry<string> faceIds;
    /// <summary>
    /// IsFace checks this list first: an id listed here is never a face cosmetic, whatever the
    /// other lists say.
    /// </summary>
    static ConfigEntry<string> hatIds;
    /// <summary>
    /// Holds IsFace results keyed by the id exactly as given, case included. Nothing here removes
    /// entries, so an id keeps its first answer even if the lists are edited later.
    /// </summary>
    static readonly Dictionary<string, bool> faceCache = new();

    /// <summary>
    /// IsFace compares against the lowercased id, so entries here must be lowercase.
    /// </summary>
    static readonly HashSet<string> BuiltinFaceIds = new() { "builtin.fancypants" };

    class Slot {
        public string Name;
        public int MoreCompanyType;
        /// <summary>
        /// Apply tries these bones in order and uses the first one the rig maps. The list is empty
        /// for Face, so Apply skips that slot.
        /// </summary>
        public HumanBodyBones[] Bones;
        public ConfigEntry<bool> Show;
    }

    /// <summary>
    /// Slot order sets the order of config binding and of anchor lookup. The Chest slot prefers
    /// UpperChest and falls back to Chest.
    /// </summary>
    static readonly List<Slot> slots = new() {
        new Slot { Name = "Hat", MoreCompanyType = 0, Bones = new[] { HumanBodyBones.Head } },
        new Slot { Name = "Chest", MoreCompanyType = 2, Bones = new[] { HumanBodyBones.UpperChest, HumanBodyBones.Chest } },
        new Slot { Name = "RightForearm", MoreCompanyType = 3, Bones = new[] { HumanBodyBones.RightLowerArm } },
        new Slot { Name = "Hip", MoreCompanyType = 4, Bones = new[] { HumanBodyBones.Hips } },
        new Slot { Name = "LeftShin", MoreCompanyType = 5, Bones = new[] { HumanBodyBones.LeftLowerLeg } },
        new Slot { Name = "RightShin", MoreCompanyType = 6, Bones = new[] { HumanBodyBones.RightLowerLeg } },
        new Slot { Name = "Face", MoreCompanyType = FaceKey, Bones = new HumanBodyBones[0] },
    };

    static ConfigEntry<bool> useAnchors;
    internal static ConfigEntry<bool> debugLog;

    /// <summary>
    /// Each slot gets its own "Cosmetics.&lt;Name&gt;" section with a Show switch that defaults to
    /// true.
    /// </summary>
    public static void Bind(ConfigFile config) {
        debugLog = config.Bind("Debug", "Cosmetic diagnostics", false, 
            "Log where each cosmetic is placed ([AnchorDiag]) and dump all cosmetics while emoting ([SceneDump]).");
        useAnchors = config.Bind("Cosmetics", "Use model anchors", true,
            "Place MoreCompany cosmetics on the anchors built into this model. Off = ModelReplacementAPI's default placement.");
        foreach (Slot slot in slots)
            slot.Show = config.Bind("Cosmetics." + slot.Name, "Show", true,
                "Show " + slot.Name + " cosmetics on this model. (Wrist cosmetics are never shown on model replacements.)");

        faceSlot = slots.First(s => s.MoreCompanyType == FaceKey);
        faceKeywords = config.Bind("Cosmetics.Face", "Face keywords",
            "glasses,goggle,monocle,eye,mask,face,brow,chin,nose,rudolph,mustache,moustache,beard,mouth,teeth,lips,visor",
            "Head cosmetics whose id contains one of these words (comma separated, case-insensitive) go on the model's face anchor"
            + " instead of the hat anchor. Ids are listed in BepInEx/LogOutput.log ('Loaded cosmetic: ...').");
        faceIds = config.Bind("Cosmetics.Face", "Extra face cosmetic ids", "",
            "Comma separated cosmetic ids that always go on the face anchor (e.g. kirby.pepe).");
        hatIds = config.Bind("Cosmetics.Face", "Never face cosmetic ids", "",
            "Comma separated cosmetic ids that always stay on the hat anchor even if a keyword matches.");
    }

    /// <summary>
    /// Reloading first lets edits to the config on disk take effect the next time a model loads.
    /// Changes go onto the given prefab's bones, and an existing RotationOffset is reused rather
    /// than a second one added.
    /// </summary>
    public static void Apply(GameObject prefab, ConfigFile config) {
        config.Reload();
        Animator animator = prefab.GetComponentInChildren<Animator>(true);
        // Non-humanoid rigs leave the prefab untouched and log nothing.
        if (animator == null || animator.avatar == null) return;

        // Maps Unity humanoid names such as "Head" to the rig's own bone names. ToDictionary
        // throws if a humanoid name appears twice.
        Dictionary<string, string> bones = animator.avatar.humanDescription.human
            .ToDictionary(h => h.humanName, h => h.boneName);
        Transform[] transforms = prefab.GetComponentsInChildren<Transform>(true);

        // This value only feeds the log line below; PlaceOnAnchors decides placement each frame.
        bool anchored = transforms.Any(t => t.name.StartsWith("Cosmetic_"));

        foreach (Slot slot in slots) {
            Transform bone = null;
            // HumanTrait.BoneName indexed by the enum gives the humanoid name. The assignment
            // inside the condition leaves bone null when no transform has the mapped name, so the
            // next candidate is tried. For example, a rig without UpperChest mapped falls through
            // to Chest.
            foreach (HumanBodyBones id in slot.Bones)
                if (bones.TryGetValue(HumanTrait.BoneName[(int)id], out string boneName)
                    && (bone = transforms.FirstOrDefault(t => t.name == boneName)) != null) break;
            if (bone == null) continue;

            AvatarBodyUpdater.RotationOffset offset = bone.GetComponent<AvatarBodyUpdater.RotationOffset>();
            if (offset == null) offset = bone.gameObject.AddComponent<AvatarBodyUpdater.RotationOffset>();
            offset.RenderMCC = slot.Show.Value;
            offset.MCCPosition = Vector3.zero;
            offset.MCCRotation = Quaternion.Inverse(offset.offset);
        }

        Plugin.Log.LogInfo("Cosmetics: " + (anchored && useAnchors.Value ? "using model anchors" : "API placement (no anchors)"));
    }

    // Called from SuitReplacement.LateUpdate: every visible cosmetic sits on a Cosmetic_*
    // anchor authored on the model. No-op when MoreCompany is absent.
    public static void PlaceOnAnchors(BodyReplacementBase br) {
        if (!ModelReplacementAPI.moreCompanyPresent || !useAnchors.Value || br.controller == null) return;
        // An active dead-body model takes precedence, so cosmetics follow it while it is shown.
        GameObject model = br.replacementDeadBody != null && br.replacementDeadBody.activeInHierarchy
            ? br.replacementDeadBody : br.replacementModel;
        if (model == null) return;

        Dictionary<int, Transform> anchors = AnchorsFor(model);
        if (anchors.Count == 0) return;
        MoreCompanyBridge.Place(br, anchors);
    }

    /// <summary>
    /// Unlike PlaceOnAnchors, this ignores the anchor setting, so scales are restored even if
    /// anchors were turned off while the suit was worn.
    /// </summary>
    public static void OnRemoved(BodyReplacementBase br) {
        if (!ModelReplacementAPI.moreCompanyPresent || br.controller == null) return;
        MoreCompanyBridge.RestoreScales(br.controller.gameObject);
    }

    // Cosmetic anchors of one model instance, cached by its instance id and validated
    // against destruction.
    static readonly Dictionary<int, Dictionary<int, Transform>> anchorCache = new();
    /// <summary>
    /// A cached map is reused only while every stored transform passes Unity's destroyed-object
    /// check. An empty map passes All trivially, so a model without anchors is scanned only once.
    /// Show values are read when the map is built, so toggling a slot takes effect only after a
    /// rebuild.
    /// </summary>
    static Dictionary<int, Transform> AnchorsFor(GameObject model) {
        int id = model.GetInstanceID();
        if (anchorCache.TryGetValue(id, out Dictionary<int, Transform> cached)
            && cached.Values.All(t => t != null)) return cached;

        // If two anchors share a name, the first transform found in hierarchy order is kept.
        Dictionary<string, Transform> found = model.GetComponentsInChildren<Transform>(true)
            .Where(t => t.name.StartsWith("Cosmetic_"))
            .GroupBy(t => t.name)
            .ToDictionary(g => g.Key, g => g.First());
        Dictionary<int, Transform> anchors = new();
        foreach (Slot slot in slots)
            if (slot.Show.Value && found.TryGetValue("Cosmetic_" + slot.Name, out Transform t))
                anchors[slot.MoreCompanyType] = t;
        anchorCache[id] = anchors;
        return anchors;
    }

    /// <summary>
    /// Example: "Glasses, ,MASK" gives {"glasses","mask"}; blank entries are dropped.
    /// </summary>
    static HashSet<string> ParseList(ConfigEntry<string> e) => new(
        e.Value.Split(',').Select(x => x.Trim().ToLowerInvariant()).Where(x => x.Length > 0));

    /// <summary>
    /// hatIds overrides everything else. Otherwise, the builtin ids, faceIds, or a substring match
    /// on any keyword makes the id a face cosmetic. For example, "mod.eyepatch" contains "eye" and
    /// goes to Face. Each distinct id is classified and logged once, then served from the cache.
    /// </summary>
    internal static bool IsFace(string id) {
        if (string.IsNullOrEmpty(id)) return false;
        if (faceCache.TryGetValue(id, out bool face)) return face;
        string lid = id.ToLowerInvariant();
        face = !ParseList(hatIds).Contains(lid)
            && (BuiltinFaceIds.Contains(lid)
                || ParseList(faceIds).Contains(lid)
                || ParseList(faceKeywords).Any(lid.Contains));
        faceCache[id] = face;
        Plugin.Log.LogInfo("Cosmetic '" + id + "': head cosmetic -> " + (face ? "FACE" : "hat") + " anchor");
        return face;
    }

    internal static bool FaceShown => faceSlot == null || faceSlot.Show.Value;

    /// <summary>
    /// Copies the anchor's world position and corrected rotation. It multiplies baseScale by the
    /// anchor's local scale with y and z swapped to match the axis turn. Example: an anchor scale
    /// of (1,2,3) and a base of (0.5,0.5,0.5) give (0.5,1.5,1).
    /// </summary>
    internal static void PlaceOne(Transform cosmetic, Transform anchor, Vector3 baseScale) {
        cosmetic.SetPositionAndRotation(
            anchor.position,
            anchor.rotation * BlenderToUnity);
        Vector3 anchorScale = anchor.localScale;
        cosmetic.localScale = Vector3.Scale(baseScale, 
            new Vector3(anchorScale.x, anchorScale.z, anchorScale.y));
    }
}
