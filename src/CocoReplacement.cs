/*
 * Defines the body replacement that Plugin registers for the Coco suits. It returns the prefab
 * Plugin loaded, plus an avatar updater, and then adds scripts to the spawned model. Material
 * tuning, spring sway, emote props and the face are set up in that order. The face component is
 * kept in a field so the damage and death overrides can start its hurt expression.
 */
using ModelReplacement;
using ModelReplacement.AvatarBodyUpdater;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace CocoSuit
{
    public class CocoReplacement : BodyReplacementBase
    {
        /// <summary>
        /// Base gold tint: the HDR emissive color is this scaled by EmoteBallGlow, while the LDR
        /// color keeps it unscaled.
        /// </summary>
        private static readonly Color BallColor = new Color(1f, 0.86f, 0.35f);

        /// <summary>
        /// Material indexes on the model's first skinned renderer; slot 0 is left unchanged.
        /// </summary>
        private const int EyesSlot = 1;
        private const int BallSlot = 2;

        private CocoFace face;

        protected override GameObject LoadAssetsAndReturnModel()
        {
            return Plugin.CocoPrefab;
        }

        protected override AvatarUpdater GetAvatarUpdater()
        {
            return new CocoAvatarUpdater();
        }

        // Each setup step fails on its own, so one broken piece doesn't stop
        // the rest from being set up.
        protected override void AddModelScripts()
        {
            // Shared by the material step and the face step, and both of them tolerate a null
            // renderer.
            SkinnedMeshRenderer smr = replacementModel.GetComponentInChildren<SkinnedMeshRenderer>();
            Step("materials", () => { if (smr != null) TuneMaterials(smr); });
            Step("secondary motion", () => { if (Plugin.SecondaryMotion.Value) CocoSpring.Attach(replacementModel.transform, controller.transform); });
            Step("emote props", () =>
            {
                if (Plugin.AdjustEmoteProps.Value && BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(CocoEmoteProps.TooManyEmotesGuid))
                {
                    // The check looks for the TooManyEmotes GUID in BepInEx's loaded plugin list,
                    // so the component is only added when that plugin is present.
                    replacementModel.AddComponent<CocoEmoteProps>().Init(controller, replacementModel.GetComponentInChildren<Animator>());
                }
            });
            // Runs last. If AddComponent throws, face stays null and the damage hooks skip the
            // hurt expression.
            Step("face", () => { face = replacementModel.AddComponent<CocoFace>(); face.Init(smr, controller); });
        }

        private static void Step(string what, System.Action action)
        {
            try { action(); }
            catch (System.Exception e) { Plugin.Log.LogError($"Coco setup step '{what}' failed: {e}"); }
        }

        // Slot 1 holds the eyes, which glow with their own base texture;
        // slot 2 holds the emote ball, which gets a golden glow.
        private static void TuneMaterials(SkinnedMeshRenderer smr)
        {
            // The materials property returns per-renderer instances, so these edits leave the
            // shared assets alone; the array is assigned back at the end.
            Material[] materials = smr.materials;
            if (materials.Length > EyesSlot) TuneEyes(materials[EyesSlot]);
            if (materials.Length > BallSlot)
            {
                Material ball = materials[BallSlot];
                ball.SetColor("_EmissiveColor", BallColor * Tuning.EmoteBallGlow);
                ball.SetColor("_EmissiveColorLDR", BallColor);
                ball.SetFloat("_EmissiveIntensity", Tuning.EmoteBallGlow);
                ball.SetFloat("_EmissiveExposureWeight", 0f);
                ball.SetTexture("_MaskMap", null);
                ball.SetFloat("_DoubleSidedEnable", 0f);
                // Lets HDRP refresh the material's keywords and passes after the removed mask map
                // and the single-sided change.
                HDMaterial.ValidateMaterial(ball);
            }
            smr.materials = materials;
        }

        private static void TuneEyes(Material m)
        {
            m.SetTexture("_MaskMap", null);
            m.SetFloat("_DoubleSidedEnable", 0f);
            m.SetFloat("_Smoothness", 0.5f);
            // With _UseEmissiveIntensity off, the glow strength comes from the color itself: white
            // scaled by 0.0625.
            m.SetTexture("_EmissiveColorMap", m.GetTexture("_BaseColorMap"));
            m.SetFloat("_UseEmissiveIntensity", 0f);
            m.SetColor("_EmissiveColor", Color.white * Tuning.EyeGlow);
            m.SetColor("_EmissiveColorLDR", Color.white);
            m.SetFloat("_EmissiveExposureWeight", 0f);
            HDMaterial.ValidateMaterial(m);
        }

        protected override void OnDamageTaken(bool dead)
        {
            base.OnDamageTaken(dead);
            if (face != null) face.Hurt();
        }

        protected override void OnDeath()
        {
            base.OnDeath();
            // Death also restarts the timer, but the face stays upset anyway because it checks
            // isPlayerDead.
            if (face != null) face.Hurt();
        }
    }
}
