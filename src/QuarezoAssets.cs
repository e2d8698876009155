/*
 * Reads a binary skinned model (skeleton, meshes and a clip of per-frame bone transforms) into
 * shared static arrays, and uses it to swap a character's normal look for a posed, separately
 * rendered model while a buff lasts. Load must run before any driver builds or samples, because
 * Build and Sample read only those arrays. The driver builds the bone tree and skinned renderers
 * once, hides the character's own renderers and plays the clip over three seconds. When the buff
 * ends it restores each renderer's earlier visibility, hides the built model and plays an
 * animation on the visual. A separate component keeps copying a portrait texture onto the body
 * prefab and matching survivor icons.
 */
using BepInEx;
using RoR2;
using System;
using System.Linq;
using UnityEngine;

namespace Wish.Quarezo
{
    internal static class QuarezoReanimationData
    {
        internal static string[] Names;
        internal static string[] Materials;
        internal static int[] Parents;
        internal static Vector3[] Positions;
        internal static Quaternion[] Rotations;
        internal static Vector3[] Scales;
        internal static Matrix4x4[] Bindposes;
        internal static Mesh[] Meshes;
        /// <summary>
        /// Per frame and per bone there are ten floats: position xyz, rotation xyzw, scale xyz. The
        /// block for bone b in frame f starts at (f * boneCount + b) * 10.
        /// </summary>
        internal static float[] Frames;
        internal static int FrameCount;

        /// <summary>
        /// Reads the header, the bones, the meshes, one ignored float, the frame count and then the
        /// frame block, in that order. Any count outside its range throws InvalidDataException.
        /// </summary>
        internal static void Load(string path)
        {
            using var r = new System.IO.BinaryReader(System.IO.File.OpenRead(path));
            if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(8)) != "VICREV01")
            {
                throw new System.IO.InvalidDataException("Invalid reanimation model");
            }

            int count = r.ReadInt32();
            if (count < 1 || count > 512)
            {
                throw new System.IO.InvalidDataException("Invalid effect skeleton");
            }

            Names = new string[count];
            Parents = new int[count];
            Positions = new Vector3[count];
            Rotations = new Quaternion[count];
            Scales = new Vector3[count];
            Bindposes = new Matrix4x4[count];
            for (int i = 0; i < count; i++)
            {
                Names[i] = r.ReadString();
                Parents[i] = r.ReadInt32();
                Positions[i] = V3(r);
                Rotations[i] = Q(r);
                Scales[i] = V3(r);
                // The matrix is read row by row, since Matrix4x4's indexer takes [row, column].
                var bind = new Matrix4x4();
                for (int y = 0; y < 4; y++)
                {
                    for (int x = 0; x < 4; x++)
                    {
                        bind[y, x] = r.ReadSingle();
                    }
                }

                Bindposes[i] = bind;
            }

            int meshCount = r.ReadInt32();
            if (meshCount < 1 || meshCount > 32)
            {
                throw new System.IO.InvalidDataException("Invalid mesh count");
            }

