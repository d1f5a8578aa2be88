// Stand-in for the Unity engine's physics (colliders, rigidbodies, queries, layers), written from
// the plug-in's calls. Shapes are simple: boxes are world axis-aligned boxes around the transformed
// box, spheres and capsules are segments with a radius; bodies move by their velocity and rest on
// Default-layer colliders under them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        static readonly string[] names = BuildNames();
        static string[] BuildNames()
        {
            var n = new string[32];
            // These names are fixed here, while Unity reads them from the project's layer
            // settings, so NameToLayer and GetMask know only these.
            n[0] = "Default"; n[1] = "TransparentFX"; n[2] = "Ignore Raycast"; n[4] = "Water"; n[5] = "UI";
            n[8] = "Player"; n[9] = "Enemy"; n[10] = "PhysGrabObject"; n[11] = "VisionObstruct";
            return n;
        }

        int mask;
        public int value { get => mask; set => mask = value; }
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int i) => new LayerMask { mask = i };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        public abstract Bounds bounds { get; }
        public abstract Vector3 ClosestPoint(Vector3 position);
        // Ray (unit direction) against the shape grown by `grow`; false if the origin is inside.
        internal abstract bool Cast(Vector3 o, Vector3 d, float grow, out float t, out Vector3 normal);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 e = size * 0.5f;
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
        /// <summary>
        /// Uses the world axis-aligned bounds, so for a rotated box the point can lie outside the
        /// real shape, unlike Unity.
        /// </summary>
        public override Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);

        /// <summary>
        /// Tests the axis-aligned bounds, grown by the sweep radius on every side. Rotated boxes
        /// and the corners of a sphere cast therefore hit earlier than in Unity, which uses the
        /// true box and rounded corners.
        /// </summary>
        internal override bool Cast(Vector3 o, Vector3 d, float grow, out float t, out Vector3 normal)
        {
            Bounds b = bounds;
            Vector3 min = b.min - Vector3.one * grow, max = b.max + Vector3.one * grow;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1; float sign = 0f;
            t = 0f; normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i], s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = MathF.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f) return false;
            t = tmin;
            normal[axis] = sign;
            return true;
        }
    }

    // Spheres and capsules: a segment in world space with a radius.
    public abstract class RoundCollider : Collider
    {
        internal abstract void Segment(out Vector3 a, out Vector3 b, out float r);

        public override Bounds bounds
        {
            get
            {
                Segment(out var a, out var b, out float r);
                var bb = new Bounds(a, Vector3.zero);
                bb.Encapsulate(b);
                bb.Expand(r * 2f);
                return bb;
            }
        }

        public override Vector3 ClosestPoint(Vector3 p)
        {
            Segment(out var a, out var b, out float r);
            Vector3 c = Physics.ClosestOnSegment(p, a, b), d = p - c;
            return d.magnitude <= r ? p : c + d.normalized * r;
        }

        internal override bool Cast(Vector3 o, Vector3 d, float grow, out float t, out Vector3 normal)
        {
            Segment(out var a, out var b, out float r);
            r += grow;
            t = float.PositiveInfinity; normal = Vector3.zero;
            if ((o - Physics.ClosestOnSegment(o, a, b)).sqrMagnitude <= r * r) return false;
            Vector3 ab = b - a;
            float abl = Vector3.Dot(ab, ab);
            if (abl > 1e-12f)
            {
                Vector3 ao = o - a;
                Vector3 dp = d - ab * (Vector3.Dot(d, ab) / abl), op = ao - ab * (Vector3.Dot(ao, ab) / abl);
                float A = Vector3.Dot(dp, dp), B = 2f * Vector3.Dot(dp, op), C = Vector3.Dot(op, op) - r * r;
                float disc = B * B - 4f * A * C;
                if (A > 1e-12f && disc >= 0f)
                {
                    float t0 = (-B - MathF.Sqrt(disc)) / (2f * A);
                    Vector3 p = o + d * t0;
                    float s = Vector3.Dot(p - a, ab) / abl;
                    if (t0 >= 0f && s >= 0f && s <= 1f) { t = t0; normal = (p - (a + ab * s)).normalized; }
                }
            }
            foreach (var c in new[] { a, b })
            {
                Vector3 m = o - c;
                float bq = Vector3.Dot(m, d), cq = Vector3.Dot(m, m) - r * r, disc = bq * bq - cq;
                if (disc < 0f) continue;
                float t0 = -bq - MathF.Sqrt(disc);
                if (t0 >= 0f && t0 < t) { t = t0; normal = (o + d * t0 - c).normalized; }
            }
            return !float.IsPositiveInfinity(t);
        }
    }

    public class SphereCollider : RoundCollider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            a = b = transform.TransformPoint(center);
            r = radius * Mathf.Max(MathF.Abs(s.x), MathF.Abs(s.y), MathF.Abs(s.z));
        }
    }

    public class CapsuleCollider : RoundCollider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale, axis = Vector3.zero;
            axis[direction] = 1f;
            float along = MathF.Abs(s[direction]);
            r = radius * Mathf.Max(MathF.Abs(s[(direction + 1) % 3]), MathF.Abs(s[(direction + 2) % 3]));
            float half = MathF.Max(height * 0.5f * along - r, 0f);
            Vector3 c = transform.TransformPoint(center), w = transform.rotation * axis;
            a = c - w * half;
            b = c + w * half;
        }
    }

    public class Rigidbody : Component
    {
        Vector3 vel;
        public Vector3 velocity { get => vel; set => vel = value; }
        public Vector3 linearVelocity { get => vel; set => vel = value; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float linearDamping { get => drag; set => drag = value; }
        public float angularDrag { get; set; } = 0.05f;
        public float angularDamping { get => angularDrag; set => angularDrag = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (!isKinematic) vel += Change(force, mode);
        }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (!isKinematic) angularVelocity += Change(torque, mode);
        }
        Vector3 Change(Vector3 f, ForceMode mode)
        {
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force: return f / m * Time.fixedDeltaTime;
                case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
                case ForceMode.Impulse: return f / m;
                default: return f;
            }
        }
        /// <summary>
        /// Sets the position at once, while Unity applies the move during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;

        /// <summary>
        /// Apart from stopping on a collider straight below while falling, bodies pass through
        /// everything, while Unity resolves contacts on all sides.
        /// </summary>
        internal void Step(float dt)
        {
            if (useGravity) vel += Physics.gravity * dt;
            if (drag > 0f) vel *= 1f / (1f + drag * dt);
            Vector3 w = angularVelocity;
            if (w.sqrMagnitude > 1e-12f)
            {
                transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * transform.rotation;
                if (angularDrag > 0f) angularVelocity = w * (1f / (1f + angularDrag * dt));
            }
            Vector3 pos = transform.position, next = pos + vel * dt;
            if (vel.y <= 0f)
            {
                var own = GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger && c.attachedRigidbody == this).ToList();
                float below = own.Count > 0 ? pos.y - own.Min(c => c.bounds.min.y) : 0f;
                float bottom = pos.y - below, nextBottom = next.y - below;
                var origin = new Vector3(next.x, bottom + 0.5f, next.z);
                var hits = Physics.Query(origin, Vector3.down, 0f, 0.51f + bottom - nextBottom, 1, QueryTriggerInteraction.Ignore)
                    .Where(h => !own.Contains(h.collider));
                if (hits.Any())
                {
                    var h = hits.First();
                    if (h.point.y >= nextBottom) { next.y = h.point.y + below; vel.y = 0f; }
                }
            }
            transform.position = next;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float l = Vector3.Dot(ab, ab);
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var go in World.objects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy || (mask & (1 << go.layer)) == 0) continue;
                foreach (var c in go.components.OfType<Collider>().ToArray())
                    if (!c.destroyed && c.enabled && (triggers || !c.isTrigger)) yield return c;
            }
        }

        // All hits of a ray or swept sphere (radius > 0), nearest first.
        internal static List<RaycastHit> Query(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var list = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return list;
            foreach (var c in Colliders(mask, q))
                if (c.Cast(origin, d, radius, out float t, out Vector3 n) && t <= maxDistance)
                    list.Add(new RaycastHit { point = origin + d * t - n * radius, normal = n, distance = t, collider = c });
            list.Sort((a, b) => a.distance.CompareTo(b.distance));
            return list;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Query(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Query(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Query(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Query(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Query(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Query(start, end - start, 0f, (end - start).magnitude, layerMask, queryTriggerInteraction), out hitInfo);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, queryTriggerInteraction).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        // One physics step: every non-kinematic body of an active object moves.
        internal static void Simulate(float dt)
        {
            // Only moves bodies and sends no OnCollision or OnTrigger messages, unlike Unity's
            // simulation.
            foreach (var go in World.objects.ToArray())
                if (!go.destroyed && go.activeInHierarchy)
                    foreach (var rb in go.components.OfType<Rigidbody>().ToArray())
                        if (!rb.destroyed && !rb.isKinematic) rb.Step(dt);
        }
    }
}
