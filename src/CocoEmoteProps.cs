using BepInEx;
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace CocoSuit
{
    // Emote props follow the player's hands, so on Coco they hang away from her hands. Edits to
    // BepInEx/config/coco.CocoSuit.EmoteProps.json are picked up when the next prop is classified,
    // and each classification is logged at debug level.
    //
    // Anchors: Mouth/Face/LeftHand/RightHand move the prop by how far Coco's body part sits from the
    // human one. Offsets are in metres, local to the player, and rotation is in degrees. `parts`
    // attaches child transforms of a prop to their own anchor. Ground scales the prop about the
    // player's feet.
    [DefaultExecutionOrder(10001)]
    public class CocoEmoteProps : MonoBehaviour
    {
        /// <summary>
        /// These are head-space points in metres, turned by Coco's head. With both heads at the
        /// same place and rotation, the mouth shift is (0, 0.04, 0.34) in head space.
        /// </summary>
        private static readonly Vector3 HumanMouth = new Vector3(0f, 0.12f, 0.13f), CocoMouth = new Vector3(0f, 0.16f, 0.47f);
        private static readonly Vector3 HumanFace = new Vector3(0f, 0.20f, 0.15f), CocoFace = new Vector3(0f, 0.44f, 0.48f);

        /// <summary>
        /// Used only when the settings file has no entry for a name, or a neutral one. Names must
        /// be unique, or building this dictionary throws when the type loads.
        /// </summary>
        private static readonly Dictionary<string, PropSetting> BuiltIn = new[] {
            // Mouth-held instruments.
            P("jug_prop", "Mouth"),
            P("travelers.harmonica.prop", "Mouth"),
            P("travelers.flute.prop", "Mouth"),
            P("banjo_prop", "Auto", new[] { 0f, 0.05f, 0.20f }),
            P("guitar_prop", "Auto", new[] { 0f, 0.15f, 0.20f }),
            P("fiddle_prop", "Auto", new[] { 0f, 0f, 0.12f }),
            P("travelers.piano.prop", "None", parts: new[] { Part("NomaiMask", "Face") }),
            P("travelers.bow.prop", "None", new[] { 0f, 0f, 0.5f }),
            P("travelers.drums.prop", "None",
                parts: new[] { Part("Chert_DrumStick_Geo1", "LeftHand") }),
        }.ToDictionary(p => p.name);

        public const string TooManyEmotesGuid = "FlipMods.TooManyEmotes";

        /// <summary>
        /// Ground props are drawn at 0.44 of their size about the player's feet.
        /// </summary>
        private const float GroundScale = 0.44f;
        /// <summary>
        /// The counter is raised before the check, so classification happens on the third
        /// LateUpdate after wrapping.
        /// </summary>
        private const int SettleFrames = 3;
        /// <summary>
        /// The greatest distance in metres from a prop's bounds to a hand bone for the prop to
        /// count as held.
        /// </summary>
        private const float HandReach = 0.25f;
        /// <summary>
        /// A prop whose bounds reach lower than this above the feet counts as resting on the floor
        /// and never follows a hand.
        /// </summary>
        private const float FloorTolerance = 0.15f;

        /// <summary>
        /// Name prefixes matched by PropKey, and the entries written to a new settings file.
        /// </summary>
        private static readonly string[] KnownProps = {
            "afk.prop", "banjo_prop", "baseball_bat.prop", "cheer_up.prop", "dumbbell.prop",
            "fiddle_prop", "gamepad.prop", "guitar_prop", "jar_of_dirt.prop", "jug_prop", "junk_food.prop",
            "old_chair.prop", "paddle.prop", "perfect_score.prop", "planetary_vibes.prop", "red_card.prop",
            "sexy_saxophone.epic_sax.prop", "sexy_saxophone.sexy_sax.prop", "snake_summoner.prop",
            "travelers.banjo.prop", "travelers.bow.prop", "travelers.drums.prop", "travelers.flute.prop",
            "travelers.harmonica.prop", "travelers.piano.prop", "travelers.whistle.prop", "trombone.prop",
        };

        private static PropSetting P(string name, string anchor = "Auto", float[] offset = null, params PartSetting[] parts)
            => new PropSetting { name = name, anchor = anchor, offset = offset ?? new float[3], parts = parts };

        private static PartSetting Part(string name, string anchor, float[] offset = null)
            => new PartSetting { name = name, anchor = anchor, offset = offset ?? new float[3] };

        [Serializable] public class PropSetting
        {
            public string name;
            // Auto | LeftHand | RightHand | Mouth | Face | Ground | None
            public string anchor = "Auto";
            public float scale = 1f;
            public float[] offset = new float[3];
            public float[] rotation = new float[3];
            public PartSetting[] parts = Array.Empty<PartSetting>();

            // An entry with nothing to offer reads the same as having no entry at all, so the
            // built-in setting for its name applies.
            public bool IsNeutral => (anchor ?? "Auto").Equals("Auto", StringComparison.OrdinalIgnoreCase)
                && scale == 1f && V(offset) == Vector3.zero && V(rotation) == Vector3.zero
                && (parts == null || parts.Length == 0);
        }

        [Serializable] public class PartSetting
        {
            public string name;
            public string anchor = "None";
            public float[] offset = new float[3];
        }

        /// <summary>
        /// JsonUtility cannot read or write a bare top-level array, so the list sits inside an
        /// object.
        /// </summary>
        [Serializable] private class PropSettings { public PropSetting[] props; }

        private class Tracked
        {
            public Transform prop, wrapper;
            public string name;
            public int frames;
            /// <summary>
            /// Starts as Auto, the enum's zero value. Classify never leaves it Auto, so each prop
            /// is classified once.
            /// </summary>
            public Anchor anchor;
            // Parts below a prop that follow an anchor of their own: see UpdatePart.
            public List<TrackedPart> parts = new List<TrackedPart>();
            public PropSetting setting;
        }

        private class TrackedPart
        {
            public Transform t;
            public Anchor anchor;
            public Vector3 offset;
            public Vector3 lastSet, lastDelta;
            public bool applied;
        }

        /// <summary>
        /// Auto must stay first so that a new Tracked counts as unclassified.
        /// </summary>
        private enum Anchor { Auto, LeftHand, RightHand, Mouth, Face, Ground, None }

        private PlayerControllerB player;
        private Animator coco;
        private Transform propsParent;
        private Animator human;
        private float nextSearch;
        private readonly Dictionary<Transform, Tracked> tracked = new Dictionary<Transform, Tracked>();
        /// <summary>
        /// Changes are collected first because Wrap moves children out of propsParent and Unwrap
        /// removes dictionary entries, and neither may happen while they are being enumerated.
        /// </summary>
        private readonly List<Transform> scratch = new List<Transform>();

        private static string SettingsPath
            => Path.Combine(Paths.ConfigPath, "coco.CocoSuit.EmoteProps.json");

        /// <summary>
        /// These are static, so every instance shares one copy. The file is parsed again only when
        /// its write time changes.
        /// </summary>
        private static DateTime settingsStamp;
        private static Dictionary<string, PropSetting> settings = new Dictionary<string, PropSetting>();

        public void Init(PlayerControllerB controller, Animator cocoAnimator)
        {
            player = controller;
            coco = cocoAnimator;
            LoadSettings();
        }

        private void LateUpdate()
        {
            if (player == null || coco == null) return;

            // The props parent is cached, and searched for again at most once a second while missing.
            if (propsParent == null)
            {
                if (Time.time >= nextSearch) FindPropsParent();
                // Even when the parent is found, wrapping starts on the next frame.
                return;
            }

            scratch.Clear();
            foreach (Transform child in propsParent)
            {
                // Wrappers are children of propsParent too and must not be wrapped again. Inactive
                // props wait until they become active.
                if (!tracked.ContainsKey(child) && !IsWrapper(child) && child.gameObject.activeInHierarchy)
                    scratch.Add(child);
            }
            foreach (Transform prop in scratch) Wrap(prop);

            scratch.Clear();
            foreach (KeyValuePair<Transform, Tracked> pair in tracked)
            {
                // A prop is released once it is destroyed, deactivated, or moved out of its
                // wrapper by something else.
                if (pair.Key == null || pair.Key.parent != pair.Value.wrapper || !pair.Key.gameObject.activeInHierarchy)
                    scratch.Add(pair.Key);
            }
            foreach (Transform prop in scratch) Unwrap(prop);

            foreach (Tracked t in tracked.Values) UpdateWrapper(t);
        }

        /// <summary>
        /// The keys are copied first because Unwrap removes them from the dictionary.
        /// </summary>
        private void OnDestroy()
        {
            // Props must not be left parented under a wrapper.
            foreach (Transform prop in tracked.Keys.ToList()) Unwrap(prop);
        }

        private void FindPropsParent()
        {
            // The next search is scheduled whether or not this one succeeds.
            nextSearch = Time.time + 1f;
            // Inactive objects are included, and the first transform named EmoteProps is used.
            propsParent = player.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "EmoteProps");
            if (propsParent != null)
            {
                human = propsParent.GetComponentInParent<Animator>();
                // A non-humanoid animator is dropped so that HumanBone falls back to the named
                // hand bones.
                if (human != null && !human.isHuman) human = null;
            }
        }

        /// <summary>
        /// Wrappers are recognised by name only.
        /// </summary>
        private static bool IsWrapper(Transform t) => t.name == "CocoPropAnchor";

        // Instances arrive as `<prop>(Clone)`, sometimes with a suffix of their own.
        private static string PropKey(string instanceName)
        {
            string key = null;
            // The longest matching prefix wins, compared without case, so "jug_prop 2" maps to
            // "jug_prop". With no match, the name itself is the key.
            foreach (string candidate in KnownProps.Concat(BuiltIn.Keys).Concat(settings.Keys))
            {
                if (instanceName.StartsWith(candidate, StringComparison.OrdinalIgnoreCase)
                    && (key == null || candidate.Length > key.Length))
                    key = candidate;
            }
            return key ?? instanceName;
        }

        private void Wrap(Transform prop)
        {
            // The correction goes on a wrapper between propsParent and the prop, so the prop's own
            // local pose stays free for whatever animates it.
            GameObject wrapperObject = new GameObject("CocoPropAnchor");
            Transform wrapper = wrapperObject.transform;
            wrapper.SetParent(propsParent, false);
            // Keeping local values leaves the prop's pose relative to propsParent unchanged, since
            // the new wrapper starts at identity.
            prop.SetParent(wrapper, false);
            // Removes "(Clone)" wherever it appears, then trims.
            string key = PropKey(prop.name.Replace("(Clone)", "").Trim());
            tracked[prop] = new Tracked { prop = prop, wrapper = wrapper, name = key };
        }

        private void Unwrap(Transform key)
        {
            if (tracked.TryGetValue(key, out Tracked t) && t.wrapper != null)
            {
                // The prop goes back under the props parent.
                if (key != null && key.parent == t.wrapper) key.SetParent(propsParent, true);
                Destroy(t.wrapper.gameObject);
            }
            // This runs even without an entry, so a destroyed key is always dropped.
            tracked.Remove(key);
        }

        private void UpdateWrapper(Tracked t)
        {
            t.frames++;
            if (t.anchor == Anchor.Auto)
            {
                // Wait a few frames for the prop to settle before classifying it.
                if (t.frames < SettleFrames) return;
                Classify(t);
            }

            Matrix4x4 world = Correction(t);
            // Correction is in world space. Expressed in propsParent's space as P⁻¹·W·P, it makes
            // the prop's world matrix W times the one it would have without a wrapper.
            Matrix4x4 local = propsParent.worldToLocalMatrix * world * propsParent.localToWorldMatrix;
            t.wrapper.localPosition = local.GetColumn(3);
            t.wrapper.localRotation = local.rotation;
            t.wrapper.localScale = local.lossyScale;

            // Parts move after the wrapper so that their positions include this frame's
            // correction.
            foreach (TrackedPart part in t.parts) UpdatePart(part);
        }

        // A part is moved by its own anchor's shift plus its offset. If nothing else has moved it
        // since the last frame, the previous shift is taken back out first so it is not applied twice.
        private void UpdatePart(TrackedPart part)
        {
            if (part.t == null) return;
            Vector3 at = part.applied && part.t.position == part.lastSet
                ? part.lastSet - part.lastDelta : part.t.position;

            // The offset is turned by the player's facing, so +z points in front of the player.
            Vector3 delta = AnchorShift(part.anchor) + player.transform.rotation * part.offset;
            part.t.position = at + delta;
            part.lastSet = part.t.position;
            part.lastDelta = delta;
            part.applied = true;
        }

        // How far the body has moved away from its human position at the anchor's bones.
        private Vector3 AnchorShift(Anchor anchor)
        {
            // Missing bones give no shift.
            return AnchorPoints(anchor, out Vector3 from, out Vector3 to) ? to - from : Vector3.zero;
        }

        // Where the anchor's point is on the human, and on Coco.
        private bool AnchorPoints(Anchor anchor, out Vector3 from, out Vector3 to)
        {
            to = from = Vector3.zero;
            if (anchor == Anchor.Mouth || anchor == Anchor.Face)
            {
                // Both offsets use the rotation of Coco's head.
                Transform humanHead = PlayerBone("spine.004");
                Transform cocoHead = coco.GetBoneTransform(HumanBodyBones.Head);
                if (humanHead == null || cocoHead == null) return false;
                bool mouth = anchor == Anchor.Mouth;
                // With Coco's head unrotated, the human mouth point is 0.12 m up and 0.13 m
                // forward of the human head bone.
                from = humanHead.position + cocoHead.rotation * (mouth ? HumanMouth : HumanFace);
                to = cocoHead.position + cocoHead.rotation * (mouth ? CocoMouth : CocoFace);
                return true;
            }

            if (anchor != Anchor.LeftHand && anchor != Anchor.RightHand)
            {
                // No body part for this anchor: the prop stays put relative to the player.
                to = from = player.transform.position;
                return true;
            }

            // The base bone of the middle finger stands for the hand on both bodies.
            HumanBodyBones hand = anchor == Anchor.LeftHand ? HumanBodyBones.LeftMiddleProximal : HumanBodyBones.RightMiddleProximal;
            Transform humanHand = HumanBone(hand);
            Transform cocoHand = coco.GetBoneTransform(hand);
            if (humanHand == null || cocoHand == null) return false;
            from = humanHand.position;
            to = cocoHand.position;
            return true;
        }

        private Matrix4x4 Correction(Tracked t)
        {
            PropSetting s = t.setting;
            Quaternion facing = player.transform.rotation;
            // The tweak is a local TRS relative to the player's facing, applied at the anchor.
            Matrix4x4 tweak = Matrix4x4.TRS(V(s.offset), Quaternion.Euler(V(s.rotation)), Vector3.one * s.scale);
            // Lifts the prop off the from-point in the player's facing, scales it, applies the
            // tweak and sets it down at the to-point. With from equal to to, scale 1 and an empty
            // tweak, the result is the identity.
            Matrix4x4 About(Vector3 from, Vector3 to, float scale)
                => Matrix4x4.TRS(to, facing, Vector3.one) * tweak * Matrix4x4.Scale(Vector3.one * scale)
                   * Matrix4x4.TRS(from, facing, Vector3.one).inverse;

            // Ground props are scaled about the player's feet.
            if (t.anchor == Anchor.Ground)
            {
                Vector3 floor = player.transform.position;
                // For example, a point 1 m in front of the feet ends up 0.44 m in front.
                return About(floor, floor, GroundScale);
            }

            // Missing bones leave the prop uncorrected.
            return AnchorPoints(t.anchor, out Vector3 from, out Vector3 to) ? About(from, to, 1f) : Matrix4x4.identity;
        }

        // Without a forced anchor, a prop above the floor and within reach of a hand follows the
        // closer hand; anything else gets no anchor.
        private void Classify(Tracked t)
        {
            // This is cheap when the file is unchanged, since only its write time is checked.
            LoadSettings();
            if (!settings.TryGetValue(t.name, out PropSetting s) || s.IsNeutral)
            {
                // Built-in defaults only fill an absent or neutral entry.
                s = BuiltIn.TryGetValue(t.name, out PropSetting builtIn) ? builtIn : s ?? new PropSetting { name = t.name };
            }
            t.setting = s;

            Transform[] tree = t.prop.GetComponentsInChildren<Transform>(true);
            foreach (PartSetting ps in s.parts ?? Array.Empty<PartSetting>())
            {
                // The search covers inactive children and the prop itself, and the first exact
                // name match is used.
                Transform part = tree.FirstOrDefault(c => c.name == ps.name);
                if (part == null || !Enum.TryParse(ps.anchor, true, out Anchor partAnchor))
                {
                    Plugin.Log.LogWarning($"Emote prop {t.name}: part {ps.name} not found or bad anchor {ps.anchor}");
                    continue;
                }

                t.parts.Add(new TrackedPart { t = part, anchor = partAnchor, offset = V(ps.offset) });
            }

            // Only enabled renderers on active objects count toward the bounds.
            Renderer[] meshes = t.prop.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToArray();
            string log = "no visible renderers";
            Anchor guess = Anchor.None;

            if (meshes.Length > 0)
            {
                Bounds b = meshes[0].bounds;
                foreach (Renderer mesh in meshes.Skip(1)) b.Encapsulate(mesh.bounds);

                Transform leftHand = HumanBone(HumanBodyBones.LeftMiddleProximal);
                Transform rightHand = HumanBone(HumanBodyBones.RightMiddleProximal);
                // This is the distance from the hand to the box, or zero when the hand is inside
                // it. A missing hand gives MaxValue so the other hand wins.
                float leftDist = leftHand != null ? Mathf.Sqrt(b.SqrDistance(leftHand.position)) : float.MaxValue;
                float rightDist = rightHand != null ? Mathf.Sqrt(b.SqrDistance(rightHand.position)) : float.MaxValue;
                float above = b.min.y - player.transform.position.y;
                Vector3 c = player.transform.InverseTransformPoint(b.center);
                log = $"centre {c.x:F2},{c.y:F2},{c.z:F2} m from feet (player space), "
                    + $"size {b.size.x:F2}x{b.size.y:F2}x{b.size.z:F2}, "
                    + $"bottom {above:F2} m above feet, " +
                    $"{leftDist:F2} m from left hand, {rightDist:F2} m from right hand";

                // For example, a bottom 0.20 m above the feet with the left hand 0.10 m away and
                // the right 0.30 m gives LeftHand. Equal distances go to the left hand.
                if (above >= FloorTolerance && Mathf.Min(leftDist, rightDist) < HandReach)
                    guess = leftDist <= rightDist ? Anchor.LeftHand : Anchor.RightHand;
            }

            // An anchor that fails to parse, or reads Auto, leaves the guess in place.
            bool forced = Enum.TryParse(s.anchor, true, out Anchor anchor) && anchor != Anchor.Auto;
            t.anchor = forced ? anchor : guess;

            string parts = t.parts.Count == 0 ? ""
                : "; parts " + string.Join(", ", t.parts.Select(p => $"{p.t.name} -> {p.anchor}"));
            Plugin.Log.LogDebug($"Emote prop {t.name}: {log} -> {t.anchor}{(forced ? " (override)" : "")}{parts}");
        }

        // Uses the human animator when there is one, otherwise the player's own hand bones.
        private Transform HumanBone(HumanBodyBones bone)
        {
            if (human != null) return human.GetBoneTransform(bone);

            // Only the two hand bones have a fallback; any other bone gives null.
            string name = bone == HumanBodyBones.LeftMiddleProximal ? "hand.L"
                : bone == HumanBodyBones.RightMiddleProximal ? "hand.R" : null;
            return name != null ? PlayerBone(name) : null;
        }

        private Transform PlayerBone(string name)
            => player.thisPlayerModel.bones.FirstOrDefault(b => b != null && b.name == name);

        /// <summary>
        /// A null array, or one of any length other than 3, reads as zero.
        /// </summary>
        private static Vector3 V(float[] a) => a != null && a.Length == 3 ? new Vector3(a[0], a[1], a[2]) : Vector3.zero;

        private static void LoadSettings()
        {
            try
            {
                if (!File.Exists(SettingsPath))
                {
                    // A first run writes every known prop, with its built-in setting where there
                    // is one and a default entry otherwise.
                    PropSettings defaults = new PropSettings { props = KnownProps.Select(n =>
                        BuiltIn.TryGetValue(n, out PropSetting s) ? s : new PropSetting { name = n }).ToArray() };
                    File.WriteAllText(SettingsPath, JsonUtility.ToJson(defaults, true));
                }

                DateTime stamp = File.GetLastWriteTimeUtc(SettingsPath);
                if (stamp == settingsStamp) return;
                // The stamp is stored before parsing, so a file that fails to parse is not retried
                // until it is written again, and the earlier settings stay.
                settingsStamp = stamp;
                settings = JsonUtility.FromJson<PropSettings>(File.ReadAllText(SettingsPath))?.props
                    ?.Where(p => !string.IsNullOrEmpty(p.name)).GroupBy(p => p.name).ToDictionary(g => g.Key, g => g.Last())
                    ?? new Dictionary<string, PropSetting>();
            }
            catch (Exception e)
            {
                // Any read, write or parse failure keeps the previous settings.
                Plugin.Log.LogWarning($"Could not read {SettingsPath}: {e.Message}");
            }
        }
    }
}
