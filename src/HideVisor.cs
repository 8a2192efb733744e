/*
 * Turns off the renderers of the local player's helmet visor while that player wears a replaced
 * body. It turns them back on when the condition ends. Update hides them, and Restore re-enables
 * exactly the renderers that this instance turned off.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;

namespace PelroMex
{
    // Each body replacement keeps its own instance; it only acts for the LOCAL player's body
    // (what the wearer sees through their own visor), never anyone else's.
    internal sealed class HideVisor
    {
        private static ConfigEntry<bool> enabled;
        public static void Bind(ConfigFile config)
        {
            enabled = config.Bind("Camera", "Hide helmet visor", true,
                "Hide the helmet visor (the gas-mask rim around your first-person view) while you wear one of these suits. Only your own view.");
        }

        private readonly BodyReplacementBase body;
        private Transform visor;
        private Renderer[] renderers;
        /// <summary>
        /// Only renderers this instance disabled are listed here. Restore therefore leaves
        /// renderers that were already off alone.
        /// </summary>
        private readonly List<Renderer> hidden = new List<Renderer>();

        public HideVisor(BodyReplacementBase body) { this.body = body; }

        public void Update()
        {
            PlayerControllerB pc = body.controller;
            // The instance acts only when the setting is on, the owner is alive, and the owner is
            // the local player controller with a visor.
            bool mine = enabled != null && enabled.Value && IsLocalLiving(pc) && pc.localVisor != null;
            if (!mine) { Restore(); return; }

            // The old visor's renderers are restored before the new visor's renderers are cached.
            // The cache includes inactive children.
            if (visor != pc.localVisor)           // (re)grabbed the visor - start over
            {
                Restore();
                visor = pc.localVisor;
                renderers = visor.GetComponentsInChildren<Renderer>(true);
            }
            // This runs every call, so a renderer that was re-enabled elsewhere is turned off
            // again on the next Update.
            foreach (Renderer r in renderers)
                if (r != null && r.enabled) { r.enabled = false; hidden.Add(r); }
        }

        // True for the local player controller while it is alive. EyeHeight uses the same test.
        internal static bool IsLocalLiving(PlayerControllerB pc)
        {
            return pc != null && !pc.isPlayerDead
                && GameNetworkManager.Instance != null && pc == GameNetworkManager.Instance.localPlayerController;
        }

        public void Restore()
        {
            foreach (Renderer r in hidden) if (r != null) r.enabled = true;
            // Clearing the list makes repeated Restore calls do nothing.
            hidden.Clear();
        }
    }
}
