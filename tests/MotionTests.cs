/*
 * Checks Coco's secondary motion and pose corrections: spring bones that lag behind movement, and
 * per-frame fixes to the hips while emoting and to the arm angles. Each test dresses the player
 * first, then moves or poses the rig's transforms, steps the engine and measures Coco's bones
 * through its Animator. Most tests read TipOffset or Height.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace CocoSuit.Tests
{
    public class MotionTests : Host
    {
        /// <summary>
        /// The 75 degree test scans all of these every frame for their largest local rotation.
        /// </summary>
        private static readonly string[] SpringBones = { "Coco_Tail1", "Coco_Tail2", "Coco_Tail3", "Coco_TailTip", "Coco_Wing_L", "Coco_Wing_R", "Coco_Forehead", "Coco_HeadTail", "Coco_EmoteBall" };
        private PlayerControllerB player;
        private GameObject model;
        private Animator coco;

        private void WearCoco(string config = null)
        {
            // The config is written before Load so the settings are read at start-up.
            if (config != null) WriteConfig(config);
            Load();
            player = Wear("Coco");
            model = Model(player);
            coco = model.GetComponent<Animator>();
        }

        private Transform Rig(string name) => Find(player.gameObject, name);

        /// <summary>The tail tip's offset from its rest place.</summary>
        private Vector3 TipOffset()
            => Find(model, "Coco_TailTip_end").position - model.transform.localToWorldMatrix.MultiplyPoint3x4(Find(Plugin.CocoPrefab, "Coco_TailTip_end").position);

        /// <summary>
        /// Adds velocity times one frame on each step, so 3 units per second for 1 second moves 3
        /// units.
        /// </summary>
        private static void Move(Transform mover, Vector3 velocity, float seconds) => Play(seconds, () => mover.position += velocity * Frame);

        /// <summary>
        /// Measured above the player's origin, so moving the player leaves it unchanged.
        /// </summary>
        private float Height(HumanBodyBones bone) => coco.GetBoneTransform(bone).position.y - player.transform.position.y;

        [Fact]
        public void TailTipLagsWhenThePlayerMovesAndSwingsBackToRest()
        {
            WearCoco();
            Assert.Equal(5, model.GetComponentsInChildren<CocoSpring>().Length);

            // At 3 units per second the tip trails 0.01 to 0.1 behind; two still seconds later it
            // is within 0.002 of rest.
            Move(player.transform, new Vector3(3f, 0f, 0f), 1f);
            Assert.InRange(-TipOffset().x, 0.01f, 0.1f);
            Play(2f);
            Assert.InRange(TipOffset().x, -0.002f, 0.002f);
        }

        [Fact]
        public void ALargerSwayAmountLagsMoreFromTheNextFrame()
        {
            WearCoco();
            Move(player.transform, new Vector3(3f, 0f, 0f), 1f);
            float small = -TipOffset().x;

            // This is set without reloading, and the next frames already show over three times the
            // lag of the 0.08 default.
            Plugin.SwayAmount.Value = 0.5f;
            Move(player.transform, new Vector3(3f, 0f, 0f), 1f);

            Assert.True(-TipOffset().x > 3f * small);
        }

        [Fact]
        public void NoLinkSwingsPast75Degrees()
        {
            WearCoco();
            Plugin.SwayAmount.Value = 1f;
            float most = 0f;

            Play(0.5f, () =>
            {
                // 1.9 units per frame stays under the snap distance, so the springs keep swinging;
                // the largest angle must reach 60 degrees but not pass 75.
                player.transform.position += new Vector3(1.9f, 0f, 0f);
                most = Mathf.Max(most, SpringBones.Max(b => Quaternion.Angle(Quaternion.identity, Find(model, b).localRotation)));
            });

            Assert.InRange(most, 60f, 75.01f);
        }

        [Fact]
        public void AJumpOfOver2UnitsSnapsToRestAndASmallerOneLags()
        {
            WearCoco();
            // A 1.5 unit jump leaves the tip visibly off rest, while the later 2.5 unit jump
            // resets it to within 1e-4.
            player.transform.position += new Vector3(1.5f, 0f, 0f);
            Engine.Step(Frame);
            Assert.True(TipOffset().magnitude > 0.05f);

            player.transform.position += new Vector3(2.5f, 0f, 0f);
            Engine.Step(Frame);
            Assert.True(TipOffset().magnitude < 1e-4f);
        }

        [Fact]
        public void WhileTheParentMovesTheSpringsHoldAtRestUntil0Point3SecondsAfterItStops()
        {
            WearCoco();
            GameObject ship = new GameObject("Ship");
            // Under a moving parent the springs hold at rest during the move.
            player.transform.SetParent(ship.transform, true);
            Play(0.5f);

            // The offset is 0 during the move and 0.25 s after it; by 0.5 s after the stop, motion
            // has resumed.
            Move(ship.transform, new Vector3(5f, 0f, 0f), 0.5f);
            Assert.True(TipOffset().magnitude < 1e-4f);
            Play(0.25f);
            Assert.True(TipOffset().magnitude < 1e-4f);
            Play(0.25f);
            Assert.True(TipOffset().magnitude > 1e-3f);
        }

        [Fact]
        public void SecondaryMotionOffGivesNoSprings()
        {
            WearCoco("[Visuals]\nSecondaryMotion = false\n");

            Assert.Empty(model.GetComponentsInChildren<CocoSpring>());
        }

        [Fact]
        public void ASpringBoneMissingFromTheModelIsWarnedAboutAndSkipped()
        {
            Load();
            // Renaming the wing's end transform before dressing makes the plug-in log a warning
            // naming Coco_Wing_L, and there are still five CocoSpring components.
            Find(Plugin.CocoPrefab, "Coco_Wing_L_end").name = "Wing_L_tip";

            model = Model(Wear("Coco"));

            Assert.Contains("[Warning:Coco Suit] Spring bone Coco_Wing_L not found on Coco model", Log);
            Assert.Equal(5, model.GetComponentsInChildren<CocoSpring>().Length);
        }

        /// <summary>
        /// Emote pose: the rig's spine is set at the given height, the thighs are turned -90
        /// degrees and the shins +90 degrees about x.
        /// </summary>
        private void SitWithLegsBent(float spineHeight)
        {
            player.performingEmote = true;
            Rig("spine").localPosition = new Vector3(0f, spineHeight, 0f);
            Rig("thigh.L").localRotation = Rig("thigh.R").localRotation = Quaternion.Euler(new Vector3(-90f, 0f, 0f));
            Rig("shin.L").localRotation = Rig("shin.R").localRotation = Quaternion.Euler(new Vector3(90f, 0f, 0f));
        }

        [Fact]
        public void WhileEmotingTheHipsArePlacedByTheLegsAndKeptAboveTheFloor()
        {
            WearCoco();
            SitWithLegsBent(0.55f);
            Engine.Step(Frame);
            // On the first frame the hips move one fifteenth of the way from their resting 0.291
            // to the 0.62 the legs call for; by 0.25 s they have arrived.
            Assert.Equal(0.291f + (0.62f - 0.291f) / 15f, Height(HumanBodyBones.Hips), 3);
            Play(0.25f);
            Assert.Equal(0.62f, Height(HumanBodyBones.Hips), 3);

            SitWithLegsBent(0.1f);
            Engine.Step(Frame);
            // A 0.1 spine would sink the hips, so they are held at 0.29 instead.
            Assert.Equal(0.29f, Height(HumanBodyBones.Hips), 3);

            // Straight legs under a body leaning sideways: the left foot reaches deepest.
            Rig("spine").localPosition = new Vector3(0f, 1f, 0f);
            Rig("spine").localRotation = Quaternion.Euler(new Vector3(0f, 0f, -63.43f));
            Rig("thigh.L").localRotation = Rig("thigh.R").localRotation = Quaternion.Euler(new Vector3(0f, 0f, 63.43f));
            Rig("shin.L").localRotation = Rig("shin.R").localRotation = Quaternion.identity;
            Engine.Step(Frame);
            // The deepest foot is kept 0.06 above the origin, which lifts the hips past 0.32.
            Assert.Equal(0.06f, Height(HumanBodyBones.LeftFoot), 3);
            Assert.True(Height(HumanBodyBones.Hips) > 0.32f);

            player.performingEmote = false;
            Rig("spine").localRotation = Rig("thigh.L").localRotation = Rig("thigh.R").localRotation = Quaternion.identity;
            Play(0.25f);
            // Once the emote ends, the hips ease back to 0.291.
            Assert.Equal(0.291f, Height(HumanBodyBones.Hips), 3);
        }

        [Fact]
        public void RaiseWhenSittingOffLeavesTheHipsWhereTheBodyUpdatePutsThem()
        {
            WearCoco("[Emotes]\nRaiseWhenSitting = false\n");
            SitWithLegsBent(0.1f);

            Play(0.5f);

            // With RaiseWhenSitting false, the hips stay at 0.291 despite the sitting pose.
            Assert.Equal(0.291f, Height(HumanBodyBones.Hips), 3);
        }

        [Fact]
        public void UpperArmStaysWithin45DegreesOfRestAndForearmWithin35OfIt()
        {
            WearCoco();
            // The left arm is bent past both limits and the right arm stays within them; the spine
            // twist shows that angles are measured from Coco's chest.
            Rig("arm.L_upper").localRotation = Quaternion.Euler(new Vector3(0f, 0f, 150f));
            Rig("arm.L_lower").localRotation = Quaternion.Euler(new Vector3(100f, 0f, 0f));
            Rig("arm.R_upper").localRotation = Quaternion.Euler(new Vector3(30f, 0f, 0f));
            Rig("arm.R_lower").localRotation = Quaternion.Euler(new Vector3(20f, 0f, 0f));
            Rig("spine.002").localRotation = Quaternion.Euler(new Vector3(0f, 40f, 0f));

            Engine.Step(Frame);

            Transform chest = coco.GetBoneTransform(HumanBodyBones.Chest);
            float Shoulder(HumanBodyBones upper) => Vector3.Angle(chest.up, coco.GetBoneTransform(upper).up);
            float Elbow(HumanBodyBones upper, HumanBodyBones lower) => Vector3.Angle(coco.GetBoneTransform(upper).up, coco.GetBoneTransform(lower).up);
            // The left upper arm is clamped to 45 degrees and the left forearm to 35, while the
            // right arm keeps its 30 and 20.
            Assert.Equal(45f, Shoulder(HumanBodyBones.LeftUpperArm), 2);
            Assert.Equal(35f, Elbow(HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm), 2);
            Assert.Equal(30f, Shoulder(HumanBodyBones.RightUpperArm), 2);
            Assert.Equal(20f, Elbow(HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm), 2);
        }
    }
}
