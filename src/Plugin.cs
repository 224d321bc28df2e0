/*
 * Acts as the BepInEx entry point. It binds the settings that other classes read, removes orphaned
 * config entries, loads the Coco prefab from an asset bundle next to the plugin assembly, and
 * registers CocoReplacement for each suit name. The static fields are filled in Awake, so they
 * hold meaningful values only after Awake has run. If the bundle or the prefab fails to load,
 * Awake logs an error and returns before registering any suit.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ModelReplacement;
using UnityEngine;

namespace CocoSuit
{
    /// <summary>
    /// ModelReplacementAPI and More_Suits are hard dependencies, so BepInEx won't load this plugin
    /// without them; TooManyEmotes is only a soft dependency.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("x753.More_Suits", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(CocoEmoteProps.TooManyEmotesGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "coco.CocoSuit";
        public const string Name = "Coco Suit";
        public const string Version = "1.6.1";

        /// <summary>
        /// Static so that components created later can log through this plugin's logger.
        /// </summary>
        internal static ManualLogSource Log;
        internal static GameObject CocoPrefab;

        internal static ConfigEntry<bool> VoiceMouth;
        internal static ConfigEntry<bool> SecondaryMotion;
        internal static ConfigEntry<float> SwayAmount;
        internal static ConfigEntry<bool> EmoteHeightFix;
        internal static ConfigEntry<bool> AdjustEmoteProps;

        /// <summary>
        /// Each name is registered separately, and both map to the same replacement type.
        /// </summary>
        private static readonly string[] SuitNames = { "Coco", "Coco suit" };

        private void Awake()
        {
            Log = Logger;

            VoiceMouth = Config.Bind("Visuals", "MouthMovesWithVoice", true, "Open Coco's mouth while the player is talking in voice chat.");
            SecondaryMotion = Config.Bind("Visuals", "SecondaryMotion", true, "Let Coco's tail, wings, head tip and emote ball sway.");
            // CocoSpring reads the value every frame and clamps it again.
            SwayAmount = Config.Bind("Visuals", "SwayAmount", Tuning.SwayAmountDefault, new ConfigDescription("How much Coco's movement swings his tail, wings, head tip and emote ball (0 = barely, 1 = fully floppy). Applies live.", new AcceptableValueRange<float>(0f, 1f)));
            EmoteHeightFix = Config.Bind("Emotes", "RaiseWhenSitting", true, "During emotes, lift Coco's model (not your hitbox) so he sits on chairs and the floor instead of sinking into them.");
            AdjustEmoteProps = Config.Bind("Emotes", "AdjustEmoteProps", true, "Place TooManyEmotes props (instruments, masks, ...) on Coco. Per-prop placement can be tuned in coco.CocoSuit.EmoteProps.json.");
            // Runs after every Bind, so only entries that no current setting claims are still
            // orphaned and get removed.
            DropRetiredSettings();

            // The bundle file is named coco, has no extension, and sits beside the plugin
            // assembly.
            string bundlePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "coco");
            AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);
            if (bundle == null)
            {
                Log.LogError($"Could not load asset bundle at {bundlePath}");
                return;
            }

            // Suits are registered only after this load succeeds.
            CocoPrefab = bundle.LoadAsset<GameObject>("Assets/Coco/Coco.prefab");
            if (CocoPrefab == null)
            {
                Log.LogError("Coco prefab missing from asset bundle");
                return;
            }

            foreach (string name in SuitNames)
            {
                ModelReplacementAPI.RegisterSuitModelReplacement(name, typeof(CocoReplacement));
            }

            Log.LogInfo($"{Name} {Version} loaded");
        }

        // Drop entries that settings of older builds left in the config file.
        private void DropRetiredSettings()
        {
            try
            {
                // The property is read through reflection. If it is missing or has another type,
                // orphans is null and nothing changes.
                var orphans = typeof(ConfigFile)
                    .GetProperty("OrphanedEntries", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
                    ?.GetValue(Config) as System.Collections.Generic.Dictionary<ConfigDefinition, string>;
                if (orphans != null && orphans.Count > 0)
                {
                    // Clearing the dictionary and then saving rewrites the file without those
                    // entries.
                    orphans.Clear();
                    Config.Save();
                }
            }
            catch (Exception e)
            {
                // A failure here is logged at debug level only, and loading carries on.
                Log.LogDebug($"Could not tidy old config entries: {e.Message}");
            }
        }
    }
}
