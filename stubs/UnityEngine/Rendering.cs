// Stand-in for the Unity engine (UnityEngine): renderers, meshes' blend shapes, materials and the
// humanoid Animator. Nothing is drawn; what the plug-in sets is kept to be read back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>The box in the renderer's own space.</summary>
        public Bounds localBounds { get; set; }

        /// <summary>The world box around localBounds as the transform places it.</summary>
        public Bounds bounds
        {
            get
            {
                Matrix4x4 m = transform.localToWorldMatrix;
                Bounds b = new Bounds(m.MultiplyPoint3x4(localBounds.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f);
                    b.Encapsulate(m.MultiplyPoint3x4(localBounds.center + Vector3.Scale(localBounds.extents, corner)));
                }
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private bool ownMaterials;
        private float[] weights = new float[0];

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Material[] sharedMaterials { get; set; } = new Material[0];

        /// <summary>Reading it first gives this renderer its own copies of the shared materials.</summary>
        public Material[] materials
        {
            get
            {
                if (!ownMaterials) sharedMaterials = sharedMaterials.Select(m => m is null ? null : new Material(m)).ToArray();
                ownMaterials = true;
                return (Material[])sharedMaterials.Clone();
            }
            set => sharedMaterials = (Material[])value.Clone();
        }

        public float GetBlendShapeWeight(int index) => index < weights.Length ? weights[index] : 0f;

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index >= weights.Length) Array.Resize(ref weights, index + 1);
            weights[index] = value;
        }
    }

    public class Mesh : Object
    {
        internal string[] blendShapeNames = new string[0];

        /// <summary>-1 when the mesh has no blend shape of that name.</summary>
        public int GetBlendShapeIndex(string blendShapeName) => Array.IndexOf(blendShapeNames, blendShapeName);
    }

    public class Texture : Object
    {
        internal Texture(string name) { this.name = name; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties;

        internal Material(string name)
        {
            this.name = name;
            properties = new Dictionary<string, object>();
        }

        public Material(Material source)
        {
            name = source.name;
            properties = new Dictionary<string, object>(source.properties);
        }

        public void SetColor(string name, Color value) => properties[name] = value;
        public Color GetColor(string name) => properties.TryGetValue(name, out object v) ? (Color)v : default;
        public void SetFloat(string name, float value) => properties[name] = value;
        public float GetFloat(string name) => properties.TryGetValue(name, out object v) ? (float)v : 0f;
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public Texture GetTexture(string name) => properties.TryGetValue(name, out object v) ? v as Texture : null;
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftMiddleProximal, RightMiddleProximal,
    }

    public class Animator : Behaviour
    {
        /// <summary>The avatar: each human bone and the name of its transform under the animator.</summary>
        internal Dictionary<HumanBodyBones, string> humanBones = new Dictionary<HumanBodyBones, string>();

        public bool isHuman => humanBones.Count > 0;

        /// <summary>null when the avatar does not map that bone or no transform has its name.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
            => humanBones.TryGetValue(humanBoneId, out string bone)
                ? GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == bone) : null;
    }
}
