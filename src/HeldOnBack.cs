/*
 * Carries the item that a four-legged model's player holds on the model's back, instead of in a
 * front paw that walks. Register records each body's Cosmetic_Held joint and subscribes Place to the
 * render pipeline once. From then on, Place runs before every render, after the game has put the
 * item in the paw, and moves the item onto the joint with its item's own offsets.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using UnityEngine.Rendering;

namespace PelroMex
{
    internal static class HeldOnBack
    {
        private static ConfigEntry<bool> enabled;
        /// <summary>
        /// Holds one entry per registered body. Destroyed bodies are dropped on the next Register.
        /// </summary>
        private static readonly List<Entry> bodies = new List<Entry>();
        private static bool subscribed;

        private class Entry
        {
            public BodyReplacementBase body;
            public Transform joint;        // Cosmetic_Held
        }

        public static void Bind(ConfigFile config)
        {
            enabled = config.Bind("Body", "Carry held items on the back", true,
                "Carry the held item on a four-legged model's back instead of in its front paw.");
        }

        public static void Register(BodyReplacementBase body, GameObject model)
        {
            // Registering again replaces the body's entry, so a rebuilt rig's joint is followed.
            bodies.RemoveAll(b => b.body == null || b.body == body);
            var e = new Entry { body = body };
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                if (t.name == "Cosmetic_Held") { e.joint = t; break; }
            // A model without the joint is not tracked.
            if (e.joint == null) return;
            bodies.Add(e);
            if (!subscribed) { RenderPipelineManager.beginContextRendering += Place; subscribed = true; }
        }

        private static void Place(ScriptableRenderContext ctx, List<Camera> cams)
        {
            if (!enabled.Value) return;
            foreach (Entry e in bodies)
            {
                if (e.body == null || !e.body.isActiveAndEnabled || e.body.controller == null) continue;
                PlayerControllerB pc = e.body.controller;
                GrabbableObject held = pc.currentlyHeldObjectServer;
                if (held == null || held.playerHeldBy != pc || held.itemProperties == null) continue;
                held.transform.rotation = e.joint.rotation * Quaternion.Euler(held.itemProperties.rotationOffset);
                held.transform.position = e.joint.position + e.joint.rotation * held.itemProperties.positionOffset;
            }
        }
    }
}
