/*
 * Moves the carried jetpack's back part and the worn belt bag onto anchor bones of the replacement
 * model. Register records each body's anchor bones and subscribes Place to the render pipeline
 * once. From then on, Place runs before every render. It rewrites the items' rotation, position
 * and scale from the anchor bones. It stores each item's first-seen scale in scaled, and restores
 * that scale once the item is no longer placed in a pass.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using UnityEngine.Rendering;

namespace PelroMex
{
    internal static class ItemAnchors
    {
        // A held jetpack's back part mounts on the model's jetpack bone; a worn belt bag on its own
        // bone. Placement happens at the start of each render, after the game has positioned the items.
        // We keep the item's own mount rotation, move it onto the model bone, and grant the bone's
        // local scale to the item as an axis-space scale.
        private static readonly Quaternion BlenderToUnity = Quaternion.Euler(270f, 0f, 0f);
        /// <summary>
        /// Holds one entry per registered body. Bodies that have been destroyed are removed during
        /// Place.
        /// </summary>
        private static readonly List<Entry> bodies = new List<Entry>();
        /// <summary>
        /// Maps each moved item to its localScale from before its first placement, so the scaling
        /// never compounds across frames.
        /// </summary>
        private static readonly Dictionary<Transform, Vector3> scaled = new Dictionary<Transform, Vector3>();
        /// <summary>
        /// Collects the items placed during the current Place pass. It is compared against scaled
        /// to find items to restore.
        /// </summary>
        private static readonly HashSet<Transform> placed = new HashSet<Transform>();
        private static readonly List<Transform> drop = new List<Transform>();
        /// <summary>
        /// Holds the next allowed log time for each diagnostic label, giving at most one line per
        /// label every 2 s.
        /// </summary>
        private static readonly Dictionary<string, float> diagNext = new Dictionary<string, float>();
        private static ConfigEntry<bool> diag;
        /// <summary>
        /// Once set, later exceptions in Place are swallowed silently.
        /// </summary>
        private static bool logged;
        private static float bagStateAt;
        private static bool subscribed;

        private class Entry
        {
            public BodyReplacementBase body;
            public Transform jetpack;      // Cosmetic_Jetpack
            public Transform beltBag;      // Cosmetic_BeltBag
            /// <summary>
            /// Looked up lazily on the first worn belt bag and then reused.
            /// </summary>
            public Transform vanillaSpine; // the vanilla player model's "spine" bone
        }

        public static void Bind(ConfigFile config)
        {
            diag = config.Bind("Debug", "Item anchor diagnostics", false,
                "Log every 2 s where the worn belt bag / held jetpack really is (size + centre in the anchor's bone frame, model units).");
        }

        // Size and centre of a placed item in MODEL units: the renderers' world bounds,
        // read in the anchor parent's frame, divided by the bone's scale.
        private static void Diag(string what, Transform item, Transform anchor, float s)
        {
            if (diag == null || !diag.Value) return;
            // Each label logs at most once every 2 s, and the first call logs at once.
            if (!diagNext.TryGetValue(what, out float due) || Time.time >= due) diagNext[what] = Time.time + 2f; else return;
            Renderer[] rs = item.GetComponentsInChildren<Renderer>();
            if (rs.Length == 0) return;
            Bounds b = rs[0].bounds;
            // The bounds start from the first renderer even if it is disabled, then grow over
            // every enabled one.
            foreach (Renderer r in rs) if (r.enabled) b.Encapsulate(r.bounds);
            Transform parent = anchor.parent;
            // Only the x component of the parent's lossy scale is used, as a uniform factor to
            // convert world sizes into model units.
            float scl = parent.lossyScale.x;
            Vector3 localCenter = parent.InverseTransformPoint(b.center);
            Plugin.Log.LogInfo(
                $"[ItemDiag] {what}: bounds size {b.size / scl} (model units), centre in {parent.name} frame {localCenter}; anchor localScale {anchor.localScale} (s={s:F3}); " +
                $"item lossy {item.lossyScale.x:F3}, parent {(item.parent ? item.parent.name : "-")}; bone lossy {scl:F4}; renderers {rs.Length}");
        }

        public static void Register(BodyReplacementBase body, GameObject model)
        {
            // Drops destroyed bodies and any earlier entry for this body, so registering again
            // replaces the entry instead of duplicating it.
            bodies.RemoveAll(b => b.body == null || b.body == body);
            var e = new Entry { body = body };
            // Inactive children are searched too. If a name appears twice, the last match wins.
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "Cosmetic_Jetpack")  e.jetpack = t;
                else if (t.name == "Cosmetic_BeltBag") e.beltBag = t;
            }
            // A model with neither anchor is not tracked. Any earlier entry for the same body has
            // already been removed above.
            if (e.jetpack == null && e.beltBag == null) return;
            bodies.Add(e);
            // The handler is attached once for all bodies.
            if (!subscribed) { RenderPipelineManager.beginContextRendering += Place; subscribed = true; }
        }

        // The belt bag that is physically parented to this body's belt bag offset. The item slot alone is
        // ambiguous when a player is carrying another belt bag in their hand or inventory.
        private static BeltBagItem WornBag(PlayerControllerB pc)
        {
            Transform offset = pc.lowerTorsoCostumeContainerBeltBagOffset;
            if (offset == null) return null;

            // The utility slot is checked first, then the normal slots. A bag counts only if its
            // parentObject is this player's belt bag offset.
            if (pc.ItemOnlySlot is BeltBagItem onlySlot && onlySlot != null
                && onlySlot.parentObject == offset)
                return onlySlot;

            if (pc.ItemSlots != null)
                foreach (GrabbableObject held in pc.ItemSlots)
                    if (held is BeltBagItem bag && bag != null && bag.parentObject == offset)
                        return bag;

            return null;
        }

        private static void BagState(PlayerControllerB pc)
        {
            // Logs at most every 2 s. The timer is reset only when a bag is found.
            if (Time.time < bagStateAt) return;
            BeltBagItem bag = pc.ItemOnlySlot as BeltBagItem;
            string source = "utility";
            if (bag == null && pc.ItemSlots != null)
                for (int i = 0; i < pc.ItemSlots.Length; i++)
                    if (pc.ItemSlots[i] is BeltBagItem b) { bag = b; source = "slot " + i; break; }
            if (bag == null) return;
            bagStateAt = Time.time + 2f;
            Plugin.Log.LogInfo($"[ItemDiag] belt bag state: {source}; isPocketed {bag.isPocketed}; isHeld {bag.isHeld}; parentObject {(bag.parentObject ? bag.parentObject.name : "null")}; heldBy {(bag.playerHeldBy ? bag.playerHeldBy.playerUsername : "-")}; worn {(bag.parentObject != null && bag.parentObject == pc.lowerTorsoCostumeContainerBeltBagOffset)}");
        }

        /// <summary>
        /// Averages the three components. For example, (1, 1.2, 0.8) gives 1.0, which is used only
        /// in diagnostics.
        /// </summary>
        private static float Scale(Transform t) { Vector3 s = t.localScale; return (s.x + s.y + s.z) / 3f; }

        // Blender bone space swaps Y and Z relative to the item's own space.
        private static Vector3 ScaleInR(Transform t)
        {
            Vector3 s = t.localScale;
            // For example, (1, 2, 3) becomes (1, 3, 2).
            return new Vector3(s.x, s.z, s.y);
        }

        // Length of each of q's local axes after scaling by sR.
        private static Vector3 AxisScale(Vector3 sR, Quaternion q)
        {
            // With identity q the result is sR's absolute components. If q turns the item's right
            // axis onto up, then x takes the value of sR.y.
            return new Vector3(
                Vector3.Scale(sR, q * Vector3.right).magnitude,
                Vector3.Scale(sR, q * Vector3.up).magnitude,
                Vector3.Scale(sR, q * Vector3.forward).magnitude);
        }

        private static void Place(ScriptableRenderContext ctx, List<Camera> cams)
        {
            // Placed is rebuilt from empty on every render pass.
            placed.Clear();

            // Walks backwards so that RemoveAt does not skip the next entry.
            for (int i = bodies.Count - 1; i >= 0; i--)
            {
                Entry e = bodies[i];
                if (e.body == null) { bodies.RemoveAt(i); continue; }
                try
                {
                    PlayerControllerB pc = e.body.controller;
                    if (!e.body.isActiveAndEnabled || pc == null) continue;

                    // Jetpack: the held JetpackItem's own mount data places its back part around the
                    // model's jetpack bone, keeping rotation and offset while granting the bone scale.
                    if (e.jetpack != null && e.jetpack.gameObject.activeInHierarchy
                        && pc.currentlyHeldObjectServer is JetpackItem held
                        && held != null && held.backPart != null && held.playerHeldBy == pc)
                    {
                        float s = Scale(e.jetpack);
                        Vector3 sR = ScaleInR(e.jetpack);
                        // The Euler(270, 0, 0) correction is applied on the bone side before the
                        // item's own mount rotation.
                        Quaternion newRot = e.jetpack.rotation * BlenderToUnity;
                        Quaternion itemRot = Quaternion.Euler(held.backPartRotationOffset);
                        // Remember must run before localScale changes, or the already-scaled value
                        // would be stored as the original.
                        Remember(held.backPart);
                        held.backPart.rotation = newRot * itemRot;
                        // The mount offset is stretched by the bone's swapped-axis scale and then
                        // rotated into the bone frame. For example, an sR of (2, 2, 2) doubles the
                        // offset.
                        held.backPart.position = e.jetpack.position + newRot * Vector3.Scale(sR, held.backPartPositionOffset);
                        // For example, a stored scale of (1, 1, 1), an sR of (2, 2, 2) and any
                        // rotation give (2, 2, 2).
                        held.backPart.localScale = Vector3.Scale(scaled[held.backPart], AxisScale(sR, itemRot));
                        placed.Add(held.backPart);
                        Diag("jetpack back part", held.backPart, e.jetpack, s);
                    }

                    // Belt bag: the worn offset and the item's own offset are taken relative to the vanilla
                    // spine, then reapplied around the model's belt bag bone.
                    BeltBagItem worn = WornBag(pc);
                    if (diag != null && diag.Value) BagState(pc);
                    if (e.beltBag != null && e.beltBag.gameObject.activeInHierarchy && worn != null && worn.itemProperties != null)
                    {
                        if (e.vanillaSpine == null)
                            foreach (Transform b in pc.thisPlayerModel.bones)
                                if (b != null && b.name == "spine") { e.vanillaSpine = b; break; }
                        if (e.vanillaSpine != null)
                        {
                            float s = Scale(e.beltBag);
                            Vector3 sR = ScaleInR(e.beltBag);
                            Quaternion newRot = e.beltBag.rotation * BlenderToUnity;
                            Transform parent = pc.lowerTorsoCostumeContainerBeltBagOffset;
                            Transform spine = e.vanillaSpine;

                            Quaternion inverseSpine = Quaternion.Inverse(spine.rotation);
                            // This is the belt bag offset's rotation expressed relative to the
                            // vanilla spine.
                            Quaternion wornRot = inverseSpine * parent.rotation;
                            Quaternion itemRot = wornRot * Quaternion.Euler(worn.itemProperties.rotationOffset);

                            // The offset's position relative to the spine is read in spine space,
                            // scaled by the bone, then rotated into the model bone's frame.
                            Vector3 spineLocalSlot = newRot * Vector3.Scale(sR, inverseSpine * (parent.position - spine.position));
                            Vector3 wornSlot = wornRot * worn.itemProperties.positionOffset;
                            // The final position is the bone position plus the scaled slot offset
                            // plus the item's own scaled position offset.
                            Vector3 itemPosition = e.beltBag.position + spineLocalSlot
                                + newRot * Vector3.Scale(sR, wornSlot);

                            Remember(worn.transform);
                            worn.transform.rotation = newRot * itemRot;
                            worn.transform.position = itemPosition;
                            worn.transform.localScale = Vector3.Scale(scaled[worn.transform], AxisScale(sR, itemRot));
                            placed.Add(worn.transform);
                            Diag("belt bag", worn.transform, e.beltBag, s);
                        }
                    }
                }
                catch (System.Exception ex) { if (!logged) { logged = true; Plugin.Log.LogWarning($"ItemAnchors (skipped a frame): {ex.Message}"); } }
            }

            // Every Add follows a Remember, so placed is a subset of scaled's keys. Equal counts
            // therefore mean nothing needs restoring.
            if (scaled.Count == placed.Count) return;

            drop.Clear();
            foreach (KeyValuePair<Transform, Vector3> kv in scaled)
                if (!placed.Contains(kv.Key)) { if (kv.Key != null) kv.Key.localScale = kv.Value; drop.Add(kv.Key); }
            foreach (Transform t in drop) scaled.Remove(t);
        }

        private static void Remember(Transform t)
        {
            // Only the first value is kept, so later frames never overwrite it with a scaled
            // value.
            if (!scaled.ContainsKey(t)) scaled[t] = t.localScale;
        }
    }
}
