// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering), which no registry serves: the
// scene graph, math, humanoid bones and asset bundle that the plug-in calls, for a host with no
// engine. It renders nothing; the math is handed on to System.Numerics.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Num = System.Numerics;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        Vector3(Num.Vector3 v) : this(v.X, v.Y, v.Z) { }
        internal Num.Vector3 V => new Num.Vector3(x, y, z);
        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float magnitude => V.Length();
        /// <summary>
        /// A zero-length vector gives NaN components here, whereas Unity returns Vector3.zero for a
        /// vector too short to normalize.
        /// </summary>
        public Vector3 normalized => new Vector3(Num.Vector3.Normalize(V));
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.V * b.V);
        public static float Dot(Vector3 a, Vector3 b) => Num.Vector3.Dot(a.V, b.V);
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(Num.Vector3.Cross(a.V, b.V));
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        /// <summary>
        /// A zero normal divides zero by zero and gives NaN here, whereas Unity returns v unchanged
        /// when the normal is too short.
        /// </summary>
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal) => v - normal * (Dot(v, normal) / Dot(normal, normal));
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Num.Vector3.Min(a.V, b.V));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Num.Vector3.Max(a.V, b.V));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.V + b.V);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.V - b.V);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.V * f);
        public static Vector3 operator *(float f, Vector3 a) => a * f;
        public static Vector3 operator /(Vector3 a, float f) => new Vector3(a.V / f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        Quaternion(Num.Quaternion q) : this(q.X, q.Y, q.Z, q.W) { }
        Num.Quaternion Q => new Num.Quaternion(x, y, z, w);
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
        // Unity's Euler order: Z, then X, then Y, which is System.Numerics' roll, pitch, yaw.
        public static Quaternion Euler(float x, float y, float z) =>
            new Quaternion(Num.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));
        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);
        public static Quaternion AngleAxis(float angle, Vector3 axis) =>
            new Quaternion(Num.Quaternion.CreateFromAxisAngle(Num.Vector3.Normalize(axis.V), angle * Mathf.Deg2Rad));
        public static Quaternion Inverse(Quaternion q) => new Quaternion(Num.Quaternion.Inverse(q.Q));
        public static float Angle(Quaternion a, Quaternion b) =>
            2f * Mathf.Acos(Mathf.Min(Math.Abs(Num.Quaternion.Dot(a.Q, b.Q)), 1f)) * Mathf.Rad2Deg;
        // The rotation whose forward is `forward` and whose up leans toward `up`.
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            // A zero forward normalizes to NaN here, so the whole rotation is NaN, whereas Unity
            // logs a message and returns identity. An up parallel to forward also gives a zero
            // cross product and NaN here.
            Num.Vector3 f = Num.Vector3.Normalize(forward.V), r = Num.Vector3.Normalize(Num.Vector3.Cross(up.V, f)), u = Num.Vector3.Cross(f, r);
            return new Quaternion(Num.Quaternion.CreateFromRotationMatrix(new Num.Matrix4x4(
                r.X, r.Y, r.Z, 0f, u.X, u.Y, u.Z, 0f, f.X, f.Y, f.Z, 0f, 0f, 0f, 0f, 1f)));
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.Q * b.Q);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Num.Vector3 r = Num.Vector3.Transform(v.V, q.Q);
            return new Vector3(r.X, r.Y, r.Z);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp(t, 0f, 1f);
        public static float Clamp(float v, float min, float max) => Math.Min(Math.Max(v, min), max);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float v) => Math.Abs(v);
        public static float Exp(float v) => MathF.Exp(v);
        public static float Sqrt(float v) => MathF.Sqrt(v);
        public static float Sin(float v) => MathF.Sin(v);
        public static float Cos(float v) => MathF.Cos(v);
        public static float Acos(float v) => MathF.Acos(v);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    }

    // Set by the host each frame.
    public static class Time
    {
        public static float time, deltaTime;
    }

    public class Object
    {
        static int lastId;
        int id = ++lastId;
        bool destroyed;
        public virtual string name { get; set; }
        public int GetInstanceID() => id;

        // As in Unity, a destroyed object compares equal to null and is false as a bool.
        static bool Dead(Object o) => (object)o == null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : (object)a == b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        // At once, not at the end of the frame: OnDestroy runs on each component, then it is gone.
        public static void Destroy(Object o)
        {
            if (o == null) return;
            if (o is GameObject g)
            {
                foreach (Component c in g.GetComponentsInChildren<Component>(true)) Destroy(c);
                foreach (Transform t in g.GetComponentsInChildren<Transform>(true)) t.gameObject.destroyed = true;
                g.transform.SetParent(null, false);
            }
            else if (o is Component c)
            {
                // OnDestroy is sent here even to a component whose object was never active,
                // whereas Unity sends it only to objects that have been active.
                c.Message("OnDestroy");
                if (!(c is Transform)) c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
        }

        // A deep copy: hierarchy, local pose, active flags, and each component copied member by member.
        public static GameObject Instantiate(GameObject original)
        {
            GameObject copy = Copy(original, null);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static GameObject Copy(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name);
            copy.SetActive(original.activeSelf);
            Transform from = original.transform, to = copy.transform;
            to.SetParent(parent, false);
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            foreach (Component c in original.components)
                if (!(c is Transform))
                {
                    // This is a shallow field copy: a field that points at an object inside the
                    // original hierarchy still points at the original, whereas Unity's Instantiate
                    // points it at the matching copy. No Awake is sent to the clones, unlike Unity
                    // for an active copy.
                    var clone = (Component)c.MemberwiseClone();
                    clone.id = ++lastId;
                    copy.Add(clone);
                }
            foreach (Transform child in from.children) Copy(child.gameObject, to);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public GameObject(string name = "GameObject") { this.name = name; transform = Add(new Transform()); }
        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => this && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here; no OnEnable or OnDisable is sent, as Unity would send.
        /// </summary>
        public void SetActive(bool value) => active = value;

        // Awake runs at once, as Unity does for an active object.
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component c = Add((Component)Activator.CreateInstance(type));
            // Awake is sent even when the object is inactive, whereas Unity waits until the object
            // is first activated. No OnEnable or Start follows.
            c.Message("Awake");
            return c;
        }
        internal T Add<T>(T c) where T : Component { c.gameObject = this; components.Add(c); return c; }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        // Unity's messages (Awake, OnDestroy), found by name whatever their access.
        internal void Message(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => this && enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object { }

    public class Camera : Behaviour { }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        internal Transform() { }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => parentTransform; set => SetParent(value); }
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            // World position and rotation are kept, but localScale is left as it was, whereas
            // Unity also adjusts local scale to keep the world scale.
            if (worldPositionStays) SetPositionAndRotation(p, r);
        }
        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentTransform == null ? inParent : parentTransform.TransformPoint(inParent);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentTransform != null) p = parentTransform.InverseTransformPoint(p);
            Vector3 l = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(l.x / localScale.x, l.y / localScale.y, l.z / localScale.z);
        }
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public void Encapsulate(Bounds b)
        {
            Vector3 min = Vector3.Min(center - size / 2f, b.center - b.size / 2f), max = Vector3.Max(center + size / 2f, b.center + b.size / 2f);
            center = (min + max) / 2f;
            size = max - min;
        }
    }

    // No meshes here: a renderer's bounds are the point where it stands.
    public class Renderer : Component
    {
        public bool enabled = true;
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
    }

    // Unity's numbers; the finger bones (24 to 53) are left out.
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54, LastBone = 55
    }

    public static class HumanTrait
    {
        public static readonly string[] BoneName =
            Enumerable.Range(0, (int)HumanBodyBones.LastBone).Select(i => ((HumanBodyBones)i).ToString()).ToArray();
    }

    public struct HumanBone
    {
        public string humanName, boneName;
    }

    public struct HumanDescription
    {
        public HumanBone[] human;
    }

    public class Avatar : Object
    {
        public bool isHuman;
        public HumanDescription humanDescription;
    }

    public class Animator : Behaviour
    {
        public Avatar avatar;
        public bool isHuman => avatar != null && avatar.isHuman;
        // The transform that the avatar maps to this humanoid bone, found by name in the animator's hierarchy.
        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            if (!isHuman) return null;
            string humanName = HumanTrait.BoneName[(int)bone];
            foreach (HumanBone b in avatar.humanDescription.human)
                if (b.humanName == humanName)
                    return GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == b.boneName);
            return null;
        }
    }

    // Reads the placeholder bundle's text form: `= Name [Name...]` starts a prefab (names sharing a
    // rig), then one transform a line: `name parent x y z [rx ry rz [sx sy sz]] [@HumanName]`.
    public sealed class AssetBundle : Object
    {
        readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            string[] rigs = new string[0];
            Avatar avatar = null;
            var human = new List<HumanBone>();
            foreach (string raw in new StreamReader(stream).ReadToEnd().Split('\n'))
            {
                string[] p = raw.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0 || p[0].StartsWith("#")) continue;
                if (p[0] == "=")
                {
                    rigs = p.Skip(1).ToArray();
                    avatar = new Avatar { isHuman = true };
                    human = new List<HumanBone>();
                    foreach (string rig in rigs) (bundle.prefabs[rig] = new GameObject(rig)).AddComponent<Animator>().avatar = avatar;
                    continue;
                }
                int n = p.Length;
                if (p[n - 1].StartsWith("@"))
                {
                    human.Add(new HumanBone { humanName = p[--n].Substring(1), boneName = p[0] });
                    avatar.humanDescription.human = human.ToArray();
                }
                float F(int i) => float.Parse(p[i], CultureInfo.InvariantCulture);
                foreach (string rig in rigs)
                {
                    Transform root = bundle.prefabs[rig].transform;
                    Transform t = new GameObject(p[0]).transform;
                    t.SetParent(p[1] == "-" ? root : root.GetComponentsInChildren<Transform>(true).First(x => x.name == p[1]), false);
                    t.localPosition = new Vector3(F(2), F(3), F(4));
                    if (n >= 8) t.localRotation = Quaternion.Euler(F(5), F(6), F(7));
                    if (n >= 11) t.localScale = new Vector3(F(8), F(9), F(10));
                }
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => prefabs.TryGetValue(name, out GameObject g) ? g as T : null;
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        // The host's call: the start of one render.
        public static void Render(List<Camera> cameras) => beginContextRendering?.Invoke(default, cameras);
    }
}
