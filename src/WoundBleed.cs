using System.Collections.Generic;
using UnityEngine;

namespace Dismemberment
{
    /// <summary>
    /// Blood that keeps coming out of a wound for a while after it is made.
    ///
    /// One small ParticleSystem parented to the wound quad, emitting slow drops
    /// under gravity that die where they hit solid ground. The flow fades out over
    /// the wound's bleed time and stops for wounds beyond the visible distance.
    /// Admission is capped by MaxBleedingWounds: when the cap is reached, the
    /// oldest bleeding wounds are turned off first.
    /// </summary>
    internal static class WoundBleed
    {
        /// <summary>Drips per wound per second at strength 1, before BleedRate.</summary>
        private const float CutRate = 0.6f;
        private const float DeepRate = 1.5f;

        private static readonly List<UnityEngine.ParticleSystemVertexStream> LitStreams = new List<UnityEngine.ParticleSystemVertexStream>
        {
            UnityEngine.ParticleSystemVertexStream.Position,
            UnityEngine.ParticleSystemVertexStream.Normal,
            UnityEngine.ParticleSystemVertexStream.Color,
            UnityEngine.ParticleSystemVertexStream.UV,
            UnityEngine.ParticleSystemVertexStream.Tangent,
        };

        /// <summary>
        /// Drips allowed to emit, oldest at index 0. Every path that drops a live drip from here
        /// writes rate 0 first.
        /// </summary>
        private static readonly List<Drip> Active = new List<Drip>();
        /// <summary>
        /// Keyed by the quad's GameObject instance id. Entries outlive their place in Active, so a
        /// re-attach reuses the system.
        /// </summary>
        private static readonly Dictionary<int, Drip> ByQuad = new Dictionary<int, Drip>();
        private static Material packMaterial;
        private static Material fallbackMaterial;
        private static int groundMask = -1;
        private static bool packTried;
        internal static int Count => Active.Count;

        internal static void Attach(WoundQuad quad, WoundTier tier, float creatureScale, PrefabInfo info, float strength)
        {
            try
            {
                if (quad == null || quad.Go == null)
                {
                    return;
                }
                // Bleeding off or a zero cap turns off any existing flow on this quad.
                if (!DmConfig.WoundsBleed.Value || DmConfig.MaxBleedingWounds.Value <= 0 || DmConfig.BleedRate.Value <= 0f)
                {
                    Stop(quad);
                    return;
                }

                int wound = quad.Go.GetInstanceID();
                Drip drip;
                // A destroyed system is replaced by a fresh one under the same key.
                if (!ByQuad.TryGetValue(wound, out drip) || drip.System == null)
                {
                    drip = new Drip { System = Create(quad.Go.transform) };
                    if (drip.System == null)
                    {
                        return;
                    }
                    ByQuad[wound] = drip;
                }
                else
                {
                    Active.Remove(drip); // admission is a RECENCY order: refresh moves it to the tail
                }

                Configure(drip.System, tier, creatureScale, info);
                bool deep = tier == WoundTier.DeepCut;
                drip.Start = Time.time;
                // Deep wounds bleed twice as long, and strength 0.75 or more gives the full time.
                // Example: 10 s, deep, strength 0.5 gives 10×2×0.75 = 15 s.
                drip.Duration = DmConfig.BleedSeconds.Value * (deep ? 2f : 1f) * Mathf.Clamp01(strength + 0.25f);
                // Example: cut, BleedRate 1, strength 0.5 gives 0.3 drips per second. Strength 0
                // gives 0, but the drip is still admitted.
                drip.BaseRate = (deep ? DeepRate : CutRate) * DmConfig.BleedRate.Value * Mathf.Clamp01(strength);
                // -1 forces SetRate to write even when the rate matches the old one.
                drip.WrittenRate = -1f;
                SetRate(drip, drip.BaseRate);
                if (!drip.System.isPlaying)
                {
                    drip.System.Play(false);
                }

                int cap = DmConfig.MaxBleedingWounds.Value;
                // The cap is at least 1 here. Evicting from the head before the add keeps the new
                // drip; evicted drips stay in ByQuad.
                while (Active.Count >= cap)
                {
                    SetRate(Active[0], 0f);
                    Active.RemoveAt(0);
                }
                // The oldest wounds give way when the cap is reached.
                Active.Add(drip);
            }
            catch (System.Exception e)
            {
                Plugin.LogOnce("bleed-attach", "Dismemberment: wound bleeding threw (" + e.Message + "); that wound does not drip.");
            }
        }

        /// <summary>Turn one wound's flow off and stop managing it.</summary>
        internal static void Stop(WoundQuad quad)
        {
            if (quad == null || quad.Go == null)
            {
                return;
            }
            Drip drip;
            if (!ByQuad.TryGetValue(quad.Go.GetInstanceID(), out drip))
            {
                return;
            }
            SetRate(drip, 0f);
            Active.Remove(drip);
        }

