/*
 * xUnit tests that load the plug-in on a fresh config, put a suit on a player inside a Scene, step
 * frames, and then check the replacement model against bones found by name. They cover the pose,
 * the camera, the visor, held and worn items, and MoreCompany cosmetics. Start deletes the config
 * file, resets Time.time and reloads the plug-in. It keeps the plug-in's ConfigFile in a static
 * field that Set writes through, so each test calls Start before any Set. Pose checks compare a
 * bone with the same bone in Scene.Prefab(model), so they measure what changed from the rest pose
 * rather than absolute angles.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ModelReplacement;
using MoreCompany.Cosmetics;
using PelroMex;
using UnityEngine;
using Xunit;

// The plug-in's state is static: one collection, no parallel runs.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    /// <summary>
    /// Start deletes this file so each test begins on defaults. The registration test also reads
    /// the written file back as text.
    /// </summary>
    static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.GUID + ".cfg");
    /// <summary>
    /// Holds the config of the plug-in loaded last. Set binds through it, so a value set after
    /// Start changes the setting that loaded plug-in reads.
    /// </summary>
    static ConfigFile config;

    // The plug-in loaded on the default config, and a fresh player.
    static Scene Start(bool local = true)
    {
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        Time.time = 0f;
        config = Scene.LoadPlugin().Config;
        return new Scene(local);
    }

    /// <summary>
    /// Bind returns the entry already bound for a section and key, so assigning its Value changes
    /// the setting live. The value is also passed as the default, which only matters for a key not
    /// yet bound.
    /// </summary>
    static void Set<T>(string section, string key, T value) => config.Bind(section, key, value, "").Value = value;

    static Transform Find(GameObject go, string name) => go.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    /// <summary>
    /// Positions are compared to within 0.001 in distance, which allows for float error from
    /// chained quaternion math.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True(Vector3.Distance(expected, actual) < 1e-3f, $"{actual} is not at {expected}");

    static float Pitch(GameObject model, string bone)
    {
        // d is the bone's rotation relative to its prefab rest pose. 2·atan2(x, w) is its angle
        // about local X, and is exact when d turns about X only. Example: a 10 degree turn about X
        // has x = sin 5° and w = cos 5°, which gives back 10.
        Quaternion d = Quaternion.Inverse(Find(Scene.Prefab(model), bone).localRotation) * Find(model, bone).localRotation;
        return 2f * Mathf.Atan2(d.x, d.w) * Mathf.Rad2Deg;
    }

    [Fact]
    public void LoadingWritesTheConfigAndRegistersEachSuitList()
    {
        // RegisteredSuits is static and outlives each test, so it is emptied before counting.
        ModelReplacementAPI.RegisteredSuits.Clear();
        Start();
        Assert.Contains("Suits to enable Golden Hamster for = Golden Hamster", File.ReadAllText(ConfigPath));
        Assert.Equal(12, ModelReplacementAPI.RegisteredSuits.Count);
        Assert.Equal(typeof(MRGOLDENHAMSTER), ModelReplacementAPI.RegisteredSuits["Golden Hamster"]);

        Set("Suits to Replace Settings", "Suits to enable Absol for", "Absol, Snow Absol");
        Set("Suits to Replace Settings", "Suits to enable Riku for", "");
        ModelReplacementAPI.RegisteredSuits.Clear();
        Scene.LoadPlugin();
        Assert.Equal(typeof(MRABSOL), ModelReplacementAPI.RegisteredSuits["Snow Absol"]);
        Assert.False(ModelReplacementAPI.RegisteredSuits.ContainsKey("Riku"));
        // Snow Absol adds one key and the emptied Riku list removes one, so the count stays at 12.
        Assert.Equal(12, ModelReplacementAPI.RegisteredSuits.Count);
    }

    [Fact]
    public void WearingASuitBuildsItsModelWithTheSlotSettingsOfTheEditedFile()
    {
        Scene scene = Start();
        // The section is appended after loading, so the test expects Wear to read the hat slot
        // setting from the file as it stands at that moment.
        File.AppendAllText(ConfigPath, "[Cosmetics.Hat]\nShow = false\n");
        Assert.True(scene.Wear("Renamon"));
        Animator animator = scene.Suit.replacementModel.GetComponent<Animator>();
        Assert.Equal("Renamon(Clone)", scene.Suit.replacementModel.name);
        Assert.False(animator.GetBoneTransform(HumanBodyBones.Head).GetComponent<AvatarBodyUpdater.RotationOffset>().RenderMCC);
        // No UpperChest in this rig: the chest slot falls back to Chest.
        Assert.True(animator.GetBoneTransform(HumanBodyBones.Chest).GetComponent<AvatarBodyUpdater.RotationOffset>().RenderMCC);
        // No suit is registered under this name. SetPlayerSuit logs and returns null, which Wear
        // is expected to report as false.
        Assert.False(scene.Wear("Nobody"));
    }

    [Fact]
    public void FloorClampLiftsSunkFeetByRaisingTheHipsOnly()
    {
        Scene scene = Start();
        scene.Wear("Abra");
        scene.Run(60);
        Transform hips = Find(scene.Suit.replacementModel, "Hips");
        // The rest height is taken after 60 frames, and crouching must leave it unchanged to three
        // decimals.
        float rest = hips.position.y;
        scene.Crouch = true;
        scene.Run(5);
        Assert.Equal(rest, hips.position.y, 3);

        // Without the animator's step: a gap of 0.004 is left, and raised hips stay raised.
        hips.position -= Vector3.up * 0.004f;
        scene.Suit.LateUpdate();
        Assert.Equal(rest - 0.004f, hips.position.y, 4);
        hips.position += Vector3.up * 0.1f;
        scene.Suit.LateUpdate();
        // Raising the hips by 0.1 from the 0.004 already lowered gives rest + 0.096. The clamp
        // only lifts; it does not pull raised hips back down.
        Assert.Equal(rest + 0.096f, hips.position.y, 4);
    }

    [Fact]
    public void HideVisorHidesOnlyTheLocalWearersVisorAndRestoresWhatItHid()
    {
        Scene scene = Start();
        Renderer[] visor = scene.Player.localVisor.GetComponentsInChildren<Renderer>(true);
        // This renderer is hidden before the suit is worn, so taking the suit off must restore
        // only what the plug-in itself hid.
        visor[1].enabled = false;
        scene.Wear("Abra");
        scene.Run(1);
        Assert.False(visor[0].enabled);
        scene.TakeOff();
        Assert.True(visor[0].enabled);
        Assert.False(visor[1].enabled);

        // A second player that is not the local one, whose visor renderers must all stay enabled.
        Scene other = new Scene(local: false);
        other.Wear("Abra");
        other.Run(1);
        Assert.All(other.Player.localVisor.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
    }

    [Fact]
    public void ItemAnchorsCarryTheJetpackAndBeltBagOnTheirBonesAndPutScalesBack()
    {
        Scene scene = Start();
        JetpackItem jetpack = scene.HoldJetpack();
        BeltBagItem bag = scene.WearBeltBag();
        scene.Wear("Abra");
        scene.Run(2);
        Transform anchor = Find(scene.Suit.replacementModel, "Cosmetic_Jetpack");
        // The bone's scale 0.6 stretches the mount offset (0, 0, -0.1).
        Near(anchor.position + anchor.rotation * Quaternion.Euler(270f, 0f, 0f) * new Vector3(0f, 0f, -0.06f), jetpack.backPart.position);
        // While the jetpack is held, the back part takes the anchor bone's 0.6 scale.
        Near(new Vector3(0.6f, 0.6f, 0.6f), jetpack.backPart.localScale);
        // Cosmetic_BeltBag's scale (0.5, 0.7, 0.5) in the item's axes, turned 90 degrees about Z.
        Near(new Vector3(0.5f, 0.5f, 0.7f), bag.transform.localScale);
        Assert.True(Vector3.Distance(Find(scene.Suit.replacementModel, "Cosmetic_BeltBag").position, bag.transform.position) < 0.2f);

        // Once the jetpack is no longer held, its back part's scale goes back to one, while the
        // worn belt bag keeps its anchor scale.
        scene.Player.currentlyHeldObjectServer = null;
        scene.Run(1);
        Near(Vector3.one, jetpack.backPart.localScale);
        Near(new Vector3(0.5f, 0.5f, 0.7f), bag.transform.localScale);
    }

    [Fact]
    public void FaceRuleOrderAndPlaceOneScale()
    {
        Start();
        Set("Cosmetics.Face", "Never face cosmetic ids", "nerd.glasses, builtin.fancypants");
        Set("Cosmetics.Face", "Extra face cosmetic ids", "kirby.pepe");
        // The Never list overrides both the Extra list and the built-in face ids.
        Assert.False(CosmeticTuning.IsFace("nerd.glasses"));
        Assert.False(CosmeticTuning.IsFace("builtin.fancypants"));
        Assert.True(CosmeticTuning.IsFace("kirby.pepe"));
        Assert.True(CosmeticTuning.IsFace("pirate.eyepatch"));
        Assert.False(CosmeticTuning.IsFace("party.hat"));
        Set("Cosmetics.Face", "Never face cosmetic ids", "");
        // With the Never list emptied, fancypants is a face id again and is matched regardless of
        // case, while nerd.glasses is not a face id without the Extra list.
        Assert.True(CosmeticTuning.IsFace("BUILTIN.FancyPants"));
        Assert.False(CosmeticTuning.IsFace("nerd.glasses"));

        Transform anchor = new GameObject("anchor").transform, cosmetic = new GameObject("cosmetic").transform;
        anchor.localScale = new Vector3(1f, 2f, 3f);
        CosmeticTuning.PlaceOne(cosmetic, anchor, new Vector3(1f, 1f, 2f));
        Near(new Vector3(1f, 3f, 4f), cosmetic.localScale);
    }

    [Fact]
    public void QuadrupedPoseLocksTheSpineStepsDiagonallyAndLevelsThePaws()
    {
        Scene scene = Start();
        scene.Walk = true;
        scene.Wear("Absol");
        scene.Run(10);
        GameObject model = scene.Suit.replacementModel;
        Assert.Equal(0f, Pitch(model, "Spine1"), 2);
        // Each front leg swings with its diagonal hind leg.
        Assert.True(Pitch(model, "RThigh") < -20f && Pitch(model, "LArm") < -10f && Pitch(model, "RArm") > 20f);
        // The front paws are set to the height of the lower of the two hind toes.
        float hind = Math.Min(Find(model, "LToeA1").position.y, Find(model, "RToeA1").position.y);
        Assert.Equal(hind, Find(model, "LHand").position.y, 3);
        Assert.Equal(hind, Find(model, "RHand").position.y, 3);
        // Each paw keeps its prefab world rotation turned by the model root, so the paws stay
        // level however the limbs swing.
        foreach (string paw in new[] { "LHand", "RHand", "LToeA1", "RToeA1" })
            Assert.True(Quaternion.Angle(model.transform.rotation * Find(Scene.Prefab(model), paw).rotation, Find(model, paw).rotation) < 0.5f);

        Quaternion head = Find(model, "Head").rotation;

        // A body that the animation turned faces the walk again, at its rest pose.
        Transform waist = Find(model, "Waist");
        waist.localRotation = Quaternion.Euler(20f, 40f, 0f);
        scene.Suit.LateUpdate();
        Assert.True(Quaternion.Angle(model.transform.rotation * Find(Scene.Prefab(model), "Waist").rotation, waist.rotation) < 0.1f);

        // Off: the animation's own pose, whose head the pose kept.
        Set("Body", "Four-legged pose", false);
        scene.Run(1);
        // With the pose off, Spine1 keeps the animation's 10 degree pitch, so the 0 measured
        // earlier came from the pose.
        Assert.Equal(10f, Pitch(model, "Spine1"), 2);
        Assert.True(Quaternion.Angle(head, Find(model, "Head").rotation) < 0.1f);
    }

    [Fact]
    public void HeldItemRidesOnTheBackJointOfTheLiveRig()
    {
        Scene scene = Start();
        GrabbableObject item = scene.Hold();
        scene.Wear("Shinx");
        scene.Run(2);
        Transform joint = Find(scene.Suit.replacementModel, "Cosmetic_Held");
        // The item sits 0.05 along the joint's own up axis from the joint.
        Near(joint.position + joint.rotation * new Vector3(0f, 0.05f, 0f), item.transform.position);

        // A rebuilt rig: its joint is followed as the player moves on.
        GameObject prefab = Scene.Prefab(scene.Suit.replacementModel);
        // The old model and its joint are destroyed, so after moving, the item must be found on
        // the joint of the new copy.
        UnityEngine.Object.Destroy(scene.Suit.replacementModel);
        scene.Suit.replacementModel = UnityEngine.Object.Instantiate(prefab);
        scene.Player.transform.position += Vector3.forward;
        scene.Run(2);
        joint = Find(scene.Suit.replacementModel, "Cosmetic_Held");
        Near(joint.position + joint.rotation * new Vector3(0f, 0.05f, 0f), item.transform.position);

        Set("Body", "Carry held items on the back", false);
        scene.Run(1);
        // With the setting off, the item goes back to following its parent object with the same
        // 0.05 offset.
        Near(item.parentObject.position + item.parentObject.rotation * new Vector3(0f, 0.05f, 0f), item.transform.position);
    }

    [Fact]
    public void EyeHeightLowersOnlyTheLocalLivingWearersCameraToTheHead()
    {
        // The camera's height above the player's feet.
        float Eye(Scene s) => s.Player.cameraContainerTransform.position.y - s.Player.transform.position.y;
        Scene scene = Start();
        scene.Wear("Golden Hamster");
        scene.Run(2);
        Assert.Equal(Find(scene.Suit.replacementModel, "atama_bone").position.y - scene.Player.transform.position.y, Eye(scene), 3);
        scene.Player.KillPlayer(Vector3.zero);
        // 2.2 is the default camera height the test expects. It comes back straight after
        // KillPlayer, before any frame runs, and it stays there on later frames.
        Assert.Equal(2.2f, Eye(scene), 3);
        scene.Run(2);
        Assert.Equal(2.2f, Eye(scene), 3);

        scene = Start();
        scene.Wear("Golden Hamster");
        scene.Run(2);
        scene.TakeOff();
        Assert.Equal(2.2f, Eye(scene), 3);

        // A wearer who is not local, and a local wearer with Match eye height off, both keep the
        // 2.2 default.
        foreach (bool local in new[] { false, true })
        {
            scene = Start(local);
            if (local) Set("Camera", "Match eye height", false);
            scene.Wear("Golden Hamster");
            scene.Run(2);
            Assert.Equal(2.2f, Eye(scene), 3);
        }
    }

    [Fact]
    public void CosmeticsGoOnTheModelsAnchorsAndTheirScalesComeBack()
    {
        Scene scene = Start();
        // Both cosmetics are HAT type. The test expects round.glasses to be treated as a face
        // cosmetic by its id, and tall.hat as a hat.
        CosmeticInstance glasses = scene.Cosmetic("round.glasses", CosmeticType.HAT);
        CosmeticInstance hat = scene.Cosmetic("tall.hat", CosmeticType.HAT);
        CosmeticInstance scarf = scene.Cosmetic("wool.scarf", CosmeticType.CHEST);
        scene.Wear("Renamon");
        scene.Run(3);
        GameObject model = scene.Suit.replacementModel;
        Near(Find(model, "Cosmetic_Face").position, glasses.transform.position);
        Near(Find(model, "Cosmetic_Hat").position, hat.transform.position);
        Near(Find(model, "Cosmetic_Chest").position, scarf.transform.position);
        Near(new Vector3(1.2f, 0.8f, 1f), hat.transform.localScale);
        scene.TakeOff();
        Near(Vector3.one, hat.transform.localScale);

        Set("Cosmetics.Face", "Show", false);
        scene.Wear("Renamon");
        scene.Run(1);
        Assert.False(glasses.gameObject.activeSelf);
        Assert.True(hat.gameObject.activeSelf);

        scene.TakeOff();
        Set("Cosmetics.Hat", "Show", false);
        scene.Wear("Renamon");
        scene.Run(1);
        Assert.False(hat.gameObject.activeSelf);
        // With the hat slot hidden, the cosmetic is deactivated but still placed, at the Head bone
        // rather than at Cosmetic_Hat.
        Near(Find(scene.Suit.replacementModel, "Head").position, hat.transform.position);

        scene.TakeOff();
        Set("Cosmetics", "Use model anchors", false);
        scene.Wear("Renamon");
        scene.Run(1);
        // Without model anchors, the chest cosmetic goes to the Chest bone itself.
        Near(Find(scene.Suit.replacementModel, "Chest").position, scarf.transform.position);
    }
}
