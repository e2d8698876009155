// Stand-in for UnityEngine's physics queries (not Unity's code): box, sphere and capsule colliders on
// live objects, hit by real ray intersection with layer masks and trigger handling.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public abstract class Collider : Component
    {
        /// <summary>
        /// In Unity, enabled is a property; here it is a plain field.
        /// </summary>
        public bool enabled = true, isTrigger;
        public abstract Bounds bounds { get; }
        // Distance along the unit world ray to where it enters the collider; a ray starting inside misses.
        internal abstract bool Intersect(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal);

        internal float MaxScale()
        {
            Vector3 s = transform.lossyScale;
            return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        }
        internal static bool Sphere(Vector3 origin, Vector3 direction, Vector3 center, float radius, out float distance, out Vector3 normal)
        {
            Vector3 offset = origin - center;
            float b = Vector3.Dot(offset, direction), c = offset.sqrMagnitude - radius * radius, disc = b * b - c;
            distance = -b - Mathf.Sqrt(Math.Max(disc, 0f));
            normal = (origin + direction * distance - center).normalized;
            return c > 0f && disc >= 0f && distance >= 0f;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 min = Vector3.one * float.MaxValue, max = -min;
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -.5f : .5f, (i & 2) == 0 ? -.5f : .5f, (i & 4) == 0 ? -.5f : .5f);
                    for (int a = 0; a < 3; a++) corner[a] = center[a] + corner[a] * size[a];
                    Vector3 world = transform.TransformPoint(corner);
                    min = Vector3.Min(min, world); max = Vector3.Max(max, world);
                }
                return new Bounds((min + max) * .5f, max - min);
            }
        }

        // Slab test in the box's local space; the local ray keeps the world distance as its parameter.
        internal override bool Intersect(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            Vector3 o = transform.InverseTransformPoint(origin), d = transform.InverseTransformVector(direction);
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = 0;
            distance = 0f; normal = Vector3.zero;
            for (int a = 0; a < 3; a++)
            {
                float lo = center[a] - size[a] * .5f, hi = center[a] + size[a] * .5f;
                if (Math.Abs(d[a]) < 1e-9f) { if (o[a] < lo || o[a] > hi) return false; continue; }
                float t1 = (lo - o[a]) / d[a], t2 = (hi - o[a]) / d[a];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = a; }
                far = Math.Min(far, t2);
            }
            if (near > far || near < 0f) return false;
            var local = Vector3.zero;
            local[axis] = d[axis] > 0f ? -1f : 1f;
            distance = near; normal = transform.TransformDirection(local);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f;

        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * radius * MaxScale()));
        internal override bool Intersect(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal) =>
            Sphere(origin, direction, transform.TransformPoint(center), radius * MaxScale(), out distance, out normal);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f, height = 2f;
        public int direction = 1;

        // World end points of the capsule's inner segment and its world radius.
        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            float axisScale = Math.Abs(s[direction]), sideScale = 0f;
            for (int i = 0; i < 3; i++) if (i != direction) sideScale = Math.Max(sideScale, Math.Abs(s[i]));
            r = radius * sideScale;
            float half = Math.Max(height * axisScale * .5f - r, 0f);
            var axis = Vector3.zero;
            axis[direction] = 1f;
            Vector3 c = transform.TransformPoint(center), along = transform.TransformDirection(axis) * half;
            a = c - along; b = c + along;
        }
        public override Bounds bounds
        {
            get
            {
                Segment(out Vector3 a, out Vector3 b, out float r);
                Vector3 min = Vector3.Min(a, b) - Vector3.one * r, max = Vector3.Max(a, b) + Vector3.one * r;
                return new Bounds((min + max) * .5f, max - min);
            }
        }
        // The capsule is the union of a cylinder and two end spheres: the ray enters at the earliest entry of any.
        internal override bool Intersect(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            distance = float.PositiveInfinity; normal = Vector3.zero;
            Vector3 ab = b - a, ao = origin - a;
            float length = ab.magnitude;
            Vector3 axis = length > 0f ? ab / length : Vector3.up;
            float along = Mathf.Clamp(Vector3.Dot(ao, axis), 0f, length);
            if ((ao - axis * along).sqrMagnitude <= r * r) return false;
            Vector3 dp = dir - axis * Vector3.Dot(dir, axis), op = ao - axis * Vector3.Dot(ao, axis);
            float qa = dp.sqrMagnitude, qb = 2f * Vector3.Dot(dp, op), qc = op.sqrMagnitude - r * r, disc = qb * qb - 4f * qa * qc;
            if (qa > 1e-9f && disc >= 0f)
            {
                float t = (-qb - Mathf.Sqrt(disc)) / (2f * qa), y = Vector3.Dot(ao + dir * t, axis);
                if (t >= 0f && y >= 0f && y <= length) { distance = t; normal = (origin + dir * t - (a + axis * y)).normalized; }
            }
            foreach (Vector3 end in new[] { a, b })
                if (Sphere(origin, dir, end, r, out float t, out Vector3 n) && t < distance) { distance = t; normal = n; }
            return !float.IsPositiveInfinity(distance);
        }
    }

    public static class Physics
    {
        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude == 0f) return hits;
            direction = direction.normalized;
            // QueryTriggerInteraction.UseGlobal acts like Collide here, so triggers are always
            // hit, while Unity reads Physics.queriesHitTriggers, which is true by default but can
            // be turned off.
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if ((layerMask & 1 << c.gameObject.layer) != 0 && c.enabled && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore)
                    && c.Intersect(origin, direction, out float distance, out Vector3 normal) && distance <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + direction * distance, normal = normal, distance = distance, collider = c });
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Count > 0;
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) =>
            Cast(start, end - start, (end - start).magnitude, layerMask, QueryTriggerInteraction.UseGlobal).Count > 0;
    }
}
