/*
 * Holds constants shared by CocoReplacement, CocoFace and Plugin, such as the eye glow strength of
 * 0.0625.
 */
using UnityEngine;

namespace CocoSuit
{
    internal static class Tuning
    {
        public const float EmoteBallGlow = 0.35f;
        public const float EyeGlow = 0.0625f;
        public const float EyeSquint = 0.35f;
        /// <summary>
        /// At 0, the smile shape stays at zero whatever the upset value is.
        /// </summary>
        public const float MouthSmile = 0f;
        public const float ArmSwingLimit = 45f;
        public const float ElbowBendLimit = 35f;
        public const float SitHeightOffset = 0.07f;
        /// <summary>
        /// This is the SwayAmount default in Plugin.
        /// </summary>
        public const float SwayAmountDefault = 0.08f;
    }
}
