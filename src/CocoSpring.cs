using System.Collections.Generic;
using UnityEngine;

namespace CocoSuit
{
    // Spring-damper sway for Coco's bones. Each link's tip follows a springy
    // point that lags behind the animated pose, and the bone is turned to
    // point at it after animation has run.
    [DefaultExecutionOrder(10000)]
    public class CocoSpring : MonoBehaviour
    {
        private class Chain
        {
            public string[] bones;
            public float stiffness, damping, gravity;
        }

        /// <summary>
        /// The arguments are stiffness, damping, gravity, then bones. Each bone needs a transform
        /// named with "_end" added, or that bone is skipped with a warning.
        /// </summary>
        private static readonly Chain[] Chains =
        {
            C(0.10f, 0.18f, 0.30f, "Coco_Tail1", "Coco_Tail2", "Coco_Tail3", "Coco_TailTip"),
            C(0.22f, 0.25f, 0.00f, "Coco_Wing_L"),
            C(0.22f, 0.25f, 0.00f, "Coco_Wing_R"),
            C(0.18f, 0.22f, 0.15f, "Coco_Forehead", "Coco_HeadTail"),
            C(0.06f, 0.12f, 0.00f, "Coco_EmoteBall"),
        };

        private static Chain C(float stiffness, float damping, float gravity, params string[] bones)
        {
            return new Chain { bones = bones, stiffness = stiffness, damping = damping, gravity = gravity };
        }

        [System.Serializable]
        private class Link
        {
            public Transform bone; // the bone swung about
            public Transform end;
            public Quaternion restLocal;
            public Vector3 restAxis; // rest direction to the tip, in bone space
            public float length;
            public Vector3 tip, prevTip, lastOrigin; // world space
        }

        [SerializeField] private List<Link> links = new List<Link>();
        [SerializeField] private float stiffness, damping, gravity;
        [SerializeField] private Transform player;

        public static void Attach(Transform root, Transform player)
        {
            Dictionary<string, Transform> all = new Dictionary<string, Transform>();
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                // If two transforms share a name, the last one found wins.
                all[t.name] = t;
            }

            foreach (Chain chain in Chains)
            {
                // There is one component per chain, even when none of its bones are found. An
                // empty chain returns at once in LateUpdate.
                CocoSpring spring = root.gameObject.AddComponent<CocoSpring>();
                spring.stiffness = chain.stiffness;
                spring.damping = chain.damping;
                spring.gravity = chain.gravity;
                spring.player = player;

                foreach (string name in chain.bones)
                {
                    if (!all.TryGetValue(name, out Transform bone) || !all.TryGetValue(name + "_end", out Transform end))
                    {
                        Plugin.Log.LogWarning($"Spring bone {name} not found on Coco model");
                        continue;
                    }

                    // Length is in world units using only the x scale. For example, an end at
                    // local (0, 0.2, 0) under a lossyScale.x of 1.5 gives 0.3.
                    spring.links.Add(new Link
                    {
                        bone = bone,
                        end = end,
                        restLocal = bone.localRotation,
                        restAxis = end.localPosition.normalized,
                        length = end.localPosition.magnitude * bone.lossyScale.x,
                    });
                }
            }
        }

        private bool primed;

        // While the player's parent moves or turns, the springs are held at
        // rest until it has been still for a moment.
        private float platformHold;
        private Transform frame;

        // Last frame's inverse of the parent's transform, used to carry the
        // tracked world points along when the parent moves.
        private Matrix4x4 frameWorldToLocal;

        private const float TeleportDistance = 2f;
        private const float PlatformMoveThreshold = 0.01f;
        private const float PlatformTurnThreshold = 0.2f;
        private const float PlatformCalmSeconds = 0.3f;
        private const float MaxSwingDegrees = 75f;

        // Damping and stiffness are applied in dt * 60 reference steps.
        private const float ReferenceFps = 60f;

        /// <summary>
        /// A re-enabled component snaps every link to rest on its next frame.
        /// </summary>
        private void OnEnable()
        {
            primed = false;
        }