        /// <summary>Per-frame fade, and no blood from wounds beyond the visible distance.</summary>
        internal static void Tick()
        {
            if (Active.Count == 0)
            {
                // ByQuad is only pruned when nothing is active and it holds over 64 entries.
                if (ByQuad.Count > 64)
                {
                    PruneDead();
                }
                return;
            }
            float now = Time.time;
            Camera cam = Utils.GetMainCamera();
            Vector3 cp = cam != null ? cam.transform.position : Vector3.zero;
            float max2 = DmConfig.WoundVisibleDistance.Value * DmConfig.WoundVisibleDistance.Value;
            // Backwards because entries are removed in place.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                Drip drip = Active[i];
                if (drip.System == null) { Active.RemoveAt(i); continue; }
                // Duration is floored at 0.1 s to avoid dividing by zero.
                float f = (now - drip.Start) / Mathf.Max(0.1f, drip.Duration);
                if (f >= 1f)
                {
                    // Terminal: clear the emission explicitly, or it would keep firing
                    // at the last written rate forever.
                    SetRate(drip, 0f);
                    Active.RemoveAt(i);
                    continue;
                }
                // With no camera every drip counts as near. Far drips stop but stay active and
                // resume once back in range.
                bool near = cam == null || (drip.System.transform.position - cp).sqrMagnitude <= max2;
                // Square-root fade: at three quarters of the time the rate is half of BaseRate.
                SetRate(drip, near ? drip.BaseRate * Mathf.Sqrt(1f - f) : 0f);
            }
        }

        internal static void ClearAll()
        {
            for (int i = 0; i < Active.Count; i++)
            {
                SetRate(Active[i], 0f);
            }
            Active.Clear();
            // Systems are not destroyed; they stay on their quads with emission at zero, and drips
            // outside Active are already at zero.
            ByQuad.Clear();
            DripStains.ClearAll();
        }

        private static void PruneDead()
        {
            var dead = new List<int>();
            foreach (KeyValuePair<int, Drip> kv in ByQuad)
            {
                if (kv.Value.System == null)
                {
                    dead.Add(kv.Key);
                }
            }
            for (int i = 0; i < dead.Count; i++)
            {
                ByQuad.Remove(dead[i]);
            }
        }

        /// <summary>
        /// Emission rate, written only when it changes noticeably or stops.
        /// </summary>
        private static void SetRate(Drip drip, float rate)
        {
            if (drip == null || drip.System == null)
            {
                return;
            }
            // Skips writes within max(0.02, 5%) of the last value. A stop from a positive rate is
            // always written, since the skip needs the new rate above zero or the old one at zero.
            // Example: from 1.0, 0.96 is skipped and 0.94 is written.
            if (drip.WrittenRate >= 0f && (rate > 0f || drip.WrittenRate == 0f) && Mathf.Abs(rate - drip.WrittenRate) <= Mathf.Max(0.02f, drip.WrittenRate * 0.05f))
            {
                return;
            }
            ParticleSystem.EmissionModule emission = drip.System.emission;
            emission.rateOverTime = rate;
            drip.WrittenRate = rate;
        }

        private static ParticleSystem Create(Transform wound)
        {
            var go = new GameObject("Dismemberment_Bleed");
            // Built inactive and activated at the end, so the system is fully set up before it can
            // wake.
            go.SetActive(false);
            go.layer = wound.gameObject.layer;
            // Parented to the wound quad, so the trickle follows the wound.
            go.transform.SetParent(wound, false);
            // Slightly off the wound plane.
            go.transform.localPosition = new Vector3(0f, 0f, 0.01f);
            go.transform.localRotation = Quaternion.identity;

            var ps = go.AddComponent<ParticleSystem>();
            // Starts stopped and empty; Attach starts it.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.duration = 5f;
            main.playOnAwake = false;
            // Simulated in world space so a drip keeps falling as its creature moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Only the emitter shape follows the hierarchy's scale, so the wound quad's
            // scale does not distort the drops.
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.maxParticles = 48;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.4f, 3.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.12f);
            // Gravity on, so the trickle falls in an arc.
            main.gravityModifier = 0.9f;

            ParticleSystem.ShapeModule shape = ps.shape;
            // With the shape module off, drops come from the emitter's single point.
            shape.enabled = false;

            // Collide-and-die: a drop ends where it hits solid ground, and the
            // collision message goes to the relay.
            ParticleSystem.CollisionModule col = ps.collision;
            col.enabled = true;
            col.type = ParticleSystemCollisionType.World;
            col.mode = ParticleSystemCollisionMode.Collision3D;
            col.quality = ParticleSystemCollisionQuality.Low;
            // Explicit mask of the terrain and solid layers.
            col.collidesWith = GroundMask();
            // Static colliders only.
            col.enableDynamicColliders = false;
            // Full dampening, no bounce and full lifetime loss: a drop stops and dies on its first
            // hit.
            col.dampen = 1f;
            col.bounce = 0f;
            col.lifetimeLoss = 1f;
            col.radiusScale = 0.5f;
            // Needed for OnParticleCollision to reach the relay on this GameObject.
            col.sendCollisionMessages = true;
            go.AddComponent<BleedDropRelay>().System = ps;

