/*
 * Checks the blend shapes on Coco's face that follow voice, damage and death. Each test dresses a
 * player in Coco, caches the model's skinned mesh renderer in face, steps the engine and reads
 * weights by shape name, so WearCoco must run before Weights or AssertFace.
 */
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace CocoSuit.Tests
{
    public class FaceTests : Host
    {
        private SkinnedMeshRenderer face;

        private PlayerControllerB WearCoco()
        {
            Load();
            PlayerControllerB player = Wear("Coco");
            face = Model(player).GetComponentInChildren<SkinnedMeshRenderer>();
            return player;
        }

        /// <summary>
        /// Finds each shape's index by name on the shared mesh, then reads that index's weight on
        /// the renderer.
        /// </summary>
        private float[] Weights(params string[] shapes) => System.Array.ConvertAll(shapes, s => face.GetBlendShapeWeight(face.sharedMesh.GetBlendShapeIndex(s)));

        /// <summary>
        /// Smile must stay at 0 in every state; the values match within 1e-3 through Tolerance.
        /// </summary>
        private void AssertFace(float frown, float sad, float angry)
            => Assert.Equal(new[] { frown, 0f, sad, angry }, Weights("frown", "smile", "eyes_sad", "eyes_angry"), new Tolerance());

        [Fact]
        public void MouthOpensWithTheVoiceAt12PerSecondAndClosesAt6()
        {
            PlayerControllerB player = WearCoco();
            player.voicePlayerState.IsSpeaking = true;
            player.voicePlayerState.Amplitude = 0.05f;

            // At amplitude 0.05 the mouth reads 20 after one frame and 40 after half a second; at
            // 0.5 it reaches 100, and one frame after speech stops it has dropped to 90.
            Engine.Step(Frame);
            Assert.Equal(20f, Weights("mouth_open")[0], 3);
            Play(0.5f);
            Assert.Equal(40f, Weights("mouth_open")[0], 3);
            player.voicePlayerState.Amplitude = 0.5f;
            Play(1f);
            Assert.Equal(100f, Weights("mouth_open")[0], 3);
            player.voicePlayerState.IsSpeaking = false;
            Engine.Step(Frame);
            Assert.Equal(90f, Weights("mouth_open")[0], 3);
        }

        [Fact]
        public void MouthStaysShutWithTheSettingOffOrWhileDead()
        {
            WriteConfig("[Visuals]\nMouthMovesWithVoice = false\n");
            PlayerControllerB player = WearCoco();
            player.voicePlayerState.IsSpeaking = true;
            player.voicePlayerState.Amplitude = 0.1f;

            Play(0.5f);
            Assert.Equal(0f, Weights("mouth_open")[0]);
            // The setting is turned back on while running, so the second check shows that death
            // alone keeps the mouth shut.
            Plugin.VoiceMouth.Value = true;
            player.KillPlayer();
            Play(0.5f);
            Assert.Equal(0f, Weights("mouth_open")[0]);
        }

        [Fact]
        public void DamageUpsetsTheFaceFor1Point2SecondsThenFadesAndDeathHoldsIt()
        {
            PlayerControllerB player = WearCoco();
            // The resting face is frown 0, sad 35, angry 35.
            AssertFace(0f, 35f, 35f);

            player.DamagePlayer(10);
            Engine.Step(Frame);
            AssertFace(100f, 100f, 0f);
            Play(1.2f - 2 * Frame);
            AssertFace(100f, 100f, 0f);
            Play(0.2f + Frame);
            // The time since the hit now adds up to 1.4 s, halfway through a fade that ends at 1.6
            // s. Halfway between upset (100, 100, 0) and rest (0, 35, 35) gives 50, 67.5 and 17.5.
            AssertFace(50f, 67.5f, 17.5f);
            Play(0.2f);
            AssertFace(0f, 35f, 35f);

            player.KillPlayer();
            Play(3f);
            AssertFace(100f, 100f, 0f);
        }
    }
}
