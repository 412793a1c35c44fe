// Stand-in for Unity's physics: colliders, rigidbodies, joints, layers, ray and capsule queries and the physics step.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }

    public struct LayerMask
    {
        // Valheim's layer names by index; empty slots are unnamed layers.
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "Default_small", "Water", "UI", "", "",
            "", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_net", "vehicle", "viewblock", "hitbox", "pathblock", "WaterVolume", "weapon",
            "blocker", "smoke", "character_ghost", "Hidden", "character_noenv", "effect", "skybox", ""
        };

        private int m_Mask;

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName)
        {
            return string.IsNullOrEmpty(layerName) ? -1 : System.Array.IndexOf(Names, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;

        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public float distance => m_Distance;
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;

        public Transform transform
        {
            get
            {
                Rigidbody body = rigidbody;
                return body != null ? body.transform : m_Collider != null ? m_Collider.transform : null;
            }
        }
    }

    // A collider's world shape is an oriented box (Box) or a capsule, the segment a-b swept by r (Capsule; a sphere when a == b).
    public class Collider : Component
    {
        private bool m_Enabled = true;
        private bool m_IsTrigger;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody body = t.GetComponent<Rigidbody>();
                    if (body != null) return body;
                }
                return null;
            }
        }

        public Bounds bounds
        {
            get
            {
                if (Box(out Vector3 c, out Quaternion rot, out Vector3 half))
                {
                    Vector3 ext = Vector3.zero;
                    for (int i = 0; i < 3; i++)
                    {
                        Vector3 ax = Axis(rot, i) * half[i];
                        ext += new Vector3(Mathf.Abs(ax.x), Mathf.Abs(ax.y), Mathf.Abs(ax.z));
                    }
                    return new Bounds(c, ext * 2f);
                }
                if (Capsule(out Vector3 a, out Vector3 b, out float r))
                {
                    var box = new Bounds();
                    box.SetMinMax(Vector3.Min(a, b) - Vector3.one * r, Vector3.Max(a, b) + Vector3.one * r);
                    return box;
                }
                return new Bounds(transform.position, Vector3.zero);
            }
        }

        public Vector3 ClosestPoint(Vector3 position)
        {
            if (Box(out Vector3 c, out Quaternion rot, out Vector3 half))
            {
                Vector3 p = position - c, q = c;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 ax = Axis(rot, i);
                    q += ax * Mathf.Clamp(Vector3.Dot(p, ax), -half[i], half[i]);
                }
                return q;
            }
            if (Capsule(out Vector3 a, out Vector3 b, out float r))
            {
                Vector3 s = OnSegment(position, a, b), d = position - s;
                return d.sqrMagnitude <= r * r ? position : s + d.normalized * r;
            }
            return position;
        }

        internal virtual bool Box(out Vector3 c, out Quaternion rot, out Vector3 half)
        {
            c = half = Vector3.zero;
            rot = Quaternion.identity;
            return false;
        }

        internal virtual bool Capsule(out Vector3 a, out Vector3 b, out float r)
        {
            a = b = Vector3.zero;
            r = 0f;
            return false;
        }

        // Takes part in queries and contacts: enabled, on an active object, its body (if any) detecting collisions.
        internal bool Live
        {
            get
            {
                if (!m_Enabled || IsDestroyed || !gameObject.activeInHierarchy) return false;
                Rigidbody body = attachedRigidbody;
                return body == null || body.detectCollisions;
            }
        }

        internal Vector3 Centre
        {
            get
            {
                if (Box(out Vector3 c, out Quaternion _, out Vector3 _)) return c;
                if (Capsule(out Vector3 a, out Vector3 b, out float _)) return (a + b) * 0.5f;
                return transform.position;
            }
        }

        // Ray (unit direction) against the shape; a ray starting inside does not hit it, as in Unity.
        internal bool Raycast(Vector3 o, Vector3 d, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            if (Box(out Vector3 c, out Quaternion rot, out Vector3 half))
            {
                Vector3 p = o - c;
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                bool inside = true;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 ax = Axis(rot, i);
                    float e = Vector3.Dot(p, ax), f = Vector3.Dot(d, ax), h = half[i];
                    if (Mathf.Abs(e) > h) inside = false;
                    if (Mathf.Abs(f) < 1e-9f)
                    {
                        if (Mathf.Abs(e) > h) return false;
                        continue;
                    }
                    float enter = f > 0f ? (-h - e) / f : (h - e) / f;
                    float exit = f > 0f ? (h - e) / f : (-h - e) / f;
                    if (enter > near)
                    {
                        near = enter;
                        normal = f > 0f ? -ax : ax;
                    }
                    if (exit < far) far = exit;
                    if (near > far) return false;
                }
                if (inside || near < 0f || near > maxDistance) return false;
                distance = near;
                return true;
            }
            if (Capsule(out Vector3 a, out Vector3 b, out float r))
            {
                if ((OnSegment(o, a, b) - o).sqrMagnitude <= r * r) return false;
                float best = float.PositiveInfinity;
                Vector3 ba = b - a, oa = o - a;
                float baba = Vector3.Dot(ba, ba);
                if (baba > 1e-12f)
                {
                    float bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
                    float k2 = baba - bard * bard;
                    float k1 = baba * Vector3.Dot(d, oa) - baoa * bard;
                    float k0 = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba;
                    float h = k1 * k1 - k2 * k0;
                    if (k2 > 1e-12f && h >= 0f)
                    {
                        float t = (-k1 - Mathf.Sqrt(h)) / k2, y = baoa + t * bard;
                        if (t >= 0f && y > 0f && y < baba) best = t;
                    }
                }
                SphereHit(o, d, a, r, ref best);
                SphereHit(o, d, b, r, ref best);
                if (best > maxDistance) return false;
                distance = best;
                Vector3 at = o + d * best;
                normal = (at - OnSegment(at, a, b)).normalized;
                return true;
            }
            return false;
        }

        // Distance from the segment p-q to the shape (0 when they touch).
        internal float SegmentDistance(Vector3 p, Vector3 q)
        {
            if (Box(out Vector3 _, out Quaternion _, out Vector3 _))
            {
                // The distance to a convex box is convex along the segment: golden-section search.
                float lo = 0f, hi = 1f;
                const float g = 0.618034f;
                for (int i = 0; i < 60; i++)
                {
                    float m1 = hi - (hi - lo) * g, m2 = lo + (hi - lo) * g;
                    if (PointDistance(Vector3.LerpUnclamped(p, q, m1)) <= PointDistance(Vector3.LerpUnclamped(p, q, m2))) hi = m2;
                    else lo = m1;
                }
                return Mathf.Min(PointDistance(Vector3.LerpUnclamped(p, q, (lo + hi) * 0.5f)), Mathf.Min(PointDistance(p), PointDistance(q)));
            }
            if (Capsule(out Vector3 a, out Vector3 b, out float r))
                return Mathf.Max(0f, SegmentSegment(p, q, a, b) - r);
            return float.PositiveInfinity;
        }

        // The shape's lowest world point (the middle of a level bottom face or edge).
        internal Vector3 LowestPoint()
        {
            if (Box(out Vector3 c, out Quaternion rot, out Vector3 half))
            {
                for (int i = 0; i < 3; i++)
                {
                    Vector3 ax = Axis(rot, i);
                    if (Mathf.Abs(ax.y) > 1e-5f) c -= ax * (half[i] * System.Math.Sign(ax.y));
                }
                return c;
            }
            if (Capsule(out Vector3 a, out Vector3 b, out float r))
            {
                Vector3 s = Mathf.Abs(a.y - b.y) < 1e-5f ? (a + b) * 0.5f : a.y < b.y ? a : b;
                return s - Vector3.up * r;
            }
            return transform.position;
        }

        private float PointDistance(Vector3 p)
        {
            return (ClosestPoint(p) - p).magnitude;
        }

        private static void SphereHit(Vector3 o, Vector3 d, Vector3 centre, float r, ref float best)
        {
            Vector3 oc = o - centre;
            float b = Vector3.Dot(d, oc), h = b * b - (Vector3.Dot(oc, oc) - r * r);
            if (h < 0f) return;
            float t = -b - Mathf.Sqrt(h);
            if (t >= 0f && t < best) best = t;
        }

        internal static Vector3 Axis(Quaternion rot, int i)
        {
            return rot * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
        }

        internal static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len = Vector3.Dot(ab, ab);
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        // Closest distance between segments p1-q1 and p2-q2 (Ericson, Real-Time Collision Detection 5.1.9).
        internal static float SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a < 1e-12f && e < 1e-12f) return r.magnitude;
            if (a < 1e-12f)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e < 1e-12f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom > 1e-12f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / a);
                    }
                }
            }
            return ((p1 + d1 * s) - (p2 + d2 * t)).magnitude;
        }

        internal static Vector3 AbsScale(Vector3 v, Vector3 scale)
        {
            return new Vector3(Mathf.Abs(v.x * scale.x), Mathf.Abs(v.y * scale.y), Mathf.Abs(v.z * scale.z));
        }
    }

    public class BoxCollider : Collider
    {
        private Vector3 m_Center;
        private Vector3 m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }

        internal override bool Box(out Vector3 c, out Quaternion rot, out Vector3 half)
        {
            c = transform.TransformPoint(m_Center);
            rot = transform.rotation;
            half = AbsScale(m_Size, transform.lossyScale) * 0.5f;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        private Vector3 m_Center;
        private float m_Radius = 0.5f;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }

        internal override bool Capsule(out Vector3 a, out Vector3 b, out float r)
        {
            a = b = transform.TransformPoint(m_Center);
            Vector3 s = AbsScale(Vector3.one, transform.lossyScale);
            r = m_Radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z));
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        private Vector3 m_Center;
        private float m_Radius = 0.5f;
        private float m_Height = 2f;
        private int m_Direction = 1;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public int direction { get => m_Direction; set => m_Direction = value; }

        internal override bool Capsule(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 c = transform.TransformPoint(m_Center);
            Vector3 s = AbsScale(Vector3.one, transform.lossyScale);
            int d = Mathf.Clamp(m_Direction, 0, 2);
            r = m_Radius * Mathf.Max(s[(d + 1) % 3], s[(d + 2) % 3]);
            float half = Mathf.Max(0f, m_Height * s[d] * 0.5f - r);
            Vector3 axis = Axis(transform.rotation, d);
            a = c - axis * half;
            b = c + axis * half;
            return true;
        }
    }

    // Treated as its mesh's bounds box.
    public class MeshCollider : Collider
    {
        private Mesh m_SharedMesh;

        public Mesh sharedMesh { get => m_SharedMesh; set => m_SharedMesh = value; }

        internal override bool Box(out Vector3 c, out Quaternion rot, out Vector3 half)
        {
            if (m_SharedMesh == null) return base.Box(out c, out rot, out half);
            Bounds b = m_SharedMesh.bounds;
            c = transform.TransformPoint(b.center);
            rot = transform.rotation;
            half = AbsScale(b.size, transform.lossyScale) * 0.5f;
            return true;
        }
    }

    public class Joint : Component
    {
        /// <summary>
        /// The connected body is only stored, and Integrate never reads joints. Bodies joined here
        /// move independently, whereas Unity constrains them to each other.
        /// </summary>
        private Rigidbody m_ConnectedBody;

        public Rigidbody connectedBody { get => m_ConnectedBody; set => m_ConnectedBody = value; }
    }

    public class CharacterJoint : Joint
    {
    }

    public class Rigidbody : Component
    {
        private const float Friction = 0.6f;
        private const float RollFriction = 3f;
        private const float SleepSeconds = 0.5f;

        private float m_Mass = 1f;
        private float m_LinearDamping;
        private float m_AngularDamping = 0.05f;
        private bool m_IsKinematic;
        private bool m_DetectCollisions = true;
        private RigidbodyInterpolation m_Interpolation;
        private CollisionDetectionMode m_CollisionDetectionMode;
        private float m_MaxDepenetrationVelocity = 1e32f;
        private Vector3 m_Velocity;
        private Vector3 m_AngularVelocity;
        private bool m_Sleeping;
        private float m_SlowTime;

        public float mass { get => m_Mass; set => m_Mass = value; }
        public float linearDamping { get => m_LinearDamping; set => m_LinearDamping = value; }
        public float angularDamping { get => m_AngularDamping; set => m_AngularDamping = value; }
        public bool detectCollisions { get => m_DetectCollisions; set => m_DetectCollisions = value; }
        /// <summary>
        /// Interpolation, collision detection mode and max depenetration velocity are stored and
        /// never read in this stub. Unity uses them to smooth the rendered pose and to limit
        /// tunnelling and push-out speed.
        /// </summary>
        public RigidbodyInterpolation interpolation { get => m_Interpolation; set => m_Interpolation = value; }
        public CollisionDetectionMode collisionDetectionMode { get => m_CollisionDetectionMode; set => m_CollisionDetectionMode = value; }
        public float maxDepenetrationVelocity { get => m_MaxDepenetrationVelocity; set => m_MaxDepenetrationVelocity = value; }

        public bool isKinematic
        {
            get => m_IsKinematic;
            set
            {
                if (m_IsKinematic && !value) WakeUp();
                m_IsKinematic = value;
            }
        }

        public Vector3 linearVelocity
        {
            get => m_Velocity;
            set
            {
                m_Velocity = value;
                if (value.sqrMagnitude > 0f) WakeUp();
            }
        }

        public Vector3 angularVelocity
        {
            get => m_AngularVelocity;
            set
            {
                m_AngularVelocity = value;
                if (value.sqrMagnitude > 0f) WakeUp();
            }
        }

        public Vector3 position => transform.position;

        // The mean of its colliders' centres.
        public Vector3 worldCenterOfMass => CentreOf(OwnColliders());

        public Vector3 GetPointVelocity(Vector3 worldPoint)
        {
            return m_Velocity + Vector3.Cross(m_AngularVelocity, worldPoint - worldCenterOfMass);
        }

        public bool IsSleeping()
        {
            return m_Sleeping;
        }

        public void Sleep()
        {
            m_Sleeping = true;
            m_SlowTime = 0f;
            m_Velocity = m_AngularVelocity = Vector3.zero;
        }

        public void WakeUp()
        {
            m_Sleeping = false;
            m_SlowTime = 0f;
        }

        // Enabled solid colliders on active objects whose attached body is this one.
        private List<Collider> OwnColliders()
        {
            var own = new List<Collider>();
            foreach (Collider c in GetComponentsInChildren<Collider>(true))
                if (c.Live && !c.isTrigger && c.attachedRigidbody == this) own.Add(c);
            return own;
        }

        private Vector3 CentreOf(List<Collider> own)
        {
            if (own.Count == 0) return transform.position;
            Vector3 sum = Vector3.zero;
            foreach (Collider c in own) sum += c.Centre;
            return sum / own.Count;
        }

        private Vector3 LowestOf(List<Collider> own)
        {
            Vector3 low = transform.position;
            for (int i = 0; i < own.Count; i++)
            {
                Vector3 p = own[i].LowestPoint();
                if (i == 0 || p.y < low.y) low = p;
            }
            return low;
        }

        // One step: gravity and damping, the move about the centre of mass, then a rest on the first collider below.
        internal void Integrate(float dt, List<Collider> ground)
        {
            Transform t = transform;
            List<Collider> own = OwnColliders();
            Vector3 com = CentreOf(own);
            float before = LowestOf(own).y;
            // Bodies below this one keep their own world pose, as every body in Unity does.
            var held = GetComponentsInChildren<Rigidbody>(true).Where(b => b != this && !b.isKinematic)
                .Select(b => (b.transform, b.transform.position, b.transform.rotation)).ToList();

            m_Velocity += Physics.Gravity * dt;
            m_Velocity *= 1f / (1f + dt * m_LinearDamping);
            m_AngularVelocity *= 1f / (1f + dt * m_AngularDamping);
            float spin = m_AngularVelocity.magnitude;
            Quaternion turn = spin > 1e-6f ? Quaternion.AngleAxis(spin * dt * Mathf.Rad2Deg, m_AngularVelocity / spin) : Quaternion.identity;
            t.SetPositionAndRotation(com + m_Velocity * dt + turn * (t.position - com), turn * t.rotation);

            Vector3 low = LowestOf(own);
            float top = Mathf.Max(Mathf.Max(before, low.y), CentreOf(own).y) + 0.05f;
            var from = new Vector3(low.x, top, low.z);
            float reach = top - low.y + 0.001f;
            bool landed = false;
            Transform root = t.root;
            foreach (Collider c in ground)
            {
                if (c.transform.root == root || IgnoredBy(own, c)) continue;
                // One downward ray, cast from just above the body's lowest point, is the only
                // contact test. Sides, slopes beside that point and other bodies are never
                // touched, whereas Unity's solver resolves contacts over the whole shape.
                if (c.Raycast(from, Vector3.down, reach, out float d, out Vector3 _))
                {
                    reach = d;
                    landed = true;
                }
            }
            if (landed)
            {
                float lift = top - reach - low.y;
                if (lift > 0f) t.position += Vector3.up * lift;
                if (m_Velocity.y < 0f) m_Velocity.y = 0f;
                var flat = new Vector3(m_Velocity.x, 0f, m_Velocity.z);
                // Any landing removes the downward speed, and the horizontal speed then loses a
                // fixed 0.6 × 9.81 × dt. There is no bounce and no per-material friction, unlike
                // Unity's physic materials. For example, at dt = 0.02 the loss is about 0.118 per
                // step.
                float speed = flat.magnitude, slow = Friction * -Physics.Gravity.y * dt;
                flat = speed > slow ? flat * ((speed - slow) / speed) : Vector3.zero;
                m_Velocity = new Vector3(flat.x, m_Velocity.y, flat.z);
                m_AngularVelocity *= Mathf.Exp(-RollFriction * dt);
            }
            foreach ((Transform child, Vector3 at, Quaternion turned) in held) child.SetPositionAndRotation(at, turned);

            if (m_Velocity.sqrMagnitude < 0.01f && m_AngularVelocity.sqrMagnitude < 0.04f)
            {
                m_SlowTime += dt;
                if (m_SlowTime >= SleepSeconds) Sleep();
            }
            else
            {
                m_SlowTime = 0f;
            }
        }

        private static bool IgnoredBy(List<Collider> own, Collider other)
        {
            foreach (Collider c in own)
                if (Physics.Ignoring(c, other)) return true;
            return false;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        internal static readonly Vector3 Gravity = new Vector3(0f, -9.81f, 0f);

        private static readonly HashSet<long> IgnoredPairs = new HashSet<long>();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) IgnoredPairs.Add(PairKey(collider1, collider2));
            else IgnoredPairs.Remove(PairKey(collider1, collider2));
        }

        internal static bool Ignoring(Collider a, Collider b)
        {
            return IgnoredPairs.Count > 0 && IgnoredPairs.Contains(PairKey(a, b));
        }

        private static long PairKey(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? ((long)x << 32) | (uint)y : ((long)y << 32) | (uint)x;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Hits(origin, direction, maxDistance, Colliders(layerMask, queryTriggerInteraction, false));
            hitInfo = hits.Count > 0 ? hits[0] : default(RaycastHit);
            return hits.Count > 0;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Results come back sorted nearest first, but Unity leaves the order of
            // RaycastNonAlloc results undefined.
            List<RaycastHit> hits = Hits(origin, direction, maxDistance, Colliders(layerMask, queryTriggerInteraction, false));
            int count = System.Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction, false))
                if (c.SegmentDistance(start, end) <= radius) return true;
            return false;
        }

        // Live colliders on the mask; triggers unless Ignore (Unity's global default hits triggers); no bodies if staticOnly.
        internal static List<Collider> Colliders(int layerMask, QueryTriggerInteraction query, bool staticOnly)
        {
            List<Collider> list = Object.LiveComponents<Collider>();
            list.RemoveAll(c => (layerMask & (1 << c.gameObject.layer)) == 0 || !c.Live
                || (c.isTrigger && query == QueryTriggerInteraction.Ignore) || (staticOnly && c.attachedRigidbody != null));
            return list;
        }

        // Every hit along the ray, nearest first.
        internal static List<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, List<Collider> colliders)
        {
            var hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (length < 1e-9f) return hits;
            Vector3 d = direction / length;
            foreach (Collider c in colliders)
                if (c.Raycast(origin, d, maxDistance, out float t, out Vector3 n))
                    hits.Add(new RaycastHit { m_Point = origin + d * t, m_Normal = n, m_Distance = t, m_Collider = c });
            hits.Sort((x, y) => x.m_Distance.CompareTo(y.m_Distance));
            return hits;
        }

        // The player loop's physics step: awake dynamic bodies fall, parents before children, and rest on colliders
        // without a body outside their own hierarchy.
        internal static void Step(float dt)
        {
            if (dt <= 0f) return;
            List<Rigidbody> moving = Object.LiveComponents<Rigidbody>()
                .Where(b => !b.isKinematic && !b.IsSleeping() && b.gameObject.activeInHierarchy)
                .OrderBy(b => Depth(b.transform)).ToList();
            if (moving.Count == 0) return;
            // The ground list leaves out every collider that has an attached body, kinematic ones
            // included. A falling body here passes through kinematic and dynamic bodies, which
            // Unity would collide with.
            List<Collider> ground = Colliders(~0, QueryTriggerInteraction.Ignore, true);
            foreach (Rigidbody body in moving)
                if (!body.IsDestroyed) body.Integrate(dt, ground);
        }

        private static int Depth(Transform t)
        {
            int depth = 0;
            for (Transform p = t.parent; p != null; p = p.parent) depth++;
            return depth;
        }
    }
}
