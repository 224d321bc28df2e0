/*
 * Checks start-up: the config file the plug-in writes, how it handles edited and stale entries,
 * which suits it registers, and what it logs when the asset bundle is missing or lacks the Coco
 * prefab.
 */
using System.IO;
using ModelReplacement;
using Xunit;

namespace CocoSuit.Tests
{
    public class LoadTests : Host
    {
        [Fact]
        public void LoadWritesTheSettingsAndRegistersBothSuits()
        {
            Load();

            // The file must hold both sections, their defaults, the 0 to 1 range note and the
            // description text.
            string cfg = File.ReadAllText(ConfigFile);
            foreach (string line in new[] { "[Visuals]", "MouthMovesWithVoice = true", "SecondaryMotion = true", "SwayAmount = 0.08",
                         "# Acceptable value range: From 0 to 1", "[Emotes]", "RaiseWhenSitting = true", "AdjustEmoteProps = true",
                         "## Open Coco's mouth while the player is talking in voice chat." })
                Assert.Contains(line, cfg);
            // The suits are registered in this order; only the Coco entry's type is checked.
            Assert.Equal(new[] { "Coco", "Coco suit" }, ModelReplacementAPI.suits.Keys);
            Assert.Equal(typeof(CocoReplacement), ModelReplacementAPI.suits["Coco"]);
            Assert.EndsWith("[Info   :Coco Suit] Coco Suit 1.6.1 loaded", Log.Trim());
        }

        [Fact]
        public void EditedValuesAreReadClampedAndRetiredEntriesDropped()
        {
            WriteConfig("[Visuals]\nMouthMovesWithVoice = false\nSwayAmount = 3\nOldBlink = 2\n[Retired]\nGone = true\n");

            Load();

            // SwayAmount is limited to 0 to 1, so 3 is read and saved as 1; the unknown OldBlink
            // key and the whole Retired section are dropped from the file.
            Assert.False(Plugin.VoiceMouth.Value);
            Assert.Equal(1f, Plugin.SwayAmount.Value);
            string cfg = File.ReadAllText(ConfigFile);
            Assert.Contains("MouthMovesWithVoice = false", cfg);
            Assert.Contains("SwayAmount = 1", cfg);
            Assert.DoesNotContain("OldBlink", cfg);
            Assert.DoesNotContain("Gone", cfg);
        }

        [Fact]
        public void NoBundleBesideTheDllRegistersNoSuit()
        {
            // Given this dll path, the bundle is looked for as coco in the same folder; none is
            // there, so no suit registers.
            Load(Path.Combine(Dir, "CocoSuit.dll"));

            Assert.Contains($"Could not load asset bundle at {Path.Combine(Dir, "coco")}", Log);
            Assert.Empty(ModelReplacementAPI.suits);
        }

        [Fact]
        public void BundleWithoutThePrefabRegistersNoSuit()
        {
            // This bundle file lists only Other.prefab, so looking up the Coco prefab fails.
            File.WriteAllText(Path.Combine(Dir, "coco"), "Assets/Other.prefab\n  Other\n");

            Load(Path.Combine(Dir, "CocoSuit.dll"));

            Assert.Contains("Coco prefab missing from asset bundle", Log);
            Assert.Empty(ModelReplacementAPI.suits);
        }
    }
}
