/*
 * Turns drip collisions into flat stain quads on the ground. Add either grows a recent stain
 * within reach or places a new one, and Take takes the new one from the oldest live stain when the
 * cap is reached, then from the inactive pool, and only then creates a new object. Tick, called
 * regularly, shrinks stains over their last seconds and returns expired ones to the pool. ClearAll
 * destroys every stain object and the shared root. The Stains list and the Free stack share Stain
 * instances, so each live stain sits in Stains and each pooled one in Free.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Dismemberment
{
    // The floor where the blood dripped: one pooled GameObject per drop, a quad drawn
    // with the drop material, shrunk away once its time is up.
    internal static class DripStains
    {
        /// <summary>
        /// Base merge radius. Larger stains reach further: the squared limit is scaled by (1 + Size
        /// * 10), so a 0.06 stain merges drops within about 0.063 units.
        /// </summary>
        private const float MergeDistance = 0.05f;
        /// <summary>
        /// Only the newest 48 stains are searched for a merge, which keeps Add's cost fixed however
        /// many stains are live.
        /// </summary>
        private const int MergeLookback = 48;
        /// <summary>
        /// Length of the final stretch of a stain's lifetime during which Tick scales it down
        /// linearly to nothing.
        /// </summary>
        private const float ShrinkSeconds = 4f;
        /// <summary>
        /// The quad is lifted this far along the hit normal so it sits just in front of the surface
        /// it hit rather than inside it.
        /// </summary>
        private const float SurfaceLift = 0.004f;

        /// <summary>
        /// Parent of every stain object. It is created lazily in Take and destroyed in ClearAll,
        /// which also takes the pooled children with it.
        /// </summary>
        private static GameObject root;
        /// <summary>
        /// Reused for every tinted stain and cleared before each use, so no colour carries over
        /// from the previous stain.
        /// </summary>
        private static MaterialPropertyBlock block;
        /// <summary>
        /// Time before which Tick does nothing.
        /// </summary>
        private static float nextCheck;

        /// <summary>
        /// Live stains in the order they were added. Index 0 is the first one Take evicts.
        /// </summary>
        private static readonly List<Stain> Stains = new List<Stain>();
        /// <summary>
        /// Deactivated stains handed back by Release, reused before any new object is made.
        /// </summary>
        private static readonly Stack<Stain> Free = new Stack<Stain>();

        private sealed class Stain
        {
            internal GameObject Go;
            internal Transform T;
            internal MeshRenderer Renderer;
            internal float Born;
            internal float Size;
            internal float MaxSize;
            internal Vector3 Normal;
        }

        internal static int Count { get { return Stains.Count; } }

        internal static void Add(Vector3 point, Vector3 normal, float size,
            float creatureScale, Color tint)
        {
            // A cap of zero or less turns stains off entirely.
            if (DmConfig.MaxDripStains.Value <= 0)
                return;
            // A zero-length normal would give no facing direction, so it falls back to straight
            // up.
            if (normal.sqrMagnitude < 1e-6f)
                normal = Vector3.up;
            normal.Normalize();

            float now = Time.time;

            // A fresh impact right next to a recent stain grows that stain instead of
            // adding another one, up to its maximum size.
            int start = Mathf.Max(0, Stains.Count - MergeLookback);
            // Newest first. The first stain in reach takes the drop, whether it grows or is
            // already full.
            for (int i = Stains.Count - 1; i >= start; i--)
            {
                Stain near = Stains[i];
                if (near.Go == null)
                    continue;
                if ((near.T.position - point).sqrMagnitude > MergeDistance * MergeDistance * (1f + near.Size * 10f))
                    continue;
                // A full stain absorbs the drop, and no new stain is placed beside it.
                if (near.Size >= near.MaxSize)
                    return;
                // Growth is 35% of the incoming size. A 0.06 stain hit by a 0.06 drop becomes
                // 0.081, capped at MaxSize. Resetting Born restarts its lifetime and ends any
                // shrinking.
                near.Size = Mathf.Min(near.MaxSize, near.Size + size * 0.35f);
                near.Born = now;
                near.T.localScale = new Vector3(near.Size, near.Size, 1f);
                return;
            }

            Stain stain = Take();
            if (stain == null)
                return;

            stain.Born = now;
            // Each new stain varies from 85% to 120% of the requested size.
            stain.Size = size * Random.Range(0.85f, 1.2f);
            // The cap on growth scales with the creature that bled.
            stain.MaxSize = 0.3f * creatureScale;
            stain.Normal = normal;
            // LookRotation points the quad's forward along the normal, and a random spin about it
            // keeps neighbouring stains from looking identical.
            stain.T.SetPositionAndRotation(
                point + normal * SurfaceLift,
                Quaternion.LookRotation(normal) * Quaternion.Euler(0f, 0f, Random.Range(0f, 360f)));
            stain.T.localScale = new Vector3(stain.Size, stain.Size, 1f);

            // Set on every reuse because pooled objects keep whatever their previous life gave
            // them.
            stain.Renderer.sharedMaterial = WoundBleed.DropMaterial();
            // A tint at or near white in all three channels needs no override. Otherwise the
            // material colour is multiplied by the tint through the property block.
            if (tint.r < 0.99f || tint.g < 0.99f || tint.b < 0.99f)
            {
                if (block == null)
                    block = new MaterialPropertyBlock();
                block.Clear();
                Material mat = stain.Renderer.sharedMaterial;
                if (mat != null && mat.HasProperty(WoundMarks.ColorId))
                    block.SetColor(WoundMarks.ColorId, mat.GetColor(WoundMarks.ColorId) * tint);
                stain.Renderer.SetPropertyBlock(block);
            }
            else
            {
                // Clears any tint left on a pooled renderer from an earlier stain.
                stain.Renderer.SetPropertyBlock(null);
            }

            if (!stain.Go.activeSelf)
                stain.Go.SetActive(true);
            Stains.Add(stain);
        }

        // The oldest stain out if the floor is full, so a bleeding creature keeps leaving
        // a trail and the trail only ever thins out at the far end.
        private static Stain Take()
        {
            // The cap is read on each call, so lowering it evicts several stains in one pass.
            // Entries whose object was destroyed are dropped, and the loop keeps going.
            int cap = DmConfig.MaxDripStains.Value;
            while (Stains.Count >= cap && Stains.Count > 0)
            {
                Stain old = Stains[0];
                Stains.RemoveAt(0);
                if (old.Go != null)
                    return old;
            }
            // Pooled entries whose objects were destroyed meanwhile are discarded.
            while (Free.Count > 0)
            {
                Stain released = Free.Pop();
                if (released.Go != null)
                    return released;
            }

            if (root == null)
                root = new GameObject("Dismemberment_DripStains");
            GameObject go = new GameObject("Dismemberment_DripStain");
            go.transform.SetParent(root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = WoundMarks.QuadMesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            // Shadows and reflection probes are switched off on every stain renderer.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return new Stain { Go = go, T = go.transform, Renderer = renderer };
        }

        private static void Release(Stain stain)
        {
            if (stain.Go == null)
                return;
            stain.Go.SetActive(false);
            Free.Push(stain);
        }

        internal static void Tick()
        {
            if (Stains.Count == 0)
                return;
            // Only stains past the shrink window need looking at, and that window is four
            // seconds: twice a second is as fast as anything here changes.
            float now = Time.time;
            // Ticks run at most twice a second.
            if (now < nextCheck)
                return;
            nextCheck = now + 0.5f;

            // Read on each pass, so a changed lifetime applies to stains already placed.
            float lifetime = DmConfig.DripStainSeconds.Value;
            for (int i = Stains.Count - 1; i >= 0; i--)
            {
                Stain stain = Stains[i];
                if (stain.Go == null)
                {
                    Stains.RemoveAt(i);
                    continue;
                }
                // With a 30 s lifetime, a stain born at 0 starts shrinking at 26 s. At 28 s, left
                // is 2, so it is drawn at half its Size. Size itself is never reduced, so a merge
                // restores full scale.
                float left = lifetime - (now - stain.Born);
                if (left <= 0f)
                {
                    Release(stain);
                    Stains.RemoveAt(i);
                }
                else if (left < ShrinkSeconds)
                {
                    // Shrink over the last seconds rather than popping whole.
                    float s = stain.Size * (left / ShrinkSeconds);
                    stain.T.localScale = new Vector3(s, s, 1f);
                }
            }
        }

        /// <summary>
        /// Destroying root also removes the pooled inactive stains parented under it, which is why
        /// Free is simply cleared.
        /// </summary>
        internal static void ClearAll()
        {
            for (int i = 0; i < Stains.Count; i++)
            {
                if (Stains[i].Go != null)
                    Object.Destroy(Stains[i].Go);
            }
            Stains.Clear();
            Free.Clear();
            if (root != null)
                Object.Destroy(root);
            root = null;
        }
    }
}
