// Stand-in for the ModelReplacementAPI mod: the suits registered to a model, the body replacement
// that a player wearing one gets, and the body update that poses the model as the player.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using ModelReplacement.AvatarBodyUpdater;
using UnityEngine;

namespace ModelReplacement
{
    public static class ModelReplacementAPI
    {
        internal static readonly Dictionary<string, Type> suits = new Dictionary<string, Type>();

        /// <summary>A player who puts on that suit gets a component of that type.</summary>
        public static void RegisterSuitModelReplacement(string suitNameToReplace, Type bodyReplacementType)
            => suits[suitNameToReplace] = bodyReplacementType;

        /// <summary>As the mod's patch of the game's suit change does: the player's body
        /// replacement is the one registered for the new suit, or none.</summary>
        internal static void SuitChanged(PlayerControllerB player, string suitName)
        {
            BodyReplacementBase current = player.GetComponent<BodyReplacementBase>();
            suits.TryGetValue(suitName, out Type type);
            if (current != null && current.GetType() == type) return;
            if (current != null) UnityEngine.Object.Destroy(current);
            if (type != null) player.gameObject.AddComponent(type);
        }
    }

    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public GameObject replacementModel;
        public PlayerControllerB controller;
        public AvatarUpdater avatar;

        protected abstract GameObject LoadAssetsAndReturnModel();
        protected virtual AvatarUpdater GetAvatarUpdater() => new AvatarUpdater();
        protected virtual void AddModelScripts() { }
        protected virtual void OnDamageTaken(bool dead) { }
        protected virtual void OnDeath() { }

        // The mod's patches of the game's damage and death call these.
        internal void DamageTaken(bool dead) => OnDamageTaken(dead);
        internal void Died() => OnDeath();

        private void Awake()
        {
            controller = GetComponent<PlayerControllerB>();
            replacementModel = Instantiate(LoadAssetsAndReturnModel());
            avatar = GetAvatarUpdater();
            avatar.AssignModelReplacement(gameObject, replacementModel);
            AddModelScripts();
        }

        private void LateUpdate() => avatar.Update();

        private void OnDestroy() => Destroy(replacementModel);
    }
}

namespace ModelReplacement.AvatarBodyUpdater
{
    public class AvatarUpdater
    {
        /// <summary>Each human bone that the body update turns, and the game rig's bone it follows.</summary>
        private static readonly (HumanBodyBones bone, string player)[] Map =
        {
            (HumanBodyBones.Hips, "spine"), (HumanBodyBones.Spine, "spine.001"), (HumanBodyBones.Chest, "spine.002"),
            (HumanBodyBones.Neck, "spine.003"), (HumanBodyBones.Head, "spine.004"),
            (HumanBodyBones.LeftUpperLeg, "thigh.L"), (HumanBodyBones.LeftLowerLeg, "shin.L"), (HumanBodyBones.LeftFoot, "foot.L"),
            (HumanBodyBones.RightUpperLeg, "thigh.R"), (HumanBodyBones.RightLowerLeg, "shin.R"), (HumanBodyBones.RightFoot, "foot.R"),
            (HumanBodyBones.LeftShoulder, "shoulder.L"), (HumanBodyBones.LeftUpperArm, "arm.L_upper"),
            (HumanBodyBones.LeftLowerArm, "arm.L_lower"), (HumanBodyBones.LeftHand, "hand.L"),
            (HumanBodyBones.RightShoulder, "shoulder.R"), (HumanBodyBones.RightUpperArm, "arm.R_upper"),
            (HumanBodyBones.RightLowerArm, "arm.R_lower"), (HumanBodyBones.RightHand, "hand.R"),
        };

        protected Animator replacementAnimator;
        private GameObject player, replacement;
        private readonly List<(Transform model, Transform player, Quaternion offset)> bones = new List<(Transform, Transform, Quaternion)>();

        /// <summary>Each bone's turn from the player's bone is taken in the pose both are in now.</summary>
        public virtual void AssignModelReplacement(GameObject player, GameObject replacement)
        {
            this.player = player;
            this.replacement = replacement;
            replacementAnimator = replacement.GetComponentInChildren<Animator>();
            if (replacementAnimator == null) return;
            Place();
            foreach ((HumanBodyBones bone, string name) in Map)
            {
                Transform model = replacementAnimator.GetBoneTransform(bone), playerBone = GetPlayerTransformFromBoneName(name);
                if (model != null && playerBone != null)
                    bones.Add((model, playerBone, Quaternion.Inverse(playerBone.rotation) * model.rotation));
            }
        }

        /// <summary>The player's bone of that name, or null.</summary>
        protected Transform GetPlayerTransformFromBoneName(string boneName)
            => player.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == boneName);

        /// <summary>Puts the model at the player and turns its human bones as the player's are turned.</summary>
        protected virtual void UpdateModel()
        {
            Place();
            foreach ((Transform model, Transform playerBone, Quaternion offset) in bones)
                model.rotation = playerBone.rotation * offset;
        }

        private void Place()
        {
            replacement.transform.position = player.transform.position;
            replacement.transform.rotation = player.transform.rotation;
        }

        public void Update() => UpdateModel();
    }
}
