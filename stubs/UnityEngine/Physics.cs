// Stand-in for Unity's physics, written for the skate game: Rigidbody (velocity, forces, gravity,
// constraints, MovePosition/MoveRotation) integrated in the physics step after each fixed step's
// FixedUpdate; the box, sphere and capsule colliders placed, turned and scaled by their
// transforms; the queries Raycast, RaycastAll and SphereCast with layer masks and triggers; and
// contact: a body's sphere colliders are pushed out of static colliders, lose their velocity into
// them, and send OnCollisionEnter/OnCollisionStay to the body's scripts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Acceleration }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    /// <summary>A body moved by the physics step: its transform is its position (no interpolation).</summary>
    public class Rigidbody : Component, ICopyHook
    {
        Vector3? _movePos;
        Quaternion? _moveRot;
        Vector3 _accel;
        HashSet<Collider> _touching = new HashSet<Collider>();

        // The physics step runs once the first body exists.
        static Rigidbody() { Engine.AfterFixedStep += Physics.Step; }

        /// <summary>Metres per second.</summary>
        public Vector3 linearVelocity { get; set; }
        /// <summary>Radians per second about each world axis.</summary>
        public Vector3 angularVelocity { get; set; }
        /// <summary>The body's position; setting it teleports.</summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>The body's rotation; setting it teleports.</summary>
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>Moved only by MovePosition/MoveRotation: no gravity, forces or contacts.</summary>
        public bool isKinematic { get; set; }
        /// <summary>Whether Physics.gravity acts on the body.</summary>
        public bool useGravity { get; set; } = true;
        /// <summary>Kept only: the game adds accelerations, which no mass divides.</summary>
        public float mass { get; set; } = 1f;
        /// <summary>World axes the body may not move or turn along.</summary>
        public RigidbodyConstraints constraints { get; set; }
        /// <summary>Kept only: the transform always shows the body's position.</summary>
        public RigidbodyInterpolation interpolation { get; set; }
        /// <summary>Kept only: contacts always sweep in short sub-steps.</summary>
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        /// <summary>Moves the body there in the next physics step.</summary>
        public void MovePosition(Vector3 p) => _movePos = p;
        /// <summary>Turns the body to that in the next physics step.</summary>
        public void MoveRotation(Quaternion r) => _moveRot = r;

        /// <summary>Adds to the acceleration in the next physics step (the one mode the game passes).</summary>
        public void AddForce(Vector3 f, ForceMode mode) => _accel += f;

        void ICopyHook.Copied() => _touching = new HashSet<Collider>();

        /// <summary>One physics step: forces and gravity, the move, contacts with static colliders, their messages.</summary>
        internal void Simulate(float dt, List<Collider> statics)
        {
            if (_movePos.HasValue) position = _movePos.Value;
            if (_moveRot.HasValue) rotation = _moveRot.Value;
            bool turned = _moveRot.HasValue;
            Vector3 accel = _accel;
            _movePos = null; _moveRot = null;
            _accel = Vector3.zero;
            if (isKinematic) return;

            var c = constraints;
            Vector3 v = linearVelocity + (accel + (useGravity ? Physics.gravity : Vector3.zero)) * dt;
            v = Free(v, c, RigidbodyConstraints.FreezePositionX);
            Vector3 w = Free(angularVelocity, c, RigidbodyConstraints.FreezeRotationX);
            angularVelocity = w;
            if (!turned && w.sqrMagnitude > 1e-8f)
                rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized) * rotation;

            // The body's own solid spheres are what touch the world.
            var spheres = GetComponentsInChildren<SphereCollider>()
                .Where(s => s.enabled && !s.isTrigger && s.attachedRigidbody == this).ToList();
            Vector3 pos = position;
            var touched = new Dictionary<Collider, Collision>();
            // Short sub-steps, each less than half the smallest radius, so nothing is passed through.
            float step = spheres.Count > 0 ? spheres.Min(s => s.WorldRadius) * 0.5f : float.PositiveInfinity;
            int n = Mathf.Clamp(Mathf.CeilToInt(v.magnitude * dt / Mathf.Max(0.01f, step)), 1, 50);
            for (int i = 0; i < n; i++)
            {
                pos += v * (dt / n);
                for (int pass = 0; pass < 3; pass++)
                {
                    bool pushed = false;
                    foreach (var s in spheres)
                    {
                        Vector3 offset = s.WorldCenter - position;
                        foreach (var other in statics)
                        {
                            if (!other.Push(pos + offset, s.WorldRadius, out var point, out var normal, out float depth)) continue;
                            pos += normal * depth;
                            float into = Vector3.Dot(v, normal);
                            if (into < 0f) v -= normal * into;
                            if (!touched.TryGetValue(other, out var col))
                                touched[other] = col = new Collision { collider = other };
                            col.Add(new ContactPoint { point = point, normal = normal });
                            pushed = true;
                        }
                    }
                    if (!pushed) break;
                }
            }
            position = Free(pos - position, c, RigidbodyConstraints.FreezePositionX) + position;
            linearVelocity = v;

            var was = _touching;
            _touching = new HashSet<Collider>(touched.Keys);
            foreach (var pair in touched)
                foreach (var mb in gameObject.GetComponents<MonoBehaviour>())
                    if (mb.isActiveAndEnabled)
                        Engine.CallMessage(mb, was.Contains(pair.Key) ? "OnCollisionStay" : "OnCollisionEnter", pair.Value);
        }

        /// <summary>The vector with the frozen world axes zeroed; x is the flag for the x axis, y and z follow it.</summary>
        static Vector3 Free(Vector3 v, RigidbodyConstraints c, RigidbodyConstraints x)
        {
            int f = (int)x;
            if ((c & (RigidbodyConstraints)f) != 0) v.x = 0f;
            if ((c & (RigidbodyConstraints)(f << 1)) != 0) v.y = 0f;
            if ((c & (RigidbodyConstraints)(f << 2)) != 0) v.z = 0f;
            return v;
        }
    }

    /// <summary>A solid shape on its object, placed, turned and scaled by the transform.</summary>
    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>Where a ray from o along the unit d first meets the shape grown by inflate (a sphere cast); false from inside.</summary>
        internal abstract bool Cast(Vector3 o, Vector3 d, float inflate, out float t, out Vector3 normal);

        /// <summary>How far a sphere at c overlaps the shape, and the way out of it.</summary>
        internal abstract bool Push(Vector3 c, float r, out Vector3 point, out Vector3 normal, out float depth);

        internal bool Live => !_destroyed && enabled && gameObject.activeInHierarchy;

        internal static float MaxAbs(Vector3 v) => Mathf.Max(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));

        /// <summary>First hit of a ray from outside a sphere, else false.</summary>
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = m.sqrMagnitude - r * r;
            float disc = b * b - cc;
            t = disc < 0f ? -1f : -b - Mathf.Sqrt(disc);
            return cc > 0f && t >= 0f;
        }

        /// <summary>How a sphere at c meets a sphere (or a capsule's nearest point) q of radius rq.</summary>
        internal static bool PushSphere(Vector3 c, float r, Vector3 q, float rq, out Vector3 point, out Vector3 normal, out float depth)
        {
            Vector3 diff = c - q;
            float d = diff.magnitude;
            normal = d > 1e-6f ? diff / d : Vector3.up;
            depth = rq + r - d;
            point = q + normal * rq;
            return depth > 0f;
        }
    }

    /// <summary>A box of size about center.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>The box in the world: its middle, its three unit axes and half sizes along them.</summary>
        void Frame(out Vector3 c, out Vector3[] axes, out Vector3 half)
        {
            var t = transform;
            c = t.TransformPoint(center);
            var r = t.rotation;
            axes = new[] { r * Vector3.right, r * Vector3.up, r * Vector3.forward };
            half = Vector3.Scale(size, t.lossyScale) * 0.5f;
            half = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z));
        }

        internal override bool Cast(Vector3 o, Vector3 d, float inflate, out float t, out Vector3 normal)
        {
            Frame(out var c, out var a, out var h);
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            normal = Vector3.zero;
            t = 0f;
            for (int i = 0; i < 3; i++)
            {
                // Slab test along each of the box's axes.
                float lo = Vector3.Dot(o - c, a[i]), dir = Vector3.Dot(d, a[i]), half = h[i] + inflate;
                if (Mathf.Abs(dir) < 1e-8f)
                {
                    if (Mathf.Abs(lo) > half) return false;
                    continue;
                }
                float t1 = (-half - lo) / dir, t2 = (half - lo) / dir;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; normal = a[i] * (dir > 0f ? -1f : 1f); }
                exit = Mathf.Min(exit, t2);
                if (enter > exit) return false;
            }
            t = enter;
            return enter >= 0f;
        }

        internal override bool Push(Vector3 p, float r, out Vector3 point, out Vector3 normal, out float depth)
        {
            Frame(out var c, out var a, out var h);
            Vector3 q = c;
            int nearest = 0;
            float inside = float.PositiveInfinity;
            bool within = true;
            for (int i = 0; i < 3; i++)
            {
                float l = Vector3.Dot(p - c, a[i]);
                if (Mathf.Abs(l) > h[i]) within = false;
                q += a[i] * Mathf.Clamp(l, -h[i], h[i]);
                if (h[i] - Mathf.Abs(l) < inside) { inside = h[i] - Mathf.Abs(l); nearest = i; }
            }
            if (!within) return PushSphere(p, r, q, 0f, out point, out normal, out depth);
            // The centre is inside: out through the nearest face.
            float side = Vector3.Dot(p - c, a[nearest]) >= 0f ? 1f : -1f;
            normal = a[nearest] * side;
            depth = r + inside;
            point = p + normal * inside;
            return true;
        }
    }

    /// <summary>A ball of radius about center, grown by the largest scale.</summary>
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius => radius * MaxAbs(transform.lossyScale);

        internal override bool Cast(Vector3 o, Vector3 d, float inflate, out float t, out Vector3 normal)
        {
            bool hit = RaySphere(o, d, WorldCenter, WorldRadius + inflate, out t);
            normal = ((o + d * t) - WorldCenter).normalized;
            return hit;
        }

        internal override bool Push(Vector3 c, float r, out Vector3 point, out Vector3 normal, out float depth) =>
            PushSphere(c, r, WorldCenter, WorldRadius, out point, out normal, out depth);
    }

    /// <summary>A capsule of height and radius about center, along direction (0 x, 1 y, 2 z).</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        /// <summary>The world segment between the two cap centres, and the world radius.</summary>
        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var t = transform;
            Vector3 s = t.lossyScale, axis = Vector3.zero;
            axis[direction] = 1f;
            float along = Mathf.Abs(s[direction]);
            s[direction] = 0f;
            r = radius * MaxAbs(s);
            float half = Mathf.Max(0f, height * along * 0.5f - r);
            Vector3 c = t.TransformPoint(center), dir = t.rotation * axis;
            a = c - dir * half;
            b = c + dir * half;
        }

        static Vector3 Closest(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float k = ab.sqrMagnitude > 1e-10f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return a + ab * k;
        }

        internal override bool Cast(Vector3 o, Vector3 d, float inflate, out float t, out Vector3 normal)
        {
            Segment(out var a, out var b, out float r);
            r += inflate;
            t = float.PositiveInfinity;
            normal = Vector3.zero;
            if ((o - Closest(a, b, o)).sqrMagnitude <= r * r) return false;
            // The round ends, then the side: a ray against the tube with the axis taken out.
            foreach (var cap in new[] { a, b })
                if (RaySphere(o, d, cap, r, out float tc) && tc < t) t = tc;
            Vector3 axis = b - a;
            float len = axis.magnitude;
            if (len > 1e-6f)
            {
                axis /= len;
                Vector3 m = (o - a) - axis * Vector3.Dot(o - a, axis), k = d - axis * Vector3.Dot(d, axis);
                float qa = k.sqrMagnitude, qb = Vector3.Dot(m, k), qc = m.sqrMagnitude - r * r;
                float disc = qb * qb - qa * qc;
                if (qa > 1e-10f && disc >= 0f)
                {
                    float ts = (-qb - Mathf.Sqrt(disc)) / qa;
                    float at = Vector3.Dot(o + d * ts - a, axis);
                    if (ts >= 0f && at >= 0f && at <= len && ts < t) t = ts;
                }
            }
            if (float.IsPositiveInfinity(t)) return false;
            Vector3 hit = o + d * t;
            normal = (hit - Closest(a, b, hit)).normalized;
            return true;
        }

        internal override bool Push(Vector3 c, float r, out Vector3 point, out Vector3 normal, out float depth)
        {
            Segment(out var a, out var b, out float rc);
            return PushSphere(c, r, Closest(a, b, c), rc, out point, out normal, out depth);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
    }

    /// <summary>A body's contact with one other collider in one physics step.</summary>
    public class Collision
    {
        readonly List<ContactPoint> _contacts = new List<ContactPoint>();
        public Collider collider { get; internal set; }
        public int contactCount => _contacts.Count;
        public ContactPoint GetContact(int i) => _contacts[i];
        internal void Add(ContactPoint p) => _contacts.Add(p);
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);

        /// <summary>The live colliders on the mask's layers; triggers unless the query ignores them.</summary>
        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            for (int i = 0; i < Engine.Objects.Count; i++)
            {
                var go = Engine.Objects[i];
                if (go._destroyed || (layerMask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
                foreach (var c in go._components)
                    if (c is Collider col && col.Live && !(col.isTrigger && q == QueryTriggerInteraction.Ignore))
                        yield return col;
            }
        }

        /// <summary>Every hit of the ray (or of the sphere swept along it when radius > 0) within maxDistance.</summary>
        static IEnumerable<RaycastHit> Hits(Vector3 origin, float radius, Vector3 dir, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            Vector3 d = dir.normalized;
            if (d.sqrMagnitude == 0f) yield break;
            foreach (var col in Colliders(layerMask, q))
                if (col.Cast(origin, d, radius, out float t, out var n) && t <= maxDistance)
                    yield return new RaycastHit { point = origin + d * t - n * radius, normal = n, distance = t, collider = col };
        }

        static bool Nearest(IEnumerable<RaycastHit> hits, out RaycastHit hit)
        {
            hit = default;
            bool any = false;
            foreach (var h in hits)
                if (!any || h.distance < hit.distance) { hit = h; any = true; }
            return any;
        }

        /// <summary>The nearest collider the ray meets; colliders it starts inside are not hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Hits(origin, 0f, dir, maxDistance, layerMask, q), out hit);

        /// <summary>Every collider the ray meets, in no particular order.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 dir, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Hits(origin, 0f, dir, maxDistance, layerMask, q).ToArray();

        /// <summary>The first collider a sphere swept along the ray meets (boxes as grown by the radius).</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 dir, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Hits(origin, radius, dir, maxDistance, layerMask, q), out hit);

        /// <summary>The physics step, after each fixed step's FixedUpdate: every live body moves against the static colliders.</summary>
        internal static void Step(float dt)
        {
            var bodies = new List<Rigidbody>();
            var statics = new List<Collider>();
            foreach (var go in Engine.Objects.ToArray())
            {
                if (go._destroyed || !go.activeInHierarchy) continue;
                foreach (var c in go._components)
                {
                    if (c is Rigidbody rb && !rb._destroyed) bodies.Add(rb);
                    else if (c is Collider col && col.Live && !col.isTrigger && col.attachedRigidbody == null) statics.Add(col);
                }
            }
            foreach (var rb in bodies)
                if (!rb._destroyed) rb.Simulate(dt, statics);
        }
    }
}
