/*
 * Lowers the local player's first-person eye to the worn model's eyes. The constructor measures the
 * drop once. Update makes this instance the active one while its wearer is the local, living player,
 * and the LateUpdate postfix then lowers the camera container by the drop each frame. Restore puts the
 * container back. The KillPlayer prefix restores at once, so the death view starts from the vanilla eye.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace PelroMex
{
    internal sealed class EyeHeight
    {
        private static ConfigEntry<bool> enabled;
        public static void Bind(ConfigFile config)
        {
            enabled = config.Bind("Camera", "Match eye height", true,
                "Lower your first-person view to the model's eyes while you wear one of these suits. Only your own view.");
        }

        /// <summary>
        /// The one instance whose drop is applied, or null.
        /// </summary>
        internal static EyeHeight active;

        private readonly BodyReplacementBase body;
        private readonly float drop;
        /// <summary>
        /// The camera container's local position from before it was lowered. Null while it is not.
        /// </summary>
        private Vector3? vanilla;

        internal PlayerControllerB player => body.controller;

        // How far the camera container stands above the model's head. A model with no Head bone has
        // no drop.
        public EyeHeight(BodyReplacementBase body, GameObject model)
        {
            this.body = body;
            Animator anim = model.GetComponentInChildren<Animator>();
            Transform head = anim != null && anim.isHuman ? anim.GetBoneTransform(HumanBodyBones.Head) : null;
            PlayerControllerB pc = body.controller;
            if (head == null || pc == null || pc.cameraContainerTransform == null) return;
            drop = Mathf.Max(0f, pc.cameraContainerTransform.position.y - head.position.y);
        }

        public void Update()
        {
            // The same test as HideVisor: the setting is on and the wearer is the local, living player.
            if (enabled != null && enabled.Value && HideVisor.IsLocalLiving(body.controller)) active = this; else Restore();
        }

        internal void Lower()
        {
            Transform container = body.controller.cameraContainerTransform;
            if (!vanilla.HasValue) vanilla = container.localPosition;
            container.localPosition = vanilla.Value;
            container.position -= Vector3.up * drop;
        }

        public void Restore()
        {
            if (active != this) return;
            if (vanilla.HasValue) body.controller.cameraContainerTransform.localPosition = vanilla.Value;
            vanilla = null;
            active = null;
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.LateUpdate))]
    internal static class EyeHeightPatches
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance)
        {
            if (EyeHeight.active != null && EyeHeight.active.player == __instance) EyeHeight.active.Lower();
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
    internal static class EyeHeightDropPatch
    {
        [HarmonyPrefix]
        private static void Prefix(PlayerControllerB __instance)
        {
            if (EyeHeight.active != null && EyeHeight.active.player == __instance) EyeHeight.active.Restore();
        }
    }
}