            Meshes = new Mesh[meshCount];
            Materials = new string[meshCount];
            for (int di = 0; di < meshCount; di++)
            {
                Materials[di] = r.ReadString();
                int vertexCount = r.ReadInt32();
                if (vertexCount < 1 || vertexCount > 1000000)
                {
                    throw new System.IO.InvalidDataException("Invalid vertex count");
                }

                // Each vertex stores a position, a normal, a UV, four bone indices and then four
                // weights, read little-endian by BinaryReader.
                var vertices = new Vector3[vertexCount]; var normals = new Vector3[vertexCount]; var uvs = new Vector2[vertexCount]; var weights = new BoneWeight[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    vertices[i] = V3(r);
                    normals[i] = V3(r);
                    uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    weights[i] = new BoneWeight { boneIndex0 = r.ReadInt32(), boneIndex1 = r.ReadInt32(), boneIndex2 = r.ReadInt32(), boneIndex3 = r.ReadInt32(), weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle() };
                }

                int triangleCount = r.ReadInt32();
                // This value counts indices, not triangles, so it must be a multiple of three,
                // between 3 and 6,000,000.
                if (triangleCount < 3 || triangleCount > 6000000 || triangleCount % 3 != 0)
                {
                    throw new System.IO.InvalidDataException("Invalid triangles");
                }

                var indices = new int[triangleCount];
                for (int i = 0; i < triangleCount; i++)
                {
                    indices[i] = r.ReadInt32();
                }

                // Object initializers assign in written order, so the 32-bit index format is set
                // before the triangles, which lets a mesh index more than 65,535 vertices. Every
                // mesh shares the one Bindposes array.
                var mesh = new Mesh { name = "Quarezo detached " + Materials[di], indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, vertices = vertices, normals = normals, uv = uvs, boneWeights = weights, bindposes = Bindposes, triangles = indices };
                mesh.RecalculateTangents(); mesh.RecalculateBounds(); Meshes[di] = mesh;
            }

            r.ReadSingle();
            FrameCount = r.ReadInt32();
            if (FrameCount < 2 || FrameCount > 10000)
            {
                throw new System.IO.InvalidDataException("Invalid effect clip");
            }

            // For example, 100 frames and 50 bones give 50,000 floats, so 200,000 bytes are read.
            Frames = new float[FrameCount * count * 10];
            var bytes = r.ReadBytes(Frames.Length * 4);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
            // short clip is caught here.
            if (bytes.Length != Frames.Length * 4)
            {
                throw new System.IO.EndOfStreamException();
            }

