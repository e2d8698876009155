/*
 * Describes a RoR2 body's hurtboxes as box hitbox data and samples frames and skinned points from
 * their transforms. The constructor turns each hurtbox collider into a local box named by its
 * index, divided by unit, and maps that name to the collider transform. Bone later reads that
 * transform and converts the position and axes into source coordinates through Source. Skin blends
 * the bone frames of weighted influences into one point and one normal.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
namespace Wish.Quarezo.Native {
public sealed class NativeHostModelSampler {
    private readonly float unit;
    private readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
    public readonly Data Hitboxes;
    public NativeHostModelSampler(CharacterBody body, float unit) {
        this.unit = unit;
        var boxes = new List<Data>();
        // The main hurtbox group is preferred. Without it, every HurtBox in the children is used,
        // including inactive ones.
        var hurtBoxes = body.mainHurtBox != null && body.mainHurtBox.hurtBoxGroup != null ? body.mainHurtBox.hurtBoxGroup.hurtBoxes : body.GetComponentsInChildren<HurtBox>(true);
        foreach (var hurt in hurtBoxes) {
            if (hurt == null) continue;
            var collider = hurt.GetComponent<Collider>();
            if (collider == null) continue;
            Vector3 center; Vector3 size;
            if (collider is BoxCollider box) { center = box.center; size = box.size; }
            else if (collider is SphereCollider sphere) { center = sphere.center; size = Vector3.one * sphere.radius * 2f; }
            else if (collider is CapsuleCollider capsule) {
                center = capsule.center;
                size = Vector3.one * capsule.radius * 2f;
                size[capsule.direction] = Math.Max(capsule.height, capsule.radius * 2f);
            } else {
                // Other colliders use their world bounds taken into local space, and Abs undoes
                // axis flips from the inverse transform.
                center = hurt.transform.InverseTransformPoint(collider.bounds.center);
                Vector3 global = collider.bounds.size;
                Vector3 local = hurt.transform.InverseTransformVector(global);
                size = new Vector3(Math.Abs(local.x), Math.Abs(local.y), Math.Abs(local.z));
            }
            // Names count only the accepted boxes, so skipped hurtboxes leave no gaps in the
            // numbering.
            string name = "host_hurtbox_" + boxes.Count;
            bones.Add(name, collider.transform);
            var min = (center - size * 0.5f) / unit;
            var max = (center + size * 0.5f) / unit;
            boxes.Add(new Data(new Dictionary<string, Data> {
                ["m_sBoneName"] = new Data(name),
                ["m_nShapeType"] = new Data(0d),
                ["m_vMinBounds"] = Vector(new V3(min.x, min.y, min.z)),
                ["m_vMaxBounds"] = Vector(new V3(max.x, max.y, max.z))
            }));
        }
        if (boxes.Count == 0) throw new InvalidOperationException("Receiving RoR2 body has no hurtbox geometry for original model particles");
        Hitboxes = new Data(new Dictionary<string, Data> { ["default"] = new Data(boxes) });
    }
    private static Data Vector(V3 v) { var l=new List<Data>(); l.Add(new Data((double)v.X)); l.Add(new Data((double)v.Y)); l.Add(new Data((double)v.Z)); return new Data(l); }
    /// <summary>
    /// Unity (x,y,z) becomes (z,-x,y)/unit, so (1,2,3) with unit 1 gives (3,-1,2).
    /// </summary>
    private V3 Source(Vector3 value) => new V3(value.z, -value.x, value.y) / unit;
    public Frame Bone(string name) {
        if (!bones.TryGetValue(name, out Transform t)) throw new InvalidOperationException("Receiving hurtbox disappeared: " + name);
        return new Frame {
            Position = Source(t.position),
            Forward = Source(t.TransformVector(Vector3.right * unit)),
            Left = Source(t.TransformVector(Vector3.up * unit)),
            Up = Source(t.TransformVector(Vector3.forward * unit))
        };
    }
    public SkinResult Skin(Data row) {
        var p = new V3();
        var n = new V3();
        // Weights are summed as given, without normalizing. Only the blended normal is normalized.
        foreach (var influence in row["influences"].Items) {
            var q = Bone(influence.S("bone"));
            float w = influence.F("weight");
            p += q.Point(V3.From(influence["position"])) * w;
            n += q.Direction(V3.From(influence["normal"])) * w;
        }
        return new SkinResult { Position = p, Normal = n.Normalized, Scale = 1f };
    }
} }
