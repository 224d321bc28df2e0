// Stand-in for the Unity engine's AssetBundle. With no art here, a bundle is a text file: a line at
// the left margin names an asset, and the indented lines under it are its object tree, one object a
// line ("name x y z", the position in its parent), its children indented under it. A line "+Type
// ..." gives the object above it a component:
//   +Animator Hips Chest ...   a humanoid avatar: each human bone is the object of the same name
//   +SkinnedMeshRenderer shapes=a,b materials=A,B A._BaseColorMap=T   blend shapes, material slots,
//                              and textures set on a material
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>null when the file is missing or unreadable.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path) };
                bundle.Read(File.ReadAllLines(path));
                return bundle;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>null when the bundle has no such asset.</summary>
        public T LoadAsset<T>(string name) where T : Object
            => assets.TryGetValue(name, out Object asset) ? asset as T : null;

        private void Read(string[] lines)
        {
            string asset = null;
            List<(int indent, GameObject go)> open = new List<(int, GameObject)>();
            foreach (string line in lines)
            {
                string text = line.Trim();
                if (text.Length == 0 || text.StartsWith("#")) continue;
                int indent = line.Length - line.TrimStart().Length;
                string[] words = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (indent == 0)
                {
                    asset = text;
                    open.Clear();
                    continue;
                }
                while (open.Count > 0 && open[open.Count - 1].indent >= indent) open.RemoveAt(open.Count - 1);
                GameObject parent = open.Count > 0 ? open[open.Count - 1].go : null;

                if (words[0] == "+Animator") parent.AddComponent<Animator>().humanBones = words.Skip(1)
                    .ToDictionary(w => (HumanBodyBones)Enum.Parse(typeof(HumanBodyBones), w), w => w);
                else if (words[0] == "+SkinnedMeshRenderer") AddRenderer(parent, words.Skip(1).Select(w => w.Split('=')).ToDictionary(kv => kv[0], kv => kv[1]));
                else
                {
                    GameObject go = new GameObject(words[0], false);
                    if (parent is null) assets[asset] = go;
                    else go.transform.SetParent(parent.transform, false);
                    if (words.Length == 4) go.transform.localPosition = new Vector3(Number(words[1]), Number(words[2]), Number(words[3]));
                    open.Add((indent, go));
                }
            }
        }

        private static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static void AddRenderer(GameObject go, Dictionary<string, string> settings)
        {
            SkinnedMeshRenderer smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = new Mesh { name = go.name, blendShapeNames = settings["shapes"].Split(',') };
            smr.sharedMaterials = settings["materials"].Split(',').Select(n => new Material(n)).ToArray();
            foreach (KeyValuePair<string, string> kv in settings.Where(kv => kv.Key.Contains(".")))
            {
                string[] at = kv.Key.Split('.');
                smr.sharedMaterials.First(m => m.name == at[0]).SetTexture(at[1], new Texture(kv.Value));
            }
        }
    }
}
