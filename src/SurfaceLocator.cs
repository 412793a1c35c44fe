/*
 * Given a point on a creature, such as a hit, picks the bone whose segment lies closest on the
 * live pose and then a surface position and normal for a wound there. EnsureBones runs once per
 * carrier and stores the bone list, one renderer per bone, a name lookup and each bone's segment
 * end on the carrier; NearestBone, DistanceToBone and Locate all read those arrays. Locate first
 * tries TrySkin, which bakes that bone's skinned renderer and snaps to the nearest baked vertex.
 * Otherwise it pushes out from the segment by a radius from RadiusFor, which measures ragdoll
 * colliders and caches per bone in the PrefabInfo. The scratch buffers and the single bake mesh
 * are static, so every carrier and every call shares them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dismemberment
{
    /// <summary>
    /// Finds where a wound goes on the creature's skin, and which bone owns it.
    ///
    /// A wound is owned by a BONE, not an object. Bone ownership is the kinematic
    /// distance from the point to the bone's segment on the CURRENT pose, so
    /// animations cannot wander a wound between bones.
    ///
    /// Skin itself comes from the skinned renderer bound to the bone owning the
    /// point: BakeMesh gives the skinned mesh in the renderer's space, and the
    /// nearest vertex yields a true skin point and normal. Safe on broken or
    /// unreadable meshes, with a bone-offset fallback. No raycasts.
    /// </summary>
    internal static class SurfaceLocator
    {
        /// <summary>
        /// Scratch collections shared by every call; each use clears them before filling, so their
        /// contents only hold until the next call.
        /// </summary>
        private static readonly List<SkinnedMeshRenderer> SmrBuffer = new List<SkinnedMeshRenderer>();
        private static readonly List<Collider> ColliderBuffer = new List<Collider>();
        private static readonly HashSet<Renderer> Lod0 = new HashSet<Renderer>();

        /// <summary>
        /// SurfaceLift is added along the normal in both placement paths. MaxSkinDistance is
        /// compared squared (0.36), both against the renderer bounds and against the nearest baked
        /// vertex.
        /// </summary>
        private const float SurfaceLift = 0.004f;
        private const float MaxSkinDistance = 0.6f;

        /// <summary>
        /// bakeMesh is created once and rebaked in place; bakedRenderer together with bakedFrame
        /// tells which renderer's bake currently sits in BakedVertices and BakedNormals.
        /// </summary>
        private static Mesh bakeMesh;
        private static int bakedRenderer;

        internal static void EnsureBones(WoundCarrier carrier)
        {
            if (carrier.BonesBuilt)
            {
                return;
            }
            // The flag is set before any work, so every later call returns at once, even for a
            // carrier whose visual changes afterwards.
            carrier.BonesBuilt = true;

            Character character = carrier.Character;
            GameObject visual = character != null ? character.GetVisual() : null;
            // With no character or no visual, renderers are searched under the carrier's own
            // transform.
            Transform visualRoot = visual != null ? visual.transform : carrier.transform;

            // Renderers that draw the creature, LOD0 only when any of them is in LOD0:
            // LOD0 is what the player sees up close.
            SmrBuffer.Clear();
            // Passing false leaves out renderers on inactive objects.
            visualRoot.GetComponentsInChildren(false, SmrBuffer);
            Lod0.Clear();
            LODGroup lodGroup = Reflect.LodGroup(character);
            if (lodGroup != null)
            {
                LOD[] lods = lodGroup.GetLODs();
                if (lods != null && lods.Length > 0 && lods[0].renderers != null)
                {
                    Renderer[] r0 = lods[0].renderers;
                    for (int i = 0; i < r0.Length; i++)
                    {
                        if (r0[i] != null)
                        {
                            Lod0.Add(r0[i]);
                        }
                    }
                }
            }

            // When there is no LOD group, or none of the found renderers is in LOD0, anyInLod0
            // stays false and every enabled renderer is used.
            bool anyInLod0 = false;
            for (int i = 0; i < SmrBuffer.Count && Lod0.Count > 0; i++)
            {
                if (Lod0.Contains(SmrBuffer[i]))
                {
                    anyInLod0 = true;
                    break;
                }
            }

            List<Transform> bones = new List<Transform>();
            List<SkinnedMeshRenderer> skins = new List<SkinnedMeshRenderer>();
            // Bones are keyed by name. The first renderer to list a name fixes which Transform
            // that name maps to; a different Transform with the same name on a later renderer is
            // dropped.
            Dictionary<string, int> index = new Dictionary<string, int>(StringComparer.Ordinal);
            List<string> boneNames = new List<string>();

            for (int k = 0; k < SmrBuffer.Count; k++)
            {
                SkinnedMeshRenderer smr = SmrBuffer[k];
                if (smr == null || !smr.enabled || smr.sharedMesh == null)
                {
                    continue;
                }
                if (anyInLod0 && !Lod0.Contains(smr))
                {
                    continue;
                }
                Transform[] linked = smr.bones;
                int verts = smr.sharedMesh.vertexCount;
                for (int bi = 0; bi < linked.Length; bi++)
                {
                    Transform b = linked[bi];
                    if (b == null)
                    {
                        continue;
                    }
                    string boneName = b.name;
                    int existing;
                    if (index.TryGetValue(boneName, out existing))
                    {
                        // Same bone on two renderers: keep the one whose mesh has more vertices.
                        if (ReferenceEquals(bones[existing], b) && skins[existing].sharedMesh.vertexCount < verts)
                        {
                            skins[existing] = smr;
                        }
                        continue;
                    }
                    index[boneName] = bones.Count;
                    bones.Add(b);
                    skins.Add(smr);
                    boneNames.Add(boneName);
                }
            }

            // Bone SEGMENTS: bone -> first child that is itself a known bone. A point is
            // anchored to its CLOSEST SEGMENT, not to its nearest bone.
            int count = bones.Count;
            carrier.Bones = bones.ToArray();
            carrier.SkinOf = skins.ToArray();
            carrier.BoneNames = boneNames.ToArray();
            carrier.BoneIndex = index;
            carrier.SegmentEnds = new Transform[count];
            // A bone whose children include no known bone keeps a null SegmentEnds entry, and
            // ClosestOnSegment then treats it as a single point. When several children qualify,
            // the first in child order wins.
            for (int i = 0; i < count; i++)
            {
                Transform parent = carrier.Bones[i];
                for (int c = 0; c < parent.childCount; c++)
                {
                    Transform child = parent.GetChild(c);
                    int childIndex;
                    if (index.TryGetValue(child.name, out childIndex) && ReferenceEquals(carrier.Bones[childIndex], child))
                    {
                        carrier.SegmentEnds[i] = child;
                        break;
                    }
                }
            }
        }

        /// <summary>Nearest bone by kinematic SEGMENT distance. Sets closest to the point on that segment.</summary>
        internal static int NearestBone(WoundCarrier carrier, Vector3 point, out Vector3 closest)
        {
            // Returns -1, with closest left equal to point, when there are no bones or all of them
            // are destroyed. Because the comparison is strict, ties keep the lower index.
            EnsureBones(carrier);
            closest = point;
            int best = -1;
            float bestSq = float.MaxValue;
            Transform[] bones = carrier.Bones;
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] == null)
                {
                    continue;
                }
                Vector3 seg = ClosestOnSegment(carrier, i, point);
                float sq = (seg - point).sqrMagnitude;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    best = i;
                    closest = seg;
                }
            }
            return best;
        }

        /// <summary>Kinematic distance from a point to the bone's segment on the live pose.</summary>
        internal static float DistanceToBone(WoundCarrier carrier, int bone, Vector3 point)
        {
            // Expects a valid index from a carrier already built by EnsureBones, since this path
            // neither builds nor checks.
            return (ClosestOnSegment(carrier, bone, point) - point).magnitude;
        }

        /// <summary>
        /// Projects onto the segment from bone a to its end, clamping t to 0..1. With a=(0,0,0) and
        /// end=(0,1,0), the point (0.2,0.5,0) gives (0,0.5,0), while (0.2,1.5,0) gives t=1.5,
        /// clamped to (0,1,0).
        /// </summary>
        private static Vector3 ClosestOnSegment(WoundCarrier carrier, int i, Vector3 point)
        {
            Vector3 a = carrier.Bones[i].position;
            Transform end = carrier.SegmentEnds[i];
            if (end == null)
            {
                return a;
            }
            Vector3 ab = end.position - a;
            float lenSq = ab.sqrMagnitude;
            if (lenSq < 1e-8f)
            {
                return a;
            }
            float t = Mathf.Clamp01(Vector3.Dot(point - a, ab) / lenSq);
            return a + ab * t;
        }

        /// <summary>
        /// Returns false only when no bone can be found; otherwise a position is always produced,
        /// either on the skin or from the bone.
        /// </summary>
        internal static bool Locate(WoundCarrier carrier, Vector3 point, Vector3 dir, out SurfaceHit result)
        {
            result = default(SurfaceHit);
            Vector3 segClosest;
            int bone = NearestBone(carrier, point, out segClosest);
            if (bone < 0)
            {
                return false;
            }
            result.Bone = bone;

            SkinnedMeshRenderer renderer = carrier.SkinOf[bone];

            // The skin path runs only when the setting is on and the bone has a renderer. The
            // baked vertex is lifted by SurfaceLift along its normal.
            if (DmConfig.PreciseSkinPlacement.Value && renderer != null && TrySkin(renderer, point, dir, out Vector3 position, out Vector3 normal))
            {
                result.Position = position + normal * SurfaceLift;
                result.Normal = normal;
                result.OnSkin = true;
                return true;
            }

            // Fallback (unreadable / disabled mesh): project outward from the bone by its
            // measured thickness.
            float radius = RadiusFor(carrier.Info, carrier.BoneNames[bone], carrier.Character);

            // The normal is the perpendicular from the bone->child segment axis to the point.
            Vector3 limb = Vector3.zero;
            Transform segEnd = carrier.SegmentEnds[bone];
            if (segEnd != null)
            {
                limb = segEnd.position - carrier.Bones[bone].position;
                if (limb.sqrMagnitude > 1e-8f)
                {
                    limb = limb.normalized;
                }
                else
                {
                    limb = Vector3.zero;
                }
            }
            // Removing the axial part keeps the normal perpendicular even beyond a clamped end.
            // With limb (0,1,0), segClosest (0,1,0) and point (0.2,1.5,0), the difference
            // (0.2,0.5,0) becomes (0.2,0,0), so the normal is (1,0,0) and the position is
            // (radius+0.004, 1, 0).
            Vector3 normalDir = point - segClosest;
            normalDir -= limb * Vector3.Dot(normalDir, limb);
            if (normalDir.sqrMagnitude < 1e-8f)
            {
                // A point right on the axis leaves no perpendicular, so the side facing back
                // against the hit direction is used. If dir is zero as well, the normal is up.
                normalDir = -dir;
            }
            if (normalDir.sqrMagnitude < 1e-8f)
            {
                normalDir = Vector3.up;
            }
            normalDir = normalDir.normalized;

            result.Normal = normalDir;
            result.Position = segClosest + normalDir * (radius + SurfaceLift);
            result.OnSkin = false;
            return true;
        }

        /// <summary>Nearest baked skin vertex to a point, with its normal turned toward the hit.</summary>
        private static bool TrySkin(SkinnedMeshRenderer smr, Vector3 point, Vector3 dir,
            out Vector3 position, out Vector3 normal)
        {
            // These defaults are what the caller receives whenever TrySkin returns false.
            position = point;
            normal = Vector3.up;

            Mesh mesh = smr.sharedMesh;
            if (mesh == null || !mesh.isReadable)
            {
                return false;
            }
            int meshId = mesh.GetInstanceID();
            // A mesh whose bake once threw is never baked again; its wounds always use the bone
            // fallback.
            if (Unbakeable.Contains(meshId))
            {
                return false;
            }
            // The bounds test rejects far points before paying for a bake; SqrDistance is zero for
            // a point inside the bounds.
            if (smr.bounds.SqrDistance(point) > MaxSkinDistance * MaxSkinDistance)
            {
                return false;
            }

            int rendererId = smr.GetInstanceID();
            // One bake per renderer per frame.
            if (bakedRenderer != rendererId || bakedFrame != Time.frameCount)
            {
                if (bakeMesh == null)
                {
                    bakeMesh = new Mesh();
                    bakeMesh.name = "Dismemberment_Bake";
                }
                try
                {
                    smr.BakeMesh(bakeMesh);
                    bakeMesh.GetVertices(BakedVertices);
                    bakeMesh.GetNormals(BakedNormals);
                }
                catch (Exception e)
                {
                    Unbakeable.Add(meshId);
                    // Clearing bakedFrame forces the next call to rebake, because the vertex lists
                    // may hold a partial result.
                    bakedFrame = -1;
                    Plugin.LogOnce("bake-" + meshId, "Dismemberment: cannot bake skinned mesh '" + mesh.name + "' (" + e.Message + "); wounds on it are placed from the bone.");
                    return false;
                }
                bakedRenderer = rendererId;
                bakedFrame = Time.frameCount;
            }
            if (BakedVertices.Count == 0)
            {
                return false;
            }

            Transform smrTransform = smr.transform;
            Matrix4x4 world = smrTransform.localToWorldMatrix;
            float worldSq;
            // The baked vertices are in the renderer's space, so each is moved to world space
            // before measuring.
            int worldNear = NearestVertex(world, point, out worldSq);
            Matrix4x4 matrix = world;
            int near = worldNear;
            float nearSq = worldSq;

            // A scaled renderer may bake without its scale: try the unscaled transform too
            // and keep whichever lands closer.
            Vector3 lossy = smrTransform.lossyScale;
            // Each axis may differ from 1 by up to 0.001 before the unscaled try runs;
            // (1.0005,1,1) counts as unscaled and skips it.
            if (Mathf.Abs(lossy.x - 1f) > 0.001f || Mathf.Abs(lossy.y - 1f) > 0.001f || Mathf.Abs(lossy.z - 1f) > 0.001f)
            {
                Matrix4x4 unscaled = Matrix4x4.TRS(smrTransform.position, smrTransform.rotation, Vector3.one);
                float unscaledSq;
                int unscaledNear = NearestVertex(unscaled, point, out unscaledSq);
                if (unscaledSq < nearSq)
                {
                    matrix = unscaled;
                    near = unscaledNear;
                    nearSq = unscaledSq;
                }
            }

            // Even the closer of the two tries must lie within 0.6 of the point, or the bone
            // fallback takes over.
            if (near < 0 || nearSq > MaxSkinDistance * MaxSkinDistance)
            {
                return false;
            }

            position = matrix.MultiplyPoint3x4(BakedVertices[near]);
            Vector3 toPoint = point - position;
            // Baked normals are used only when there is one per vertex; otherwise the direction
            // from the vertex to the point stands in.
            if (BakedNormals.Count == BakedVertices.Count)
            {
                normal = matrix.MultiplyVector(BakedNormals[near]);
                if (normal.sqrMagnitude < 1e-10f)
                {
                    normal = toPoint;
                }
                // Face the normal toward where the hit came from.
                Vector3 facing = dir.sqrMagnitude > 1e-6f ? -dir : toPoint;
                // For a hit travelling along (0,0,1), facing is (0,0,-1). A baked normal (0,0,1)
                // gives a dot of -1, so it is flipped to face back toward the hit's origin.
                if (facing.sqrMagnitude > 1e-6f && Vector3.Dot(normal, facing) < 0f)
                {
                    normal = -normal;
                }
            }
            else
            {
                normal = toPoint;
            }
            if (normal.sqrMagnitude < 1e-10f)
            {
                normal = Vector3.up;
            }
            // MultiplyVector carries the transform's scale, so the normal is only unit length
            // after this.
            normal.Normalize();
            return true;
        }

        /// <summary>
        /// Linear scan that transforms every baked vertex under the given matrix; returns -1 with
        /// bestSq at float.MaxValue when nothing is baked.
        /// </summary>
        private static int NearestVertex(Matrix4x4 matrix, Vector3 point, out float bestSq)
        {
            bestSq = float.MaxValue;
            int best = -1;
            for (int i = 0; i < BakedVertices.Count; i++)
            {
                float sq = (matrix.MultiplyPoint3x4(BakedVertices[i]) - point).sqrMagnitude;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    best = i;
                }
            }
            return best;
        }

        // Radius estimation for points with no readable skin.
        internal static float RadiusFor(PrefabInfo info, string liveBone, Character character)
        {
            // The fallback is 0.35 times the character radius, clamped to 0.05..0.5: radius 0.5
            // gives 0.175, and radius 2 gives 0.7, clamped to 0.5. If GetRadius throws, 0.15
            // stays.
            float fallback = 0.15f;
            if (character != null)
            {
                try { fallback = Mathf.Clamp(character.GetRadius() * 0.35f, 0.05f, 0.5f); }
                catch { }
            }
            if (info == null || string.IsNullOrEmpty(liveBone))
            {
                return fallback;
            }
            // Failed measurements are cached as -1, so the collider lookup happens once per bone
            // name; those entries return the fallback, which is recomputed from the character on
            // every call.
            if (info.RadiusByBone.TryGetValue(liveBone, out float cached))
            {
                return cached > 0f ? cached : fallback;
            }

            float measured = -1f;
            Dictionary<string, Collider> colliders = RagdollColliders(info);
            if (colliders != null)
            {
                // The first row matching the live bone supplies the ragdoll name. The lookup tries
                // that name first and then the live name itself.
                string ragdollSide = liveBone;
                List<BoneRow> rows = info.Rows;
                for (int i = 0; rows != null && i < rows.Count; i++)
                {
                    if (string.Equals(rows[i].LiveBone, liveBone, StringComparison.Ordinal))
                    {
                        ragdollSide = rows[i].RagdollBone;
                        break;
                    }
                }
                Collider c;
                if (colliders.TryGetValue(ragdollSide, out c) || colliders.TryGetValue(liveBone, out c))
                {
                    measured = ColliderRadius(c);
                }
            }
            info.RadiusByBone[liveBone] = measured;
            return measured > 0f ? measured : fallback;
        }

        /// <summary>
        /// Built once per PrefabInfo and then returned from info.RagdollColliders. Inactive
        /// colliders are collected but then dropped by ActiveChain, and the first collider found
        /// for a name keeps it.
        /// </summary>
        private static Dictionary<string, Collider> RagdollColliders(PrefabInfo info)
        {
            if (info.RagdollColliders != null)
            {
                return info.RagdollColliders;
            }
            if (!info.HasRagdoll || info.RagdollPrefab == null)
            {
                return null;
            }
            var map = new Dictionary<string, Collider>(StringComparer.Ordinal);
            ColliderBuffer.Clear();
            info.RagdollPrefab.GetComponentsInChildren(true, ColliderBuffer);
            for (int i = 0; i < ColliderBuffer.Count; i++)
            {
                Collider c = ColliderBuffer[i];
                if (c == null || !ActiveChain(c.transform))
                {
                    continue;
                }
                string name = c.transform.name;
                if (name == "Collider" && c.transform.parent != null)
                {
                    // Some models put the collider INSIDE a "Collider" child;
                    // key it by the PARENT, which is the bone.
                    name = c.transform.parent.name;
                }
                if (!map.ContainsKey(name))
                {
                    map[name] = c;
                }
            }
            info.RagdollColliders = map;
            return map;
        }

        /// <summary>
        /// True only when every object from t up through all its parents has activeSelf set.
        /// </summary>
        private static bool ActiveChain(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Uses the largest absolute axis of lossyScale. A box of size (0.2,0.6,0.3) at scale
        /// (1,2,1) gives 0.1 times 2 = 0.2, and a capsule of radius 0.05 at scale 1.5 gives 0.075.
        /// Other collider types return -1, so RadiusFor falls back.
        /// </summary>
        internal static float ColliderRadius(Collider collider)
        {
            if (collider == null)
            {
                return -1f;
            }
            Vector3 ls = collider.transform.lossyScale;
            float scale = Mathf.Max(Mathf.Abs(ls.x), Mathf.Max(Mathf.Abs(ls.y), Mathf.Abs(ls.z)));
            if (collider is CapsuleCollider capsule)
            {
                return capsule.radius * scale;
            }
            if (collider is SphereCollider sphere)
            {
                return sphere.radius * scale;
            }
            if (collider is BoxCollider box)
            {
                return Mathf.Min(box.size.x, Mathf.Min(box.size.y, box.size.z)) * 0.5f * scale;
            }
            return -1f;
        }

        /// <summary>
        /// The last bake, in renderer space, shared between TrySkin and NearestVertex. bakedFrame
        /// starts at -1 so the first call always bakes, and Unbakeable holds mesh instance IDs.
        /// </summary>
        private static readonly List<Vector3> BakedVertices = new List<Vector3>(4096);
        private static readonly List<Vector3> BakedNormals = new List<Vector3>(4096);
        private static int bakedFrame = -1;
        private static readonly HashSet<int> Unbakeable = new HashSet<int>();
    }
}
