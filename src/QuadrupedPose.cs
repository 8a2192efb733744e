using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace PelroMex;

/// <summary>
/// Poses a four-legged model after the animation each frame: the spine stays at rest, the torso
/// lies level along the walk, the front legs step with the diagonal hind legs and come down to the
/// ground, and the paws stand level. Bones and rest poses are cached per model object.
/// </summary>
static class QuadrupedPose {
    static ConfigEntry<bool> enabled;

    class Rig {
        // The model's bones and the prefab's rest transforms, first of each name.
        public Dictionary<string, Transform> bones, rest;
    }
    static readonly Dictionary<GameObject, Rig> cache = new();
    /// <summary>
    /// Names already reported missing, so each is logged once.
    /// </summary>
    static readonly HashSet<string> warned = new();

    public static void Bind(ConfigFile config) {
        enabled = config.Bind("Body", "Four-legged pose", true,
            "Pose four-legged models on all fours: level torso, front legs stepping with the hind legs, paws flat on the ground.");
    }

    static Dictionary<string, Transform> ByName(GameObject go) => go.GetComponentsInChildren<Transform>(true)
        .GroupBy(t => t.name).ToDictionary(g => g.Key, g => g.First());

    public static void Apply(GameObject model, GameObject prefab, QuadrupedSpec spec, Transform fwd, bool log) {
        if (enabled == null || !enabled.Value || model == null || prefab == null || spec == null) return;
        if (!cache.TryGetValue(model, out Rig rig)) {
            foreach (GameObject key in cache.Keys.Where(k => k == null).ToList()) cache.Remove(key);
            cache[model] = rig = new Rig { bones = ByName(model), rest = ByName(prefab) };
        }

        // A name that the model lacks is skipped; only the visible model logs it.
        Transform Bone(string name) {
            if (rig.bones.TryGetValue(name, out Transform t) && t != null && rig.rest.ContainsKey(name)) return t;
            if (log && warned.Add(name)) Plugin.Log.LogWarning($"QuadrupedPose on {model.name}: no bone '{name}'");
            return null;
        }
        Quaternion RestLocal(string name) => rig.rest[name].localRotation;
        // The rest rotation relative to the prefab's root.
        Quaternion RestRoot(string name) => Quaternion.Inverse(prefab.transform.rotation) * rig.rest[name].rotation;

        // 1. The animation's world rotations of the head and fake arms are kept aside.
        var kept = new List<(Transform, Quaternion)>();
        foreach (string name in spec.KeepWorld)
            if (Bone(name) is Transform t) kept.Add((t, t.rotation));

        // 2. The spine does not bend.
        foreach (string name in spec.LockToRest)
            if (Bone(name) is Transform t) t.localRotation = RestLocal(name);

        // 3. The torso lies level along the walk.
        Transform body = Bone(spec.Body);
        if (fwd != null && body != null)
            body.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(fwd.forward, Vector3.up), Vector3.up) * RestRoot(spec.Body);

        // 4. Each front bone takes the swing of its diagonal hind bone from that bone's rest.
        foreach ((string front, string hind) in spec.MirrorCopy)
            if (Bone(front) is Transform f && Bone(hind) is Transform h)
                f.localRotation = RestLocal(front) * Quaternion.Inverse(RestLocal(hind)) * h.localRotation;

        // 5. Each front leg pitches about the body's right axis until its paw is down at the lower
        // hind paw's height; the lower bone between keeps its copied bend.
        Transform[] hindPaws = spec.HindPaws.Select(Bone).Where(t => t != null).ToArray();
        if (body != null && hindPaws.Length > 0) {
            float ground = hindPaws.Min(p => p.position.y);
            foreach ((string upper, string lower, string paw) in spec.FrontLegs)
                if (Bone(upper) is Transform u && Bone(paw) is Transform end)
                    Reach(u, end, body.right, ground);
        }

        // 6. The paws stand level with the model.
        foreach (string name in spec.FrontLegs.Select(l => l.paw).Concat(spec.HindPaws))
            if (Bone(name) is Transform t) t.rotation = model.transform.rotation * RestRoot(name);

        // 7. The head and fake arms get back what the animation gave them.
        foreach ((Transform t, Quaternion rotation) in kept) t.rotation = rotation;
    }

    /// <summary>
    /// Turns upper about axis, through its own position, by the smallest angle that brings paw to
    /// height y. A paw that can't reach it goes as near as it can.
    /// </summary>
    static void Reach(Transform upper, Transform paw, Vector3 axis, float y) {
        axis = axis.normalized;
        Vector3 p = paw.position - upper.position;
        Vector3 along = axis * Vector3.Dot(p, axis), across = p - along;
        // Turned by a, the paw's height above upper is along.y + u cos(a) + v sin(a).
        float u = across.y, v = Vector3.Cross(axis, across).y, r = Mathf.Sqrt(u * u + v * v);
        if (r < 1e-5f) return;
        float phi = Mathf.Atan2(v, u);
        float turn = Mathf.Acos(Mathf.Clamp((y - upper.position.y - along.y) / r, -1f, 1f));
        float a = Wrap(phi - turn), b = Wrap(phi + turn);
        upper.rotation = Quaternion.AngleAxis((Mathf.Abs(a) < Mathf.Abs(b) ? a : b) * Mathf.Rad2Deg, axis) * upper.rotation;
    }

    static float Wrap(float radians) => Mathf.Atan2(Mathf.Sin(radians), Mathf.Cos(radians));
}
