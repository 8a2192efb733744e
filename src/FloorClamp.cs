/*
 * Lifts a humanoid replacement model so its feet stay above the player's floor. Apply keeps one
 * cached FloorClamp per model object. The constructor runs once per model and finds the foot bones
 * and the model's lowest foot height in its bind pose. Each Run call then compares the live foot
 * height with a baseline that it learns while the player stands still. It raises the hips by the
 * difference.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;

namespace PelroMex
{
    // A model whose resting stance stands lower than another model's (the small ones
    // while crouching) sinks into the floor. `Apply` measures how far its feet are
    // above the floor, samples that at rest, and lifts the HIPS bone that far
    // whenever a foot would go through the floor - straight up, keeping posture.
    internal sealed class FloorClamp
    {
        private static ConfigEntry<bool> enabled;
        public static void Bind(ConfigFile config)
        {
            enabled = config.Bind("Body", "Keep feet above the floor", true, "Lift the model when its feet would sink into the floor (small models while crouching).");
        }
        private readonly Transform hips;
        private readonly Transform[] feet;
        private readonly float restLocal;
        /// <summary>
        /// A NaN baseline means it has not been seeded yet. A standingSince of -1 means the player
        /// is not in a plain standing state.
        /// </summary>
        private float baseline = float.NaN, standingSince = -1f;

        // Reads the model's own feet against the bind-pose feet of the prefab
        // the model was made from.
        private static readonly Dictionary<GameObject, FloorClamp> cache = new Dictionary<GameObject, FloorClamp>();
        private FloorClamp(GameObject model, GameObject prefab)
        {
            Animator anim = model.GetComponentInChildren<Animator>();
            // A non-humanoid rig leaves hips null and feet empty, so Run always returns at once.
            // This early return also skips the warning below.
            if (anim == null || !anim.isHuman) { feet = new Transform[0]; return; }
            hips = anim.GetBoneTransform(HumanBodyBones.Hips);
            feet = new[] { Toes(anim, HumanBodyBones.LeftToes, HumanBodyBones.LeftFoot),
                           Toes(anim, HumanBodyBones.RightToes, HumanBodyBones.RightFoot) }.Where(t => t != null).ToArray();

            // GroupBy keeps only the first transform of each name, so duplicate bone names in the
            // prefab do not make ToDictionary throw.
            Dictionary<string, Transform> prefabBones = prefab.GetComponentsInChildren<Transform>(true)
                .GroupBy(t => t.name).ToDictionary(g => g.Key, g => g.First());
            // Foot heights are read in the prefab root's frame. A model foot with no same-named
            // prefab bone gives NaN and is dropped.
            var restHeights = feet.Select(f => prefabBones.TryGetValue(f.name, out Transform p) ? prefab.transform.InverseTransformPoint(p.position).y : float.NaN)
                .Where(y => !float.IsNaN(y)).ToList();
            // Lowest bind-pose foot height in the prefab's own frame.
            restLocal = restHeights.Count > 0 ? restHeights.Min() : 0f;
            if (hips == null || feet.Length == 0)
                Plugin.Log.LogWarning($"FloorClamp on {model.name}: no humanoid hips/feet");
        }

        private static Transform Toes(Animator anim, HumanBodyBones toes, HumanBodyBones foot)
        {
            // Rigs with no toe bone fall back to the foot bone, so the foot's own pivot becomes
            // the lowest point.
            return anim.GetBoneTransform(toes) ?? anim.GetBoneTransform(foot);
        }

        public static void Apply(GameObject model, GameObject prefab, PlayerControllerB pc)
        {
            if (enabled == null || !enabled.Value || model == null || prefab == null || pc == null || pc.isPlayerDead) return;
            if (!cache.TryGetValue(model, out FloorClamp c))
            {
                // Entries for destroyed models are purged only when a new model is added, which
                // keeps the cache from growing across respawns.
                foreach (var key in cache.Keys.Where(k => k == null).ToList()) cache.Remove(key);
                cache[model] = c = new FloorClamp(model, prefab);
            }
            c.Run(model, pc);
        }

        // While standing still for half a second the baseline drifts toward the measured gap;
        // crouching, falling, climbing or a special animation resets the standing timer.
        private void Run(GameObject model, PlayerControllerB pc)
        {
            if (hips == null || feet.Length == 0) return;

            // This is the height of the lowest foot above the player root, which stands for the
            // floor. For example, a toe at 1.12 and a root at 1.02 give 0.10.
            float gap = feet.Min(f => f.position.y) - pc.transform.position.y;
            // TransformVector applies the model's rotation and scale to the rest height. For
            // example, a restLocal of 0.08 on a model scaled 0.5 seeds a baseline of 0.04.
            if (float.IsNaN(baseline)) baseline = model.transform.TransformVector(Vector3.up * restLocal).y;

            if (pc.isCrouching || pc.isFallingFromJump || pc.isFallingNoJump || pc.isClimbingLadder || pc.inSpecialInteractAnimation)
                standingSince = -1f;
            else
            {
                if (standingSince < 0f) standingSince = Time.time;
                else if (Time.time - standingSince > 0.5f)
                    baseline = Mathf.Lerp(baseline, gap, 1f - Mathf.Exp(-Time.deltaTime / 1f));
            }

            float push = baseline - gap;
            // For example, a baseline of 0.10 and a gap of 0.04 raise the hips by 0.06. Lifts
            // of 0.005 or less are ignored, and the hips are only ever moved up, never down.
            if (push > 0.005f) hips.position += Vector3.up * push;
        }
    }
}
