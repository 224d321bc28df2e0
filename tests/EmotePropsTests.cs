/*
 * Exercises the emote-prop adjuster. Each test loads the plug-in with TooManyEmotes listed or not,
 * spawns a player with an EmoteProps transform, adds props under it, puts on the Coco suit and
 * steps the engine. Props are expected to be wrapped in a CocoPropAnchor transform, given an
 * anchor that is reported in the log, and shifted from the player's rig onto Coco's bones. Spawn
 * must run before Prop, Rig or Anchor, because they use the player and emoteProps fields it sets.
 */
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace CocoSuit.Tests
{
    public class EmotePropsTests : Host
    {
        private const string TooManyEmotes = "FlipMods.TooManyEmotes";
        private PlayerControllerB player;
        private Transform emoteProps;

        /// <summary>
        /// The settings test reads and rewrites this JSON file between props, and the theory checks
        /// that it is never created.
        /// </summary>
        private static string SettingsFile => Path.Combine(BepInEx.Paths.ConfigPath, "coco.CocoSuit.EmoteProps.json");

        /// <summary>TooManyEmotes' part: a player with an "EmoteProps" transform; the plug-in
        /// loaded with TooManyEmotes listed.</summary>
        private void Spawn(string config = null, params string[] loaded)
        {
            // The config is written before Load so it is read at start-up; when no ids are given,
            // TooManyEmotes is the one listed as loaded.
            if (config != null) WriteConfig(config);
            Load(null, loaded.Length > 0 ? loaded : new[] { TooManyEmotes });
            player = PlayerControllerB.Spawn();
            emoteProps = new GameObject("EmoteProps").transform;
            // worldPositionStays false puts EmoteProps at the player's origin; every prop made by
            // Prop hangs under it.
            emoteProps.SetParent(player.transform, false);
        }

        private Transform Prop(string name, Vector3 at, float size = 0.3f)
        {
            Transform prop = new GameObject(name).transform;
            prop.SetParent(emoteProps, false);
            prop.position = at;
            // The local bounds are a cube of side size centred on the prop's origin; the chair
            // uses 0.5 and the rest use the 0.3 default.
            prop.gameObject.AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, Vector3.one * size);
            return prop;
        }

        private Transform Rig(string name) => Find(player.gameObject, name);
        private Transform Coco(HumanBodyBones bone) => Model(player).GetComponent<Animator>().GetBoneTransform(bone);
        /// <summary>
        /// Reads the latest log line for that prop name, so a line like "Emote prop cup: ... -&gt;
        /// RightHand" yields "RightHand", the text after the first arrow.
        /// </summary>
        private string Anchor(string key) => Log.Split('\n').Last(l => l.Contains($"Emote prop {key}: ")).Split(" -> ")[1].Trim();
        /// <summary>
        /// Passes when the points are under 1e-4 apart, which absorbs float drift from reparenting.
        /// </summary>
        private static void AssertNear(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-4f, $"{expected} != {actual}");

        [Fact]
        public void PropsAreWrappedClassifiedOnTheirThirdFrameAndMovedToCocosBody()
        {
            Spawn();
            Transform guitar = Prop("guitar_prop(Clone)", Rig("hand.L").position);
            Transform cup = Prop("cup(Clone)", Rig("hand.R").position + new Vector3(0f, 0f, 0.2f));
            Transform chair = Prop("old_chair.prop(Clone)", new Vector3(0f, 0.25f, -0.3f), 0.5f);
            Transform hat = Prop("hat(Clone)", new Vector3(0f, 1.9f, 0f));
            Transform jug = Prop("jug_prop(Clone)", Rig("spine.004").position + new Vector3(0f, 0.1f, 0.15f));
            // Positions are taken before the suit goes on, so each expected place below is this
            // value plus that anchor's shift.
            Vector3[] before = new[] { guitar, cup, chair, hat, jug }.Select(p => p.position).ToArray();
            player.WearSuit("Coco");

            // After three frames every prop is already wrapped but nothing is logged yet; the next
            // step writes the anchor lines.
            Play(3f * Frame);
            Assert.All(new[] { guitar, cup, chair, hat, jug }, p => Assert.Equal("CocoPropAnchor", p.parent.name));
            Assert.DoesNotContain("Emote prop", Log);
            Engine.Step(Frame);

            // The chair and hat get None and stay where they were, while the jug reports Mouth
            // marked (override).
            Assert.Equal(new[] { "LeftHand", "RightHand", "None", "None", "Mouth (override)" },
                new[] { "guitar_prop", "cup", "old_chair.prop", "hat", "jug_prop" }.Select(Anchor));
            // The guitar moves by the gap between Coco's left middle proximal bone and the rig's
            // hand.L, plus (0, 0.15, 0.2); the cup gets the right-hand gap with no extra offset.
            AssertNear(before[0] + Coco(HumanBodyBones.LeftMiddleProximal).position - Rig("hand.L").position + new Vector3(0f, 0.15f, 0.2f), guitar.position);
            AssertNear(before[1] + Coco(HumanBodyBones.RightMiddleProximal).position - Rig("hand.R").position, cup.position);
            AssertNear(before[2], chair.position);
            AssertNear(before[3], hat.position);
            // The mouth point is Coco's head plus (0, 0.16, 0.47) on one body and spine.004 plus
            // (0, 0.12, 0.13) on the rig; the jug moves by their difference.
            Vector3 mouthShift = Coco(HumanBodyBones.Head).position + new Vector3(0f, 0.16f, 0.47f) - Rig("spine.004").position - new Vector3(0f, 0.12f, 0.13f);
            AssertNear(before[4] + mouthShift, jug.position);
        }

        [Fact]
        public void TheSettingsFileIsWrittenWithTheKnownPropsAndAnEditIsUsedForTheNextProp()
        {
            Spawn();
            Transform first = Prop("guitar_prop(Clone)", Rig("hand.L").position);
            player.WearSuit("Coco");
            Play(0.1f);

            string written = File.ReadAllText(SettingsFile);
            JArray known = (JArray)JObject.Parse(written)["props"];
            // Wearing the suit writes 27 built-in entries, with jug_prop listed as Mouth.
            Assert.Equal(27, known.Count);
            Assert.Equal("Mouth", (string)known.Single(p => (string)p["name"] == "jug_prop")["anchor"]);

            // Pins guitar_prop to Ground; only props that appear after this edit are expected to
            // use it.
            File.WriteAllText(SettingsFile, "{\"props\":[{\"name\":\"guitar_prop\",\"anchor\":\"Ground\"}]}");
            Vector3 at = Rig("hand.L").position;
            Transform second = Prop("guitar_prop 2(Clone)", at);
            Play(0.1f);
            Assert.Equal("Ground (override)", Anchor("guitar_prop"));
            // Ground pulls the prop toward the player's origin by 0.44, so a prop 1 unit away ends
            // 0.44 away.
            AssertNear(player.transform.position + (at - player.transform.position) * 0.44f, second.position);

            // Unparsable JSON logs a warning, and the last good settings stay in use, so the third
            // prop lands where the second did.
            File.WriteAllText(SettingsFile, "{\"props\": [ not json");
            Transform third = Prop("guitar_prop(Clone)", at);
            Play(0.1f);
            Assert.Contains($"[Warning:Coco Suit] Could not read {SettingsFile}", Log);
            AssertNear(second.position, third.position);
            Assert.Equal(Vector3.one * 0.44f, third.parent.localScale);
            // The first wrapper keeps scale 1, so an edit never reaches props that were already
            // wrapped.
            Assert.Equal(Vector3.one, first.parent.localScale);
        }

        [Fact]
        public void APropIsReleasedWhenDestroyedDeactivatedOrTakenOutOfItsWrapper()
        {
            Spawn();
            Transform gone = Prop("a(Clone)", Vector3.up), hidden = Prop("b(Clone)", Vector3.up), taken = Prop("c(Clone)", Vector3.up);
            player.WearSuit("Coco");
            Play(0.1f);

            // A prop leaves in three ways: destroyed, deactivated, or moved to another parent; two
            // frames are enough for each wrapper to go.
            Object.Destroy(gone.gameObject);
            hidden.gameObject.SetActive(false);
            taken.SetParent(player.transform, true);
            Play(2f * Frame);

            Assert.DoesNotContain(emoteProps.GetComponentsInChildren<Transform>(true), t => t.name == "CocoPropAnchor");
            // The deactivated prop is handed back to EmoteProps, while the moved one keeps the
            // parent it was given.
            Assert.Same(emoteProps, hidden.parent);
            Assert.Same(player.transform, taken.parent);
        }

        [Fact]
        public void WhenCocoGoesEveryPropGoesBackUnderEmoteProps()
        {
            Spawn();
            Transform[] props = { Prop("guitar_prop(Clone)", Rig("hand.L").position), Prop("jug_prop(Clone)", Vector3.up) };
            player.WearSuit("Coco");
            Play(0.1f);

            player.WearSuit("Orange suit");
            Engine.Step(Frame);

            // One step after the suit changes, every prop is directly under EmoteProps again.
            Assert.All(props, p => Assert.Same(emoteProps, p.parent));
            Assert.DoesNotContain(emoteProps.GetComponentsInChildren<Transform>(true), t => t.name == "CocoPropAnchor");
        }

        [Theory]
        [InlineData(null, "meow.ModelReplacementAPI")]
        [InlineData("[Emotes]\nAdjustEmoteProps = false\n", TooManyEmotes)]
        public void NoPropsAreAdjustedWithoutTooManyEmotesOrWithTheSettingOff(string config, string loaded)
        {
            Spawn(config, loaded);
            player.WearSuit("Coco");
            Play(0.1f);

            // With TooManyEmotes not listed as loaded, or with AdjustEmoteProps false, no
            // CocoEmoteProps is added and no settings file is written.
            Assert.Null(Model(player).GetComponent<CocoEmoteProps>());
            Assert.False(File.Exists(SettingsFile));
        }
    }
}
