// The start: does the host's part around the plug-in (see Scene) and prints what a player would see.
// dotnet run --project example -- SUIT [crouch] [walk] [hold] [jetpack] [beltbag] [die] [cosmetic ID TYPE]...
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using ModelReplacement;
using MoreCompany.Cosmetics;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Exit codes: 2 for no arguments or an unknown word, 1 for an unknown suit (after listing the
    /// registered ones), 0 once every phase has been printed.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("usage: SUIT [crouch] [walk] [hold] [jetpack] [beltbag] [die] [cosmetic ID TYPE]...");
            return 2;
        }
        Scene.LoadPlugin();
        var scene = new Scene();
        var states = new List<string>();
        for (int i = 1; i < args.Length; i++)
            switch (args[i])
            {
                case "hold": scene.Hold(); break;
                case "jetpack": scene.HoldJetpack(); break;
                case "beltbag": scene.WearBeltBag(); break;
                // The guard needs both an ID and a TYPE after the word, and TYPE must parse
                // ignoring case. "cosmetic hat1" as the last two words fails the length test and
                // falls to default, which prints the error.
                case "cosmetic" when i + 2 < args.Length && Enum.TryParse(args[i + 2], true, out CosmeticType type):
                    scene.Cosmetic(args[i + 1], type);
                    // Skips the ID and TYPE that were just used.
                    i += 2;
                    break;
                case "crouch": case "walk": case "die": states.Add(args[i]); break;
                default:
                    Console.WriteLine($"Unknown word \"{args[i]}\" (cosmetic takes an ID and one of {string.Join(", ", Enum.GetNames(typeof(CosmeticType)))}).");
                    return 2;
            }
        // Wear runs only after every word is read, so the held items and cosmetics already exist
        // when the suit goes on.
        if (!scene.Wear(args[0]))
        {
            Console.WriteLine("Suits: " + string.Join(", ", ModelReplacementAPI.RegisteredSuits.Keys));
            return 1;
        }

        Run(scene, "standing", 60);
        // States add up and are never reset: "crouch walk" runs a crouched walk in its second
        // phase, and anything after "die" still sees the dead player.
        foreach (string state in states)
        {
            if (state == "crouch") scene.Crouch = true;
            if (state == "walk") scene.Walk = true;
            if (state == "die") scene.Player.KillPlayer(Vector3.zero);
            Run(scene, state, 30);
        }

        scene.TakeOff();
        scene.Frame();
        Console.WriteLine("-- suit taken off");
        View(scene);
        foreach (CosmeticInstance c in Cosmetics(scene.Player)) Console.WriteLine($"cosmetic {c.cosmeticId}: scale {c.transform.localScale}");
        foreach (GrabbableObject item in scene.Items) Console.WriteLine($"{Part(item).name}: scale {Part(item).localScale}");
        return 0;
    }

    // Runs the frames and tells in which the held item sat near which transform of the model.
    static void Run(Scene scene, string phase, int frames)
    {
        // Counts are kept by transform name, so two transforms with the same name share a count.
        var held = new Dictionary<string, int>();
        for (int i = 0; i < frames; i++)
        {
            scene.Frame();
            GrabbableObject item = scene.Player.currentlyHeldObjectServer;
            // Frames without a held item add nothing, so the counts can total less than frames.
            if (item == null) continue;
            string near = Nearest(Model(scene), item.transform.position).name;
            held[near] = held.TryGetValue(near, out int n) ? n + 1 : 1;
        }
        Console.WriteLine($"-- {phase}, {frames} frames");
        Report(scene);
        if (held.Count > 0)
            Console.WriteLine("held item: " + string.Join(", ", held.Select(h => $"nearest {h.Key} in {h.Value}/{frames} frames")));
    }

    /// <summary>
    /// Once a dead body exists it is measured in place of the live model, so a "die" phase reports
    /// the corpse.
    /// </summary>
    static GameObject Model(Scene scene) =>
        scene.Suit.replacementDeadBody != null ? scene.Suit.replacementDeadBody : scene.Suit.replacementModel;

    static void Report(Scene scene)
    {
        PlayerControllerB pc = scene.Player;
        // Every height below is measured from the player's root, which stands for the floor.
        float floor = pc.transform.position.y;
        GameObject model = Model(scene);
        Animator animator = model.GetComponent<Animator>();
        Transform Bone(HumanBodyBones b) => animator.GetBoneTransform(b);
        // Toe or foot bones the rig lacks are skipped before the minimum is taken.
        float lowest = new[] { HumanBodyBones.LeftToes, HumanBodyBones.RightToes, HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot }
            .Select(Bone).Where(t => t != null).Min(t => t.position.y) - floor;
        Console.WriteLine($"model {model.name}: hips {Bone(HumanBodyBones.Hips).position.y - floor:F3} above the floor, lowest foot {lowest:F3}");

        // Four-legged rigs map their front paws as hands.
        if (Bone(HumanBodyBones.LeftHand) != null)
        {
            GameObject prefab = Scene.Prefab(model);
            // Matches by name against all of the prefab's transforms, inactive ones included, and
            // takes the first.
            Transform Rest(Transform t) => prefab.GetComponentsInChildren<Transform>(true).First(r => r.name == t.name);
            // The pitch of a bone from its rest pose, in degrees.
            float Swing(HumanBodyBones b)
            {
                // d is the turn from the rest pose in the bone's own frame. Read as a pure turn
                // about X, a 30° turn gives d = (sin 15°, 0, 0, cos 15°), so atan2 gives 15° and
                // doubling it gives 30°.
                Quaternion d = Quaternion.Inverse(Rest(Bone(b)).localRotation) * Bone(b).localRotation;
                return 2f * Mathf.Atan2(d.x, d.w) * Mathf.Rad2Deg;
            }
            float Height(HumanBodyBones b) => Bone(b).position.y - floor;
            HumanBodyBones[] paws = { HumanBodyBones.LeftHand, HumanBodyBones.RightHand, HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot };
            // Carries each paw's rest rotation into the model's current facing and takes the
            // largest angle from it over the four paws. A paw lying exactly as at rest counts 0.
            float tilt = paws.Max(b => Quaternion.Angle(Bone(b).rotation,
                model.transform.rotation * Quaternion.Inverse(prefab.transform.rotation) * Rest(Bone(b)).rotation));
            Transform spine = Bone(HumanBodyBones.Spine);
            Console.WriteLine($"four legs: spine {Quaternion.Angle(spine.localRotation, Rest(spine).localRotation):F1} deg from rest; " +
                $"swing front L/R {Swing(HumanBodyBones.LeftUpperArm):F1}/{Swing(HumanBodyBones.RightUpperArm):F1}, " +
                $"hind L/R {Swing(HumanBodyBones.LeftUpperLeg):F1}/{Swing(HumanBodyBones.RightUpperLeg):F1} deg; " +
                $"paws front L/R {Height(HumanBodyBones.LeftHand):F3}/{Height(HumanBodyBones.RightHand):F3}, " +
                $"hind L/R {Height(HumanBodyBones.LeftFoot):F3}/{Height(HumanBodyBones.RightFoot):F3} high, tilted at most {tilt:F1} deg");
        }

        // Inactive cosmetics print "hidden" and no position.
        foreach (CosmeticInstance c in Cosmetics(pc))
            Console.WriteLine($"cosmetic {c.cosmeticId} ({c.cosmeticType}): " +
                (c.gameObject.activeSelf ? $"{Where(model, c.transform.position)}, scale {c.transform.localScale}" : "hidden"));
        View(scene);
        // Only the jetpack and the belt bag are placed on the body here; the held item's position
        // is covered by Run's counts.
        foreach (GrabbableObject item in scene.Items)
            if (item is JetpackItem || item is BeltBagItem)
                Console.WriteLine($"{Part(item).name}: {Where(model, Part(item).position)}, scale {Part(item).localScale}");
    }

    // What the visor and the camera show, with or without the suit.
    static void View(Scene scene)
    {
        PlayerControllerB pc = scene.Player;
        // The count includes renderers on inactive children, so the total stays the same whether
        // or not parts are switched off.
        Renderer[] visor = pc.localVisor.GetComponentsInChildren<Renderer>(true);
        Console.WriteLine($"visor renderers on: {visor.Count(r => r.enabled)}/{visor.Length}; " +
            $"camera {pc.cameraContainerTransform.position.y - pc.transform.position.y:F3} above the floor");
    }

    // The part of an item that is placed: a jetpack's back part, else the item itself.
    static Transform Part(GrabbableObject item) => item is JetpackItem jetpack ? jetpack.backPart : item.transform;

    /// <summary>
    /// A player with no CosmeticApplication gives an empty list, so the callers print no cosmetic
    /// lines.
    /// </summary>
    static IEnumerable<CosmeticInstance> Cosmetics(PlayerControllerB pc) =>
        pc.GetComponent<CosmeticApplication>()?.spawnedCosmetics ?? new List<CosmeticInstance>();

    /// <summary>
    /// Covers the root and inactive transforms too. OrderBy keeps ties in hierarchy order, so the
    /// first of equally near transforms wins.
    /// </summary>
    static Transform Nearest(GameObject model, Vector3 p) =>
        model.GetComponentsInChildren<Transform>(true).OrderBy(t => Vector3.Distance(t.position, p)).First();

    static string Where(GameObject model, Vector3 p)
    {
        Transform t = Nearest(model, p);
        float d = Vector3.Distance(t.position, p);
        // Closer than 1 mm counts as sitting on the transform.
        return d < 0.001f ? "on " + t.name : $"{d:F3} from {t.name}";
    }
}
