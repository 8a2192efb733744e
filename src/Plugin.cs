/*
 * Plugin.Awake binds every config section and applies the two Harmony patch classes. It then loads
 * the embedded asset bundle and maps configured suit names to model types. Assets loads the bundle
 * from the assembly's embedded resource at most once. QuadrupedSpec holds name lists with no
 * behaviour of its own.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace PelroMex
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("me.swipez.melonloader.morecompany", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "Wee.SelvoRio";
        public const string NAME = "SelvoRio";
        public const string VERSION = "0.7.24";

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// Each row holds the replacement type, the key used in the config entry's name, and the
        /// default comma-separated suit list.
        /// </summary>
        private static readonly (Type type, string key, string defaultSuits)[] Suits =
        {
            (typeof(MRMUSHROOMCHILD), "Mushroom Child", "Mushroom Child"),
            (typeof(MRBABBLONG),      "Babblong",       "Babblong"),
            (typeof(MRABRA),          "Abra",           "Abra"),
            (typeof(MRABSOL),         "Absol",          "Absol"),
            (typeof(MRABSOLSHINY),    "Absol Shiny",    "Absol Shiny"),
            (typeof(MRGOLDENHAMSTER), "Golden Hamster", "Golden Hamster"),
            (typeof(MRRENAMON),       "Renamon",        "Renamon"),
            (typeof(MRSHINX),         "Shinx",          "Shinx"),
            (typeof(MRSHINXSHINY),    "Shinx Shiny",    "Shinx Shiny"),
            (typeof(MRSPOTTEDPUPPY),  "Spotted Puppy",  "Spotted Puppy"),
            (typeof(MRRIKU),          "Riku",           "Riku"),
            (typeof(MRPIGEON),        "Pigeon",         "Pigeon"),
        };

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            CosmeticTuning.Bind(Config);
            QuadrupedPose.Bind(Config);
            HeldOnBack.Bind(Config);
            HideVisor.Bind(Config);
            EyeHeight.Bind(Config);

            // Each patch class gets its own Harmony ID, so the two sets of patches are registered
            // separately.
            new Harmony(GUID + ".eyeheight").PatchAll(typeof(EyeHeightPatches));
            new Harmony(GUID + ".eyedrop").PatchAll(typeof(EyeHeightDropPatch));

            FloorClamp.Bind(Config);
            ItemAnchors.Bind(Config);

            // The bundle is loaded before any suit is registered.
            Assets.PopulateAssets();
            foreach ((Type type, string key, string defaultSuits) in Suits)
            {
                // For example, "Absol, Absol Shiny" registers "Absol" and "Absol Shiny" after
                // Trim. Blank parts are skipped, so an empty setting registers nothing for that
                // model.
                foreach (string suitName in Config.Bind("Suits to Replace Settings", "Suits to enable " + key + " for", defaultSuits, "Comma separated list of suit names that get the " + key + " model.").Value.Split(','))
                    if (!string.IsNullOrWhiteSpace(suitName))
                        ModelReplacementAPI.RegisterSuitModelReplacement(suitName.Trim(), type);
            }

            // The log line reports "MISSING" when the bundle stayed null, for example because the
            // resource was not found.
            Logger.LogInfo($"{NAME} {VERSION} loaded (bundle {(Assets.MainAssetBundle != null ? "ok" : "MISSING")}, {Suits.Length} suits)");
        }
    }

    public static class Assets
    {
        public const string mainAssetBundleName = "zensalorbundle";
        public static AssetBundle MainAssetBundle = null;

        public static void PopulateAssets()
        {
            // Later calls return at once and reuse the bundle that is already loaded.
            if (MainAssetBundle != null) return;
            using (Stream bundle = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(mainAssetBundleName))
            {
                // A missing resource leaves MainAssetBundle null. This message goes to the
                // console, not the BepInEx log.
                if (bundle == null) { Console.WriteLine($"[{Plugin.NAME}] embedded resource {mainAssetBundleName} not found"); return; }
                MainAssetBundle = AssetBundle.LoadFromStream(bundle);
            }
        }
    }

    internal sealed class QuadrupedSpec
    {
        public string[] LockToRest;
        public string[] KeepWorld;
        public string Body;
        public (string, string)[] MirrorCopy;
        public (string upper, string lower, string paw)[] FrontLegs;
        public string[] HindPaws;
    }
}