            // Copies the raw bytes straight into the float array in the machine's byte order.
            Buffer.BlockCopy(bytes, 0, Frames, 0, bytes.Length);
        }

        private static Vector3 V3(System.IO.BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        private static Quaternion Q(System.IO.BinaryReader r) => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        /// <summary>
        /// Maps progress in 0..1 onto the frames and blends the two frames around it. With 11
        /// frames, 0.55 gives position 5.5, so a = 5 and t = 0.5. Progress 1 gives position 10, a =
        /// min(10, 9) = 9 and t = 1, which lands exactly on the last frame. FrameCount of at least
        /// 2 keeps a + 1 in range.
        /// </summary>
        internal static void Sample(Transform[] bones, float progress)
        {
            float position = Mathf.Clamp01(progress) * (FrameCount - 1); int a = Mathf.Min((int)position, FrameCount - 2); float t = position - a;
            int stride = Names.Length * 10;
            for (int i = 0; i < bones.Length; i++)
            {
                // o points at bone i in frame a, and o2 at the same bone one frame later.
                int o = a * stride + i * 10; int o2 = o + stride;
                bones[i].localPosition = Vector3.Lerp(new Vector3(Frames[o], Frames[o + 1], Frames[o + 2]), new Vector3(Frames[o2], Frames[o2 + 1], Frames[o2 + 2]), t);
                bones[i].localRotation = Quaternion.Slerp(new Quaternion(Frames[o + 3], Frames[o + 4], Frames[o + 5], Frames[o + 6]), new Quaternion(Frames[o2 + 3], Frames[o2 + 4], Frames[o2 + 5], Frames[o2 + 6]), t);
                bones[i].localScale = Vector3.Lerp(new Vector3(Frames[o + 7], Frames[o + 8], Frames[o + 9]), new Vector3(Frames[o2 + 7], Frames[o2 + 8], Frames[o2 + 9]), t);
            }
        }
    }

    [DefaultExecutionOrder(-100)]
    public sealed class QuarezoReanimationDriver : MonoBehaviour
    {
        private CharacterBody body; private GameObject model; private Transform[] bones;
        private QuarezoNativeAttachments sourceAttachments;
        private Renderer[] originals; private bool[] hidden;
        private Material[] effectMaterials;
        /// <summary>
        /// startAt marks when the clip began. retryAt holds back a rebuild for two seconds after a
        /// failure.
        /// </summary>
        private bool active; private bool wasReanimating; private float startAt, retryAt;

        /// <summary>
        /// Returns null unless the model is shown. It prefers a socket from the attachments after
        /// refreshing their pose. Otherwise it renames three requested bones and looks the name up
        /// in Names, whose order matches bones because Build creates them in that order.
        /// </summary>
        internal Transform EffectAnchor(string name)
        {
            if (!active || bones == null)
            {
                return null;
            }

            if (sourceAttachments)
            {
                sourceAttachments.RefreshPose();
            }

            var sourceSocket = sourceAttachments ? sourceAttachments.Find(name) : null;
            if (sourceSocket)
            {
                return sourceSocket;
            }
            if (name == "spine_3") name = "chest";
            else if (name == "spine_1") name = "chest_lower_fx";
            else if (name == "arm_upper_R") name = "arm_upper_R_fx";
            int index = Array.IndexOf(QuarezoReanimationData.Names, name);
            return index >= 0 ? bones[index] : null;
        }

        /// <summary>
        /// Turns a source frame into progress as frame / 74 * 1.06, clamped. Frame 37 gives 0.53,
        /// and about frame 69.8 already reaches the end.
        /// </summary>
        internal void SampleParticle(float sourceFrame)
        {
            if (active && bones != null)
            {
                QuarezoReanimationData.Sample(bones, Mathf.Clamp01((sourceFrame / 74f) * 1.06f));
            }
        }

        private void Start() => body = GetComponent<CharacterBody>();

        private void Build(QuarezoVisual visual)
        {
            originals = visual.GetComponentsInChildren<Renderer>(true);
            // Records each renderer's forceRenderingOff before anything is hidden, so Restore can
            // put back the exact earlier states.
            hidden = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(originals, r => r.forceRenderingOff));
            model = new GameObject("Quarezo original floating body parts"); model.transform.SetParent(visual.transform, false);
            bones = new Transform[QuarezoReanimationData.Names.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i] = new GameObject(QuarezoReanimationData.Names[i]).transform;
            }

            // Parenting happens in a second pass, after every bone exists, so a parent index may
            // point to a later bone. Passing false keeps the local values set just below.
            for (int i = 0; i < bones.Length; i++)
            {
                int p = QuarezoReanimationData.Parents[i]; bones[i].SetParent(p < 0 ? model.transform : bones[p], false);
                bones[i].localPosition = QuarezoReanimationData.Positions[i]; bones[i].localRotation = QuarezoReanimationData.Rotations[i]; bones[i].localScale = QuarezoReanimationData.Scales[i];
            }

            if (QuarezoNativeEffects.ReanimationAttachments != null)
            {
                sourceAttachments = model.AddComponent<QuarezoNativeAttachments>();
                sourceAttachments.Bind(model.transform, QuarezoNativeEffects.ReanimationAttachments);
            }

            // The distinct, non-null shared materials of the character's renderers, used as
            // templates for the new ones.
            var materials = System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(originals, r => r.sharedMaterial), m => m).Distinct().ToArray();
            effectMaterials = new Material[QuarezoReanimationData.Meshes.Length];
            for (int i = 0; i < QuarezoReanimationData.Meshes.Length; i++)
            {
                var host = new GameObject("Detached " + QuarezoReanimationData.Materials[i]);
                // A fixed box of 12 units, lifted 1.5 up, plus updating while offscreen keeps the
                // posed meshes from being culled when they move away from the original bounds.
                host.transform.SetParent(model.transform, false); var skinned = host.AddComponent<SkinnedMeshRenderer>(); skinned.sharedMesh = QuarezoReanimationData.Meshes[i]; skinned.bones = bones; skinned.rootBone = bones[0]; skinned.updateWhenOffscreen = true; skinned.localBounds = new Bounds(Vector3.up * 1.5f, Vector3.one * 12f);
                string slot = QuarezoReanimationData.Materials[i];
                // Takes the first material whose name contains the slot, ignoring case, and
                // otherwise the first material found.
                var source = System.Linq.Enumerable.FirstOrDefault(materials, m => m.name.IndexOf(slot, StringComparison.OrdinalIgnoreCase) >= 0) ?? materials.FirstOrDefault();
                var replacement = new Material(source) { name="Quarezo detached "+slot };
                // Sets _Cull to 0, Unity's CullMode.Off, so both faces of the detached pieces
                // render.
                if (replacement.HasProperty("_Cull")) replacement.SetFloat("_Cull", 0);
                effectMaterials[i] = replacement; skinned.sharedMaterial = replacement;
            }
        }

        private void LateUpdate()
        {
            if (!body)
            {
                return;
            }

            bool reanimating = body.HasBuff(QuarezoPlugin.Reanimating);
            // Starts on the first frame the buff is present, unless an earlier failure is still
            // waiting out retryAt.
            if (reanimating && !active && Time.time >= retryAt)
            {
                try
                {
                    // Returning here leaves active false, so the next frame tries again.
                    var visual = GetComponent<QuarezoController>()?.Visual; if (!visual) return;
                    if (!model)
                    {
                        Build(visual);
                    }

                    model.SetActive(true);
                    for (int i = 0; i < originals.Length; i++) if (originals[i]) originals[i].forceRenderingOff = true;
                    startAt = Time.time; active = true;
                }
                catch (Exception e)
                {
                    // After a failure it waits two seconds, logs the error, shows the renderers
                    // again and destroys the model, so the next attempt rebuilds it from scratch.
                    retryAt = Time.time + 2f;
                    UnityEngine.Debug.LogWarning("Quarezo reanimation model: " + e);
                    Restore();
                    if (model)
                    {
                        Destroy(model);
                    }
                }
            }
            // When the buff is lost, this restores the original renderers, hides the model and
            // plays the reanimation animation on the visual.
            if (wasReanimating && !reanimating)
            { Restore(); if (model) model.SetActive(false); active = false; GetComponent<QuarezoController>()?.Visual?.Play("ability_reanimation", .8f); }
            wasReanimating = reanimating;
            if (active)
            {
                // The clip spans three seconds. After that the progress clamps and the last frame
                // holds.
                QuarezoReanimationData.Sample(bones, (Time.time - startAt) / 3f);
            }
        }

        private void Restore()
        {
            if (originals != null)
                for (int i = 0; i < originals.Length; i++) if (originals[i]) originals[i].forceRenderingOff = hidden[i];
        }
        /// <summary>
        /// Only the materials created in Build are destroyed. The meshes belong to the shared
        /// static data.
        /// </summary>
        private void OnDestroy()
        {
            Restore();
            if (model)
            {
                Destroy(model);
            }
            if (effectMaterials != null)
                foreach (var material in effectMaterials) if (material) Destroy(material);
        }
    }
    public sealed class QuarezoSelectionPortrait : MonoBehaviour
    {
        private float nextCheck;
        private void LateUpdate()
        {
            // Checks every 0.25 seconds of unscaled time, so it keeps running while the game's
            // time scale is zero.
            if (!QuarezoPlugin.Portrait || Time.unscaledTime < nextCheck) return; nextCheck=Time.unscaledTime+.25f;
            if (QuarezoPlugin.BodyPrefab) QuarezoPlugin.BodyPrefab.GetComponent<CharacterBody>().portraitIcon=QuarezoPlugin.Portrait.texture;
            // Scans the scene for survivor icons and gives the portrait texture to those that
            // belong to this survivor.
            foreach (var icon in UnityEngine.Object.FindObjectsOfType<RoR2.UI.SurvivorIconController>()) if (icon.survivorDef==QuarezoPlugin.Survivor && icon.survivorIcon) icon.survivorIcon.texture=QuarezoPlugin.Portrait.texture;
        }
    }
}
