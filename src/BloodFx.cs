/*
 * Blood effects for a cut: particle bursts and timed spurts at the wound, meat pieces flung out
 * and shrunk away, a stump cap on attached parts, and an animated ground decal below. PlaySever
 * and PlayBodyCut are the entry points: they pick prefabs with a seeded System.Random and hand off
 * to Spawn, SpawnGuts, AttachCap and SpawnGroundPool. The asset lists fill lazily on first use
 * through UsePack and LoadPack. Tick must run each frame to stop spurts, recycle bursts, shrink
 * and destroy guts, and animate and fade pools. ClearAll empties all three live lists at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Dismemberment
{
    // All of the actual gore in the mod:
    //
    // 1. SEVER SPLASH. A blood burst at the cut the instant a part comes off, a
    //    wet spurt off the stump if the part was attached, and a reused cap mesh
    //    on an attached part's stump so it does not show a hole.
    // 2. GUT SHOWER. Meat prefabs thrown out of the wound, shrinking out and
    //    destroying themselves a few seconds later.
    // 3. BLOOD POOL. A ground decal sampled from a blood sheet, its frames
    //    swapped over the sheet's lifetime, tinted per species and faded out.
    //
    // A gut that outlives its timer destroys itself, a pool that outlives its
    // length recycles, a splash returns to its pool, and capped instance counts
    // recycle the oldest splash, pool and gut so they cannot grow without bound.
    //
    // PARENTING: bursts parent under the shared FX root, which lives under the
    // persistent root (or DontDestroyOnLoad). Spurts may be parented to a stump
    // so they follow it. Tint is applied through a property block.
    internal static class BloodFx
    {
        // Which direction along the spurt axis a given splash bursts.
        private const float SplashAxisSign = 1f;

        // A continuous spurt is cut to a few seconds: it is a spurt, not a
        // permanent attached flame.
        private const float SpurtRecycleSeconds = 2.5f;

        /// <summary>
        /// Length of the closing fade: once a pool has less than this many seconds left, Tick
        /// scales its opacity by remaining time over this value.
        /// </summary>
        private const float PoolFadeSeconds = 3f;
        /// <summary>
        /// Metres below the spawn point at which a falling gut is destroyed early by Tick, e.g. a
        /// gut spawned at y = 12 goes once it drops under y = -18.
        /// </summary>
        private const float GutFallLimit = 30f;

        // === shared state ===

        private static Transform fxRoot;
        /// <summary>
        /// Inactive holder under fxRoot: idle splash instances, free ground pools and the fallback
        /// template are parked here, hidden because the holder itself is inactive.
        /// </summary>
        private static Transform poolRoot;
        /// <summary>
        /// Set before the load is tried, so LoadPack runs at most once, even if it throws.
        /// </summary>
        private static bool packLoaded;

        // === fallback ===
        // Untextured burst for when the pack is missing or missing a prefab.
        private static GameObject fallbackTemplate;
        /// <summary>
        /// Non-loop lifetime handed to Spawn for fallback bursts, which are therefore recycled 1.4
        /// + 1 = 2.4 seconds after spawning.
        /// </summary>
        private const float FallbackSeconds = 1.4f;

        // === reused ===

        private static MaterialPropertyBlock block;

        // === state ===

        private static readonly List<GameObject> SplashPrefabs = new List<GameObject>();
        /// <summary>
        /// Index-parallel with SplashPrefabs and SplashPools: the per-prefab burst length read from
        /// the pack entry.
        /// </summary>
        private static readonly List<float> SplashDurations = new List<float>();
        /// <summary>
        /// One stack of idle instances per splash prefab, at the same index as its prefab.
        /// </summary>
        private static readonly List<Stack<FxInstance>> SplashPools = new List<Stack<FxInstance>>();
        /// <summary>
        /// Looping spurt prefabs; their run time comes from the StumpSpurtSeconds setting, not from
        /// the pack.
        /// </summary>
        private static readonly List<GameObject> LoopPrefabs = new List<GameObject>();
        /// <summary>
        /// Idle spurt instances, one stack per LoopPrefabs index.
        /// </summary>
        private static readonly List<Stack<FxInstance>> LoopPools = new List<Stack<FxInstance>>();
        private static readonly List<GameObject> GutPrefabs = new List<GameObject>();
        /// <summary>
        /// Measured extent per gut prefab, filled on first spawn by GutBaseSize and then reused.
        /// </summary>
        private static readonly Dictionary<GameObject, float> GutBaseSizes = new Dictionary<GameObject, float>();
        private static readonly List<Sheet> Sheets = new List<Sheet>();
        /// <summary>
        /// Cell quads per tiling, keyed as tilesX * 1000 + tilesY, shared by every sheet with that
        /// tiling.
        /// </summary>
        private static readonly Dictionary<int, Mesh[]> CellMeshes = new Dictionary<int, Mesh[]>();
        private static readonly Stack<FxInstance> FallbackPool = new Stack<FxInstance>();
        /// <summary>
        /// Bursts and spurts in spawn order: index 0 is the oldest, which Spawn evicts first when
        /// the cap is reached.
        /// </summary>
        private static readonly List<FxInstance> Active = new List<FxInstance>();
        /// <summary>
        /// Live guts in spawn order; SpawnGuts destroys from the front when MaxGuts is reached.
        /// </summary>
        private static readonly List<Gut> Guts = new List<Gut>();
        /// <summary>
        /// Visible ground pools in spawn order; the front is recycled first when the cap is hit.
        /// </summary>
        private static readonly List<GroundPool> Pools = new List<GroundPool>();
        /// <summary>
        /// Hidden pool objects waiting to be reused by SpawnGroundPool.
        /// </summary>
        private static readonly Stack<GroundPool> FreePools = new Stack<GroundPool>();
        /// <summary>
        /// Scratch lists reused by GutBaseSize and PrepareVisual to gather components without a new
        /// array per call.
        /// </summary>
        private static readonly List<Renderer> RendererBuffer = new List<Renderer>();
        private static readonly List<Transform> TransformBuffer = new List<Transform>();

        /// <summary>
        /// -1 marks the mask as not yet built; SpawnGroundPool builds it on first use.
        /// </summary>
        private static int groundMask = -1;

        // === lifecycle ===

        // The shared effects-layer resolve: Valheim's "effect" layer, else the
        // ragdoll layer, else the caller's fallback.
        private static int debrisLayer = -2;

        /// <summary>
        /// -2 marks the layer as not yet looked up; after the first call it holds a found layer or
        /// -1, and -1 makes the method return the caller's fallback every time.
        /// </summary>
        internal static int DebrisLayer(int fallback)
        {
            if (debrisLayer == -2)
            {
                debrisLayer = LayerMask.NameToLayer("effect");
                if (debrisLayer < 0) debrisLayer = LayerMask.NameToLayer("ragdoll");
            }

            return debrisLayer < 0 ? fallback : debrisLayer;
        }

        /// <summary>
        /// Live counts of the three effect lists.
        /// </summary>
        internal static int ActiveSplashCount { get { return Active.Count; } }
        internal static int GutCount { get { return Guts.Count; } }
        internal static int PoolCount { get { return Pools.Count; } }

        // Pack usable only when enabled, available, and with at least one splash
        // burst; the spurt list and other lists may be empty and those effects
        // simply skip.
        private static bool UsePack
        {
            get
            {
                // LoadPack runs on the first read where the pack is enabled and available, so the
                // asset lists stay empty until blood is first needed.
                if (!DmConfig.UseBloodPack.Value || !BloodFxBundle.Available) return false;
                LoadPack();
                return SplashPrefabs.Count > 0;
            }
        }

        // === effect one, sever splash ===

        // The part came off at joint. outward points away from the mass and is
        // the limb's own cone direction; dir is the blow's push direction.
        internal static void PlaySever(Vector3 joint, Vector3 outward, Vector3 dir, Transform stumpParent,
            float creatureScale, float radius, bool head, PrefabInfo info, int layer, int seed, bool living)
        {
            try
            {
                // The roots must exist before anything is spawned, because Spawn parents under
                // fxRoot and Create instantiates under poolRoot.
                EnsureRoots();
                // The seed decides every random pick in this call, so the same seed gives the same
                // prefabs, sizes and throws.
                var rng = new System.Random(seed);

                // A blow with no push direction bursts straight along the limb's outward
                // direction.
                if (dir.sqrMagnitude < 1e-6f) dir = outward;
                // Halfway between limb direction and blow: outward (1,0,0) with dir (0,0,1) gives
                // an axis of about (0.71,0,0.71). If the two are opposite the sum is zero, and the
                // next line falls back to outward.
                Vector3 axis = (outward.normalized + dir.normalized).normalized;
                if (axis.sqrMagnitude < 1e-6f) axis = outward;

                float scale = DmConfig.SplashScale.Value;

                // With no usable pack, one fallback burst is the only effect: no spurt, cap, guts
                // or pool.
                if (!UsePack)
                {
                    SpawnFallbackBurst(joint, axis, creatureScale * scale);
                    return;
                }

                // Axial burst.
                int pick = rng.Next(SplashPrefabs.Count);
                // Burst size is 60% to 100% of creature scale times SplashScale, e.g. a random 0.5
                // on creature scale 2 with SplashScale 1 gives 0.8 * 2 = 1.6.
                float worldScale = Lerp(0.6f, 1.0f, rng) * creatureScale * scale;
                Spawn(SplashPrefabs[pick], SplashPools[pick], joint,
                    Quaternion.LookRotation(axis * SplashAxisSign), worldScale, null, false,
                    SplashDurations[pick], info);

                // Wet continuous spurt off the stump, on the same spot. Local to
                // the stump for attached parts; a living creature's spurt stays
                // in world space under the FX root.
                float window = DmConfig.StumpSpurtSeconds.Value;
                // A window of zero or less, or a pack with no spurt prefabs, skips the spurt.
                if (window > 0f && LoopPrefabs.Count > 0)
                {
                    int loopPick = rng.Next(LoopPrefabs.Count);
                    // A null parent makes Spawn place the spurt under fxRoot, so for a living
                    // creature it stays where it was spawned instead of following the stump.
                    Transform spurtParent = living ? null : stumpParent;
                    Spawn(LoopPrefabs[loopPick], LoopPools[loopPick], joint,
                        Quaternion.LookRotation(outward * SplashAxisSign),
                        0.6f * creatureScale * scale, spurtParent, true, window, info);
                }

                // Cap mesh stands in for the removed geometry so the stump does
                // not show a hole.
                if (!living && stumpParent != null)
                    AttachCap(stumpParent, joint, Quaternion.LookRotation(outward), radius * 1.4f, layer, info);

                // A head cut throws one more gut than the configured count.
                SpawnGuts(joint, outward, creatureScale,
                    DmConfig.GutsPerSever.Value + (head ? 1 : 0), layer, info, rng);
                // The pool is sized from creature scale alone, unlike the burst, which also uses
                // SplashScale.
                SpawnGroundPool(joint, creatureScale, info, rng);
            }
            catch (Exception e)
            {
                // LogOnce is keyed "sever-fx", so this path's failure is reported under one key;
                // the exception goes no further than this method.
                Plugin.LogOnce("sever-fx", "Dismemberment: sever blood threw (" + e.GetType().Name + ": " +
                    e.Message + ").\n" + e.StackTrace);
            }
        }

        // Cut-through FX where no whole part comes off. Like PlaySever but with
        // a burst and a spurt out each side of the cut plane, no stump cap, and
        // a somewhat larger ground pool.
        internal static void PlayBodyCut(Vector3 centre, Vector3 normal, Vector3 dir, Transform anchorParent,
            Transform severedParent, float creatureScale, int layer, PrefabInfo info, int seed)
        {
            try
            {
                // Same set-up as PlaySever; the roots are needed before any spawn.
                EnsureRoots();
                var rng = new System.Random(seed);

                // A zero cut normal is replaced with straight up so the bursts still have a plane
                // to leave.
                if (normal.sqrMagnitude < 1e-6f) normal = Vector3.up;
                normal.Normalize();

                // With no push direction the blow is taken along the normal, so the first burst
                // leans fully along +normal and the second one's sum (-normal + normal) is zero
                // and falls back to -normal.
                Vector3 blow = dir.sqrMagnitude > 1e-6f ? dir.normalized : normal;
                float scale = DmConfig.SplashScale.Value;

                if (!UsePack)
                {
                    SpawnFallbackBurst(centre, (normal + blow).normalized, creatureScale * scale);
                    SpawnFallbackBurst(centre, (-normal + blow).normalized, creatureScale * scale);
                    return;
                }

                // Two bursts, one out each side of the cut plane, pushed along the
                // blow direction.
                for (int side = 0; side < 2; side++)
                {
                    int pick = rng.Next(SplashPrefabs.Count);
                    Vector3 axis = ((side == 0 ? normal : -normal) + blow).normalized;

                    // If the blow exactly cancels this side's normal, the burst goes straight out
                    // of the cut plane.
                    if (axis.sqrMagnitude < 1e-6f) axis = side == 0 ? normal : -normal;

                    // Bursts here are 80% to 120% of creature scale times SplashScale, somewhat
                    // larger than a sever burst.
                    Spawn(SplashPrefabs[pick], SplashPools[pick], centre,
                        Quaternion.LookRotation(axis * SplashAxisSign),
                        Lerp(0.8f, 1.2f, rng) * creatureScale * scale, null, false, SplashDurations[pick], info);
                }

                // One short spurt into each half.
                float window = DmConfig.StumpSpurtSeconds.Value;

                if (window > 0f && LoopPrefabs.Count > 0)
                {
                    // The spurts face opposite ways and are parented to the two halves, so each
                    // one follows the piece it is on.
                    int a = rng.Next(LoopPrefabs.Count);
                    Spawn(LoopPrefabs[a], LoopPools[a], centre,
                        Quaternion.LookRotation(normal * SplashAxisSign), 0.7f * creatureScale * scale, anchorParent,
                        true, window, info);

                    int b = rng.Next(LoopPrefabs.Count);
                    Spawn(LoopPrefabs[b], LoopPools[b], centre,
                        Quaternion.LookRotation(-normal * SplashAxisSign), 0.7f * creatureScale * scale, severedParent,
                        true, window, info);
                }

                // Guts fly along the first burst's direction, (normal + blow); for that
                // unnormalised sum, see RandomSphere's zero rejection and the normalising in
                // SpawnGuts.
                SpawnGuts(centre, (normal + blow).normalized, creatureScale,
                    DmConfig.GutsPerBodyCut.Value, layer, info, rng);
                // Body cuts get a pool 30% wider than a sever's at the same creature scale.
                SpawnGroundPool(centre, creatureScale * 1.3f, info, rng);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("bodycut-fx", "Dismemberment: body-cut blood threw (" + e.GetType().Name + ": " +
                    e.Message + ").\n" + e.StackTrace);
            }
        }

        // === stump caps ===

        // A reused cap mesh, on for the life of its parent. worldSize is the
        // cap's largest extent in world units.
        internal static void AttachCap(Transform parent, Vector3 position, Quaternion rotation, float worldSize, int layer, PrefabInfo info)
        {
            try
            {
                // Caps reuse a gut prefab's mesh and materials, so with no guts in the pack no cap
                // is made.
                if (parent == null || !UsePack || GutPrefabs.Count == 0) return;

                // Picked with Unity's global random, not the seeded one, so the cap mesh is not
                // tied to the sever seed.
                GameObject prefab = GutPrefabs[UnityEngine.Random.Range(0, GutPrefabs.Count)];
                MeshFilter source = prefab.GetComponentInChildren<MeshFilter>(true);
                MeshRenderer sourceRenderer = prefab.GetComponentInChildren<MeshRenderer>(true);

                // The first MeshFilter and MeshRenderer found may sit on different children; the
                // cap only needs a mesh and a material list.
                if (source == null || source.sharedMesh == null || sourceRenderer == null) return;

                var go = new GameObject("Dismemberment_Cap");
                go.transform.SetPositionAndRotation(position, rotation);
                go.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = sourceRenderer.sharedMaterials;

                // Scaled so the mesh's longest local side equals worldSize, e.g. a side of 0.5 and
                // a stump radius of 0.1 give worldSize 0.14 and a scale of 0.28. The clamps keep
                // sizes under 0.02 from shrinking further and stop a division by a near-zero
                // extent.
                Vector3 cap = source.sharedMesh.bounds.size;
                float capExtent = Mathf.Max(cap.x, Mathf.Max(cap.y, cap.z));
                go.transform.localScale = Vector3.one * (Mathf.Max(worldSize, 0.02f) / Mathf.Max(capExtent, 1e-4f));
                // Parenting after the scale is set, with worldPositionStays true, keeps the world
                // size and pose while the cap then follows the stump.
                go.transform.SetParent(parent, true);
                PrepareVisual(go, layer, info);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("cap", "Dismemberment: stump cap threw (" + e.Message + ").");
            }
        }

        // === spawning ===

        private static void Spawn(GameObject prefab, Stack<FxInstance> pool, Vector3 position, Quaternion rotation,
            float worldScale, Transform parent, bool loop, float seconds, PrefabInfo info)
        {
            // A missing prefab spawns nothing and evicts nothing.
            if (prefab == null) return;

            // At least one slot is kept even if the setting is zero or negative.
            int maxActive = Mathf.Max(1, DmConfig.MaxActiveSplashes.Value);

            // At the cap, the oldest entries are sent back to their own pools until there is room
            // for one more.
            while (Active.Count >= maxActive)
            {
                Recycle(Active[0]);
                Active.RemoveAt(0);
            }

            FxInstance fx = null;

            // Pooled entries whose GameObject has been destroyed are dropped until a live one
            // turns up or the stack runs out.
            while (fx == null && pool.Count > 0)
            {
                fx = pool.Pop();
                if (fx.Go == null) fx = null;
            }

            if (fx == null) fx = Create(prefab, pool);

            Transform t = fx.T;
            Transform target = parent != null ? parent : fxRoot;
            // Parenting with worldPositionStays false and then setting world pose puts the
            // instance at the given spot under any parent.
            t.SetParent(target, false);
            t.SetPositionAndRotation(position, rotation);

            // Dividing by the target's average scale keeps the world-space size
            // right whether the burst sits under the FX root or under a stump.
            t.localScale = Vector3.one * (worldScale / (target != null ? WoundMarks.AverageScale(target) : 1f));

            // Tint is set on every spawn because a reused instance may still carry the previous
            // creature's property block.
            ApplyTint(fx.Renderers, info);
            fx.Go.SetActive(true);

            for (int i = 0; i < fx.Systems.Length; i++)
            {
                if (fx.Systems[i] == null) continue;
                // Clearing before Play makes a reused instance start fresh, without leftover
                // particles from its last use.
                fx.Systems[i].Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                fx.Systems[i].Play(false);
            }

            float now = Time.time;
            fx.Loop = loop;
            fx.Stopped = false;
            // A loop runs until StopAt and is only given a recycle time once Tick stops it. A
            // one-shot has nothing to stop and is recycled one second after its duration, e.g. a
            // 1.5 s burst returns at spawn + 2.5.
            fx.StopAt = loop ? now + seconds : now;
            fx.RecycleAt = loop ? float.MaxValue : now + seconds + 1f;

            Active.Add(fx);
        }

        private static FxInstance Create(GameObject prefab, Stack<FxInstance> pool)
        {
            // Created under the inactive holder and switched off, so nothing shows or plays until
            // Spawn moves and starts it.
            GameObject go = UnityEngine.Object.Instantiate(prefab, poolRoot, false);
            go.name = "Dismemberment_" + prefab.name;
            go.SetActive(false);

            // The instance keeps a reference to its own stack, so Recycle can return it without a
            // lookup.
            var fx = new FxInstance
            {
                Go = go,
                T = go.transform,
                Systems = go.GetComponentsInChildren<ParticleSystem>(true),
                Renderers = go.GetComponentsInChildren<Renderer>(true),
                Pool = pool
            };

            // Shadows are turned off once here, since the same renderers are used for the
            // instance's whole life.
            for (int i = 0; i < fx.Renderers.Length; i++)
            {
                if (fx.Renderers[i] == null) continue;
                fx.Renderers[i].shadowCastingMode = ShadowCastingMode.Off;
                fx.Renderers[i].receiveShadows = false;
            }

            return fx;
        }

        private static void Recycle(FxInstance fx)
        {
            // An instance whose object has been destroyed is not put back in the pool.
            if (fx == null || fx.Go == null) return;

            // Hidden and moved under the inactive holder before being pushed, so a later Spawn pop
            // gets an idle object.
            fx.Go.SetActive(false);
            fx.T.SetParent(poolRoot, false);
            fx.Pool.Push(fx);
        }

        // === gut shower ===

        private static void SpawnGuts(Vector3 joint, Vector3 outward, float creatureScale, int count, int layer,
            PrefabInfo info, System.Random rng)
        {
            // A zero or negative count or MaxGuts, or a pack without gut prefabs, spawns nothing.
            int maxGuts = DmConfig.MaxGuts.Value;
            if (count <= 0 || maxGuts <= 0 || GutPrefabs.Count == 0) return;

            float now = Time.time;

            for (int g = 0; g < count; g++)
            {
                // Oldest guts leave early rather than piling up.
                while (Guts.Count >= maxGuts)
                {
                    // A gut that was already destroyed is just removed from the list.
                    if (Guts[0].Go != null) UnityEngine.Object.Destroy(Guts[0].Go);
                    Guts.RemoveAt(0);
                }

                GameObject source = GutPrefabs[rng.Next(GutPrefabs.Count)];
                Quaternion spin = Quaternion.Euler(
                    (float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 360f);
                GameObject go = UnityEngine.Object.Instantiate(source,
                    joint + RandomSphere(rng) * 0.03f, spin);
                go.name = "Dismemberment_Gut";

                // Measured fit: scale by final size over the prefab's own extent,
                // on top of whatever authored scale it carries.
                float targetSize = Lerp(0.06f, 0.12f, rng) * creatureScale;
                // The measurement runs before the scale is changed, so the first instance is
                // measured at the prefab's own scale. The multiply then keeps any authored scale:
                // e.g. a 0.3 m prefab aimed at 0.09 m has its scale multiplied by 0.3.
                float fit = GutBaseSize(source, go);
                go.transform.localScale = go.transform.localScale * (targetSize / fit);

                // Guts go on the effects layer when it exists, otherwise on the caller's layer.
                PrepareVisual(go, DebrisLayer(layer), info);

                // Only the first Rigidbody in the hierarchy is thrown; a gut with none just stays
                // where it spawned.
                Rigidbody body = go.GetComponentInChildren<Rigidbody>();
                if (body != null)
                {
                    body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                    // The throw leans outward with up to 0.6 of random scatter, moves at 2.5 to 5
                    // m/s, and gets 2 m/s of extra upward speed.
                    Vector3 fling = (outward + RandomSphere(rng) * 0.6f).normalized * Lerp(2.5f, 5f, rng);
                    body.linearVelocity = fling + Vector3.up * 2f;
                    body.angularVelocity = RandomSphere(rng) * 8f;
                }

                // BaseScale stores the fitted scale so the shrink in Tick can work from it.
                Guts.Add(new Gut
                {
                    Go = go,
                    T = go.transform,
                    End = now + DmConfig.GutLifetimeSeconds.Value,
                    BaseScale = go.transform.localScale,
                    FloorY = joint.y - GutFallLimit
                });
            }
        }

        private static float GutBaseSize(GameObject prefab, GameObject instance)
        {
            float size;
            // Measured once per prefab; later spawns reuse the cached size whatever their own
            // scale.
            if (GutBaseSizes.TryGetValue(prefab, out size)) return size;

            // World extent from the mesh filters; if there are none, fall back
            // to the renderers' bounds.
            size = 0f;
            MeshFilter[] filters = instance.GetComponentsInChildren<MeshFilter>(true);

            // Each mesh's bounds are scaled by its transform's lossyScale, giving the longest
            // world side over all child meshes, e.g. a mesh side of 0.2 under scale 1.5 counts as
            // 0.3.
            for (int i = 0; i < filters.Length; i++)
            {
                if (filters[i] == null || filters[i].sharedMesh == null) continue;
                Vector3 m = filters[i].sharedMesh.bounds.size;
                Vector3 s = filters[i].transform.lossyScale;
                size = Mathf.Max(size, Mathf.Max(Mathf.Abs(m.x * s.x), Mathf.Max(Mathf.Abs(m.y * s.y), Mathf.Abs(m.z * s.z))));
            }

            // Renderer bounds are already in world space, so no scale is applied here.
            if (size < 1e-4f)
            {
                RendererBuffer.Clear();
                instance.GetComponentsInChildren<Renderer>(true, RendererBuffer);

                for (int i = 0; i < RendererBuffer.Count; i++)
                {
                    if (RendererBuffer[i] == null) continue;
                    Vector3 b = RendererBuffer[i].bounds.size;
                    size = Mathf.Max(size, Mathf.Max(b.x, Mathf.Max(b.y, b.z)));
                }
            }

            // With nothing measurable the size is taken as 0.1 m, so the fit in SpawnGuts never
            // divides by zero.
            if (size < 1e-4f) size = 0.1f;

            GutBaseSizes[prefab] = size;
            Plugin.Verbose("Dismemberment: gut '" + prefab.name + "' measures " + size.ToString("0.###") + " m at prefab scale.");
            return size;
        }

        // === shared visual prep ===

        private static void PrepareVisual(GameObject go, int layer, PrefabInfo info)
        {
            // Every child is moved to the given layer, including inactive ones.
            TransformBuffer.Clear();
            go.GetComponentsInChildren<Transform>(true, TransformBuffer);

            for (int i = 0; i < TransformBuffer.Count; i++) TransformBuffer[i].gameObject.layer = layer;

            RendererBuffer.Clear();
            go.GetComponentsInChildren<Renderer>(true, RendererBuffer);

            for (int i = 0; i < RendererBuffer.Count; i++)
            {
                Renderer r = RendererBuffer[i];
                if (r == null) continue;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                // Tint is set per renderer; untinted objects keep whatever block they have, since
                // these are new objects.
                if (info != null && info.Tinted) TintOne(r, info);
            }
        }

        // === effect three, blood pool ===

        private static void SpawnGroundPool(Vector3 joint, float creatureScale, PrefabInfo info, System.Random rng)
        {
            // No pool is made when the setting is off, when Compat.CrimsonBloodLoaded is set, or
            // when the pack gave no decal sheets.
            if (!DmConfig.GroundPoolOnSever.Value || Compat.CrimsonBloodLoaded || Sheets.Count == 0) return;

            if (groundMask == -1)
            {
                groundMask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece");
            }

            RaycastHit hit;
            // The ray starts 0.5 m above the wound and runs 4 m down, so ground up to 3.5 m below
            // the wound is found; with no hit there is no pool.
            if (!Physics.Raycast(joint + Vector3.up * 0.5f, Vector3.down, out hit, 4f, groundMask,
                QueryTriggerInteraction.Ignore)) return;

            int maxPools = Mathf.Max(1, DmConfig.MaxGroundPools.Value);
            // The oldest visible pools are hidden and freed until there is room for one more.
            while (Pools.Count >= maxPools)
            {
                RecyclePool(Pools[0]);
                Pools.RemoveAt(0);
            }

            GroundPool pool = null;
            while (pool == null && FreePools.Count > 0)
            {
                pool = FreePools.Pop();
                if (pool.Go == null) pool = null;
            }

            if (pool == null) pool = CreatePool();

            Sheet sheet = Sheets[rng.Next(Sheets.Count)];
            pool.Sheet = sheet;
            pool.Info = info;
            pool.Frame = 0;
            // Each reuse starts at the first cell and takes its sheet's material, since a freed
            // pool may have drawn a different sheet.
            pool.Filter.sharedMesh = sheet.Cells[0];
            pool.Renderer.sharedMaterial = sheet.Material;
            pool.Born = Time.time;
            pool.Life = DmConfig.GroundPoolLifetimeSeconds.Value;

            // Face the quad along the ground normal, spun randomly about it so
            // repeated pools do not share a facing.
            Vector3 normal = hit.normal;
            // A random direction is projected onto the ground plane to serve as the quad's up; if
            // that comes out near zero, world forward projected onto the plane is used instead.
            Vector3 spin = Vector3.ProjectOnPlane(RandomSphere(rng), normal);
            if (spin.sqrMagnitude < 1e-6f) spin = Vector3.ProjectOnPlane(Vector3.forward, normal);
            // Pool width is 1 to 1.8 times creature scale, e.g. 1.4 at creature scale 1.
            float targetWidth = Lerp(1f, 1.8f, rng) * creatureScale;

            pool.T.SetParent(fxRoot, false);
            // Lifted 1 cm along the normal so the quad sits just off the surface rather than in
            // it.
            pool.T.SetPositionAndRotation(hit.point + normal * 0.01f,
                Quaternion.LookRotation(normal, spin.normalized));
            pool.T.localScale = Vector3.one * (targetWidth / WoundMarks.AverageScale(fxRoot));

            // Opacity 1 sets no opacity override, so a pool reused mid-fade starts without one.
            SetPoolLook(pool, 1f);
            pool.Go.SetActive(true);
            Pools.Add(pool);
        }

        private static GroundPool CreatePool()
        {
            // A bare mesh object; the mesh and material are set on each use by SpawnGroundPool.
            GameObject go = new GameObject("Dismemberment_GroundPool");
            go.transform.SetParent(poolRoot, false);

            var pool = new GroundPool
            {
                Go = go,
                T = go.transform,
                Filter = go.AddComponent<MeshFilter>(),
                Renderer = go.AddComponent<MeshRenderer>()
            };

            pool.Renderer.shadowCastingMode = ShadowCastingMode.Off;
            pool.Renderer.receiveShadows = false;
            return pool;
        }

        private static void RecyclePool(GroundPool pool)
        {
            // Destroyed pool objects are not kept for reuse.
            if (pool == null || pool.Go == null) return;

            pool.Go.SetActive(false);
            pool.T.SetParent(poolRoot, false);
            FreePools.Push(pool);
        }

        // Applies the species tint and, near the end of the pool's life, the
        // fade-out opacity.
        private static void SetPoolLook(GroundPool pool, float opacity)
        {
            // The block is shared with ApplyTint and TintOne and cleared first, so earlier values
            // do not carry over.
            if (block == null) block = new MaterialPropertyBlock();

            block.Clear();

            Material mat = pool.Renderer.sharedMaterial;
            // Tint is only applied when the pool has a tinted species and a material.
            if (pool.Info != null && pool.Info.Tinted && mat != null)
                block.SetColor(WoundMarks.ColorId, WoundMarks.BaseColor(mat) * pool.Info.Tint);

            // The sheets carry their own opacity in alpha; only the fade scales it.
            if (opacity < 1f) block.SetFloat(WoundMarks.OpacityId, opacity);

            pool.Renderer.SetPropertyBlock(block);
        }

        // The sheet drawn as tilesX x tilesY quads over normalised 0..1 uv
        // space, cut lazily per tiling and cached.
        private static Mesh[] CellsFor(int tilesX, int tilesY)
        {
            // e.g. 6 x 6 gives key 6006. Tilings with 1000 or more rows would share keys with
            // others.
            int key = tilesX * 1000 + tilesY;
            Mesh[] cells;
            if (CellMeshes.TryGetValue(key, out cells)) return cells;

            cells = new Mesh[tilesX * tilesY];

            for (int i = 0; i < cells.Length; i++)
            {
                // Cells run left to right and then top to bottom. With 6 x 6, cell 7 is at cx 1
                // and cy 1: u from 0.167 to 0.333 and v from 0.667 to 0.833, since v is counted
                // down from the top.
                int cx = i % tilesX;
                int cy = i / tilesX;
                float u0 = cx / (float)tilesX;
                float u1 = (cx + 1) / (float)tilesX;
                float v1 = 1f - cy / (float)tilesY;
                float v0 = 1f - (cy + 1) / (float)tilesY;
                cells[i] = WoundMarks.BuildQuad("Dismemberment_Cell_" + i, u0, v0, u1, v1);
            }

            CellMeshes[key] = cells;
            return cells;
        }

        // === fallback ===

        private static void SpawnFallbackBurst(Vector3 position, Vector3 direction, float scale)
        {
            // The template is built once; if no fallback shader is found, nothing is spawned and a
            // later call tries again.
            if (fallbackTemplate == null) fallbackTemplate = BuildFallbackTemplate();
            if (fallbackTemplate == null) return;

            // Fallback bursts are kept at least 0.3 scale and are never tinted.
            Spawn(fallbackTemplate, FallbackPool, position, Quaternion.LookRotation(direction),
                Mathf.Max(scale, 0.3f), null, false, FallbackSeconds, null);
        }

        private static GameObject BuildFallbackTemplate()
        {
            Shader shader = WoundMarks.FallbackShader();
            if (shader == null) return null;

            var go = new GameObject("Dismemberment_FallbackBurst");
            go.transform.SetParent(poolRoot, false);

            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared right away so the new system does not emit before its settings
            // are made.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.duration = 0.6f;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.08f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.42f, 0.02f, 0.02f, 1f),
                new Color(0.6f, 0.05f, 0.04f, 1f));
            main.gravityModifier = 1.2f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Hierarchy scaling lets the local scale Spawn sets grow or shrink the particles.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.maxParticles = 64;

            var emission = ps.emission;
            emission.rateOverTime = 0f;
            // A single burst of 30 particles at time zero, with no steady emission.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)30) });

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 25f;
            shape.radius = 0.03f;

            var r = go.GetComponent<ParticleSystemRenderer>();
            // The material is made once with the template; every fallback instance copied from it
            // uses the same material.
            var mat = new Material(shader) { name = "Dismemberment_FallbackDrop" };
            mat.mainTexture = DropTexture();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;

            go.SetActive(false);
            return go;
        }

        private static Texture2D DropTexture()
        {
            const int size = 16;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Dismemberment_Drop" };
            tex.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[size * size];

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Alpha falls off with distance from the texture's centre, reaching full
                    // strength within half the radius. A corner pixel at (0,0) has dx = dy =
                    // -0.9375, distance about 1.33, and alpha 0.
                    float dx = (x + 0.5f) / size * 2f - 1f;
                    float dy = (y + 0.5f) / size * 2f - 1f;
                    float d = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    pixels[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(d * 2f));
                }
            }

            tex.SetPixels32(pixels);
            // Apply with makeNoLongerReadable true frees the CPU copy of the pixels after upload.
            tex.Apply(false, true);
            return tex;
        }

        private static void EnsureRoots()
        {
            // Both roots are rebuilt if either is gone.
            if (fxRoot != null && poolRoot != null) return;

            var root = new GameObject("Dismemberment_FX");
            Transform persist = Plugin.PersistentRoot;

            // Without a persistent root, the FX root is kept across scene loads by
            // DontDestroyOnLoad.
            if (persist != null) root.transform.SetParent(persist, false);
            else UnityEngine.Object.DontDestroyOnLoad(root);

            fxRoot = root.transform;

            var pool = new GameObject("Dismemberment_Pool");
            pool.transform.SetParent(fxRoot, false);
            // The holder is switched off so anything parented under it is hidden.
            pool.SetActive(false);
            poolRoot = pool.transform;
        }

        // === asset pack loading ===

        private static void LoadPack()
        {
            if (packLoaded) return;
            packLoaded = true;

            try
            {
                EnsureRoots();

                // Bursts without a duration in the pack use 1.5 s; the 2.1 s default for spurts is
                // never stored, because no list is passed.
                AddPrefabs("splash", SplashPrefabs, SplashPools, SplashDurations, 1.5f);
                AddPrefabs("splashloop", LoopPrefabs, LoopPools, null, 2.1f);

                List<BloodFxBundle.Entry> gutEntries = BloodFxBundle.Entries("gut", Plugin.Log);
                for (int i = 0; i < gutEntries.Count; i++)
                {
                    GameObject g = BloodFxBundle.Load<GameObject>(gutEntries[i].Name, Plugin.Log);
                    if (g != null) GutPrefabs.Add(g);
                }

                List<BloodFxBundle.Entry> sheetEntries = BloodFxBundle.Entries("decalsheet", Plugin.Log);
                for (int i = 0; i < sheetEntries.Count; i++)
                {
                    BloodFxBundle.Entry e = sheetEntries[i];
                    // Sheet entries without a material name, or whose material fails to load, are
                    // skipped.
                    string matName = e.GetString("material", "");
                    if (matName.Length == 0) continue;
                    Material mat = BloodFxBundle.Load<Material>(matName, Plugin.Log);
                    if (mat == null) continue;

                    // One instance per sheet for its whole life; strip the
                    // projector and spritesheet modes and let the swap frames
                    // drive the animation.
                    var inst = new Material(mat) { name = "Dismemberment_Pool_" + i };
                    inst.DisableKeyword("_ISPROJECTOR");
                    inst.DisableKeyword("_ISSPRITESHEET");

                    // Tile counts default to 6 x 6 and are at least 1; the sheet lifetime defaults
                    // to 3 s, with a 0.1 s floor.
                    int tilesX = Mathf.Max(1, e.GetInt("tilesX", 6));
                    int tilesY = Mathf.Max(1, e.GetInt("tilesY", 6));

                    Sheets.Add(new Sheet
                    {
                        Material = inst,
                        Cells = CellsFor(tilesX, tilesY),
                        Lifetime = Mathf.Max(0.1f, e.GetFloat("lifetime", 3f))
                    });
                }

                Plugin.Log.LogInfo("Dismemberment: blood pack ready: " + SplashPrefabs.Count + " bursts, " +
                    LoopPrefabs.Count + " spurts, " + GutPrefabs.Count + " guts, " + Sheets.Count + " pool sheets.");
            }
            catch (Exception e)
            {
                Plugin.LogOnce("pack-load", "Dismemberment: reading the blood pack threw (" + e.Message +
                    "); sever blood uses the fallback.");
                // With the splash list cleared UsePack returns false, so the fallback burst is
                // used from then on.
                SplashPrefabs.Clear();
            }
        }

        private static void AddPrefabs(string kind, List<GameObject> prefabs, List<Stack<FxInstance>> pools,
            List<float> durations, float fallbackDuration)
        {
            // Prefabs that fail to load add nothing, so each prefab lines up with its pool and
            // duration at the same index.
            List<BloodFxBundle.Entry> entries = BloodFxBundle.Entries(kind, Plugin.Log);

            for (int i = 0; i < entries.Count; i++)
            {
                GameObject g = BloodFxBundle.Load<GameObject>(entries[i].Name, Plugin.Log);
                if (g == null) continue;

                prefabs.Add(g);
                pools.Add(new Stack<FxInstance>());
                // Durations below 0.2 s are raised to 0.2.
                if (durations != null) durations.Add(Mathf.Max(0.2f, entries[i].GetFloat("duration", fallbackDuration)));
            }
        }

        // === tinting ===

        private static void ApplyTint(Renderer[] renderers, PrefabInfo info)
        {
            // Untinted renderers get an empty block, which removes any tint left from the
            // instance's last use.
            if (block == null) block = new MaterialPropertyBlock();

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null) continue;

                if (info != null && info.Tinted)
                {
                    TintOne(r, info);
                }
                else
                {
                    block.Clear();
                    r.SetPropertyBlock(block);
                }
            }
        }

        // The material's base colour is multiplied by the species tint, where
        // the material has a colour property.
        private static void TintOne(Renderer renderer, PrefabInfo info)
        {
            // Materials without the colour property get an empty block instead of a tinted one.
            if (block == null) block = new MaterialPropertyBlock();

            block.Clear();

            Material mat = renderer.sharedMaterial;
            if (mat != null && mat.HasProperty(WoundMarks.ColorId))
                block.SetColor(WoundMarks.ColorId, WoundMarks.BaseColor(mat) * info.Tint);

            renderer.SetPropertyBlock(block);
        }

        // === lifecycle ===

        internal static void Tick()
        {
            // Nothing is done when all three lists are empty.
            if (Active.Count == 0 && Guts.Count == 0 && Pools.Count == 0) return;

            float now = Time.time;

            // Effect one: recycle exhausted and old splashes.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                FxInstance fx = Active[i];

                if (fx.Go == null)
                {
                    Active.RemoveAt(i);
                    continue;
                }

                if (fx.Loop && !fx.Stopped && now >= fx.StopAt)
                {
                    // Stop emitting but let live particles burn out before recycling.
                    for (int s = 0; s < fx.Systems.Length; s++)
                        if (fx.Systems[s] != null) fx.Systems[s].Stop(false, ParticleSystemStopBehavior.StopEmitting);

                    fx.Stopped = true;
                    // Once a spurt stops emitting it gets 2.5 s more before it is recycled.
                    fx.RecycleAt = now + SpurtRecycleSeconds;
                }

                if (now >= fx.RecycleAt)
                {
                    Recycle(fx);
                    Active.RemoveAt(i);
                }
            }

            // Effect two: drop guts that fell too far, shrink the rest out, then destroy them.
            for (int i = Guts.Count - 1; i >= 0; i--)
            {
                Gut gut = Guts[i];

                if (gut.Go == null)
                {
                    Guts.RemoveAt(i);
                    continue;
                }

                // A gut that falls below its floor is destroyed even before its lifetime ends.
                if (gut.T.position.y < gut.FloorY)
                {
                    UnityEngine.Object.Destroy(gut.Go);
                    Guts.RemoveAt(i);
                    continue;
                }

                if (!gut.Shrinking)
                {
                    // Guts that have not reached their end time are left alone; the shrink starts
                    // on the first tick after that.
                    if (now < gut.End) continue;
                    gut.Shrinking = true;
                    gut.ShrinkStart = now;
                }

                // The shrink lasts one second: at 0.25 s the scale is 75% of BaseScale, and at 1 s
                // the gut is destroyed.
                float t = now - gut.ShrinkStart;

                if (t >= 1f)
                {
                    UnityEngine.Object.Destroy(gut.Go);
                    Guts.RemoveAt(i);
                }
                else
                {
                    gut.T.localScale = gut.BaseScale * (1f - t);
                }
            }

            // Effect three: step the sheet frames over the sheet's lifetime, fade
            // the pool out near the end, then free it.
            for (int i = Pools.Count - 1; i >= 0; i--)
            {
                GroundPool gp = Pools[i];

                if (gp.Go == null)
                {
                    Pools.RemoveAt(i);
                    continue;
                }

                float age = now - gp.Born;
                int cells = gp.Sheet.Cells.Length;
                // Frames step evenly over the sheet lifetime, e.g. 36 cells over 3 s show frame 18
                // at 1.5 s, and stay on the last cell, 35, after that.
                int frame = Mathf.Min(cells - 1, (int)(age / gp.Sheet.Lifetime * cells));

                if (frame != gp.Frame && frame >= 0)
                {
                    gp.Frame = frame;
                    gp.Filter.sharedMesh = gp.Sheet.Cells[frame];
                }

                // The fade runs on the pool's own lifetime, not the sheet's: with 1.5 s left the
                // opacity is 1.5 / 3 = 0.5.
                float left = gp.Life - age;
                if (left <= 0f)
                {
                    RecyclePool(gp);
                    Pools.RemoveAt(i);
                }
                else if (left < PoolFadeSeconds)
                {
                    SetPoolLook(gp, left / PoolFadeSeconds);
                }
            }
        }

        internal static void ClearAll()
        {
            // Bursts and pools go back to their free stacks for reuse; guts are destroyed. Stump
            // caps are not tracked here and remain.
            for (int i = 0; i < Active.Count; i++) Recycle(Active[i]);
            Active.Clear();

            for (int i = 0; i < Guts.Count; i++)
                if (Guts[i].Go != null) UnityEngine.Object.Destroy(Guts[i].Go);
            Guts.Clear();

            for (int i = 0; i < Pools.Count; i++) RecyclePool(Pools[i]);
            Pools.Clear();
        }

        // === utility ===

        private static float Lerp(float a, float b, System.Random rng)
        {
            // Uniform value between a and b from the seeded generator.
            return a + (b - a) * (float)rng.NextDouble();
        }

        private static Vector3 RandomSphere(System.Random rng)
        {
            // Rejection sampling inside the unit ball: points outside it or almost at its centre
            // are retried up to 8 times, then straight up is returned.
            for (int i = 0; i < 8; i++)
            {
                var v = new Vector3(
                    (float)rng.NextDouble() * 2f - 1f,
                    (float)rng.NextDouble() * 2f - 1f,
                    (float)rng.NextDouble() * 2f - 1f);

                if (v.sqrMagnitude <= 1f && v.sqrMagnitude > 1e-4f) return v;
            }

            return Vector3.up;
        }

        // === nested types ===

        private sealed class FxInstance
        {
            /// <summary>
            /// One pooled burst or spurt: its object and components, the stack it returns to, and
            /// its stop and recycle times.
            /// </summary>
            internal GameObject Go;
            internal Transform T;
            internal ParticleSystem[] Systems;
            internal Renderer[] Renderers;
            internal Stack<FxInstance> Pool;
            internal bool Loop;
            internal bool Stopped;
            internal float StopAt;
            internal float RecycleAt;
        }

        private sealed class Gut
        {
            /// <summary>
            /// One flung gut: its object, end time, shrink state, fitted scale and the height below
            /// which it is destroyed.
            /// </summary>
            internal GameObject Go;
            internal Transform T;
            internal float End;
            internal bool Shrinking;
            internal float ShrinkStart;
            internal Vector3 BaseScale;
            internal float FloorY;
        }

        private sealed class Sheet
        {
            /// <summary>
            /// One decal sheet: its own material instance, the shared cell quads, and the time over
            /// which its frames play.
            /// </summary>
            internal Material Material;
            internal Mesh[] Cells;
            internal float Lifetime;
        }

        private sealed class GroundPool
        {
            /// <summary>
            /// One ground decal: its object and components, the sheet and species it shows, the
            /// current frame, and the spawn time and lifetime used for the fade.
            /// </summary>
            internal GameObject Go;
            internal Transform T;
            internal MeshFilter Filter;
            internal MeshRenderer Renderer;
            internal Sheet Sheet;
            internal PrefabInfo Info;
            internal int Frame;
            internal float Born;
            internal float Life;
        }
    }
}
