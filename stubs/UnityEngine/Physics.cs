// Stand-in for the Unity engine's physics (UnityEngine.Physics, Collider, Rigidbody): queries against
// sphere and axis-aligned box colliders, and explosion pushes; nothing moves or collides by itself.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public struct LayerMask
    {
        public int value { get; set; }
        public static implicit operator int(LayerMask mask) { return mask.value; }
        public static implicit operator LayerMask(int value) { return new LayerMask { value = value }; }
    }

    public struct RaycastHit
    {
        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            this.collider = collider;
            this.point = point;
            this.normal = normal;
            this.distance = distance;
        }

        public Collider collider { get; }
        public Vector3 point { get; }
        public Vector3 normal { get; }
        public float distance { get; }
    }

    public struct ContactPoint
    {
        public ContactPoint(Vector3 point, Vector3 normal)
        {
            this.point = point;
            this.normal = normal;
        }

        public Vector3 point { get; }
        public Vector3 normal { get; }
    }

    public class Collision
    {
        public Collision(ContactPoint[] contacts, Vector3 relativeVelocity)
        {
            this.contacts = contacts ?? new ContactPoint[0];
            this.relativeVelocity = relativeVelocity;
        }

        public ContactPoint[] contacts { get; }
        public Vector3 relativeVelocity { get; }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
        public abstract Bounds bounds { get; }

        public Vector3 ClosestPointOnBounds(Vector3 position) { return bounds.ClosestPoint(position); }

        // Distance from p to the shape's surface, 0 on or inside it.
        internal abstract float DistanceTo(Vector3 p);

        // Where a ray from outside the shape first enters it; dir is unit length.
        internal abstract bool RayEntry(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal);

        internal bool Contains(Vector3 p) { return DistanceTo(p) <= 0f; }

        internal bool OverlapsSphere(Vector3 centre, float radius) { return DistanceTo(centre) <= radius; }

        internal bool OverlapsCapsule(Vector3 p0, Vector3 p1, float radius)
        {
            // Distance to a convex shape is convex along the segment, so a ternary search finds its minimum.
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (DistanceTo(Vector3.Lerp(p0, p1, m1)) <= DistanceTo(Vector3.Lerp(p0, p1, m2))) hi = m2;
                else lo = m1;
            }
            return DistanceTo(Vector3.Lerp(p0, p1, (lo + hi) * 0.5f)) <= radius;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        Vector3 WorldCenter { get { return transform.TransformPoint(center); } }

        float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        public override Bounds bounds { get { return new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius)); } }

        internal override float DistanceTo(Vector3 p) { return Math.Max(0f, Vector3.Distance(p, WorldCenter) - WorldRadius); }

        internal override bool RayEntry(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            Vector3 c = WorldCenter;
            float r = WorldRadius;
            Vector3 oc = origin - c;
            float b = Vector3.Dot(oc, dir);
            float disc = b * b - (oc.sqrMagnitude - r * r);
            distance = -b - (float)Math.Sqrt(Math.Max(disc, 0f));
            normal = (origin + dir * distance - c).normalized;
            return disc >= 0f && distance >= 0f;
        }
    }

    // Axis-aligned in world space: the object's rotation is ignored.
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                var abs = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
                return new Bounds(transform.TransformPoint(center), Vector3.Scale(size, abs));
            }
        }

        internal override float DistanceTo(Vector3 p) { return Vector3.Distance(bounds.ClosestPoint(p), p); }

        internal override bool RayEntry(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            Bounds b = bounds;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            normal = Vector3.zero;
            distance = 0f;
            // Slab test: the ray is inside the box where it is inside all three axis slabs.
            for (int i = 0; i < 3; i++)
            {
                Vector3 axis = i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
                float o = Vector3.Dot(origin, axis), d = Vector3.Dot(dir, axis);
                float lo = Vector3.Dot(b.min, axis), hi = Vector3.Dot(b.max, axis);
                if (Math.Abs(d) < 1e-8f)
                {
                    if (o < lo || o > hi) return false;
                    continue;
                }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                if (Math.Min(t1, t2) > enter)
                {
                    enter = Math.Min(t1, t2);
                    normal = d > 0f ? -axis : axis;
                }
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            distance = enter;
            return enter >= 0f && enter <= exit;
        }
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }

        /// <summary>
        /// Here the push is taken from the object's transform position and changes velocity only,
        /// while the engine measures from the nearest point of the body's colliders and can also
        /// set the body spinning.
        /// </summary>
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius,
            float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            Vector3 pos = transform.position;
            // Linear falloff to nothing at the radius; a radius of 0 means full force at any distance.
            float scale = explosionRadius > 0f ? 1f - Vector3.Distance(explosionPosition, pos) / explosionRadius : 1f;
            if (scale <= 0f) return;

            // The upwards modifier lowers the apparent centre, so bodies are thrown up as well as out.
            Vector3 dir = pos - (explosionPosition - Vector3.up * upwardsModifier);
            dir = dir.sqrMagnitude > 1e-12f ? dir.normalized : Vector3.up;
            Vector3 f = dir * (explosionForce * scale);

            switch (mode)
            {
                case ForceMode.Impulse: velocity += f / mass; break;
                case ForceMode.VelocityChange: velocity += f; break;
                // Velocity changes at once in every mode here, while the engine gathers added
                // forces and applies them in its next physics step.
                case ForceMode.Force: velocity += f * (Time.deltaTime / mass); break;
                case ForceMode.Acceleration: velocity += f * Time.deltaTime; break;
            }
        }
    }

    public static class Physics
    {
        // Enabled colliders of live, active scene objects; every object sits on layer 0 here.
        static List<Collider> Candidates(int layerMask)
        {
            var list = new List<Collider>();
            if ((layerMask & 1) == 0) return list;
            foreach (var c in Object.FindObjectsOfType<Collider>())
                if (c.enabled) list.Add(c);
            return list;
        }

        /// <summary>
        /// queryTriggerInteraction is ignored by every query in this class, since colliders here
        /// cannot be triggers, while the engine uses it to decide whether trigger colliders are
        /// reported.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits.ToArray();
            Vector3 dir = direction.normalized;
            foreach (var c in Candidates(layerMask))
            {
                float t;
                Vector3 n;
                // As in the engine, a collider that contains the origin is not reported.
                if (c.Contains(origin) || !c.RayEntry(origin, dir, out t, out n) || t > maxDistance) continue;
                hits.Add(new RaycastHit(c, origin + dir * t, n, t));
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return Candidates(layerMask).FindAll(c => c.OverlapsSphere(position, radius)).ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return Fill(Candidates(layerMask).FindAll(c => c.OverlapsSphere(position, radius)), results);
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Fill(Candidates(layerMask).FindAll(c => c.OverlapsCapsule(point0, point1, radius)), results);
        }

        static int Fill(List<Collider> found, Collider[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }
    }
}
