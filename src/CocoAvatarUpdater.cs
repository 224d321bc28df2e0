/*
 * Reshapes the replacement body after the base avatar update each frame: while the player emotes
 * it moves the hips by how bent the human legs are and lifts them clear of the floor, and it then
 * clamps how far each upper arm swings from its rest direction and how far each elbow bends.
 * AssignModelReplacement must run first, because it caches every bone and the chest-relative rest
 * direction of each arm that UpdateModel reads later.
 */
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;

namespace CocoSuit
{
    public class CocoAvatarUpdater : ModelReplacement.AvatarBodyUpdater.AvatarUpdater
    {
        private Transform chest;
        /// <summary>
        /// Each stays null when the chest or one of its arm bones is missing, and Limit then skips
        /// that arm.
        /// </summary>
        private Arm left, right;

        // How far below the human spine the hips sit while the legs are straight.
        private const float StandingDrop = 0.709f;
        /// <summary>
        /// The lowest the hips may sit above the player's root position while emoting.
        /// </summary>
        private const float HipAboveBottom = 0.290f;
        /// <summary>
        /// The lowest each lower-leg and foot bone may sit above the player's root position.
        /// </summary>
        private const float FloorClearance = 0.06f;
        /// <summary>
        /// The time emoteWeight takes to go from 0 to 1; at 60 fps each frame moves it by
        /// (1/60)/0.25 ≈ 0.067, so about 15 frames.
        /// </summary>
        private const float BlendSeconds = 0.25f;

        private PlayerControllerB controller;
        private Transform hips;
        private Transform humanSpine;
        private Transform[] humanThighs, humanShins, cocoLowLeg;
        private float emoteWeight;

        public override void AssignModelReplacement(GameObject player, GameObject replacement)
        {
            base.AssignModelReplacement(player, replacement);
            if (replacementAnimator == null) return;

            chest = replacementAnimator.GetBoneTransform(HumanBodyBones.Chest);
            controller = player.GetComponent<PlayerControllerB>();

            hips = replacementAnimator.GetBoneTransform(HumanBodyBones.Hips);
            humanSpine = GetPlayerTransformFromBoneName("spine");
            // Index 0 is the left leg and index 1 the right, matching the loop in
            // AdjustEmoteHeight.
            humanThighs = new[] { GetPlayerTransformFromBoneName("thigh.L"), GetPlayerTransformFromBoneName("thigh.R") };
            humanShins = new[] { GetPlayerTransformFromBoneName("shin.L"), GetPlayerTransformFromBoneName("shin.R") };
            cocoLowLeg = new[] {
                replacementAnimator.GetBoneTransform(HumanBodyBones.LeftLowerLeg),
                replacementAnimator.GetBoneTransform(HumanBodyBones.LeftFoot),
                replacementAnimator.GetBoneTransform(HumanBodyBones.RightLowerLeg),
                replacementAnimator.GetBoneTransform(HumanBodyBones.RightFoot),
            };

            left = MakeArm(HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm);
            right = MakeArm(HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm);
        }

        private Arm MakeArm(HumanBodyBones upperBone, HumanBodyBones lowerBone)
        {
            Transform upper = replacementAnimator.GetBoneTransform(upperBone);
            Transform lower = replacementAnimator.GetBoneTransform(lowerBone);
            // The rest direction is stored in chest space, so an arm without a chest gets no
            // limits.
            if (chest == null || upper == null || lower == null) return null;

            return new Arm
            {
                upper = upper,
                lower = lower,
                restDirChest = Quaternion.Inverse(chest.rotation) * upper.up
            };
        }

        protected override void UpdateModel()
        {
            base.UpdateModel();
            // Runs before the chest check, so the emote height fix still works on a model without
            // a chest bone.
            AdjustEmoteHeight();
            if (chest == null) return;

            const float cone = Tuning.ArmSwingLimit * Mathf.Deg2Rad;
            const float elbow = Tuning.ElbowBendLimit * Mathf.Deg2Rad;
            Limit(left, cone, elbow);
            Limit(right, cone, elbow);
        }

        // While emoting, the hips are placed relative to the human spine by how bent the legs are,
        // then lifted so that the hips and the lower legs stay above the floor.
        private void AdjustEmoteHeight()
        {
            if (hips == null || humanSpine == null || controller == null) return;

            bool emoting = Plugin.EmoteHeightFix.Value && controller.performingEmote;
            emoteWeight = Mathf.MoveTowards(emoteWeight, emoting ? 1f : 0f, Time.deltaTime / BlendSeconds);
            if (emoteWeight <= 0f) return;

            float bent = 0f; int n = 0;
            for (int s = 0; s < 2; s++)
            {
                if (humanThighs[s] == null || humanShins[s] == null) continue;
                float fromDown = Vector3.Angle(humanShins[s].position - humanThighs[s].position, Vector3.down);
                // A leg within 35° of straight down adds 0 and one at 75° or more adds 1; at 55°
                // InverseLerp gives 0.5 and SmoothStep keeps it at 0.5.
                bent += Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(35f, 75f, fromDown));
                n++;
            }
            // With no usable legs, bent stays 0 and the standing drop applies.
            if (n > 0) bent /= n;

            // bent 0 places the hips 0.709 m below the spine, and bent 1 places them at
            // Tuning.SitHeightOffset.
            Vector3 place = humanSpine.position + Vector3.up * Mathf.Lerp(-StandingDrop, Tuning.SitHeightOffset, bent);
            hips.position = Vector3.Lerp(hips.position, place, emoteWeight);

            float floorAt = controller.transform.position.y;
            // lift becomes the largest shortfall; with the floor at 0 and the hips at 0.2, lift is
            // 0.09.
            float lift = floorAt + HipAboveBottom - hips.position.y;

            foreach (Transform toFloor in cocoLowLeg)
            {
                if (toFloor != null)
                {
                    lift = Mathf.Max(lift, floorAt + FloorClearance - toFloor.position.y);
                }
            }

            // Scaled by the weight so the lift eases in and out with the blend.
            if (lift > 0f) hips.position += Vector3.up * (lift * emoteWeight);
        }

        private void Limit(Arm arm, float cone, float elbow)
        {
            if (arm == null) return;

            Vector3 restDir = chest.rotation * arm.restDirChest;
            Vector3 animated = arm.upper.up;
            if (Vector3.Angle(restDir, animated) * Mathf.Deg2Rad > cone)
            {
                // A maxMagnitudeDelta of 0 keeps a unit direction exactly cone radians from rest,
                // toward the animated one.
                Vector3 clamped = Vector3.RotateTowards(restDir, animated, cone, 0f);
                arm.upper.rotation = Quaternion.FromToRotation(animated, clamped) * arm.upper.rotation;
            }

            // Read after the swing clamp, so the elbow angle is measured against the corrected
            // upper arm.
            Vector3 upper = arm.upper.up;
            Vector3 lower = arm.lower.up;
            if (Vector3.Angle(upper, lower) * Mathf.Deg2Rad > elbow)
            {
                Vector3 clamped = Vector3.RotateTowards(upper, lower, elbow, 0f);
                arm.lower.rotation = Quaternion.FromToRotation(lower, clamped) * arm.lower.rotation;
            }
        }

        private class Arm
        {
            public Transform upper, lower;
            public Vector3 restDirChest;
        }
    }
}
