// Stand-in for UnityEngine.AssetBundle (not Unity's code). A stand-in bundle is a UTF-8 text file, one item
// per line, tokens separated by single spaces, names without spaces; blank lines and lines starting with # are
// ignored:
//   shader NAME [PROP=FLOAT ...] [PROP ...]     a Shader: PROP=FLOAT is a float property with its default,
//                                               a bare PROP a texture/colour/vector property
//   texture NAME WIDTH HEIGHT                   a Texture2D (RGBA32) of that size
//   material NAME SHADER [TEXPROP=TEXTURE ...]  a Material on an earlier shader, with textures set by property
//   mesh NAME VERTICES SUBMESH [SUBMESH ...]    a readable Mesh; VERTICES is x,y,z;x,y,z;... and each
//                                               SUBMESH is comma-separated triangle indices
//   gameobject NAME                             a GameObject asset whose root transform is NAME; the lines
//                                               below, until the next item above, belong to it:
//   node NAME PARENT X,Y,Z QX,QY,QZ,QW          a child transform under PARENT (the root or an earlier node)
//                                               with that local position and rotation
//   skin NODE MESH MAT[,MAT...] BONE[,BONE...]  a SkinnedMeshRenderer on NODE; rootBone is the first bone
//   animator NODE                               an Animator on NODE
// Everything a bundle makes is a prefab asset. A missing file, or one not in this format, loads as null.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out Object asset) ? asset as T : null;

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            var made = new List<Object>();
            try
            {
                Dictionary<string, Transform> nodes = null;
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    string[] t = line.Split(' ');
                    Object asset = null;
                    switch (t[0])
                    {
                        case "shader":
                            var floats = t.Skip(2).Where(p => p.Contains('=')).ToDictionary(p => p.Split('=')[0], p => Number(p.Split('=')[1]));
                            asset = Shader.Create(t[1], floats, t.Skip(2).Where(p => !p.Contains('=')).ToArray());
                            break;
                        case "texture":
                            Expect(t, 4);
                            asset = new Texture2D(int.Parse(t[2], CultureInfo.InvariantCulture), int.Parse(t[3], CultureInfo.InvariantCulture), TextureFormat.RGBA32, false) { name = t[1] };
                            break;
                        case "material":
                            var material = new Material(bundle.Get<Shader>(t[2])) { name = t[1] };
                            foreach (string[] p in t.Skip(3).Select(p => p.Split('='))) { Expect(p, 2); material.SetTexture(p[0], bundle.Get<Texture>(p[1])); }
                            asset = material;
                            break;
                        case "mesh":
                            asset = ReadMesh(t);
                            break;
                        case "gameobject":
                            Expect(t, 2);
                            GameObject root = StandIn.Engine.NewAsset(t[1]);
                            nodes = new Dictionary<string, Transform> { [t[1]] = root.transform };
                            asset = root;
                            break;
                        case "node":
                            Expect(t, 5);
                            Vector3 p3 = Vector(t[3], 3);
                            Vector3 q = Vector(t[4], 4, out float w);
                            Transform parent = nodes[t[2]];
                            GameObject node = StandIn.Engine.NewAsset(t[1]);
                            node.transform.SetParent(parent, false);
                            node.transform.localPosition = p3;
                            node.transform.localRotation = new Quaternion(q.x, q.y, q.z, w);
                            nodes[t[1]] = node.transform;
                            break;
                        case "skin":
                            Expect(t, 5);
                            var skin = nodes[t[1]].gameObject.AddComponent<SkinnedMeshRenderer>();
                            skin.sharedMesh = bundle.Get<Mesh>(t[2]);
                            skin.sharedMaterials = t[3].Split(',').Select(bundle.Get<Material>).ToArray();
                            skin.bones = t[4].Split(',').Select(b => nodes[b]).ToArray();
                            skin.rootBone = skin.bones[0];
                            skin.localBounds = skin.sharedMesh.bounds;
                            break;
                        case "animator":
                            Expect(t, 2);
                            nodes[t[1]].gameObject.AddComponent<Animator>();
                            break;
                        default:
                            throw new FormatException(t[0]);
                    }
                    if (asset == null) continue;
                    if (asset is not GameObject) nodes = null;
                    made.Add(asset);
                    bundle.assets[t[1]] = asset;
                }
                return bundle;
            }
            catch (Exception)
            {
                foreach (Object o in made) DestroyImmediate(o);
                return null;
            }
        }

        T Get<T>(string name) where T : Object => assets[name] as T ?? throw new FormatException(name + " is not a " + typeof(T).Name);
        static void Expect(string[] tokens, int count) { if (tokens.Length != count) throw new FormatException(string.Join(" ", tokens)); }
        static float Number(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        static Vector3 Vector(string s, int count) => Vector(s, count, out _);
        static Vector3 Vector(string s, int count, out float w)
        {
            float[] v = s.Split(',').Select(Number).ToArray();
            if (v.Length != count) throw new FormatException(s);
            w = count > 3 ? v[3] : 0f;
            return new Vector3(v[0], v[1], v[2]);
        }

        static Mesh ReadMesh(string[] t)
        {
            if (t.Length < 4) throw new FormatException(string.Join(" ", t));
            Vector3[] vertices = t[2].Split(';').Select(v => Vector(v, 3)).ToArray();
            var mesh = new Mesh { name = t[1], vertices = vertices, subMeshCount = t.Length - 3 };
            for (int i = 3; i < t.Length; i++)
            {
                int[] indices = t[i].Split(',').Select(x => int.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                if (indices.Length % 3 != 0 || indices.Any(x => x < 0 || x >= vertices.Length)) throw new FormatException(t[i]);
                mesh.SetTriangles(indices, i - 3);
            }
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
