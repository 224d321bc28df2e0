/*
 * Sets face blend-shape weights every frame after animation. Init looks up the shape indexes once,
 * Hurt restarts a countdown, and LateUpdate blends voice loudness and that countdown into the
 * mouth, frown, smile and eye weights. An index stays -1 when Init never ran or the shape is
 * missing, and every write checks for that, so a mesh that lacks a shape simply leaves it alone.
 */
using Dissonance;
using GameNetcodeStuff;
using UnityEngine;

namespace CocoSuit
{
    // Drives the face blend shapes: the mouth opens while voice chat is
    // active, and the expression turns upset for a moment after taking
    // damage and stays that way while dead.
    public class CocoFace : MonoBehaviour
    {
        private SkinnedMeshRenderer smr;
        private PlayerControllerB player;

        private int mouthOpen = -1;
        private int frown = -1;
        private int smile = -1;
        private int eyesSad = -1;
        private int eyesAngry = -1;

        /// <summary>
        /// Smoothed mouth opening from 0 to 1, carried between frames.
        /// </summary>
        private float mouth;
        private float hurtTimer;

        private const float HurtSeconds = 1.6f;

        public void Init(SkinnedMeshRenderer renderer, PlayerControllerB controller)
        {
            smr = renderer;
            player = controller;
            // Without a mesh every index stays -1, so LateUpdate writes no weights at all.
            if (smr == null || smr.sharedMesh == null) return;

            mouthOpen = smr.sharedMesh.GetBlendShapeIndex("mouth_open");
            frown = smr.sharedMesh.GetBlendShapeIndex("frown");
            smile = smr.sharedMesh.GetBlendShapeIndex("smile");
            eyesSad = smr.sharedMesh.GetBlendShapeIndex("eyes_sad");
            eyesAngry = smr.sharedMesh.GetBlendShapeIndex("eyes_angry");
        }

        public void Hurt()
        {
            hurtTimer = HurtSeconds;
        }

        private void LateUpdate()
        {
            if (smr == null) return;

            float speaking = 0f;
            if (Plugin.VoiceMouth.Value && player != null && !player.isPlayerDead)
            {
                VoicePlayerState voice = player.voicePlayerState;
                // Amplitude is scaled by 8 and clamped, so 0.05 gives 0.4 and anything from 0.125
                // up opens the mouth fully.
                if (voice != null && voice.IsSpeaking) speaking = Mathf.Clamp01(voice.Amplitude * 8f);
            }

            // Opening moves at 12 per second and closing at 6, so at 60 fps a full open takes
            // about 5 frames and a full close about 10.
            float rate = Time.deltaTime * (speaking > mouth ? 12f : 6f);
            mouth = Mathf.MoveTowards(mouth, speaking, rate);
            if (mouthOpen >= 0) smr.SetBlendShapeWeight(mouthOpen, mouth * 100f);

            hurtTimer = Mathf.Max(0f, hurtTimer - Time.deltaTime);
            // Upset stays at 1 until the last 0.4 seconds of the 1.6 second timer and then fades
            // linearly; with 0.2 seconds left it is 0.5.
            float upset = player != null && player.isPlayerDead ? 1f : Mathf.Clamp01(hurtTimer / 0.4f);

            if (frown >= 0) smr.SetBlendShapeWeight(frown, upset * 100f);
            if (smile >= 0) smr.SetBlendShapeWeight(smile, Tuning.MouthSmile * (1f - upset) * 100f);

            // At upset 0 both eye shapes sit at 35; at upset 1 eyes_sad is 100 and eyes_angry is
            // 0.
            float squint = Tuning.EyeSquint * (1f - upset);
            if (eyesSad >= 0) smr.SetBlendShapeWeight(eyesSad, (squint + upset) * 100f);
            if (eyesAngry >= 0) smr.SetBlendShapeWeight(eyesAngry, squint * 100f);
        }
    }
}
