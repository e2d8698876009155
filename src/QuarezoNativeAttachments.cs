/*
 * Builds named attachment points on a character model from shared definition data and keeps them
 * posed each frame. Load stores the definitions once for all instances. Bind creates one child
 * transform per definition, parenting single-influence points straight under their bone and
 * keeping multi-influence ones for blending. RefreshPose runs in LateUpdate and on demand from
 * other components, and moves each blended point to the weighted average of its bone-space
 * offsets. Find returns a point by definition name, or null before Bind or for an unknown name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Wish.Quarezo.Native;

namespace Wish.Quarezo
{
    /// <summary>
    /// Order 150 refreshes poses before the ambient (200) and actor (300) components read the
    /// sockets.
    /// </summary>
    [DefaultExecutionOrder(150)]
    public sealed class QuarezoNativeAttachments : MonoBehaviour
    {
        const float Unit = 0.0254f;
        static Data definitions;
        readonly Dictionary<string, Transform> points = new Dictionary<string, Transform>();
        /// <summary>
        /// Points with two or three influences, which RefreshPose recomputes. Single-influence
        /// points move with their parent bone instead.
        /// </summary>
        readonly List<Binding> weighted = new List<Binding>();

        sealed class Binding
        {
            public Transform Point;
            public Transform[] Bones;
            public Vector3[] Offsets;
            public Quaternion[] Rotations;
            public float[] Weights;
            public bool IgnoreRotation;
        }

        internal static void Load(string path) { definitions = Data.Load(path); }

        internal Transform Find(string name)
        {
            return points.TryGetValue(name, out var point) ? point : null;
        }

        internal void Bind(QuarezoVisual visual)
        {
            Bind(visual.transform, definitions);
        }

        internal void Bind(Transform root, Data sourceDefinitions)
        {
            // Binding happens once per component; later calls keep the existing points.
            if (points.Count > 0) return;
            if (sourceDefinitions == null)
                throw new InvalidOperationException("Original attachment data not loaded");
            // Name lookup across every descendant, inactive ones included. When names repeat, the
            // first transform found wins.
            var table = root.GetComponentsInChildren<Transform>(true)
                .GroupBy(t => t.name)
                .ToDictionary(g => g.Key, g => g.First());
            foreach (var definition in sourceDefinitions.Fields)
            {
                var source = definition.Value;
                var count = source.I("m_nInfluences");
                // Each point needs one to three influences.
                if (count < 1 || count > 3) throw new NotSupportedException("Attachment influence count");
                var point = new GameObject("NativeAttachment_" + definition.Key).transform;
                point.SetParent(root, false);
                var binding = new Binding
                {
                    Point = point,
                    Bones = new Transform[count],
                    Offsets = new Vector3[count],
                    Rotations = new Quaternion[count],
                    Weights = new float[count],
                    IgnoreRotation = source.B("m_bIgnoreRotation")
                };
                for (var i = 0; i < count; i++)
                {
                    var boneName = source["m_influenceNames"][i].Text();
                    Transform bone;
                    // A root-transform influence uses the parent of root_motion when that bone
                    // exists, and the model root otherwise.
                    if ((bool?)source["m_bInfluenceRootTransform"][i].Value == true)
                        bone = table.ContainsKey("root_motion") ? table["root_motion"].parent : root;
                    else if (!table.TryGetValue(boneName, out bone))
                        throw new InvalidOperationException("Missing source attachment bone: " + boneName);
                    binding.Bones[i] = bone;
                    var offset = source["m_vInfluenceOffsets"][i];
                    // Offsets mirror X and scale to Unity units, so (10, 2, 0) becomes (-0.254,
                    // 0.0508, 0). The rotations below negate Y and Z to match the same mirror.
                    binding.Offsets[i] = new Vector3(
                        -(float)offset[0].Number(), (float)offset[1].Number(), (float)offset[2].Number()) * Unit;
                    var rotation = source["m_vInfluenceRotations"][i];
                    binding.Rotations[i] = new Quaternion(
                        (float)rotation[0].Number(), -(float)rotation[1].Number(),
                        -(float)rotation[2].Number(), (float)rotation[3].Number());
                    binding.Weights[i] = (float)source["m_influenceWeights"][i].Number();
                }
                // Single-influence points are parented to their bone, so Unity carries them with
                // no per-frame work. Their weight is not used.
                if (count == 1)
                {
                    point.SetParent(binding.Bones[0], false);
                    point.localPosition = binding.Offsets[0];
                    point.localRotation = binding.Rotations[0];
                }
                else weighted.Add(binding);
                points.Add(definition.Key, point);
            }
        }

        void LateUpdate()
        {
            RefreshPose();
        }

        internal void RefreshPose()
        {
            // Positions are averaged by weight and divided by the total, so weights need not sum
            // to 1. Weights that are zero or negative are skipped.
            foreach (var binding in weighted)
            {
                var position = Vector3.zero;
                var rotation = Quaternion.identity;
                var total = 0f;
                for (var i = 0; i < binding.Bones.Length; i++)
                {
                    var weight = binding.Weights[i];
                    if (weight <= 0) continue;
                    position += binding.Bones[i].TransformPoint(binding.Offsets[i]) * weight;
                    var influenced = binding.Bones[i].rotation * binding.Rotations[i];
                    // Rotations blend incrementally, with each slerp using weight / (total +
                    // weight) to give a weighted average. With weights 0.25 and 0.75, the first
                    // rotation is taken as is and the second slerp uses t = 0.75. Three equal
                    // weights use t = 1/2 and then 1/3.
                    rotation = total == 0 ? influenced : Quaternion.Slerp(rotation, influenced, weight / (total + weight));
                    total += weight;
                }
                // If no weight is positive, the point keeps its last pose. IgnoreRotation points
                // only change position.
                if (total > 0)
                {
                    binding.Point.position = position / total;
                    if (!binding.IgnoreRotation) binding.Point.rotation = rotation;
                }
            }
        }
    }
}