        /// <summary>
        /// The high execution order makes this LateUpdate run after most other scripts' LateUpdate.
        /// </summary>
        private void LateUpdate()
        {
            if (links.Count == 0) return;

            // A hitch is capped at 0.05 s, which is scale 3, so one long frame can't fling the
            // tips.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            float scale = dt * ReferenceFps;

            Transform sampledFrame = player != null ? player.parent : null;

            // Move the tracked world points with the player's parent, and
            // start the hold when it has moved or turned noticeably.
            if (primed && sampledFrame != null && sampledFrame == frame)
            {
                // This maps last frame's world positions through the parent's old local space to
                // where they are now.
                Matrix4x4 frameDelta = sampledFrame.localToWorldMatrix * frameWorldToLocal;
                Vector3 frameTranslation = frameDelta.GetColumn(3);
                float translation = frameTranslation.magnitude;
                float rotation = Quaternion.Angle(Quaternion.identity, frameDelta.rotation);
                // These thresholds are per frame: 0.01 units of travel or 0.2 degrees of turn.
                if (translation > PlatformMoveThreshold || rotation > PlatformTurnThreshold)
                {
                    platformHold = PlatformCalmSeconds;
                }

                foreach (Link link in links)
                {
                    link.tip = frameDelta.MultiplyPoint3x4(link.tip);
                    link.prevTip = frameDelta.MultiplyPoint3x4(link.prevTip);
                    link.lastOrigin = frameDelta.MultiplyPoint3x4(link.lastOrigin);
                }
            }

            platformHold = Mathf.Max(0f, platformHold - dt);
            bool platformMoving = platformHold > 0f;
            // When the parent changes, nothing is carried this frame, and a tip that lands over 2
            // units off is snapped by the teleport check.
            frame = sampledFrame;
            if (sampledFrame != null) frameWorldToLocal = sampledFrame.worldToLocalMatrix;

            foreach (Link link in links)
            {
                // Any rotation set on this bone since the previous frame is replaced by the
                // rotation captured in Attach before the sway is applied.
                link.bone.localRotation = link.restLocal;
                Vector3 bindOrigin = link.bone.position;
                Vector3 rest = bindOrigin + link.bone.rotation * link.restAxis * link.length;

                // Snap to rest on the first frame, while the parent moves, or
                // after a teleport.
                if (!primed || platformMoving || (rest - link.tip).sqrMagnitude > TeleportDistance * TeleportDistance)
                {
                    link.prevTip = link.tip = rest;
                    link.lastOrigin = bindOrigin;
                    continue;
                }

                // Carry part of the bone's own motion along; the rest lags
                // behind as sway.
                Vector3 carried = (bindOrigin - link.lastOrigin)
                    * (1f - Mathf.Clamp01(Plugin.SwayAmount.Value));
                link.tip += carried;
                link.prevTip += carried;
                link.lastOrigin = bindOrigin;

                // Velocity with per-step damping, then a pull toward rest and
                // a little gravity.
                Vector3 velocity = (link.tip - link.prevTip) * Mathf.Pow(1f - damping, scale);
                link.prevTip = link.tip;
                link.tip += velocity + (rest - link.tip) * (1f - Mathf.Pow(1f - stiffness, scale))
                    + Vector3.down * (gravity * 0.02f * link.length * scale);

                // No link swings more than 75 degrees from its rest direction;
                // keep its length, and a clamp drops the velocity.
                Vector3 restDir = rest - bindOrigin;
                Vector3 wantAxis = link.tip - bindOrigin;
                bool clamped = Vector3.Angle(restDir, wantAxis) > MaxSwingDegrees;
                Vector3 limitedAxis = Vector3.RotateTowards(restDir, wantAxis,
                    Mathf.Deg2Rad * MaxSwingDegrees, 0f);
                link.tip = bindOrigin + limitedAxis.normalized * link.length;
                // Zeroing the velocity stops the tip from pushing against the limit again next
                // frame.
                if (clamped) link.prevTip = link.tip;

                // Turn the bone so it points at the simulated tip.
                Vector3 animated = link.bone.rotation * link.restAxis;
                // Multiplying on the left applies the turn in world space on top of the bone's
                // current rotation.
                link.bone.rotation = Quaternion.FromToRotation(animated, link.tip - bindOrigin) * link.bone.rotation;
            }

            // This is set only after a full pass, so the first frame always snaps to rest.
            primed = true;
        }
    }
}
