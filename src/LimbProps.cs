/*
 * Copies the part of a creature's skeleton under a cut bone into a new GameObject, re-skins each
 * enabled skinned mesh that uses a bone of the severed subtree onto that copy, and gives it a
 * capsule collider, a rigidbody, a blood cap and a SeveredLimb component. Limbs that are not
 * rebuilds go through Register into the static Limbs list, which evicts the oldest entries past
 * the configured cap. Tick walks that list: it despawns far or fallen limbs, lands flying limbs on
 * vehicle decks, brakes rolling, freezes skin bounds, makes still limbs kinematic and checks now
 * and then that ground is still under them, and shrinks and destroys limbs past their lifetime.
 * Detach, PrepareForHand and Give take a limb out of the list for carrying and put it back as a
 * thrown limb. The static buffers are shared scratch space, so the clone map Build hands out is
 * overwritten by the next build.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Dismemberment
{
    /// <summary>
    /// Builds severed limbs as loose physics props from a creature's skinned meshes, keeps their
    /// number capped, and settles, rests, boards, shrinks and despawns them over time.
    /// </summary>
    internal static class LimbProps
    {
        /// <summary>
        /// Age after which Tick freezes a limb's skin bounds even if its body is still awake; a
        /// limb is never settled before 0.25 s.
        /// </summary>
        private const float SettleSeconds = 3f;
        /// <summary>
        /// Flight damping, set at build and restored by Unrest and Give after resting or carrying
        /// changed the body.
        /// </summary>
        private const float FlyLinearDamping = 0.2f;
        private const float FlyAngularDamping = 0.5f;
        /// <summary>
        /// A limb that drops more than this below where it was thrown or began falling again is
        /// destroyed; thrown at y = 30 it goes once below y = -70. Freshly built limbs get a floor
        /// of negative infinity and skip this test.
        /// </summary>
        private const float ThrownFallLimit = 100f;
        /// <summary>
        /// Interval between the ground checks Tick runs on a resting limb.
        /// </summary>
        private const float SupportCheckSeconds = 1f;
        /// <summary>
        /// Used as the downward shift and extra radius of the support probe, and as padding on
        /// frozen skin bounds.
        /// </summary>
        private const float SupportSlack = 0.05f;

        /// <summary>
        /// Created lazily in BuildInternal, filled from a source renderer and copied onto each new
        /// skin.
        /// </summary>
        private static MaterialPropertyBlock block;

        /// <summary>Built limbs, oldest first.</summary>
        private static readonly List<LimbEntry> Limbs = new List<LimbEntry>();

        /// <summary>Source bone transform → clone. Reused across calls.</summary>
        private static readonly Dictionary<Transform, Transform> Clones = new Dictionary<Transform, Transform>();
        /// <summary>
        /// Bone and its descendants for the clone loop; index 0 is the bone itself, which the loop
        /// relies on.
        /// </summary>
        private static readonly List<Transform> TransformBuffer = new List<Transform>();
        /// <summary>
        /// Ancestors of the cut bone, nearest first, stopping below the source root.
        /// </summary>
        private static readonly List<Transform> ChainBuffer = new List<Transform>();
        /// <summary>
        /// Candidate renderers under the source root for the current build.
        /// </summary>
        private static readonly List<SkinnedMeshRenderer> SmrBuffer = new List<SkinnedMeshRenderer>();
        /// <summary>
        /// Renderers of the job's material source; read only by MatchingSkin during the same build.
        /// </summary>
        private static readonly List<SkinnedMeshRenderer> MaterialBuffer = new List<SkinnedMeshRenderer>();
        private static readonly List<SkinnedMeshRenderer> RestSmrBuffer = new List<SkinnedMeshRenderer>();
        /// <summary>
        /// Rigidbodies under a prefab bone, summed into the rebuilt limb's mass.
        /// </summary>
        private static readonly List<Rigidbody> BodyBuffer = new List<Rigidbody>();
        private static readonly List<Collider> ColliderBuffer = new List<Collider>();
        /// <summary>Every source bone that carries any of the copied limb's meshes.</summary>
        private static readonly HashSet<Transform> SkinBones = new HashSet<Transform>();
        /// <summary>
        /// One cached name string per bone name, so repeated severs of the same bone reuse it.
        /// </summary>
        private static readonly Dictionary<string, string> LimbNames = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed "prefab|bone"; holds the rest bone's lossyScale magnitude, or 0 when prefab or
        /// bone was not found, so failed lookups are cached too.
        /// </summary>
        private static readonly Dictionary<string, float> PrefabBoneScales = new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// Per-limb state Tick reads and updates; fields below are only meaningful while the entry
        /// is in Limbs.
        /// </summary>
        private sealed class LimbEntry
        {
            internal GameObject Go;
            internal Transform Root;
            internal SeveredLimb Limb;
            /// <summary>
            /// Time.time at Register; drives settling and the lifetime before shrinking.
            /// </summary>
            internal float Born;
            /// <summary>
            /// Start of the current roll; Unrest resets it so the brake and the rest delay count
            /// from the new fall.
            /// </summary>
            internal float RollFrom;
            internal bool Shrinking;
            internal float ShrinkStart;
            internal SkinnedMeshRenderer[] Skins;
            internal Rigidbody Body;
            internal bool Settled;
            /// <summary>
            /// Set from RollBrake.Apply or by Board; cleared by Unrest.
            /// </summary>
            internal bool Stopped;
            /// <summary>
            /// Kinematic on the item layer, with a ground check every SupportCheckSeconds.
            /// </summary>
            internal bool Resting;
            internal float NextSupportCheck;
            /// <summary>
            /// Parented to a vehicle; Unrest unparents it.
            /// </summary>
            internal bool Boarded;
            /// <summary>
            /// Capsule centre at the last vehicle sweep, the start point of the next raycast.
            /// </summary>
            internal Vector3 LastCentre;
            /// <summary>
            /// When true the lifetime never starts the shrink.
            /// </summary>
            internal bool Tied;
            /// <summary>
            /// Root x scale at Register; the shrink scales from it and Detach restores it.
            /// </summary>
            internal float BaseScale = 1f;
            internal float FloorY = float.NegativeInfinity;
        }

        /// <summary>
        /// -2 marks "not looked up yet" because NameToLayer itself returns -1 for a missing layer;
        /// Rest only uses the value when it is 0 or more.
        /// </summary>
        private static int ItemLayer
        {
            get
            {
                if (itemLayer == -2) { itemLayer = LayerMask.NameToLayer("item"); }
                return itemLayer;
            }
        }
        /// <summary>
        /// GetMask returns 0 when the layer is missing, and the vehicle tests then return early.
        /// </summary>
        private static int VehicleMask
        {
            get
            {
                if (vehicleMask == -1) { vehicleMask = LayerMask.GetMask("vehicle"); }
                return vehicleMask;
            }
        }
        private static int itemLayer = -2;
        private static int vehicleMask = -1;

        /// <summary>
        /// Includes entries whose GameObject was destroyed but which Tick has not yet removed.
        /// </summary>
        internal static int Count { get { return Limbs.Count; } }

        // --- the copy ------------------------------------------------------------------------------

        internal static GameObject Build(SeverJob job, out Dictionary<Transform, Transform> clones)
        {
            // One joint or bone anomaly must not lose the whole sever: the better than
            // nothing answer is the sever with no flying limb.
            clones = null;
            try { return BuildInternal(job, out clones); }
            catch (Exception e)
            {
                Plugin.LogOnce(
                    "limb-build",
                    "Dismemberment: building a severed limb threw (" + e.GetType().Name + ": " + e.Message
                    + "); the sever happens without a flying limb.\n" + e.StackTrace);
                // Null limb result with no clone map; the caller carries on with the sever alone.
                clones = null;
                return null;
            }
        }

        /// <summary>
        /// Builds the limb root at the bone with the source root's rotation, a frame reproducing
        /// the source root's placement, mirrored ancestors, a copy of the subtree, new skins,
        /// collider, body, cap and SeveredLimb. Returns null when no mesh uses the subtree; the
        /// clone map it hands out is the shared static dictionary.
        /// </summary>
        private static GameObject BuildInternal(SeverJob job, out Dictionary<Transform, Transform> clones)
        {
            clones = null;
            var bone = job.Bone;
            // Visual nodes keep the source bone's layer; only the root and the collider go to the
            // debris layer.
            int originalLayer = bone.gameObject.layer;
            var sourceRoot = job.SourceRoot != null ? job.SourceRoot : bone.root;

            string meshName = bone.name;
            var go = new GameObject(LimbName(meshName));
            // Debris layer, not the source bone's layer.
            go.layer = BloodFx.DebrisLayer(originalLayer);
            var goTransform = go.transform;
            // The root takes the source root's rotation, so the stored Axis and the frame below
            // are expressed in that orientation.
            goTransform.SetPositionAndRotation(bone.position, sourceRoot.rotation);

            // The frame the source's skeleton hangs off, carrying the source root's running scale.
            var visualRoot = new GameObject("Dismemberment_Frame") { layer = originalLayer }.transform;
            visualRoot.SetParent(goTransform, false);
            // Offset from bone to source root in the root's own rotation, so the frame lands on
            // the source root in world space; bone at (0,1,0), root at the origin unrotated gives
            // local (0,-1,0).
            visualRoot.localPosition = Quaternion.Inverse(sourceRoot.rotation) * (sourceRoot.position - bone.position);
            visualRoot.localRotation = Quaternion.identity;
            // The limb root has scale 1 here, so the frame's local scale equals the source root's
            // world scale.
            visualRoot.localScale = sourceRoot.lossyScale;

            // Mirror the chain's bone parents between the copied bone and the source root so
            // the skinned meshes see the intermediate nodes they were authored against.
            ChainBuffer.Clear();
            // Stops at the source root, or at null when the bone does not hang under it; the test
            // after the loop tells the two apart.
            var chainTail = bone.parent;
            while (chainTail != null && chainTail != sourceRoot)
            {
                ChainBuffer.Add(chainTail);
                chainTail = chainTail.parent;
            }

            Transform skinParent = visualRoot;
            if (chainTail == sourceRoot)
            {
                // Created from the root end downward so each copy parents the next:
                // root→Hips→Spine→Arm gives ChainBuffer [Spine, Hips], built Hips then Spine, and
                // the copied bone sits where the original does relative to the root.
                for (int i = ChainBuffer.Count - 1; i >= 0; i--)
                {
                    var from = ChainBuffer[i];
                    var copyNode = new GameObject(from.name) { layer = originalLayer }.transform;
                    copyNode.SetParent(skinParent, false);
                    copyNode.localPosition = from.localPosition;
                    copyNode.localRotation = from.localRotation;
                    copyNode.localScale = from.localScale;
                    skinParent = copyNode;
                }
            }
            else
            {
                // Bone outside the source's root: nothing to mirror — the frame takes the
                // bone parent's placement and scale instead.
                skinParent = visualRoot;
                // Without a chain, the frame is placed at the bone parent's world pose and scale
                // so the copied bone's local values still land at the bone.
                visualRoot.SetPositionAndRotation(
                    bone.parent != null ? bone.parent.position : bone.position,
                    bone.parent != null ? bone.parent.rotation : bone.rotation);
                visualRoot.localScale = bone.parent != null ? bone.parent.lossyScale : Vector3.one;
            }

            // Mirror the source's own sub-hierarchy under the bone.
            Clones.Clear();
            TransformBuffer.Clear();
            bone.GetComponentsInChildren<Transform>(true, TransformBuffer);

            Transform skinnedRootTransform = null;

            for (int i = 0; i < TransformBuffer.Count; i++)
            {
                var source = TransformBuffer[i];
                var copy = new GameObject(source.name) { layer = originalLayer }.transform;

                Transform copyParent;
                // The bone's copy hangs off the end of the mirrored chain.
                if (i == 0)
                {
                    copyParent = skinParent;
                }
                else if (!Clones.TryGetValue(source.parent, out copyParent))
                {
                    // A node whose parent has no clone hangs under the copied bone.
                    copyParent = skinnedRootTransform;
                }

                copy.SetParent(copyParent, false);
                copy.localPosition = source.localPosition;
                copy.localRotation = source.localRotation;
                copy.localScale = source.localScale;

                if (i == 0)
                {
                    skinnedRootTransform = copy;
                }

                // Every subtree node is mapped so the skins' bone arrays can be redirected to
                // copies.
                Clones[source] = copy;
            }

            // Bones outside the severed subtree collapse onto this near-zero node, so the parts of
            // a mesh they carry vanish instead of trailing back to the body.
            var collapse = new GameObject("Dismemberment_Collapse");
            collapse.layer = originalLayer;
            collapse.transform.SetParent(skinParent, false);
            // The collapse node sits where the bone does, scaled by 1e-4, so vertices weighted to
            // outside bones shrink to almost nothing at the cut; scale (1,1,1) becomes
            // (0.0001,0.0001,0.0001).
            collapse.transform.localPosition = bone.localPosition;
            collapse.transform.localRotation = bone.localRotation;
            collapse.transform.localScale = bone.localScale * 0.0001f;

            // One skinned mesh per SkinnedMeshRenderer with a bone inside the severed subtree.
            if (block == null) block = new MaterialPropertyBlock();
            SkinBones.Clear();
            SmrBuffer.Clear();
            // Inactive renderers are included only for rebuilds, which then filter them with
            // ActiveChain; a live sever sees only active ones.
            job.SourceRoot.GetComponentsInChildren(job.Rebuild, SmrBuffer);
            // Where the meshes' materials come from: the source renderer they decorate.
            MaterialBuffer.Clear();
            // With no material source MaterialBuffer stays empty, so each skin falls back to its
            // own source renderer's materials.
            if (job.MaterialSource != null)
                job.MaterialSource.GetComponentsInChildren(true, MaterialBuffer);
            int meshCount = 0;
            for (int s = 0; s < SmrBuffer.Count; s++)
            {
                var smr = SmrBuffer[s];
                if (smr == null || !smr.enabled || smr.sharedMesh == null) continue;
                // A rebuild only takes meshes whose whole chain up to the root is active.
                if (job.Rebuild && !ActiveChain(smr.transform, job.SourceRoot)) continue;
                var bones = smr.bones;
                bool belongs = false;
                // A renderer belongs to the limb as soon as one of its bones is in the severed
                // subtree.
                for (int b = 0; b < bones.Length && !belongs; b++)
                    belongs = bones[b] != null && job.Subtree.Contains(bones[b]);
                if (!belongs) continue;

                // Same length and order as smr.bones, because the mesh's bone weights index into
                // this array.
                var boneClones = new Transform[bones.Length];
                for (int b = 0; b < bones.Length; b++)
                {
                    Transform boneClone;
                    if (bones[b] != null && Clones.TryGetValue(bones[b], out boneClone))
                    {
                        boneClones[b] = boneClone;
                        SkinBones.Add(bones[b]);
                    }
                    else
                    {
                        // Null bones and bones outside the subtree both go to the collapse node.
                        boneClones[b] = collapse.transform;
                    }
                }

                var skinObj = new GameObject("Dismemberment_LimbSkin") { layer = originalLayer };
                skinObj.transform.SetParent(goTransform, false);

                var skin = skinObj.AddComponent<SkinnedMeshRenderer>();

                // The creature's own material, taken from the renderer that draws the same mesh.
                var smrMat = MatchingSkin(smr.sharedMesh);
                if (smrMat == null) smrMat = smr;
                skin.sharedMesh = smr.sharedMesh;
                skin.sharedMaterials = smrMat.sharedMaterials;
                skin.bones = boneClones;
                skin.rootBone = skinnedRootTransform;
                // Bounds follow the flying bones until Settle freezes them.
                skin.updateWhenOffscreen = true;
                skin.quality = smr.quality;
                skin.shadowCastingMode = smr.shadowCastingMode;
                skin.receiveShadows = smr.receiveShadows;
                // Per-renderer overrides such as tint are copied through the shared block.
                if (smrMat.HasPropertyBlock())
                {
                    smrMat.GetPropertyBlock(block);
                    skin.SetPropertyBlock(block);
                }

                meshCount++;
            }

            // Nothing drew the subtree, so the empty object is destroyed and nothing is
            // registered; the clone map stays unreturned.
            if (meshCount == 0)
            {
                UnityEngine.Object.Destroy(go);
                Plugin.LogOnce("limb-noskin-" + bone.name,
                    "Dismemberment: no skinned mesh uses bone '" + bone.name + "'; no limb was built.");
                return null;
            }

            Vector3 boneWorld = bone.position;

            // Furthest skin bone from the cut sets the limb's axis and length.
            float sqrMag = 0f;
            Vector3 endWorld = boneWorld;
            foreach (var b in SkinBones)
            {
                // Squared distances are compared; the square root is taken once for the winner.
                float d = (b.position - boneWorld).sqrMagnitude;
                if (d > sqrMag)
                {
                    sqrMag = d;
                    endWorld = b.position;
                }
            }
            float length = Mathf.Sqrt(sqrMag);
            // The axis points to the furthest skin bone when it is over 2 cm away, else from the
            // bone's parent to the bone, else up.
            Vector3 axisWorld = length > 0.02f
                ? (endWorld - boneWorld) / length
                : (bone.parent != null ? (boneWorld - bone.parent.position).normalized : Vector3.up);
            if (axisWorld.sqrMagnitude < 1e-6f) axisWorld = Vector3.up;

            // Radius is the job's when positive (RadiusUnder gives -1 when no collider), else 18 %
            // of the length with length at least 0.1, floored at 0.03: length 0.5 gives 0.09,
            // length 0.05 gives 0.018 raised to 0.03.
            float localRadius = job.Radius > 0f ? job.Radius : Mathf.Max(length, 0.1f) * 0.18f;
            localRadius = Mathf.Max(localRadius, 0.03f);
            // A near-zero length becomes the radius so the capsule still has a straight part.
            if (length < 0.02f) length = localRadius;

            var limbColliderGo = new GameObject("Dismemberment_LimbCollider")
                { layer = BloodFx.DebrisLayer(originalLayer) };
            limbColliderGo.transform.SetParent(goTransform, false);
            // The collider sits halfway along the axis from the cut, its up turned onto the axis.
            limbColliderGo.transform.SetPositionAndRotation(
                boneWorld + axisWorld * (length * 0.5f),
                Quaternion.FromToRotation(Vector3.up, axisWorld));
            var capsule = limbColliderGo.AddComponent<CapsuleCollider>();
            capsule.direction = 1; // local up — now axisWorld
            capsule.radius = localRadius;
            // Height counts both end caps, so the straight part spans exactly the length: length
            // 0.5 and radius 0.09 give 0.68.
            capsule.height = length + 2f * localRadius;
            for (int i = 0; i < job.Ignore.Count; i++)
            {
                if (job.Ignore[i] != null) Physics.IgnoreCollision(capsule, job.Ignore[i], true);
            }

            var body = go.AddComponent<Rigidbody>();
            // Mass is the job's when positive, else twice the creature scale, clamped to 0.5–20:
            // scale 1.5 gives 3, a job mass of 40 gives 20.
            float minMass = job.Mass > 0f ? job.Mass : 2f * job.CreatureScale;
            body.mass = Mathf.Clamp(minMass, 0.5f, 20f);
            body.linearDamping = FlyLinearDamping;
            body.angularDamping = FlyAngularDamping;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            // A rebuilt limb is held by another player, so it gets no launch velocity.
            if (job.Rebuild)
            {
                body.isKinematic = true;
            }
            else
            {
                Vector3 dir = job.Dir.sqrMagnitude > 1e-6f ? job.Dir.normalized : Vector3.zero;
                // Source velocity plus the configured impulse along the cut direction plus 1.5
                // upward; a zero direction drops the impulse.
                body.linearVelocity = job.Velocity + dir * DmConfig.SeverImpulse.Value + Vector3.up * 1.5f;

                // A tumble so the limb doesn't translate without rotating — deterministic per limb.
                var rng = new System.Random(job.Seed);
                Vector3 tumble = new Vector3((float)rng.NextDouble() * 2f - 1f,
                    (float)rng.NextDouble() * 2f - 1f, (float)rng.NextDouble() * 2f - 1f);
                // A random vector in the unit cube, normalised to 6 rad/s; the same seed always
                // gives the same spin, and a near-zero draw spins about x.
                body.angularVelocity = (tumble.sqrMagnitude > 1e-4f ? tumble.normalized : Vector3.right) * 6f;
            }

            // The cap sits at the cut facing back along the limb, 1.4 times the collider radius.
            BloodFx.AttachCap(goTransform, boneWorld, Quaternion.LookRotation(-axisWorld), localRadius * 1.4f, originalLayer, job.Info);

            var limb = go.AddComponent<SeveredLimb>();
            limb.SourceKey = job.SourceKey ?? "";
            limb.Bone = bone.name;
            // A ragdoll prefab is recorded only for dead sources; Rebuild reads an empty value as
            // a living creature.
            limb.RagdollPrefab = !job.Living ? (job.SourcePrefab ?? "") : "";
            limb.CreaturePrefab = job.Info != null ? job.Info.Name : "";
            // Only a live sever of a dead source is compared with its prefab; rebuilds and living
            // sources keep scale 1.
            limb.Scale = job.Rebuild || job.Living ? 1f : ScaleAgainstPrefab(job.SourcePrefab, bone);
            limb.Mass = body.mass;
            // Axis is stored in the limb root's local frame so it survives later rotation.
            limb.Axis = Quaternion.Inverse(goTransform.rotation) * axisWorld;
            limb.Length = length;
            limb.Collider = capsule;
            limb.Body = body;

            if (!job.Rebuild)
            {
                // Tied when a dead source accepted the limb; not thrown, so no fall floor.
                Register(go, !job.Living && Compat.TryHandOffLimbToDeadRemain(go, sourceRoot.gameObject), false);
            }

            // The shared dictionary; its contents are replaced by the next build.
            clones = Clones;
            return go;
        }

        /// <summary>The source's skinned mesh that draws the same mesh, or null.</summary>
        private static SkinnedMeshRenderer MatchingSkin(Mesh mesh)
        {
            for (int i = 0; i < MaterialBuffer.Count; i++)
            {
                var skin = MaterialBuffer[i];
                // First renderer drawing the same mesh asset, compared by reference.
                if (skin != null && skin.sharedMesh == mesh) return skin;
            }
            return null;
        }

        /// <summary>True when every transform from <paramref name="t"/> up to the root is active.</summary>
        static bool ActiveChain(Transform t, Transform root)
        {
            for (; t != null; t = t.parent)
            {
                // activeSelf is tested before the root check, so an inactive root fails too; with
                // no root in the chain, all ancestors up to the scene root are checked and true is
                // returned.
                if (!t.gameObject.activeSelf) return false;
                if (t == root) return true;
            }
            return true;
        }

        /// <summary>Rebuilds a limb another player carries from the prefab it was cut from.</summary>
        internal static SeveredLimb Rebuild(LimbIdentity id)
        {
            if (id == null || ZNetScene.instance == null) return null;
            try
            {
                // An empty ragdoll prefab means a living source, rebuilt from the creature
                // prefab's "Visual" child when it has one.
                bool living = id.RagdollPrefab.Length == 0;
                string prefabName = living ? id.CreaturePrefab : id.RagdollPrefab;
                var prefab = prefabName.Length > 0 ? ZNetScene.instance.GetPrefab(prefabName) : null;
                if (prefab == null)
                {
                    Plugin.LogOnce("limb-rebuild-prefab-" + prefabName,
                        "Dismemberment: prefab '" + prefabName + "' not found; a limb another player carries is not shown.");
                    return null;
                }
                var root = prefab.transform;
                if (living)
                {
                    var visual = root.Find("Visual");
                    if (visual != null) root = visual;
                }
                var bone = FindRestBone(root, id.Bone);
                // The root itself is rejected because a sever needs a bone beneath it.
                if (bone == null || bone == root)
                {
                    Plugin.LogOnce("limb-rebuild-bone-" + prefabName + "-" + id.Bone,
                        "Dismemberment: bone '" + id.Bone + "' not found on " + prefabName + "; a limb another player carries is not shown.");
                    return null;
                }
                var info = id.CreaturePrefab.Length > 0 ? CreatureTiers.Info(id.CreaturePrefab) : null;
                // Rebuild = true keeps the body kinematic and skips Register; the fixed seed only
                // matters for launched limbs, which a rebuild never is.
                var job = new SeverJob
                {
                    SourceRoot = root,
                    Bone = bone,
                    Subtree = RagdollSever.CollectSubtree(bone),
                    Info = info,
                    CreatureScale = info != null ? info.CreatureScale : 1f,
                    Seed = 1,
                    Living = living,
                    Rebuild = true,
                    SourceKey = id.SourceKey,
                    SourcePrefab = id.RagdollPrefab,
                    MaterialSource = living ? null : LiveRagdoll(id.SourceKey),
                };
                BodyBuffer.Clear();
                bone.GetComponentsInChildren(true, BodyBuffer);
                // Mass is summed over the prefab bone's rigidbodies; with none it stays 0 and
                // BuildInternal falls back to creature scale.
                for (int i = 0; i < BodyBuffer.Count; i++) job.Mass += BodyBuffer[i].mass;
                job.Radius = RadiusUnder(bone);
                Dictionary<Transform, Transform> clones;
                var go = Build(job, out clones);
                var limb = go != null ? go.GetComponent<SeveredLimb>() : null;
                if (limb == null) return null;
                limb.SetIdentity(id);
                limb.Rebuilt = true;
                // The root takes the scale recorded in the limb's identity.
                go.transform.localScale = Vector3.one * limb.RootScale;
                return limb;
            }
            catch (Exception e)
            {
                Plugin.LogOnce("limb-rebuild",
                    "Dismemberment: rebuilding a severed limb threw (" + e.GetType().Name + ": " + e.Message
                    + "); a limb another player carries is not shown.\n" + e.StackTrace);
                return null;
            }
        }

        /// <summary>A bone of an active, enabled skinned mesh under <paramref name="root"/> by name:
        /// an exact match first, else the first case-insensitive one.</summary>
        private static Transform FindRestBone(Transform root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name)) return null;
            Transform loose = null;
            RestSmrBuffer.Clear();
            root.GetComponentsInChildren(true, RestSmrBuffer);
            for (int i = 0; i < RestSmrBuffer.Count; i++)
            {
                var smr = RestSmrBuffer[i];
                if (smr == null || !smr.enabled || !ActiveChain(smr.transform, root)) continue;
                foreach (var b in smr.bones)
                {
                    if (b == null) continue;
                    // An exact match returns at once; only the first case-insensitive match is
                    // kept, so "arm_l" seen before "Arm_L" still loses to the exact one.
                    if (string.Equals(b.name, name, StringComparison.Ordinal)) return b;
                    if (loose == null && string.Equals(b.name, name, StringComparison.OrdinalIgnoreCase)) loose = b;
                }
            }
            // Cleared so the buffer holds no prefab references between calls.
            RestSmrBuffer.Clear();
            return loose;
        }

        private static float RadiusUnder(Transform bone)
        {
            // -1 when the bone has no collider below it, which BuildInternal treats as no radius.
            float radius = -1f;
            ColliderBuffer.Clear();
            bone.GetComponentsInChildren(true, ColliderBuffer);
            for (int i = 0; i < ColliderBuffer.Count; i++)
                radius = Mathf.Max(radius, SurfaceLocator.ColliderRadius(ColliderBuffer[i]));
            ColliderBuffer.Clear();
            return radius;
        }

        private static Transform LiveRagdoll(string sourceKey)
        {
            ZDOID zdoid;
            if (ZNetScene.instance == null || !LimbIdentity.TryParseSource(sourceKey, out zdoid)) return null;
            var instance = ZNetScene.instance.FindInstance(zdoid);
            // Only a scene instance that still has a Ragdoll component serves as the material
            // source.
            if (instance == null || instance.GetComponent<Ragdoll>() == null) return null;
            return instance.transform;
        }

        /// <summary>The bone's scale against the same bone on the prefab, 1 when close or unknown.</summary>
        private static float ScaleAgainstPrefab(string prefabName, Transform bone)
        {
            try
            {
                if (string.IsNullOrEmpty(prefabName) || ZNetScene.instance == null) return 1f;
                string key = prefabName + "|" + bone.name;
                float prefabScale;
                if (!PrefabBoneScales.TryGetValue(key, out prefabScale))
                {
                    var prefab = ZNetScene.instance.GetPrefab(prefabName);
                    var restBone = prefab != null ? FindRestBone(prefab.transform, bone.name) : null;
                    // Magnitude of the scale vector, about 1.732 for unit scale; 0 records a
                    // failed lookup.
                    prefabScale = restBone != null ? restBone.lossyScale.magnitude : 0f;
                    PrefabBoneScales[key] = prefabScale;
                }
                if (prefabScale < 1e-6f) return 1f;
                float ratio = bone.lossyScale.magnitude / prefabScale;
                // The ratio is used only when it is at least 2 % off 1 and within 0.1–10: 1.2
                // stays 1.2, 1.01 and 15 both give 1.
                return Mathf.Abs(ratio - 1f) < 0.02f || ratio < 0.1f || ratio > 10f ? 1f : ratio;
            }
            catch (Exception)
            {
                // Any failure leaves the limb at prefab scale.
                return 1f;
            }
        }

        private static string LimbName(string boneName)
        {
            string name;
            if (!LimbNames.TryGetValue(boneName, out name))
            {
                name = "Dismemberment_Limb_" + boneName;
                LimbNames[boneName] = name;
            }
            return name;
        }

        // --- the world -----------------------------------------------------------------------------

        private static void Register(GameObject limb, bool tied, bool thrown)
        {
            // The cap is at least 1; the oldest entries are destroyed until one slot is free, so a
            // full list of 3 at cap 3 loses its first.
            int cap = Mathf.Max(1, DmConfig.MaxSeveredLimbs.Value);
            while (Limbs.Count >= cap)
            {
                if (Limbs[0].Go != null) Object.Destroy(Limbs[0].Go);
                Limbs.RemoveAt(0);
            }
            var severed = limb.GetComponent<SeveredLimb>();
            var entry = new LimbEntry
            {
                Go = limb,
                Root = limb.transform,
                Limb = severed,
                Born = Time.time,
                RollFrom = Time.time,
                BaseScale = limb.transform.localScale.x,
                Skins = limb.GetComponentsInChildren<SkinnedMeshRenderer>(true),
                Body = limb.GetComponent<Rigidbody>(),
                Tied = tied,
                Settled = severed != null && severed.BoundsSettled,
                FloorY = thrown ? limb.transform.position.y - ThrownFallLimit : float.NegativeInfinity,
            };
            // Seeds the first vehicle sweep at the limb's current position.
            entry.LastCentre = Centre(entry);
            Limbs.Add(entry);
        }

        /// <summary>Freezes each skin's bounds around where it rests, padded, and stops updating
        /// them off screen.</summary>
        private static void Settle(LimbEntry limb)
        {
            limb.Settled = true;
            if (limb.Limb != null) limb.Limb.BoundsSettled = true;
            var skins = limb.Skins;
            for (int i = 0; skins != null && i < skins.Length; i++)
            {
                var skin = skins[i];
                if (skin == null) continue;
                // Local bounds are expressed in the root bone's space when there is one.
                var space = skin.rootBone != null ? skin.rootBone : skin.transform;
                var world = skin.bounds;
                var center = world.center;
                var extents = world.extents;
                var local = new Bounds(space.InverseTransformPoint(center), Vector3.zero);
                // All eight corners of the world box are moved into local space and enclosed, so a
                // rotated limb still fits.
                for (int c = 0; c < 8; c++)
                {
                    var corner = new Vector3((c & 1) == 0 ? -extents.x : extents.x,
                        (c & 2) == 0 ? -extents.y : extents.y, (c & 4) == 0 ? -extents.z : extents.z);
                    local.Encapsulate(space.InverseTransformPoint(center + corner));
                }
                // Expand grows the size, so each side gains a quarter of the diagonal plus half
                // the slack: size (0.2,0.2,1) has diagonal about 1.04, extents grow by about
                // 0.285.
                local.Expand(local.size.magnitude * 0.5f + SupportSlack);
                skin.localBounds = local;
                skin.updateWhenOffscreen = false;
            }
        }

        private static void Rest(LimbEntry limb)
        {
            limb.Resting = true;
            limb.NextSupportCheck = Time.time + SupportCheckSeconds;
            var body = limb.Body;
            // Bodies already kinematic keep their state untouched.
            if (body != null && !body.isKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.isKinematic = true;
            }
            var severed = limb.Limb;
            // The resting collider moves to the item layer; Unrest and Give put it back on the
            // debris layer.
            if (severed != null && severed.Collider != null && ItemLayer >= 0)
                severed.Collider.gameObject.layer = ItemLayer;
        }

        private static void Unrest(LimbEntry limb, float now)
        {
            limb.Resting = false;
            limb.Stopped = false;
            limb.RollFrom = now;
            // A new fall floor 100 below where the limb starts dropping.
            limb.FloorY = limb.Root.position.y - ThrownFallLimit;
            if (limb.Boarded)
            {
                // Unparented keeping its world pose, so the fall starts where the deck left it.
                limb.Root.SetParent(null, true);
                limb.Boarded = false;
            }
            var severed = limb.Limb;
            if (severed != null && severed.Collider != null)
                severed.Collider.gameObject.layer = BloodFx.DebrisLayer(severed.Collider.gameObject.layer);
            var body = limb.Body;
            if (body != null)
            {
                body.isKinematic = false;
                body.interpolation = RigidbodyInterpolation.Interpolate;
                body.linearDamping = FlyLinearDamping;
                body.angularDamping = FlyAngularDamping;
                body.WakeUp();
            }
            // Reseeds the vehicle sweep so it does not trace back to the old rest point.
            limb.LastCentre = Centre(limb);
            if (Plugin.LogEvents && severed != null)
                Plugin.Event("limb-fall " + severed.DisplayName + " key=" + severed.Key + " (nothing under it)");
        }

        private static bool StillSupported(LimbEntry limb)
        {
            Vector3 a, b;
            float radius;
            // A limb without a capsule is treated as supported.
            if (!CapsuleOf(limb, out a, out b, out radius)) return true;
            var down = Vector3.down * SupportSlack;
            // The probe is the limb's own capsule shifted 5 cm down with 5 cm extra radius, tested
            // against RollBrake's ground mask.
            return Physics.CheckCapsule(a + down, b + down, radius + SupportSlack, RollBrake.GroundMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Lands a flying limb on a vehicle deck it passed through since the last tick.</summary>
        private static void CatchOnVehicle(LimbEntry limb)
        {
            Vector3 a, b;
            float radius;
            if (!CapsuleOf(limb, out a, out b, out radius)) return;
            var centre = (a + b) * 0.5f;
            var last = limb.LastCentre;
            // Updated before the early returns, so each sweep covers only the last step.
            limb.LastCentre = centre;
            var step = centre - last;
            float distance = step.magnitude;
            if (distance < 0.0001f || VehicleMask == 0) return;
            RaycastHit hit;
            // Ray from the previous centre along the step, lengthened by the radius so a deck the
            // capsule edge reached still counts.
            if (!Physics.Raycast(last, step / distance, out hit, distance + radius, VehicleMask, QueryTriggerInteraction.Ignore)) return;
            // Normals with y below 0.5 (steeper than 60°) are walls or undersides, not decks.
            if (hit.normal.y < 0.5f) return;
            Board(limb, hit, a, b, radius);
        }

        private static void Board(LimbEntry limb, RaycastHit hit, Vector3 a, Vector3 b, float radius)
        {
            var body = limb.Body;
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.isKinematic = true;
            body.interpolation = RigidbodyInterpolation.None;
            var axis = b - a;
            // The limb is laid flat on the deck; with an axis along the normal it uses normal ×
            // right, nonzero since normal.y is at least 0.5.
            var flat = Vector3.ProjectOnPlane(axis, hit.normal);
            if (flat.sqrMagnitude < 1e-6f) flat = Vector3.Cross(hit.normal, Vector3.right);
            var turn = axis.sqrMagnitude > 1e-6f ? Quaternion.FromToRotation(axis, flat) : Quaternion.identity;
            var root = limb.Root;
            var centre = (a + b) * 0.5f;
            // Rotates the root about the capsule centre, then puts the centre one radius above the
            // hit point.
            root.SetPositionAndRotation(hit.point + hit.normal * radius + turn * (root.position - centre), turn * root.rotation);
            root.SetParent(VehicleOf(hit), true);
            limb.Boarded = true;
            // Marked stopped so Tick no longer brakes it, then rested kinematic on the item layer.
            limb.Stopped = true;
            Rest(limb);
            if (Plugin.LogEvents && limb.Limb != null)
                Plugin.Event("limb-board " + limb.Limb.DisplayName + " key=" + limb.Limb.Key + " on=" + root.parent.name);
        }

        private static bool CapsuleOf(LimbEntry limb, out Vector3 a, out Vector3 b, out float radius)
        {
            var capsule = limb.Limb != null ? limb.Limb.Collider as CapsuleCollider : null;
            if (capsule == null)
            {
                a = limb.Root.position;
                b = a;
                radius = 0f;
                return false;
            }
            var t = capsule.transform;
            var scale = t.lossyScale;
            // Radius scales by the larger of x and z scale; the straight half-segment excludes the
            // caps: height 0.68 and radius 0.09 at scale 1 give a 0.5-long segment.
            radius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            float half = Mathf.Max(0f, capsule.height * 0.5f * Mathf.Abs(scale.y) - radius);
            var centre = t.TransformPoint(capsule.center);
            a = centre - t.up * half;
            b = centre + t.up * half;
            return true;
        }

        private static Vector3 Centre(LimbEntry limb)
        {
            Vector3 a, b;
            float radius;
            if (!CapsuleOf(limb, out a, out b, out radius)) return limb.Root.position;
            return (a + b) * 0.5f;
        }

        private static Transform VehicleOf(RaycastHit hit)
        {
            // Prefers the networked object above the collider, then its rigidbody, then the
            // collider's own transform.
            var view = hit.collider.GetComponentInParent<ZNetView>();
            if (view != null) return view.transform;
            if (hit.rigidbody == null) return hit.collider.transform;
            return hit.rigidbody.transform;
        }

        internal static Rigidbody VehicleUnder(Vector3 point)
        {
            if (VehicleMask == 0) return null;
            RaycastHit hit;
            // Looks 4 units down for a vehicle deck no steeper than 60°.
            if (!Physics.Raycast(point, Vector3.down, out hit, 4f, VehicleMask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.5f)
                return null;
            var body = VehicleOf(hit).GetComponent<Rigidbody>();
            // The vehicle root's rigidbody when it has one, else the one hit.
            return body != null ? body : hit.rigidbody;
        }

        internal static void Tick()
        {
            if (Limbs.Count == 0) return;
            float now = Time.time;
            float lifetime = DmConfig.SeveredLimbLifetimeSeconds.Value;
            float despawnDistance = DmConfig.LimbDespawnDistance.Value;
            bool carry = LimbCarry.Enabled;
            var cam = Utils.GetMainCamera();
            var camPos = cam != null ? cam.transform.position : Vector3.zero;
            // Backwards so RemoveAt does not skip the next entry.
            for (int i = Limbs.Count - 1; i >= 0; i--)
            {
                var limb = Limbs[i];
                if (limb.Go == null)
                {
                    Limbs.RemoveAt(i);
                    continue;
                }
                // The distance test runs only with a camera and compares squared distances;
                // falling below the floor despawns regardless.
                if ((cam != null && (limb.Root.position - camPos).sqrMagnitude > despawnDistance * despawnDistance)
                    || limb.Root.position.y < limb.FloorY)
                {
                    Object.Destroy(limb.Go);
                    Limbs.RemoveAt(i);
                    continue;
                }

                // Vehicle landing is only attempted while the limb flies freely.
                if (carry && !limb.Resting && !limb.Stopped && limb.Body != null && !limb.Body.isKinematic)
                    CatchOnVehicle(limb);

                if (!limb.Stopped && limb.Body != null)
                {
                    float rolling = now - limb.RollFrom;
                    // The brake gets the time rolling and a flag that is true only after
                    // RollBrake.FreeSeconds with ground under the body; its result sets Stopped.
                    limb.Stopped = RollBrake.Apply(limb.Body, rolling, rolling >= RollBrake.FreeSeconds && RollBrake.Supported(limb.Body, null));
                    if (limb.Stopped) RollBrake.Rest(limb.Body);
                }

                // Settled after SettleSeconds or once asleep, never in the first 0.25 s.
                if (!limb.Settled
                    && (now - limb.Born >= SettleSeconds || (limb.Body != null && limb.Body.IsSleeping()))
                    && now - limb.Born > 0.25f)
                {
                    Settle(limb);
                }

                // Resting needs carrying enabled and 0.25 s since the roll began.
                if (carry && !limb.Resting && !limb.Shrinking && now - limb.RollFrom > 0.25f
                    && (limb.Stopped || (limb.Body != null && limb.Body.IsSleeping())))
                {
                    Rest(limb);
                }
                else if (limb.Resting && !limb.Shrinking && now >= limb.NextSupportCheck)
                {
                    limb.NextSupportCheck = now + SupportCheckSeconds;
                    if (!StillSupported(limb)) Unrest(limb, now);
                }

                if (!limb.Shrinking)
                {
                    // Tied or young limbs skip the shrink branch and the rest of this pass.
                    if (limb.Tied || now - limb.Born < lifetime) continue;
                    limb.Shrinking = true;
                    limb.ShrinkStart = now;
                }
                // Linear shrink over one second: at 0.5 s the root is at half its base scale.
                float shrunk = now - limb.ShrinkStart;
                if (shrunk >= 1f)
                {
                    Object.Destroy(limb.Go);
                    Limbs.RemoveAt(i);
                }
                else
                {
                    limb.Root.localScale = Vector3.one * (limb.BaseScale * (1f - shrunk));
                }
            }
        }

        internal static bool IsWorldLimb(GameObject go)
        {
            return IndexOf(go) >= 0;
        }

        internal static SeveredLimb FindWorldLimb(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            for (int i = 0; i < Limbs.Count; i++)
            {
                var limb = Limbs[i].Limb;
                // Only matchable limbs count; the oldest match wins.
                if (limb != null && limb.Matchable && string.Equals(limb.Key, key, StringComparison.Ordinal))
                    return limb;
            }
            return null;
        }

        internal static SeveredLimb Nearest(Vector3 point, float range)
        {
            SeveredLimb nearest = null;
            float best = range * range;
            for (int i = 0; i < Limbs.Count; i++)
            {
                var entry = Limbs[i];
                if (entry.Go == null || entry.Limb == null) continue;
                float d = (entry.Root.position - point).sqrMagnitude;
                // Strictly closer than the range and the best so far; ties keep the earlier limb.
                if (d >= best) continue;
                best = d;
                nearest = entry.Limb;
            }
            return nearest;
        }

        internal static bool Detach(GameObject go, out bool tied)
        {
            tied = false;
            int index = IndexOf(go);
            if (index < 0) return false;
            var entry = Limbs[index];
            tied = entry.Tied;
            // A shrinking limb is restored to full size before leaving the list; it is not
            // destroyed.
            if (entry.Shrinking) entry.Root.localScale = Vector3.one * entry.BaseScale;
            Limbs.RemoveAt(index);
            return true;
        }

        internal static void PrepareForHand(SeveredLimb limb)
        {
            if (limb == null) return;
            var body = limb.Body;
            if (body != null)
            {
                if (!body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                    body.isKinematic = true;
                }
                // Collisions and the collider are switched off while the limb is in hand.
                body.detectCollisions = false;
                body.interpolation = RigidbodyInterpolation.None;
            }
            if (limb.Collider != null) limb.Collider.enabled = false;
        }

        internal static void Give(SeveredLimb limb, Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity)
        {
            if (limb == null) return;
            var t = limb.transform;
            t.SetParent(null, false);
            t.SetPositionAndRotation(position, rotation);
            // Scale comes from the limb's recorded root scale, not any shrink.
            t.localScale = Vector3.one * limb.RootScale;
            if (limb.Collider != null)
            {
                limb.Collider.gameObject.layer = BloodFx.DebrisLayer(limb.Collider.gameObject.layer);
                limb.Collider.enabled = true;
            }
            var body = limb.Body;
            if (body != null)
            {
                body.isKinematic = false;
                body.detectCollisions = true;
                body.interpolation = RigidbodyInterpolation.Interpolate;
                // Continuous detection for the throw.
                body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                body.linearDamping = FlyLinearDamping;
                body.angularDamping = FlyAngularDamping;
                body.linearVelocity = velocity;
                body.angularVelocity = angularVelocity;
                body.WakeUp();
            }
            // Registered as thrown, so it gets a fall floor 100 below the release point and may
            // evict the oldest limb.
            Register(limb.gameObject, false, true);
        }

        private static int IndexOf(GameObject go)
        {
            if (go == null) return -1;
            for (int i = 0; i < Limbs.Count; i++)
            {
                // Matched by reference; linear in the number of limbs.
                if (Limbs[i].Go == go) return i;
            }
            return -1;
        }

        internal static void ClearAll()
        {
            for (int i = 0; i < Limbs.Count; i++)
            {
                // Entries already destroyed are skipped; the list is emptied either way.
                if (Limbs[i].Go != null) Object.Destroy(Limbs[i].Go);
            }
            Limbs.Clear();
        }
    }
}
