/*
 * Checks what putting on a suit does. Either Coco suit gets a model copy that follows the rig with
 * tuned materials, and leaving the suit removes the copy and its scripts. A setup step that throws
 * must not stop the other steps. Tolerance lets float arrays match within 1e-3.
 */
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using Xunit;

namespace CocoSuit.Tests
{
    public class WearTests : Host
    {
        [Theory]
        [InlineData("Coco")]
        [InlineData("Coco suit")]
        public void EitherSuitGetsACopyThatFollowsThePlayerWithTunedMaterials(string suit)
        {
            Load();
            PlayerControllerB player = Wear(suit);
            GameObject model = Model(player);

            Assert.Equal("Coco(Clone)", model.name);
            player.transform.position = new Vector3(3f, 0f, 1f);
            Transform head = Find(player.gameObject, "spine.004");
            head.localRotation = Quaternion.Euler(new Vector3(30f, 0f, 0f));
            // After one step the copy sits at the player's position, and its head bone matches the
            // rig's spine.004 rotation within 0.01 degrees.
            Engine.Step(Frame);
            Assert.True(model.transform.position == player.transform.position);
            Assert.True(Quaternion.Angle(head.rotation, model.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Head).rotation) < 0.01f);

            Material[] materials = model.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterials;
            // Material 2 glows (0.35, 0.301, 0.1225) and material 1 a 0.0625 grey, using its base
            // colour texture as the emission map.
            Color ball = materials[2].GetColor("_EmissiveColor"), eyes = materials[1].GetColor("_EmissiveColor");
            Assert.Equal(new[] { 0.35f, 0.301f, 0.1225f }, new[] { ball.r, ball.g, ball.b }, new Tolerance());
            Assert.Equal(new[] { 0.0625f, 0.0625f, 0.0625f }, new[] { eyes.r, eyes.g, eyes.b }, new Tolerance());
            Assert.Same(materials[1].GetTexture("_BaseColorMap"), materials[1].GetTexture("_EmissiveColorMap"));
            Assert.NotNull(materials[1].GetTexture("_EmissiveColorMap"));
            Material prefabBall = Plugin.CocoPrefab.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterials[2];
            Assert.NotSame(prefabBall, materials[2]);
            // The prefab's own material stays at emissive intensity 0, so the tuning is done on
            // copies made per model.
            Assert.Equal(0f, prefabBall.GetFloat("_EmissiveIntensity"));
        }

        [Fact]
        public void AnotherSuitGetsNoModelAndChangingToItRemovesTheCopyAndItsScripts()
        {
            Load();
            PlayerControllerB player = Wear("Orange suit");
            Assert.Null(player.GetComponent<BodyReplacementBase>());

            player.WearSuit("Coco");
            Engine.Step(Frame);
            GameObject model = Model(player);
            CocoFace face = model.GetComponent<CocoFace>();
            Assert.NotNull(face);
            player.WearSuit("Orange suit");
            Engine.Step(Frame);

            // Unity's overloaded == treats destroyed objects as null, which Assert.Null would not.
            Assert.True(model == null);
            Assert.True(face == null);
            Assert.Null(player.GetComponent<BodyReplacementBase>());
        }

        [Fact]
        public void ASetupStepThatThrowsIsLoggedAndTheOthersStillRun()
        {
            Load();
            // Nulling SecondaryMotion makes that step throw; the face and emissive steps must
            // still have run.
            Plugin.SecondaryMotion = null;

            GameObject model = Model(Wear("Coco"));

            Assert.Contains("[Error  :Coco Suit] Coco setup step 'secondary motion' failed", Log);
            Assert.NotNull(model.GetComponent<CocoFace>());
            Assert.Equal(0.35f, model.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterials[2].GetFloat("_EmissiveIntensity"));
        }
    }

    internal class Tolerance : System.Collections.Generic.IEqualityComparer<float>
    {
        /// <summary>
        /// Floats within 1e-3 count as equal, so Assert.Equal can compare computed arrays.
        /// </summary>
        public bool Equals(float a, float b) => System.Math.Abs(a - b) < 1e-3f;
        /// <summary>
        /// Every value hashes to 0, because values this comparer calls equal can differ, and a real
        /// hash would separate them.
        /// </summary>
        public int GetHashCode(float f) => 0;
    }
}
