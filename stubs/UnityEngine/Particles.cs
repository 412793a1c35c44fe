// Stand-in for Unity's particle systems: modules, curves, gradients, the particle renderer and drops that land on colliders.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public enum ParticleSystemVertexStream { Position = 0, Normal = 1, Tangent = 2, Color = 3, UV = 4 }

    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }

    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }

    public enum ParticleSystemShapeType { Cone = 4 }

    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1 }

    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }

    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1, Low = 2 }

    public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        private GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_ColorKeys = (GradientColorKey[])colorKeys.Clone();
            m_AlphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public struct ParticleCollisionEvent
    {
        internal Vector3 m_Intersection;
        internal Vector3 m_Normal;
        internal Vector3 m_Velocity;
        internal Collider m_Collider;

        public Vector3 intersection => m_Intersection;
        public Vector3 normal => m_Normal;
        public Vector3 velocity => m_Velocity;
    }

    public class ParticleSystemRenderer : Renderer
    {
        private ParticleSystemRenderMode m_RenderMode;
        private float m_VelocityScale;
        private float m_LengthScale = 2f;
        private List<ParticleSystemVertexStream> m_Streams = new List<ParticleSystemVertexStream>
            { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };

        public ParticleSystemRenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
        public float velocityScale { get => m_VelocityScale; set => m_VelocityScale = value; }
        public float lengthScale { get => m_LengthScale; set => m_LengthScale = value; }

        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams)
        {
            m_Streams = new List<ParticleSystemVertexStream>(streams);
        }
    }

    // Drops are simulated only for a system whose collision module is on, in world mode, sending collision messages:
    // each falls ballistically from the emitter and dies on the first collider it crosses.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        /// <summary>
        /// All systems share this one generator with a fixed seed, so sampled rates, speeds,
        /// lifetimes and cone directions repeat from run to run. In Unity each system uses an
        /// automatic random seed by default.
        /// </summary>
        private static readonly System.Random Rng = new System.Random(20240611);

        private float m_Duration = 5f;
        private bool m_Loop = true;
        private bool m_PlayOnAwake = true;
        private MinMaxCurve m_StartLifetime = 5f;
        private MinMaxCurve m_StartSpeed = 5f;
        private MinMaxCurve m_StartSize = 1f;
        private MinMaxGradient m_StartColor = Color.white;
        private MinMaxCurve m_GravityModifier = 0f;
        private ParticleSystemSimulationSpace m_SimulationSpace;
        private ParticleSystemScalingMode m_ScalingMode = ParticleSystemScalingMode.Local;
        private int m_MaxParticles = 1000;

        private bool m_EmissionEnabled = true;
        private MinMaxCurve m_RateOverTime = 10f;
        private Burst[] m_Bursts = new Burst[0];

        private bool m_ShapeEnabled = true;
        private ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        private float m_ShapeAngle = 25f;
        private float m_ShapeRadius = 1f;

        private bool m_CollisionEnabled;
        private ParticleSystemCollisionType m_CollisionType;
        private ParticleSystemCollisionMode m_CollisionMode;
        private ParticleSystemCollisionQuality m_CollisionQuality;
        private LayerMask m_CollidesWith = -1;
        private bool m_EnableDynamicColliders = true;
        private MinMaxCurve m_Dampen = 0f;
        private MinMaxCurve m_Bounce = 1f;
        private MinMaxCurve m_LifetimeLoss = 0f;
        private float m_RadiusScale = 1f;
        private bool m_SendCollisionMessages;

        private bool m_ColorOverLifetimeEnabled;
        private MinMaxGradient m_ColorOverLifetime = Color.white;

        /// <summary>
        /// Every system starts out playing, and playOnAwake is stored but never read here. In Unity
        /// a system whose playOnAwake is false stays stopped until Play is called.
        /// </summary>
        private bool m_Playing = true;
        private float m_Time;
        private float m_EmitDebt;
        private List<Drop> m_Drops = new List<Drop>();
        private List<ParticleCollisionEvent> m_Events = new List<ParticleCollisionEvent>();

        private struct Drop
        {
            internal Vector3 Position;
            internal Vector3 Velocity;
            internal float Age;
            internal float Lifetime;
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public bool isPlaying => m_Playing;

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                if (ps.m_Playing) continue;
                ps.m_Playing = true;
                ps.m_Time = 0f;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                ps.m_Playing = false;
                ps.m_EmitDebt = 0f;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.m_Drops.Clear();
            }
        }

        // This step's landings on that GameObject's colliders.
        public int GetCollisionEvents(GameObject go, List<ParticleCollisionEvent> collisionEvents)
        {
            collisionEvents.Clear();
            foreach (ParticleCollisionEvent e in m_Events)
                if (e.m_Collider != null && e.m_Collider.gameObject == go) collisionEvents.Add(e);
            return collisionEvents.Count;
        }

        private ParticleSystem[] Family(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }

        internal static void Step(float dt)
        {
            foreach (ParticleSystem ps in LiveComponents<ParticleSystem>())
                if (!ps.IsDestroyed && ps.gameObject.activeInHierarchy) ps.Simulate(dt);
        }

        private void Simulate(float dt)
        {
            m_Events.Clear();
            bool landing = m_CollisionEnabled && m_SendCollisionMessages && m_CollisionType == ParticleSystemCollisionType.World;
            if (m_Playing)
            {
                m_Time += dt;
                if (!m_Loop && m_Time >= m_Duration)
                {
                    m_Playing = false;
                }
                else if (landing && m_EmissionEnabled)
                {
                    float rate = m_RateOverTime.Sample(Rng);
                    if (rate > 0f)
                    {
                        m_EmitDebt += rate * dt;
                        for (; m_EmitDebt >= 1f; m_EmitDebt -= 1f)
                            if (m_Drops.Count < m_MaxParticles) Emit();
                    }
                }
            }
            if (m_Drops.Count == 0) return;

            List<Collider> targets = landing
                ? Physics.Colliders(m_CollidesWith, QueryTriggerInteraction.Ignore, !m_EnableDynamicColliders)
                : new List<Collider>();
            Vector3 gravity = Physics.Gravity * m_GravityModifier.Sample(Rng);
            var hitObjects = new List<GameObject>();
            var alive = new List<Drop>(m_Drops.Count);
            foreach (Drop drop in m_Drops)
            {
                Drop d = drop;
                d.Age += dt;
                if (d.Age >= d.Lifetime) continue;
                d.Velocity += gravity * dt;
                Vector3 move = d.Velocity * dt;
                List<RaycastHit> hits = Physics.Hits(d.Position, move, move.magnitude, targets);
                if (hits.Count > 0)
                {
                    RaycastHit hit = hits[0];
                    m_Events.Add(new ParticleCollisionEvent
                        { m_Intersection = hit.point, m_Normal = hit.normal, m_Velocity = d.Velocity, m_Collider = hit.collider });
                    if (!hitObjects.Contains(hit.collider.gameObject)) hitObjects.Add(hit.collider.gameObject);
                    continue;
                }
                d.Position += move;
                alive.Add(d);
            }
            m_Drops = alive;
            // OnParticleCollision goes only to this system's own object, once per object hit, with
            // that object as the argument. Unity also sends the message to the object the
            // particles collided with.
            foreach (GameObject other in hitObjects)
                if (!IsDestroyed && gameObject.activeInHierarchy) gameObject.SendMessageByName("OnParticleCollision", other);
        }

        // From the emitter along its +Z, spread over the cone when the shape module is on.
        private void Emit()
        {
            Vector3 dir = Vector3.forward;
            if (m_ShapeEnabled && m_ShapeType == ParticleSystemShapeType.Cone)
            {
                float cos = 1f - (float)Rng.NextDouble() * (1f - (float)System.Math.Cos(Mathf.Clamp(m_ShapeAngle, 0f, 90f) * Mathf.Deg2Rad));
                float sin = Mathf.Sqrt(Mathf.Max(0f, 1f - cos * cos)), phi = (float)Rng.NextDouble() * 2f * Mathf.PI;
                dir = new Vector3(sin * (float)System.Math.Cos(phi), sin * (float)System.Math.Sin(phi), cos);
            }
            // Each drop starts exactly at the emitter's world position and is simulated in world
            // space. The shape radius, simulation space, scaling mode, start size and colours are
            // not used, whereas Unity emits a cone from a base disc of that radius and can move
            // particles with the transform in local space.
            m_Drops.Add(new Drop
            {
                Position = transform.position,
                Velocity = transform.rotation * dir * m_StartSpeed.Sample(Rng),
                Lifetime = m_StartLifetime.Sample(Rng)
            });
        }

        public struct MinMaxCurve
        {
            private float m_Min;
            private float m_Max;
            private bool m_TwoConstants;

            public MinMaxCurve(float constant)
            {
                m_Min = m_Max = constant;
                m_TwoConstants = false;
            }

            public MinMaxCurve(float min, float max)
            {
                m_Min = min;
                m_Max = max;
                m_TwoConstants = true;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            internal float Sample(System.Random rng)
            {
                return m_TwoConstants ? m_Min + (m_Max - m_Min) * (float)rng.NextDouble() : m_Max;
            }
        }

        public struct MinMaxGradient
        {
            private Color m_ColorMin;
            private Color m_ColorMax;
            private Gradient m_Gradient;

            public MinMaxGradient(Color color)
            {
                m_ColorMin = m_ColorMax = color;
                m_Gradient = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                m_ColorMin = min;
                m_ColorMax = max;
                m_Gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                m_ColorMin = m_ColorMax = Color.white;
                m_Gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            internal float m_Time;
            internal short m_Count;

            public Burst(float _time, short _count)
            {
                m_Time = _time;
                m_Count = _count;
            }
        }

        public struct MainModule
        {
            private readonly ParticleSystem s;

            internal MainModule(ParticleSystem system) { s = system; }

            public float duration { get => s.m_Duration; set => s.m_Duration = value; }
            public bool loop { get => s.m_Loop; set => s.m_Loop = value; }
            public bool playOnAwake { get => s.m_PlayOnAwake; set => s.m_PlayOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.m_StartLifetime; set => s.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => s.m_StartSpeed; set => s.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => s.m_StartSize; set => s.m_StartSize = value; }
            public MinMaxGradient startColor { get => s.m_StartColor; set => s.m_StartColor = value; }
            public MinMaxCurve gravityModifier { get => s.m_GravityModifier; set => s.m_GravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_SimulationSpace; set => s.m_SimulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.m_ScalingMode; set => s.m_ScalingMode = value; }
            public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;

            internal EmissionModule(ParticleSystem system) { s = system; }

            public MinMaxCurve rateOverTime { get => s.m_RateOverTime; set => s.m_RateOverTime = value; }

            public void SetBursts(Burst[] bursts)
            {
                // The bursts are copied and kept, but Simulate never reads them, so a burst emits
                // nothing in this stub, unlike Unity.
                s.m_Bursts = (Burst[])bursts.Clone();
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;

            internal ShapeModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.m_ShapeEnabled; set => s.m_ShapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.m_ShapeType; set => s.m_ShapeType = value; }
            public float angle { get => s.m_ShapeAngle; set => s.m_ShapeAngle = value; }
            public float radius { get => s.m_ShapeRadius; set => s.m_ShapeRadius = value; }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem s;

            internal CollisionModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.m_CollisionEnabled; set => s.m_CollisionEnabled = value; }
            public ParticleSystemCollisionType type { get => s.m_CollisionType; set => s.m_CollisionType = value; }
            public ParticleSystemCollisionMode mode { get => s.m_CollisionMode; set => s.m_CollisionMode = value; }
            public ParticleSystemCollisionQuality quality { get => s.m_CollisionQuality; set => s.m_CollisionQuality = value; }
            public LayerMask collidesWith { get => s.m_CollidesWith; set => s.m_CollidesWith = value; }
            public bool enableDynamicColliders { get => s.m_EnableDynamicColliders; set => s.m_EnableDynamicColliders = value; }
            /// <summary>
            /// Dampen, bounce, lifetime loss, radius scale, quality and mode are only stored;
            /// Simulate reads none of them. In Unity the default bounce of 1 reflects particles off
            /// colliders instead of ending them.
            /// </summary>
            public MinMaxCurve dampen { get => s.m_Dampen; set => s.m_Dampen = value; }
            public MinMaxCurve bounce { get => s.m_Bounce; set => s.m_Bounce = value; }
            public MinMaxCurve lifetimeLoss { get => s.m_LifetimeLoss; set => s.m_LifetimeLoss = value; }
            public float radiusScale { get => s.m_RadiusScale; set => s.m_RadiusScale = value; }
            public bool sendCollisionMessages { get => s.m_SendCollisionMessages; set => s.m_SendCollisionMessages = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;

            internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }

            public bool enabled { get => s.m_ColorOverLifetimeEnabled; set => s.m_ColorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => s.m_ColorOverLifetime; set => s.m_ColorOverLifetime = value; }
        }
    }
}
