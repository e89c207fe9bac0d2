// Stand-in for the Unity engine: physics. Rigidbodies move by their velocity (gravity added) and
// stand on box colliders and terrains; Raycast and SphereCast hit box, sphere, capsule and terrain
// colliders (rotated and scaled by their transforms); OnTriggerEnter/Exit fire when a collider with
// a Rigidbody enters or leaves a trigger box.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum PhysicsMaterialCombine { Average = 0, Multiply = 1, Minimum = 2, Maximum = 3 }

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

    public struct RaycastHit
    {
        internal Collider _collider;
        internal Vector3 _point, _normal;
        internal float _distance;

        public Collider collider => _collider;
        public Vector3 point { get => _point; set => _point = value; }
        public Vector3 normal { get => _normal; set => _normal = value; }
        public float distance { get => _distance; set => _distance = value; }
        /// <summary>
        /// In this stub this is always the collider's own transform. In Unity it is the transform
        /// of the attached Rigidbody when there is one, so a hit on a child collider of a body
        /// gives the body's transform there.
        /// </summary>
        public Transform transform => _collider != null ? _collider.transform : null;
        public Rigidbody rigidbody => _collider != null ? _collider.AttachedRigidbodyInternal() : null;
    }

    public class Rigidbody : Component
    {
        internal Vector3 _velocity, _angularVelocity;

        public Vector3 linearVelocity { get => _velocity; set => _velocity = value; }
        /// <summary>Radians per second around each axis.</summary>
        public Vector3 angularVelocity { get => _angularVelocity; set => _angularVelocity = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool freezeRotation { get; set; }

        internal override string DescribeInternal() => string.Format(CultureInfo.InvariantCulture,
            "velocity {0}, gravity {1}{2}", _velocity, useGravity ? "on" : "off", isKinematic ? ", kinematic" : "");
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial material { get; set; }

        /// <summary>The world-space box around the collider.</summary>
        public Bounds bounds => WorldBoundsInternal();

        internal Rigidbody AttachedRigidbodyInternal()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                var rb = t.gameObject.GetComponent<Rigidbody>();
                if (rb != null) return rb;
            }
            return null;
        }

        /// <summary>
        /// A collider type that does not override these members gets a zero-size box at its
        /// position here, is never hit by casts and never touches a box. Unity uses the real shape
        /// of each collider type.
        /// </summary>
        internal virtual Bounds WorldBoundsInternal() => new Bounds(transform.position, Vector3.zero);

        /// <summary>Sweeps a sphere of <paramref name="radius"/> (0: a ray) from <paramref name="origin"/> along the unit
        /// <paramref name="dir"/>; a start already touching the collider does not count, as in the engine.</summary>
        internal virtual bool CastInternal(Vector3 origin, Vector3 dir, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            return false;
        }

        /// <summary>Whether the collider touches the oriented box (centre, rotation, half extents).</summary>
        internal virtual bool OverlapsBoxInternal(Vector3 c, Quaternion r, Vector3 half) => false;

        internal override string DescribeInternal()
        {
            Bounds b = bounds;
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}, bounds centre {2} size {3}",
                GetType().Name, isTrigger ? " (trigger)" : "", b.center, b.size);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal void GetWorldBox(out Vector3 c, out Quaternion r, out Vector3 half)
        {
            c = transform.TransformPoint(center);
            r = transform.rotation;
            Vector3 s = transform.lossyScale;
            half = new Vector3(Mathf.Abs(s.x * size.x), Mathf.Abs(s.y * size.y), Mathf.Abs(s.z * size.z)) * 0.5f;
        }

        internal override Bounds WorldBoundsInternal()
        {
            GetWorldBox(out var c, out var r, out var h);
            return PhysicsMath.BoxBounds(c, r, h);
        }

        internal override bool CastInternal(Vector3 origin, Vector3 dir, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            GetWorldBox(out var c, out var r, out var half);
            Quaternion inv = Quaternion.Inverse(r);
            Vector3 o = inv * (origin - c), d = inv * dir;
            Vector3 h = half + Vector3.one * radius;
            if (Mathf.Abs(o.x) < h.x && Mathf.Abs(o.y) < h.y && Mathf.Abs(o.z) < h.z) return false;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = PhysicsMath.Get(o, i), di = PhysicsMath.Get(d, i), hi = PhysicsMath.Get(h, i);
                if (Mathf.Abs(di) < 1e-9f)
                {
                    if (Mathf.Abs(oi) > hi) return false;
                    continue;
                }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di, s = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tMin) { tMin = t1; axis = i; sign = s; }
                if (t2 < tMax) tMax = t2;
                if (tMin > tMax) return false;
            }
            if (axis < 0 || tMin < 0f || tMin > maxDistance) return false;
            Vector3 nLocal = Vector3.zero;
            PhysicsMath.Set(ref nLocal, axis, sign);
            Vector3 centreLocal = o + d * tMin;
            Vector3 contact = new Vector3(Mathf.Clamp(centreLocal.x, -half.x, half.x), Mathf.Clamp(centreLocal.y, -half.y, half.y),
                Mathf.Clamp(centreLocal.z, -half.z, half.z));
            hit = new RaycastHit { _collider = this, _distance = tMin, _normal = r * nLocal, _point = c + r * contact };
            return true;
        }

        internal override bool OverlapsBoxInternal(Vector3 c, Quaternion r, Vector3 half)
        {
            GetWorldBox(out var c2, out var r2, out var h2);
            return PhysicsMath.BoxesOverlap(c, r, half, c2, r2, h2);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal void GetWorldSphere(out Vector3 c, out float r)
        {
            c = transform.TransformPoint(center);
            Vector3 s = transform.lossyScale;
            r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }

        internal override Bounds WorldBoundsInternal()
        {
            GetWorldSphere(out var c, out var r);
            return new Bounds(c, Vector3.one * (2f * r));
        }

        internal override bool CastInternal(Vector3 origin, Vector3 dir, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            GetWorldSphere(out var c, out var r);
            if (!PhysicsMath.RaySphere(origin, dir, c, r + radius, out float t) || t > maxDistance) return false;
            Vector3 n = (origin + dir * t - c).normalized;
            hit = new RaycastHit { _collider = this, _distance = t, _normal = n, _point = c + n * r };
            return true;
        }

        internal override bool OverlapsBoxInternal(Vector3 c, Quaternion r, Vector3 half)
        {
            GetWorldSphere(out var sc, out var sr);
            return (PhysicsMath.ClosestPointOnBox(sc, c, r, half) - sc).sqrMagnitude <= sr * sr;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis of the capsule: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        internal void GetWorldCapsule(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 c = transform.TransformPoint(center);
            Vector3 s = transform.lossyScale;
            int dirAxis = Mathf.Clamp(direction, 0, 2);
            Vector3 axis = Vector3.zero;
            PhysicsMath.Set(ref axis, dirAxis, 1f);
            axis = transform.rotation * axis;
            float axisScale = Mathf.Abs(PhysicsMath.Get(s, dirAxis));
            float radialScale = 0f;
            for (int i = 0; i < 3; i++) if (i != dirAxis) radialScale = Mathf.Max(radialScale, Mathf.Abs(PhysicsMath.Get(s, i)));
            r = radius * radialScale;
            float halfSegment = Mathf.Max(0f, height * axisScale * 0.5f - r);
            a = c - axis * halfSegment;
            b = c + axis * halfSegment;
        }

        internal override Bounds WorldBoundsInternal()
        {
            GetWorldCapsule(out var a, out var b, out var r);
            var bounds = new Bounds(a, Vector3.one * (2f * r));
            bounds.Encapsulate(b - Vector3.one * r);
            bounds.Encapsulate(b + Vector3.one * r);
            return bounds;
        }

        internal override bool CastInternal(Vector3 origin, Vector3 dir, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            GetWorldCapsule(out var a, out var b, out var r);
            if (!PhysicsMath.RayCapsule(origin, dir, a, b, r + radius, out float t) || t > maxDistance) return false;
            Vector3 p = origin + dir * t;
            Vector3 axisPoint = PhysicsMath.ClosestPointOnSegment(p, a, b);
            Vector3 n = (p - axisPoint).normalized;
            hit = new RaycastHit { _collider = this, _distance = t, _normal = n, _point = axisPoint + n * r };
            return true;
        }

        internal override bool OverlapsBoxInternal(Vector3 c, Quaternion rot, Vector3 half)
        {
            GetWorldCapsule(out var a, out var b, out var r);
            const int Samples = 9;
            for (int i = 0; i < Samples; i++)
            {
                Vector3 p = Vector3.Lerp(a, b, i / (float)(Samples - 1));
                if ((PhysicsMath.ClosestPointOnBox(p, c, rot, half) - p).sqrMagnitude <= r * r) return true;
            }
            return false;
        }
    }

    public class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }

        /// <summary>World height of the ground at (x, z); false outside the terrain or over a hole.</summary>
        internal bool GroundAt(float x, float z, out float y)
        {
            y = 0f;
            TerrainData d = terrainData;
            if (d == null) return false;
            Vector3 o = transform.position, s = d.size;
            if (s.x <= 0f || s.z <= 0f) return false;
            float u = (x - o.x) / s.x, v = (z - o.z) / s.z;
            if (u < 0f || u > 1f || v < 0f || v > 1f || !d.IsSurfaceInternal(u, v)) return false;
            y = o.y + d.GetInterpolatedHeightInternal(u, v);
            return true;
        }

        internal override Bounds WorldBoundsInternal()
        {
            Vector3 s = terrainData != null ? terrainData.size : Vector3.zero;
            return new Bounds(transform.position + s * 0.5f, s);
        }

        // Marches along the ray (half a heightmap cell at a time) for the first step from above the
        // ground to below it, then bisects to the crossing.
        internal override bool CastInternal(Vector3 origin, Vector3 dir, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            TerrainData d = terrainData;
            if (d == null) return false;
            Vector3 o = transform.position, s = d.size;
            var box = new Bounds(o + s * 0.5f, s + new Vector3(0f, 2f * radius + 0.002f, 0f));
            if (!PhysicsMath.RayAabb(origin, dir, box.min, box.max, out float t0, out float t1)) return false;
            t0 = Mathf.Max(t0, 0f);
            t1 = Mathf.Min(t1, maxDistance);
            if (t0 > t1) return false;
            float cell = Mathf.Min(s.x, s.z) / (d.heightmapResolution - 1);
            float step = Mathf.Max(0.02f, cell * 0.5f);

            float Above(float t)
            {
                Vector3 p = origin + dir * t;
                float u = Mathf.Clamp01((p.x - o.x) / s.x), v = Mathf.Clamp01((p.z - o.z) / s.z);
                return p.y - radius - (o.y + d.GetInterpolatedHeightInternal(u, v));
            }

            float tPrev = t0, fPrev = Above(t0);
            while (tPrev < t1)
            {
                float t = Mathf.Min(tPrev + step, t1), f = Above(t);
                if (fPrev > 0f && f <= 0f)
                {
                    float lo = tPrev, hi = t;
                    for (int i = 0; i < 24; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        if (Above(mid) > 0f) lo = mid; else hi = mid;
                    }
                    Vector3 p = origin + dir * hi;
                    float u = (p.x - o.x) / s.x, v = (p.z - o.z) / s.z;
                    if (d.IsSurfaceInternal(u, v))
                    {
                        hit = new RaycastHit
                        {
                            _collider = this, _distance = hi,
                            _normal = d.GetInterpolatedNormalInternal(Mathf.Clamp01(u), Mathf.Clamp01(v)),
                            _point = new Vector3(p.x, p.y - radius, p.z),
                        };
                        return true;
                    }
                }
                tPrev = t;
                fPrev = f;
            }
            return false;
        }
    }

    public static class Physics
    {
        internal const int DefaultRaycastLayers = ~(1 << 2);
        internal static bool queriesHitTriggers = true;
        const float StepTolerance = 0.3f;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0f, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(ray.origin, ray.direction, 0f, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, Mathf.Max(0f, radius), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        // The nearest hit among the live colliders the mask and trigger setting let through.
        static bool Cast(Vector3 origin, Vector3 direction, float radius, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default;
            if (direction.sqrMagnitude < 1e-12f || maxDistance < 0f) return false;
            Vector3 dir = direction.normalized;
            bool hitTriggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            bool found = false;
            foreach (var c in LiveColliders())
            {
                if (c.isTrigger && !hitTriggers) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.CastInternal(origin, dir, radius, maxDistance, out var h) && (!found || h._distance < hitInfo._distance))
                {
                    hitInfo = h;
                    found = true;
                }
            }
            return found;
        }

        internal static IEnumerable<Collider> LiveColliders()
        {
            foreach (var go in GameObject.s_all.ToArray())
            {
                if (IsNull(go) || go._isAsset || !go.activeInHierarchy) continue;
                foreach (var c in go._components)
                    if (c is Collider col && !col._destroyed && col.enabled) yield return col;
            }
        }

        static bool IsNull(Object o) => Object.IsNull(o);

        // ---------------------------------------------------------------- simulation
        static HashSet<(Collider trigger, Collider other)> s_triggerPairs = new HashSet<(Collider, Collider)>();

        /// <summary>One physics step: bodies move, land on boxes and terrains, and trigger messages are sent.</summary>
        internal static void StepInternal(float dt)
        {
            var bodies = new List<Rigidbody>();
            var colliders = new List<Collider>();
            foreach (var go in GameObject.s_all.ToArray())
            {
                if (IsNull(go) || go._isAsset || !go.activeInHierarchy) continue;
                foreach (var c in go._components)
                {
                    if (c._destroyed) continue;
                    if (c is Rigidbody rb) bodies.Add(rb);
                    else if (c is Collider col && col.enabled) colliders.Add(col);
                }
            }
            var owner = new Dictionary<Collider, Rigidbody>();
            foreach (var c in colliders) owner[c] = c.AttachedRigidbodyInternal();

            foreach (var rb in bodies)
                if (!rb.isKinematic) Move(rb, dt, colliders, owner);
            // This stub runs only movement and trigger enter/exit in a step. Unity also sends
            // OnTriggerStay every step and OnCollisionEnter, OnCollisionStay and OnCollisionExit
            // for solid contacts, and none of these are sent here.
            UpdateTriggers(colliders, owner);
        }

        /// <summary>
        /// Unlike Unity's solver, a body here only lands on the top of box colliders and on
        /// terrain. It passes through the sides of boxes and through sphere and capsule colliders,
        /// and mass, friction and bounciness play no part.
        /// </summary>
        static void Move(Rigidbody rb, float dt, List<Collider> colliders, Dictionary<Collider, Rigidbody> owner)
        {
            Transform t = rb.transform;
            Vector3 v = rb._velocity;
            if (rb.useGravity) v += gravity * dt;
            Vector3 oldPos = t.position, newPos = oldPos + v * dt;
            if (!rb.freezeRotation && rb._angularVelocity.sqrMagnitude > 1e-12f)
                t.rotation = Quaternion.AngleAxis(rb._angularVelocity.magnitude * dt * Mathf.Rad2Deg, rb._angularVelocity) * t.rotation;

            // The body's own solid colliders give its bottom and its footprint (a point without any).
            Bounds? own = null;
            foreach (var c in colliders)
            {
                if (c.isTrigger || owner[c] != rb) continue;
                Bounds b = c.bounds;
                if (own == null) own = b; else { var u = own.Value; u.Encapsulate(b.min); u.Encapsulate(b.max); own = u; }
            }
            Vector3 offset = own.HasValue ? own.Value.center - oldPos : Vector3.zero;
            Vector3 ext = own.HasValue ? own.Value.extents : Vector3.zero;
            float bottomOffset = offset.y - ext.y;
            float prevBottom = oldPos.y + bottomOffset, newBottom = newPos.y + bottomOffset;
            Vector3 foot = newPos + offset;
            float moved = new Vector2(newPos.x - oldPos.x, newPos.z - oldPos.z).magnitude;

            float ground = float.NegativeInfinity;
            foreach (var c in colliders)
            {
                if (c.isTrigger || owner[c] == rb) continue;
                if (c is BoxCollider box)
                {
                    Bounds bb = box.bounds;
                    if (foot.x + ext.x < bb.min.x || foot.x - ext.x > bb.max.x || foot.z + ext.z < bb.min.z || foot.z - ext.z > bb.max.z) continue;
                    float top = bb.max.y;
                    // A body that starts the step inside the box with its centre above the top is
                    // pushed out upwards, as Unity's depenetration does.
                    Vector3 was = oldPos + offset;
                    bool inside = was.y >= top && was.x + ext.x > bb.min.x && was.x - ext.x < bb.max.x && was.z + ext.z > bb.min.z && was.z - ext.z < bb.max.z;
                    if (newBottom < top && (prevBottom >= top - StepTolerance || inside)) ground = Mathf.Max(ground, top);
                }
                else if (c is TerrainCollider tc)
                {
                    if (!tc.GroundAt(foot.x, foot.z, out float h)) continue;
                    if (!tc.GroundAt(oldPos.x + offset.x, oldPos.z + offset.z, out float hPrev)) hPrev = h;
                    // A body walking up a slope may start the step a little under where the ground will be.
                    if (newBottom < h && prevBottom >= hPrev - (StepTolerance + 2f * moved)) ground = Mathf.Max(ground, h);
                }
            }
            if (!float.IsNegativeInfinity(ground))
            {
                newPos.y = ground - bottomOffset;
                if (v.y < 0f) v.y = 0f;
            }
            t.position = newPos;
            rb._velocity = v;
        }

        static void UpdateTriggers(List<Collider> colliders, Dictionary<Collider, Rigidbody> owner)
        {
            var now = new HashSet<(Collider, Collider)>();
            // Only box colliders act as triggers in this stub. In Unity a sphere, capsule or mesh
            // collider marked isTrigger sends the same messages.
            var triggers = colliders.OfType<BoxCollider>().Where(b => b.isTrigger).ToList();
            foreach (var trigger in triggers)
            {
                trigger.GetWorldBox(out var c, out var r, out var half);
                Rigidbody triggerBody = owner[trigger];
                foreach (var other in colliders)
                {
                    if (other == trigger || other is TerrainCollider) continue;
                    Rigidbody body = owner[other];
                    // Here the entering collider must belong to a Rigidbody other than the
                    // trigger's. Unity also sends the messages when only the trigger has a
                    // Rigidbody and the other collider is static.
                    if (body == null || body == triggerBody) continue;
                    if (other.OverlapsBoxInternal(c, r, half)) now.Add((trigger, other));
                }
            }
            var before = s_triggerPairs;
            s_triggerPairs = now;
            foreach (var pair in now)
                if (!before.Contains(pair)) SendTrigger("OnTriggerEnter", pair.Item1, pair.Item2, owner);
            foreach (var pair in before)
                if (!now.Contains(pair) && Alive(pair.trigger) && Alive(pair.other)) SendTrigger("OnTriggerExit", pair.trigger, pair.other, owner);
        }

        static bool Alive(Collider c) => !IsNull(c) && c.enabled && c.gameObject.activeInHierarchy;

        // The trigger's scripts get the other collider; the other's scripts (and its body's) get the trigger.
        static void SendTrigger(string message, Collider trigger, Collider other, Dictionary<Collider, Rigidbody> owner)
        {
            SendTo(trigger.gameObject, message, other);
            SendTo(other.gameObject, message, trigger);
            Rigidbody body = owner.TryGetValue(other, out var b) ? b : other.AttachedRigidbodyInternal();
            if (body != null && body.gameObject != other.gameObject) SendTo(body.gameObject, message, trigger);
        }

        static void SendTo(GameObject go, string message, Collider arg)
        {
            foreach (var c in go._components.ToArray())
                if (c is MonoBehaviour mb && !mb._destroyed) Messages.Send(mb, message, arg);
        }
    }

    /// <summary>Ray and box geometry for the physics queries.</summary>
    internal static class PhysicsMath
    {
        internal static float Get(Vector3 v, int i) => i == 0 ? v.x : (i == 1 ? v.y : v.z);
        internal static void Set(ref Vector3 v, int i, float value) { if (i == 0) v.x = value; else if (i == 1) v.y = value; else v.z = value; }

        internal static Bounds BoxBounds(Vector3 c, Quaternion r, Vector3 half)
        {
            Vector3 ax = r * new Vector3(half.x, 0, 0), ay = r * new Vector3(0, half.y, 0), az = r * new Vector3(0, 0, half.z);
            Vector3 ext = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y), Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(c, ext * 2f);
        }

        internal static bool RayAabb(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float tMin, out float tMax)
        {
            tMin = float.NegativeInfinity; tMax = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float oi = Get(o, i), di = Get(d, i), lo = Get(min, i), hi = Get(max, i);
                if (Mathf.Abs(di) < 1e-9f)
                {
                    if (oi < lo || oi > hi) return false;
                    continue;
                }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; }
                tMin = Mathf.Max(tMin, t1);
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            return tMax >= 0f;
        }

        /// <summary>First entry into the sphere; false when the ray starts inside it.</summary>
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 oc = o - c;
            float c2 = Vector3.Dot(oc, oc) - r * r;
            if (c2 < 0f) return false;
            float b = Vector3.Dot(oc, d), h = b * b - c2;
            if (h < 0f) return false;
            t = -b - Mathf.Sqrt(h);
            return t >= 0f;
        }

        internal static Vector3 ClosestPointOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            if (len2 < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }

        /// <summary>First entry into the capsule (segment a-b, radius r); false when the ray starts inside it.</summary>
        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            t = 0f;
            if ((ClosestPointOnSegment(o, a, b) - o).sqrMagnitude < r * r) return false;
            Vector3 ba = b - a, oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float k2 = baba - bard * bard;
            float best = float.PositiveInfinity;
            if (baba > 1e-12f && k2 > 1e-9f)
            {
                // The side: points at distance r from the infinite axis, kept between the ends.
                float k1 = baba * Vector3.Dot(oa, d) - baoa * bard;
                float k0 = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba;
                float h = k1 * k1 - k2 * k0;
                if (h >= 0f)
                {
                    float ts = (-k1 - Mathf.Sqrt(h)) / k2;
                    float y = baoa + ts * bard;
                    if (ts >= 0f && y > 0f && y < baba) best = ts;
                }
            }
            if (RaySphere(o, d, a, r, out float ta) && ta < best) best = ta;
            if (RaySphere(o, d, b, r, out float tb) && tb < best) best = tb;
            if (float.IsPositiveInfinity(best)) return false;
            t = best;
            return true;
        }

        internal static Vector3 ClosestPointOnBox(Vector3 p, Vector3 c, Quaternion r, Vector3 half)
        {
            Vector3 l = Quaternion.Inverse(r) * (p - c);
            l = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
            return c + r * l;
        }

        /// <summary>Separating-axis test between two oriented boxes.</summary>
        internal static bool BoxesOverlap(Vector3 c1, Quaternion r1, Vector3 h1, Vector3 c2, Quaternion r2, Vector3 h2)
        {
            Vector3[] a = { r1 * Vector3.right, r1 * Vector3.up, r1 * Vector3.forward };
            Vector3[] b = { r2 * Vector3.right, r2 * Vector3.up, r2 * Vector3.forward };
            Vector3 d = c2 - c1;
            var axes = new List<Vector3>(15);
            axes.AddRange(a);
            axes.AddRange(b);
            foreach (var x in a)
                foreach (var y in b)
                {
                    Vector3 cr = Vector3.Cross(x, y);
                    if (cr.sqrMagnitude > 1e-10f) axes.Add(cr);
                }
            foreach (var axis in axes)
            {
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++)
                {
                    ra += Mathf.Abs(Vector3.Dot(a[i], axis)) * Get(h1, i);
                    rb += Mathf.Abs(Vector3.Dot(b[i], axis)) * Get(h2, i);
                }
                if (Mathf.Abs(Vector3.Dot(d, axis)) > ra + rb) return false;
            }
            return true;
        }
    }
}
