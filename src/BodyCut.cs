/*
 * Cuts a dying creature's ragdoll in two along a plane stored on its ZDO, then tracks the pieces
 * until they come to rest. Tag writes the plane, and Apply reads it back in the ragdoll root's
 * frame. Apply sorts every physics body into one of two groups by spine subtree, tears the joints
 * between the groups, slices each active skinned mesh in rest pose through CutRenderer, and on a
 * fresh strike pushes the halves apart. Apply then adds a DismembermentBodyCut marker to the
 * shared Active list. Tick walks that list, cuts skins that appear late, brakes the bodies, and
 * finally settles each cut by fixing its skins' bounds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;

namespace Dismemberment
{
    // The weapon strikes the body itself. Every skinned mesh of the dying creature is cut at the
    // same plane, in each piece's own bone space, and the flesh offered by the cut is sealed with a cap.

    internal static class BodyCut
    {
        /// <summary>
        /// Hashed ZDO keys for the cut plane's point, normal and swing. Tag writes all three, and
        /// Apply reads them as root-local values, turning them into world space through the ragdoll
        /// root.
        /// </summary>
        internal static readonly int KeyPlanePoint = "dm_cutp".GetStableHashCode();
        internal static readonly int KeyPlaneNormal = "dm_cutn".GetStableHashCode();
        internal static readonly int KeySwing = "dm_cutv".GetStableHashCode();
        /// <summary>
        /// These two keys are only read in this class. A carcass stage of 2 or more stops Apply,
        /// and a positive carcass value gives the cut the longer settle time in Tick.
        /// </summary>
        private static readonly int KeyCarcassStage = "tdr_st".GetStableHashCode();
        private static readonly int KeyCarcass = "tdr_c".GetStableHashCode();

        /// <summary>
        /// Active holds each marker from Apply until Settle. SkinBuffer and JointBuffer are shared
        /// scratch lists that are cleared before each fill, so nothing may rely on their contents
        /// across another call that fills them.
        /// </summary>
        private static readonly List<DismembermentBodyCut> Active = new List<DismembermentBodyCut>();
        private static readonly List<SkinnedMeshRenderer> SkinBuffer = new List<SkinnedMeshRenderer>();
        private static readonly List<Joint> JointBuffer = new List<Joint>();

        // A carcass is allowed thirty seconds to come to rest before it is settled, unless all
        // of its bodies are already held.
        private const float CarcassSettleSeconds = 30f;
        /// <summary>
        /// SettleSeconds is used only as SettleSeconds + 14.5 in Tick, so a cut that never goes
        /// quiet is settled after 21 seconds. Skins that turn up in the first LateSkinSeconds (2 s)
        /// are cut on every tick.
        /// </summary>
        private const float SettleSeconds = 6.5f;
        private const float LateSkinSeconds = 2.0f;

        internal static int ActiveCount { get { return Active.Count; } }
        /// <summary>
        /// Counts each Apply that reaches the point of registering its marker, whether or not any
        /// skin was split. ClearAll does not reset it.
        /// </summary>
        internal static int CutsThisSession;

        // -------------------------------------------------------------------
        // Tagging and the cut

        // The plane travels on the drop with its body.
        internal static bool HasCut(ZDO zdo) {
            // The zero default marks an untagged drop; a stored unit normal has squared length 1
            // and passes the 0.5 test.
            return zdo != null && zdo.GetVec3(KeyPlaneNormal, Vector3.zero).sqrMagnitude > 0.5f;
        }

        internal static void Tag(ZDO zdo, PendingSever pending) {
            // Apply reads these same keys, whether for a fresh strike or a reconstruction, so both
            // build the same plane.
            zdo.Set(KeyPlanePoint, pending.CutPoint);
            zdo.Set(KeyPlaneNormal, pending.CutNormal);
            zdo.Set(KeySwing, pending.CutSwing);
        }

        // fresh == true: the strike; false: a reconstruction from the drop's ZDO.
        internal static HashSet<Transform> Apply(Ragdoll ragdoll, ZDO zdo, bool fresh) {
            // The DismembermentSevered component is added before the rig and spine checks, so a
            // ragdoll skipped for a missing rig or a plane that misses the spine is still marked
            // and is never tried again. Every skip path returns null, which the caller must
            // handle.
            if (ragdoll.GetComponent<DismembermentSevered>() != null) {
                return null; // already severed
            }

            // The stopwatch serves only the timing figure in the event log.
            Stopwatch sw = Stopwatch.StartNew();
            // A carcass that has already reached its later stages is not cut again.
            if (zdo.GetInt(KeyCarcassStage, 0) >= 2) {
                return null;
            }
            ragdoll.gameObject.AddComponent<DismembermentSevered>();

            Vector3 point = zdo.GetVec3(KeyPlanePoint, Vector3.zero);
            // With no stored normal the default points up; a stored normal is normalized before
            // use.
            Vector3 normal = zdo.GetVec3(KeyPlaneNormal, Vector3.up).normalized;
            Vector3 swing = zdo.GetVec3(KeySwing, Vector3.zero);
            // The seed drives the random spins and the blood effect, so the same seed gives the
            // same result.
            int seed = zdo.GetInt(RagdollHooks.KeySeed, 1);
            string source = zdo.GetString(RagdollHooks.KeySource, "");
            // With no source name, info stays null and the blood scale later falls back to 1.
            PrefabInfo info = source.Length > 0 ? CreatureTiers.Info(source) : null;
            string prefabName = Utils.GetPrefabName(ragdoll.gameObject);
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;

            // The rest pose comes from the standing prefab.
            RestRig rig = RestRig.For(prefab);
            if (rig == null) {
                Plugin.LogOnce("bodycut-norig-" + prefabName, "Dismemberment: no rest rig for ragdoll '" + prefabName + "'; its body cut is skipped.");
                return null;
            }

            Transform root = ragdoll.transform;
            // Bind returns transforms indexed by rig node, while rig.BodyNode maps a body index to
            // its node index, so a body's transform is bodyNode[rig.BodyNode[bi]].
            Transform[] bodyNode = rig.Bind(root);
            int nBody = rig.BodyNode.Length;

            // Normal toward the head.
            if (Vector3.Dot(normal, rig.BodyRest[rig.HeadBody] - rig.BodyRest[rig.RootBody]) < 0f) {
                normal = -normal;
            }

            // CrossesSpine reports the spine segment the plane passes through; segA indexes
            // rig.Spine, and the segment runs from Spine[segA] to Spine[segA + 1].
            if (!rig.CrossesSpine(point, normal, out int segA, out float segT)) {
                Plugin.LogOnce("bodycut-miss-" + prefabName, "Dismemberment: a body cut on '" + prefabName + "' misses the spine; skipped.");
                return null;
            }

            // Every body inside the subtree of the spine entry past the crossed segment gets group
            // 1, and all other bodies get group 0. Group values are only ever 0 or 1, and the
            // arrays Pieces and supported rely on that.
            int below = rig.Spine[segA + 1];
            int[] group = new int[nBody];
            int severedBodies = 0;
            for (int bi = 0; bi < nBody; bi++) {
                group[bi] = rig.InSubtree(bi, below) ? 1 : 0;
                severedBodies += group[bi];
            }

            // Joints joining the two sides are destroyed, and the pair's colliders ignore one
            // another, so the halves come apart. Joints within one side are untouched.
            Rigidbody[] bodies = new Rigidbody[nBody];
            // bodyOfTransform serves BodyOf when bones are assigned to bodies, and bodyOfRigidbody
            // finds the body index at the far end of a joint.
            Dictionary<Transform, int> bodyOfTransform = new Dictionary<Transform, int>();
            Dictionary<Rigidbody, int> bodyOfRigidbody = new Dictionary<Rigidbody, int>();
            for (int bi = 0; bi < nBody; bi++) {
                // A node that Bind could not find leaves a null body, and every later loop skips
                // null bodies.
                Transform node = bodyNode[rig.BodyNode[bi]];
                bodies[bi] = node != null ? node.GetComponent<Rigidbody>() : null;
                if (node != null) {
                    bodyOfTransform[node] = bi;
                }
                if (bodies[bi] != null) {
                    bodyOfRigidbody[bodies[bi]] = bi;
                }
            }

            // Each bound node's rest pose.
            Dictionary<Transform, Matrix4x4> restOf = new Dictionary<Transform, Matrix4x4>(bodyNode.Length);
            for (int bi = 0; bi < bodyNode.Length; bi++) {
                if (bodyNode[bi] != null) {
                    restOf[bodyNode[bi]] = rig.Rest[bi];
                }
            }

            for (int bi = 0; bi < nBody; bi++) {
                if (bodies[bi] == null) {
                    continue;
                }
                // Capping depenetration speed at 1.5 m/s keeps bodies that overlap once their
                // joints are gone from being shoved apart violently.
                bodies[bi].maxDepenetrationVelocity = Mathf.Min(bodies[bi].maxDepenetrationVelocity, 1.5f);
                JointBuffer.Clear();
                bodies[bi].GetComponents(JointBuffer);
                for (int ji = 0; ji < JointBuffer.Count; ji++) {
                    Joint j = JointBuffer[ji];
                    // A joint is torn only when its connected body is another body of this ragdoll
                    // on the opposite side; joints to outside bodies or within one side are kept.
                    if (j == null || j.connectedBody == null || !bodyOfRigidbody.TryGetValue(j.connectedBody, out int other)
                        || group[other] == group[bi]) {
                        continue;
                    }
                    IgnorePair(bodies[bi], j.connectedBody);
                    // DestroyImmediate removes the joint at once, so the velocities added below
                    // already act on two free halves.
                    UnityEngine.Object.DestroyImmediate(j);
                }
            }

            // The context is stored on the marker so that skins cut late use the same plane,
            // groups and rest poses as those cut now.
            Context context = new Context()
            {
                Rig = rig,
                Root = root,
                Point = point,
                Normal = normal,
                Group = group,
                BodyOfTransform = bodyOfTransform,
                RestOf = restOf,
                Name = prefabName,
                SegA = rig.Spine[segA],
                SegB = rig.Spine[segA + 1],
            };

            DismembermentBodyCut marker = ragdoll.gameObject.AddComponent<DismembermentBodyCut>();
            marker.AppliedAt = Time.time;
            marker.Fresh = fresh;
            marker.Bodies = bodies;
            marker.Context = context;
            // A carcass is given more time before Tick settles it.
            marker.Carcass = zdo.GetInt(KeyCarcass, 0) > 0;
            // Pieces[0] and Pieces[1] hold each side's rigidbodies; Brake passes them to
            // RollBrake.Supported.
            marker.Pieces = new HashSet<Rigidbody>[] { new HashSet<Rigidbody>(), new HashSet<Rigidbody>() };
            for (int bi = 0; bi < nBody; bi++) {
                if (bodies[bi] != null) {
                    marker.Pieces[group[bi]].Add(bodies[bi]);
                }
            }

            // Each skin is cut; one whose cut throws stays whole.
            SliceResult cut = null;
            int skinsCut = 0;
            SkinBuffer.Clear();
            // Only active skins are gathered; ones that become active later are caught by
            // CutLateSkins.
            root.GetComponentsInChildren(false, SkinBuffer);
            for (int si = 0; si < SkinBuffer.Count; si++) {
                SliceResult r;
                try {
                    r = CutRenderer(SkinBuffer[si], context, marker);
                } catch (Exception e) {
                    Plugin.LogOnce("bodycut-skin-" + prefabName, "Dismemberment: cutting a skin of '" + prefabName + "' threw (" + e.GetType().Name + ": " + e.Message + "); it stays whole.\n" + e.StackTrace);
                    r = null;
                }
                if (r == null) {
                    continue;
                }
                skinsCut++;
                if (r.HasCut && (cut == null || r.SplitTriangles > cut.SplitTriangles)) {
                    cut = r;
                }
            }
            if (skinsCut == 0) {
                Plugin.LogOnce("bodycut-noskin-" + prefabName, "Dismemberment: no skinned mesh of '" + prefabName + "' could be cut.");
            }

            // The marker is registered even when no skin could be cut, so Tick still brakes and
            // settles the bodies.
            CutsThisSession++;
            Active.Add(marker);

            Vector3 worldNormal = root.TransformDirection(normal).normalized;
            // A swing with squared length at or below 1e-6 becomes zero, which removes every
            // sideways push.
            Vector3 worldSwing = swing.sqrMagnitude > 1e-6f ? root.TransformDirection(swing).normalized : Vector3.zero;
            Vector3 cutPoint = cut != null ? root.TransformPoint(cut.CutCentre) : root.TransformPoint(point);
            // Only a fresh strike moves bodies and plays blood; a reconstruction only rebuilds the
            // split.
            if (fresh) {
                System.Random rng = new System.Random(seed);
                float impulse = DmConfig.BodyCutImpulse.Value;
                for (int bi = 0; bi < nBody; bi++) {
                    Rigidbody rb = bodies[bi];
                    if (rb == null || rb.isKinematic) {
                        continue;
                    }
                    // The head side, group 1 after the flip, gets the full swing, 0.35 of the
                    // impulse along the normal, 0.5 m/s upward and a spin of up to ±1 rad/s per
                    // axis. With an impulse of 4, it gains 4 along the swing and 1.4 along the
                    // normal, while group 0 gains 1.6 along the swing and −0.6 along the normal.
                    // Kinematic bodies are left alone.
                    if (group[bi] == 1) {
                        rb.linearVelocity += worldSwing * impulse + worldNormal * (0.35f * impulse) + Vector3.up * 0.5f;
                        Vector3 spin = new Vector3((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f);
                        rb.angularVelocity += spin * 2.0f;
                    } else {
                        rb.linearVelocity += worldSwing * (0.4f * impulse) - worldNormal * (0.15f * impulse);
                    }
                }

                float creatureScale = info != null ? info.CreatureScale : 1f;
                // The body nearest the cut point on each side anchors the effect; either may be
                // null when a side has no bodies.
                BloodFx.PlayBodyCut(cutPoint, worldNormal, worldSwing, NearestBody(bodies, group, 0, cutPoint), NearestBody(bodies, group, 1, cutPoint), creatureScale, root.gameObject.layer, info, seed);
            }

            if (Plugin.LogEvents) {
                Plugin.Event("cut " + prefabName + " fresh=" + fresh + " ms=" + sw.Elapsed.TotalMilliseconds.ToString("0.0", CultureInfo.InvariantCulture)
                    + " skins=" + skinsCut + " severedBodies=" + severedBodies + "/" + nBody
                    + (cut != null
                        ? " split=" + cut.SplitTriangles + " caps=" + cut.CapTriangles + " loops=" + cut.Loops
                            + " segs=" + cut.Segments + " open=" + cut.OpenDropped + " unseparated=" + cut.Unseparated
                            + " radius=" + cut.CutRadius.ToString("0.00", CultureInfo.InvariantCulture)
                        : " (no split)"));
            }

            // The nodes whose rest position lies near the plane are returned.
            HashSet<Transform> stripped = new HashSet<Transform>();
            // A node is returned when its rest position lies within 0.12 of the rig size of the
            // plane, measured along the normal. With a size of 2, that is 0.24 on either side.
            float within = 0.12f * rig.Size;
            foreach (KeyValuePair<Transform, Matrix4x4> kv in restOf) {
                Vector3 p = kv.Value.GetColumn(3);
                if (Mathf.Abs(Vector3.Dot(normal, p - point)) < within) {
                    stripped.Add(kv.Key);
                }
            }
            return stripped;
        }

        // -------------------------------------------------------------------
        // Per-mesh cut

        // Returns null when the mesh is not split (a skin lying on one side only is still tracked),
        // otherwise the cut result; the renderer then carries the cut mesh.

        private static SliceResult CutRenderer(SkinnedMeshRenderer smr, Context context, DismembermentBodyCut marker) {
            // Seen.Add runs only after the enabled and mesh checks, so a disabled skin can still
            // be tried later. Once added, a skin is never retried, even if its cut throws or it
            // stays whole.
            if (smr == null || !smr.enabled || smr.sharedMesh == null || !marker.Seen.Add(smr)) {
                return null;
            }
            MeshData data = MeshData.Get(smr.sharedMesh);
            if (data == null) {
                return null;
            }

            Transform[] bones = smr.bones;
            int nb = data.Bindposes.Length;
            // Every bind pose needs a bone slot, or the bone indices below would run past
            // smr.bones.
            if (nb == 0 || bones.Length < nb) {
                Plugin.LogOnce("bodycut-bones-" + smr.sharedMesh.name, "Dismemberment: '" + smr.sharedMesh.name + "' has " + bones.Length + " bones but " + data.Bindposes.Length + " bind poses; not cut.");
                return null;
            }

            RestRig rig = context.Rig;
            int nBody = context.Group.Length;
            // Per-bone arrays are sized to the bind poses and per-body arrays to the body count.
            // The cap texture scale is 0.18 of the rig size.
            SliceInput input = new SliceInput()
            {
                Data = data,
                Skin = new Matrix4x4[nb],
                BoneRest = new Matrix4x4[nb],
                BoneGroup = new int[nb],
                BoneBody = new int[nb],
                Point = context.Point,
                Normal = context.Normal,
                BodyRest = rig.BodyRest,
                BodyGroup = context.Group,
                BodyBone = new int[nBody],
                Size = rig.Size,
                CapUvMetres = 0.18f * rig.Size,
                SegA = context.SegA,
                SegB = context.SegB,
            };
            for (int bi = 0; bi < nBody; bi++) {
                // -1 marks a body that has no bone yet.
                input.BodyBone[bi] = -1;
            }

            // A bone without a rest pose in the rig takes its current pose in the root's frame.
            Matrix4x4 toRootLocal = context.Root.worldToLocalMatrix;
            for (int bi = 0; bi < nb; bi++) {
                Transform bone = bones[bi];
                Matrix4x4 rest;
                if (bone == null) {
                    rest = Matrix4x4.identity;
                } else if (!context.RestOf.TryGetValue(bone, out rest)) {
                    rest = toRootLocal * bone.localToWorldMatrix;
                }
                input.BoneRest[bi] = rest;
                // Skin maps mesh vertices into the root frame in rest pose, so the slice follows
                // the standing shape whatever pose the ragdoll has fallen into.
                input.Skin[bi] = rest * data.Bindposes[bi];

                // A null bone walks no ancestors, so it falls to the root body and takes that
                // body's group.
                int li = BodyOf(bone, context.BodyOfTransform, rig.RootBody);
                input.BoneBody[bi] = li;
                input.BoneGroup[bi] = context.Group[li];
                // The body's bone: its own bone when it has one, else the first bone hanging off it.
                if (bone != null) {
                    // A body's own bone always wins; the first hanging bone is used only while
                    // nothing is set. For example, if bone 3 under body 2 is met first,
                    // BodyBone[2] becomes 3, and if bone 5 is body 2's own transform, it then
                    // becomes 5.
                    if (context.BodyOfTransform.TryGetValue(bone, out int own)) {
                        input.BodyBone[own] = bi;
                    } else if (input.BodyBone[li] < 0) {
                        input.BodyBone[li] = bi;
                    }
                }
            }

            bool hasLow = false;
            bool hasHigh = false;
            // The scan stops as soon as positively weighted bones on both sides have been found.
            for (int vi = 0; vi < data.BoneIndex.Length; vi++) {
                int b = data.BoneIndex[vi];
                if (b < 0 || b >= nb || data.BoneWeight[vi] <= 0f) {
                    continue;
                }
                if (input.BoneGroup[b] == 0) {
                    hasLow = true;
                } else {
                    hasHigh = true;
                }
                if (hasLow && hasHigh) {
                    break;
                }
            }
            if (!hasLow || !hasHigh) {
                // A skin weighted wholly to one side is not split but is still tracked, so Settle
                // fixes its bounds. A skin with no positive weight is not tracked.
                if (hasLow || hasHigh) {
                    smr.updateWhenOffscreen = true;
                    marker.Skins.Add(smr);
                }
                return null;
            }

            // Caps are built only when enabled in the config and the mesh has at least 60
            // vertices.
            input.Caps = DmConfig.BodyCutCaps.Value && data.VertexCount >= 60;

            SliceResult result = MeshSlicer.Slice(input);
            if (result == null || result.Mesh == null) {
                return null;
            }
            // Any misplaced vertex discards the whole result. The new mesh is destroyed, and the
            // skin keeps its original mesh while staying in Seen.
            if (result.BadVertices > 0) {
                Plugin.LogOnce("bodycut-bad-" + smr.sharedMesh.name, "Dismemberment: cutting '" + smr.sharedMesh.name + "' on " + rig.Name + " gave " + result.BadVertices + " misplaced vertices; that mesh stays whole.");
                UnityEngine.Object.Destroy(result.Mesh);
                return null;
            }

            Material[] originalMaterials = smr.sharedMaterials;
            int originalTriangles = data.Triangles.Length;

            smr.sharedMesh = result.Mesh;
            if (result.CapTriangles > 0) {
                // One material per submesh, the flesh last.
                Material[] mats = new Material[originalTriangles + 1];
                for (int mi = 0; mi < originalTriangles; mi++) {
                    mats[mi] = mi < originalMaterials.Length ? originalMaterials[mi] : (originalMaterials.Length > 0 ? originalMaterials[originalMaterials.Length - 1] : null);
                }
                Material first = originalMaterials.Length > 0 ? originalMaterials[0] : null;
                // The flesh material is chosen from the first material, and it counts as bony when
                // that material's name contains "skeleton" or "ghost".
                mats[originalTriangles] = FleshMaterial.For(first, IsBony(first));
                smr.sharedMaterials = mats;
            }
            smr.updateWhenOffscreen = true;
            marker.Meshes.Add(result.Mesh);
            marker.Skins.Add(smr);

            return result;
        }

        // -------------------------------------------------------------------
        // Teardown of the joints one side shares

        private static void IgnorePair(Rigidbody a, Rigidbody b) {
            // Inactive children are included, but only colliders attached to exactly a or exactly
            // b are paired, which leaves out colliders of child rigidbodies.
            Collider[] ca = a.GetComponentsInChildren<Collider>(true);
            Collider[] cb = b.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < ca.Length; i++) {
                for (int j = 0; j < cb.Length; j++) {
                    if (ca[i] != null && cb[j] != null && ca[i].attachedRigidbody == a && cb[j].attachedRigidbody == b) {
                        Physics.IgnoreCollision(ca[i], cb[j], true);
                    }
                }
            }
        }

        // A bone belongs to the body of its nearest ancestor that is one, else to the root body.
        private static int BodyOf(Transform bone, Dictionary<Transform, int> bodyOfTransform, int rootBody) {
            // The walk starts at the bone itself, so a bone that is a body's own transform maps to
            // that body.
            for (Transform t = bone; t != null; t = t.parent) {
                if (bodyOfTransform.TryGetValue(t, out int li)) {
                    return li;
                }
            }
            return rootBody;
        }

        private static bool IsBony(Material material) {
            if (material == null) {
                return false;
            }
            string n = material.name;
            return n.IndexOf("skeleton", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("ghost", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static Transform NearestBody(Rigidbody[] bodies, int[] group, int side, Vector3 point) {
            // Returns null when no body on the side exists.
            Transform best = null;
            float bestSq = float.MaxValue;
            for (int i = 0; i < bodies.Length; i++) {
                if (bodies[i] == null || group[i] != side) {
                    continue;
                }
                float sq = (bodies[i].position - point).sqrMagnitude;
                if (sq < bestSq) {
                    bestSq = sq;
                    best = bodies[i].transform;
                }
            }
            return best;
        }

        // -------------------------------------------------------------------
        // Settling

        internal static void Tick() {
            // Walking from the end keeps the indices still to visit valid after RemoveAt, and null
            // markers are dropped.
            if (Active.Count == 0) {
                return;
            }
            float now = Time.time;
            for (int i = Active.Count - 1; i >= 0; i--) {
                DismembermentBodyCut cut = Active[i];
                if (cut == null) {
                    Active.RemoveAt(i);
                    continue;
                }
                float age = now - cut.AppliedAt;

                if (age < LateSkinSeconds) {
                    CutLateSkins(cut);
                }

                if (!cut.Stopped) {
                    // Once Brake reports every body stopped, it is not called again for that cut.
                    cut.Stopped = Brake(cut, age);
                }

                // Settle only once the cut is quiet again, or after its time is up.
                if (cut.Settled || age < 1.0f) {
                    continue;
                }
                // Everything asleep ends the cut; the time-out also ends the cut, since a death
                // that never settles must still leave a finished mesh, not a half-cut one.
                if (!cut.Stopped || !AllAsleep(cut.Bodies)) {
                    if (age < SettleSeconds + 14.5f) {
                        continue;
                    }
                }
                // A carcass gets up to thirty seconds to come to rest unless all its bodies are held.
                if (cut.Carcass && age < CarcassSettleSeconds && !AllKinematic(cut.Bodies)) {
                    continue;
                }
                // One last pass catches skins that appeared after the early window, before their
                // bounds are fixed.
                CutLateSkins(cut);
                Settle(cut);
                Active.RemoveAt(i);
            }
        }

        // Skins that turn up after the blow are cut as they appear: during the first seconds,
        // and once more when the cut settles.
        private static void CutLateSkins(DismembermentBodyCut cut) {
            if (cut.Context == null || cut.Context.Root == null) {
                return;
            }
            SkinBuffer.Clear();
            cut.Context.Root.GetComponentsInChildren(false, SkinBuffer);
            for (int i = 0; i < SkinBuffer.Count; i++) {
                SkinnedMeshRenderer skin = SkinBuffer[i];
                if (skin == null || cut.Seen.Contains(skin)) {
                    continue;
                }
                try {
                    CutRenderer(skin, cut.Context, cut);
                } catch (Exception e) {
                    Plugin.LogOnce("bodycut-late", "Dismemberment: cutting a late skin threw (" + e.Message + ").");
                }
            }
        }

        // Each body is braked; a side may be held still during the first seconds, or once any of
        // its bodies is supported. Returns true once every body has stopped.
        private static bool Brake(DismembermentBodyCut cut, float age) {
            // During the first RollBrake.FreeSeconds, or without groups or pieces, both sides
            // count as supported. After that, a side counts as supported once any of its bodies
            // is, and each body is braked with its side's flag.
            Rigidbody[] bodies = cut.Bodies;
            if (bodies == null) {
                return true;
            }
            int[] group = cut.Context != null ? cut.Context.Group : null;
            bool[] supported = new bool[2];
            for (int side = 0; side < 2; side++) {
                if (age < RollBrake.FreeSeconds || group == null || cut.Pieces == null) {
                    supported[side] = true;
                    continue;
                }
                // A side counts as supported the instant any of its bodies is.
                for (int bi = 0; bi < bodies.Length && !supported[side]; bi++) {
                    if (bodies[bi] != null && group[bi] == side
                        && RollBrake.Supported(bodies[bi], cut.Pieces[side])) {
                        supported[side] = true;
                    }
                }
            }

            bool all = true;
            for (int i = 0; i < bodies.Length; i++) {
                if (!RollBrake.Apply(bodies[i], age, supported[group != null ? group[i] : 0])) {
                    all = false;
                }
            }
            return all;
        }

        /// <summary>
        /// Null bodies are ignored, so an empty or null array counts as all kinematic.
        /// </summary>
        private static bool AllKinematic(Rigidbody[] bodies) {
            if (bodies == null) {
                return true;
            }
            for (int i = 0; i < bodies.Length; i++) {
                if (bodies[i] != null && !bodies[i].isKinematic) {
                    return false;
                }
            }
            return true;
        }

        private static bool AllAsleep(Rigidbody[] bodies) {
            if (bodies == null) {
                return true;
            }
            for (int i = 0; i < bodies.Length; i++) {
                // Kinematic bodies are skipped.
                if (bodies[i] != null && !bodies[i].isKinematic && !bodies[i].IsSleeping()) {
                    return false;
                }
            }
            return true;
        }

        private static void Settle(DismembermentBodyCut cut) {
            cut.Settled = true;
            // A body that never slept keeps burning the solver; put it to rest.
            if (cut.Bodies != null) {
                for (int i = 0; i < cut.Bodies.Length; i++) {
                    // Each body is put to rest so that none keeps the solver busy after settling.
                    RollBrake.Rest(cut.Bodies[i]);
                }
            }

            // Each cut skin gets a box of its own over where its flesh is, measured in the bone
            // it moves with (its own transform without one), and stops updating offscreen.
            float size = cut.Context != null ? cut.Context.Rig.Size : 1f;
            for (int i = 0; i < cut.Skins.Count; i++) {
                SkinnedMeshRenderer smr = cut.Skins[i];
                if (smr == null) {
                    continue;
                }
                Transform frame = smr.rootBone != null ? smr.rootBone : smr.transform;
                Bounds wb = smr.bounds;
                // A box wider than 12 times the rig size, with a floor of 0.5, is logged. For size
                // 1.5 the limit is 18 m.
                if (wb.size.magnitude > 12f * Mathf.Max(0.5f, size)) {
                    Plugin.LogOnce("bodycut-wild-" + smr.name, "Dismemberment: the cut skin '" + smr.name + "' on " + (cut.Context != null ? cut.Context.Name : "?") + " spans " + wb.size.ToString("F1") + " m.");
                }
                Vector3 wc = wb.center;
                Vector3 wx = wb.extents;
                // All eight corners of the world box are moved into the frame so that a rotated
                // frame still encloses the whole box. The result is padded by a quarter of its
                // diagonal plus 0.1: a diagonal of 2 grows the size by 0.6.
                Bounds b = new Bounds(frame.InverseTransformPoint(wc), Vector3.zero);
                for (int corner = 0; corner < 8; corner++) {
                    Vector3 signs = new Vector3((corner & 1) == 0 ? -wx.x : wx.x, (corner & 2) == 0 ? -wx.y : wx.y, (corner & 4) == 0 ? -wx.z : wx.z);
                    b.Encapsulate(frame.InverseTransformPoint(wc + signs));
                }
                b.Expand(b.size.magnitude * 0.25f + 0.1f);
                smr.localBounds = b;
                smr.updateWhenOffscreen = false;
            }
        }

        // -------------------------------------------------------------------

        internal static void ClearAll() {
            // Markers are dropped without settling, so their skins keep updating offscreen.
            Active.Clear();
        }

        /// <summary>
        /// A cut's shared state: the rig, the root, the root-local plane, the per-body groups and
        /// lookups, and the spine entries at each end of the crossed segment.
        /// </summary>
        internal sealed class Context
        {
            internal RestRig Rig;
            internal Transform Root;
            internal Vector3 Point;
            internal Vector3 Normal;
            internal int[] Group;
            internal Dictionary<Transform, int> BodyOfTransform;
            internal Dictionary<Transform, Matrix4x4> RestOf;
            internal string Name;
            internal int SegA;
            internal int SegB;
        }
    }
}