            ParticleSystem.ColorOverLifetimeModule colors = ps.colorOverLifetime;
            colors.enabled = true;
            var gradient = new Gradient();
            // Opaque for 70% of the lifetime, then fading to zero.
            gradient.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
            colors.color = new ParticleSystem.MinMaxGradient(gradient);

            ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Stretch;
            pr.velocityScale = 0.06f;
            pr.lengthScale = 1.3f;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;

            go.SetActive(true);
            return ps;
        }

        private static void Configure(ParticleSystem system, WoundTier tier, float creatureScale, PrefabInfo info)
        {
            // Example: a cut wound at scale 1 is 0.024; scale 4 clamps to 2.5 and gives 0.06.
            float size = (tier == WoundTier.DeepCut ? 0.032f : 0.024f) * Mathf.Clamp(creatureScale, 0.6f, 2.5f);
            ParticleSystem.MainModule main = system.main;
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.7f, size * 1.2f);
            Color tint = info != null && info.Tinted ? info.Tint : Color.white;
            // Alpha is forced opaque whatever the tint holds.
            tint.a = 1f;
            main.startColor = tint;
            BleedDropRelay relay = system.GetComponent<BleedDropRelay>();
            if (relay != null)
            {
                // The ground stain is 2.2 times the base drop size.
                relay.StainSize = size * 2.2f;
                relay.Tint = tint;
                relay.CreatureScale = Mathf.Clamp(creatureScale, 0.6f, 2.5f);
            }

            ParticleSystemRenderer pr = system.GetComponent<ParticleSystemRenderer>();
            Material mat = DropMaterial();
            // Material and vertex streams are only touched when the material changes.
            if (pr.sharedMaterial != mat)
            {
                pr.sharedMaterial = mat;
                // The pack material's shader needs normals and tangents in the stream layout.
                if (mat == packMaterial)
                {
                    pr.SetActiveVertexStreams(LitStreams);
                }
            }
        }

        private static int GroundMask()
        {
            // Resolved once; layer names do not change at run time.
            if (groundMask < 0)
            {
                // The resolved mask is kept even when it is 0.
                groundMask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece", "vehicle");
            }
            return groundMask;
        }

        /// <summary>Material for the drops: the blood pack's if available, else a plain fallback.</summary>
        internal static Material DropMaterial()
        {
            if (DmConfig.UseBloodPack.Value && BloodFxBundle.Available)
            {
                if (!packTried)
                {
                    // Set before loading, so a failed load is not retried and the fallback is
                    // used.
                    packTried = true;
                    Material src = BloodFxBundle.Load<Material>("BloodDecal_01_Static", Plugin.Log);
                    if (src != null)
                    {
                        // An instance, so the pack's own material is left untouched.
                        // Threshold 0 and a fresh dark red.
                        var m = new Material(src);
                        m.name = "Dismemberment_BleedDrop";
                        packMaterial = m;
                        if (packMaterial.HasProperty("_ViewDirMaskThreshold")) { packMaterial.SetFloat("_ViewDirMaskThreshold", 0f); }
                        if (packMaterial.HasProperty("_Color")) { packMaterial.SetColor("_Color", new Color(0.70f, 0.12f, 0.10f, 1f)); }
                    }
                }
                if (packMaterial != null)
                {
                    return packMaterial;
                }
            }
            if (fallbackMaterial == null)
            {
                Material fb = new Material(WoundMarks.FallbackShader());
                fb.name = "Dismemberment_BleedDropFallback";
                fb.mainTexture = DropTexture();
                fb.color = Color.white;
                fallbackMaterial = fb;
            }
            return fallbackMaterial;
        }

        /// <summary>Soft round red disc for the fallback material.</summary>
        private static Texture2D DropTexture()
        {
            const int size = 32;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Dismemberment_BleedDrop" };
            tex.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres are mapped to -1..1, so d is 0 at the centre and 1 at the edge
                    // midpoints.
                    float dx = (x + 0.5f) / size * 2f - 1f;
                    float dy = (y + 0.5f) / size * 2f - 1f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    Color rgb = Color.Lerp(new Color(0.62f, 0.05f, 0.04f), new Color(0.32f, 0.01f, 0.01f), d);
                    // Full alpha out to d 0.7, then linear to 0 at d 1: d 0.85 gives 0.5, and
                    // corners beyond 1 clamp to 0.
                    rgb.a = Mathf.Clamp01((1f - d) / 0.3f);
                    pixels[y * size + x] = rgb;
                }
            }
            tex.SetPixels32(pixels);
            // No mipmaps; the pixels are no longer needed on the CPU.
            tex.Apply(false, true);
            return tex;
        }

        private sealed class Drip
        {
            internal ParticleSystem System;
            internal float Start;
            internal float Duration;
            internal float BaseRate;
            /// <summary>
            /// -1 means nothing has been written yet.
            /// </summary>
            internal float WrittenRate = -1f;
        }
    }
}
