using System.Collections.Generic;
using UnityEngine;
using ModelReplacement;
using MoreCompany.Cosmetics;

namespace PelroMex;

/// <summary>
/// The one class that touches MoreCompany's types, so the plug-in still loads without MoreCompany.
/// It puts each cosmetic on the model's anchor for its slot.
/// </summary>
static class MoreCompanyBridge {
    /// <summary>
    /// Each placed cosmetic's localScale from before its first placement, so the anchor's scale
    /// never compounds.
    /// </summary>
    static readonly Dictionary<Transform, Vector3> baseScales = new();
    /// <summary>
    /// The next allowed [AnchorDiag] time per cosmetic, and of the next [SceneDump].
    /// </summary>
    static readonly Dictionary<Transform, float> diagNext = new();
    static float dumpNext;

    static List<CosmeticInstance> Spawned(GameObject player) =>
        player.GetComponentInChildren<CosmeticApplication>(true)?.spawnedCosmetics ?? new List<CosmeticInstance>();

    public static void Place(BodyReplacementBase br, Dictionary<int, Transform> anchors) {
        List<CosmeticInstance> cosmetics = Spawned(br.controller.gameObject);
        foreach (CosmeticInstance c in cosmetics) {
            if (c == null) continue;
            int key = (int)c.cosmeticType;
            // A head cosmetic that is a face goes on the face anchor, and is hidden with the face slot.
            if (c.cosmeticType == CosmeticType.HAT && CosmeticTuning.IsFace(c.cosmeticId)) {
                key = CosmeticTuning.FaceKey;
                if (!CosmeticTuning.FaceShown) c.gameObject.SetActive(false);
            }
            // A cosmetic with no anchor keeps the API's placement.
            if (!anchors.TryGetValue(key, out Transform anchor)) continue;
            Transform t = c.transform;
            if (!baseScales.TryGetValue(t, out Vector3 baseScale)) baseScales[t] = baseScale = t.localScale;
            CosmeticTuning.PlaceOne(t, anchor, baseScale);

            if (CosmeticTuning.debugLog.Value && (!diagNext.TryGetValue(t, out float due) || Time.time >= due)) {
                diagNext[t] = Time.time + 2f;
                Plugin.Log.LogInfo($"[AnchorDiag] {c.cosmeticId} ({c.cosmeticType}) on {anchor.name} at {t.position}");
            }
        }

        if (CosmeticTuning.debugLog.Value && br.controller.performingEmote && Time.time >= dumpNext) {
            dumpNext = Time.time + 2f;
            foreach (CosmeticInstance c in cosmetics)
                if (c != null)
                    Plugin.Log.LogInfo($"[SceneDump] {c.cosmeticId} ({c.cosmeticType}) shown {c.gameObject.activeInHierarchy} at {c.transform.position}, parent {(c.transform.parent ? c.transform.parent.name : "-")}");
        }
    }

    // Puts back the first-seen scale of the player's cosmetics and forgets them.
    public static void RestoreScales(GameObject player) {
        foreach (CosmeticInstance c in Spawned(player))
            if (c != null && baseScales.TryGetValue(c.transform, out Vector3 scale)) {
                c.transform.localScale = scale;
                baseScales.Remove(c.transform);
            }
    }
}
