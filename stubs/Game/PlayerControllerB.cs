// Stand-in for the game: its player, with the rig that the body update maps, voice, emotes, suits,
// damage and death. The host spawns a player and drives it.
using System.Collections.Generic;
using System.Linq;
using Dissonance;
using ModelReplacement;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public SkinnedMeshRenderer thisPlayerModel;
        public bool isPlayerDead;
        public bool performingEmote;
        public VoicePlayerState voicePlayerState = new VoicePlayerState();
        public int health = 100;

        /// <summary>The game's rig: each bone, its parent and its place in the parent, for the left
        /// side; the right side mirrors it in x.</summary>
        private static readonly (string bone, string parent, float x, float y, float z)[] Rig =
        {
            ("spine", "metarig", 0f, 1f, 0f), ("spine.001", "spine", 0f, 0.15f, 0f), ("spine.002", "spine.001", 0f, 0.15f, 0f),
            ("spine.003", "spine.002", 0f, 0.15f, 0f), ("spine.004", "spine.003", 0f, 0.15f, 0f),
            ("thigh.L", "spine", 0.1f, -0.05f, 0f), ("shin.L", "thigh.L", 0f, -0.45f, 0f), ("foot.L", "shin.L", 0f, -0.42f, 0f),
            ("shoulder.L", "spine.003", 0.08f, 0.05f, 0f), ("arm.L_upper", "shoulder.L", 0.12f, 0f, 0f),
            ("arm.L_lower", "arm.L_upper", 0f, -0.28f, 0f), ("hand.L", "arm.L_lower", 0f, -0.26f, 0f),
        };

        /// <summary>A player standing at the origin, at rest.</summary>
        public static PlayerControllerB Spawn(string name = "Player")
        {
            GameObject root = new GameObject(name);
            Transform model = new GameObject("ScavengerModel").transform;
            model.SetParent(root.transform, false);
            Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
            bones["metarig"] = new GameObject("metarig").transform;
            bones["metarig"].SetParent(model, false);
            foreach ((string bone, string parent, float x, float y, float z) in Rig)
            {
                for (int side = 0; side < (bone.Contains(".L") ? 2 : 1); side++)
                {
                    string n = side == 0 ? bone : bone.Replace(".L", ".R"), p = side == 0 ? parent : parent.Replace(".L", ".R");
                    Transform t = new GameObject(n).transform;
                    t.SetParent(bones[p], false);
                    t.localPosition = new Vector3(side == 0 ? x : -x, y, z);
                    bones[n] = t;
                }
            }
            PlayerControllerB player = root.AddComponent<PlayerControllerB>();
            player.thisPlayerModel = model.gameObject.AddComponent<SkinnedMeshRenderer>();
            player.thisPlayerModel.bones = bones.Values.ToArray();
            return player;
        }

        /// <summary>Puts on the suit of that name.</summary>
        public void WearSuit(string suitName)
        {
            ModelReplacementAPI.SuitChanged(this, suitName);
        }

        public void DamagePlayer(int damageNumber)
        {
            if (isPlayerDead) return;
            health -= damageNumber;
            GetComponent<BodyReplacementBase>()?.DamageTaken(health <= 0);
            if (health <= 0) KillPlayer();
        }

        public void KillPlayer()
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            health = 0;
            GetComponent<BodyReplacementBase>()?.Died();
        }
    }
}
