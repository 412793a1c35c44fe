using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dismemberment
{
    /// <summary>
    /// Child-name lookup over a ragdoll's skinned-mesh bones. Powers dm_bones
    /// too, so the list it prints is exactly what the sever resolves against.
    /// </summary>
    internal sealed class RagdollBones
    {
        private readonly Dictionary<string, Transform> byName =
            new Dictionary<string, Transform>(StringComparer.Ordinal);

        internal static RagdollBones Build(Transform root)
        {
            var b = new RagdollBones();
            // Buffer is static and shared across calls. Build is not reentrant.
            Buffer.Clear();
            // Inactive renderers are skipped here, and disabled ones by the check below.
            root.GetComponentsInChildren(false, Buffer);
            for (int i = 0; i < Buffer.Count; i++)
            {
                SkinnedMeshRenderer smr = Buffer[i];
                if (smr == null || !smr.enabled) continue;
                Transform[] bones = smr.bones;
                for (int j = 0; j < bones.Length; j++)
                {
                    Transform t = bones[j];
                    if (t == null || !t.gameObject.activeInHierarchy) continue;
                    string key = t.name;
                    // A bone shared by several renderers is recorded once. The first transform
                    // seen under a name wins, so later bones with the same name are unreachable.
                    if (!b.byName.ContainsKey(key)) b.byName[key] = t;
                }
            }
            return b;
        }

        internal Transform Find(string name)
        {
            // A null or empty name finds nothing.
            if (string.IsNullOrEmpty(name)) return null;
            if (byName.TryGetValue(name, out Transform t)) return t;
            // Case-insensitive fallback.
            foreach (var kv in byName)
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        internal int Count => byName.Count;

        private static readonly List<SkinnedMeshRenderer> Buffer = new List<SkinnedMeshRenderer>();
    }

    /// <summary>
    /// Everything one sever pass needs.
    /// </summary>
    internal sealed class SeverJob
    {
        internal Transform SourceRoot;
        internal Transform Bone;
        internal HashSet<Transform> Subtree;
        internal Transform StumpParent;     // the bone's parent; null on a living body
        internal Vector3 Velocity;
        internal Vector3 Dir;
        /// <summary>
        /// This is the sum of the limb's body masses.
        /// </summary>
        internal float Mass;
        /// <summary>
        /// This is -1 when the limb had no colliders.
        /// </summary>
        internal float Radius;
        internal PrefabInfo Info;
        internal int Seed;
        internal bool Living;
        internal bool Rebuild;
        internal Transform MaterialSource;
        /// <summary>Colliders still enabled on the body after the limb's own
        /// colliders were disabled.</summary>
        internal readonly List<Collider> Ignore = new List<Collider>();
        /// <summary>The creature's scale.</summary>
        internal float CreatureScale = 1f;
        /// <summary>The body's stable id.</summary>
        internal string SourceKey = "";
        /// <summary>The source prefab name.</summary>
        internal string SourcePrefab = "";
    }

    /// <summary>
    /// Severing a bone on a ragdoll corpse or on a living creature: the limb's
    /// subtree is taken out of the physics, a limb piece is built from it and
    /// the original bone collapses to nothing.
    /// </summary>
    internal static class RagdollSever
    {
        /// <summary>
        /// Scale the severed bone collapses to; small enough that nothing of
        /// it shows.
        /// </summary>
        private const float CollapsedScale = 0.0001f;

        /// <summary>
        /// Sever the bone on the corpse ragdoll. Call once, after Ragdoll.Setup
        /// has instantiated and scaled the clone.
        /// </summary>
        internal static HashSet<Transform> ApplyToRagdoll(
            Ragdoll ragdoll, RagdollBones bones, ZDO zdo, string boneName, bool fresh)
        {
            GameObject go = ragdoll.gameObject;
            // The marker is added before the bone is resolved. A call that returns null further
            // down still leaves the body marked, and every later call returns null.
            if (go.GetComponent<DismembermentSevered>() != null) return null;
            go.AddComponent<DismembermentSevered>();

            // A ZDO missing these keys falls back to the ragdoll's own position and forward, and
            // to seed 1.
            Vector3 point = zdo.GetVec3(RagdollHooks.KeyPoint, ragdoll.transform.position);
            Vector3 dir = zdo.GetVec3(RagdollHooks.KeyDir, ragdoll.transform.forward);
            int seed = zdo.GetInt(RagdollHooks.KeySeed, 1);
            string sourceName = zdo.GetString(RagdollHooks.KeySource, "");
            // With no source name there is no info, and the creature scale defaults to 1.
            PrefabInfo info = sourceName.Length > 0 ? CreatureTiers.Info(sourceName) : null;

            Rigidbody[] bodies = Reflect.Bodies(ragdoll);
            // If the reflected body list is unavailable, every rigidbody under the ragdoll is
            // used.
            if (bodies == null) bodies = ragdoll.GetComponentsInChildren<Rigidbody>();

            Transform bone = bones.Find(boneName);
            if (bone == null)
            {
                // A bone the row names but the ragdoll lacks must still cut
                // somewhere real: sever the nearest jointed body instead.
                bone = NearestJointedBody(bodies, point);
                Plugin.LogOnce("ragdoll-bone-" + Utils.GetPrefabName(ragdoll.gameObject) + "-" + boneName,
                    "Dismemberment: bone '" + boneName + "' not found on "
                    + Utils.GetPrefabName(ragdoll.gameObject) + "; severing the nearest body ("
                    + (bone != null ? bone.name : "none") + ") instead. Fix the RagdollBone column with dm_bones.");
            }
            // Severing the root would detach the whole body.
            if (bone == null || bone == ragdoll.transform) return null;

            var job = new SeverJob
            {
                SourceRoot = ragdoll.transform,
                Bone = bone,
                Subtree = CollectSubtree(bone),
                StumpParent = bone.parent,
                Dir = dir,
                Info = info,
                CreatureScale = info != null ? info.CreatureScale : 1f,
                Seed = seed,
                SourceKey = LimbIdentity.SourceKeyOf(zdo.m_uid),
                SourcePrefab = Utils.GetPrefabName(ragdoll.gameObject),
            };

            // Remove the joints that cross the cut, so nothing holds the limb
            // to the rest of the body.
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody b = bodies[i];
                if (b == null) continue;
                JointBuffer.Clear();
                b.GetComponents(JointBuffer);
                for (int j = 0; j < JointBuffer.Count; j++)
                {
                    Joint joint = JointBuffer[j];
                    if (joint == null) continue;
                    bool bodyInside = job.Subtree.Contains(joint.transform);
                    Rigidbody other = joint.connectedBody;
                    bool otherInside = other != null && job.Subtree.Contains(other.transform);
                    // A joint crosses the cut when exactly one of its ends is in the subtree. A
                    // joint with no connected body counts as outside, so one on a limb body is
                    // removed. Joints with both ends on the same side stay. JointBuffer is a copy,
                    // so destroying while iterating is fine.
                    if (bodyInside != otherInside)
                        UnityEngine.Object.DestroyImmediate(joint);
                }
            }

            Rigidbody parentBody = bone.GetComponent<Rigidbody>();
            if (parentBody == null) parentBody = bone.GetComponentInParent<Rigidbody>();
            // Velocity comes from the bone's own body, or else from the nearest ancestor body. It
            // is read before the limb's bodies are made kinematic below.
            job.Velocity = parentBody != null ? parentBody.linearVelocity : Vector3.zero;

            var rest = new List<Rigidbody>(bodies.Length);
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody b = bodies[i];
                if (b == null) continue;
                if (!job.Subtree.Contains(b.transform)) { rest.Add(b); continue; }
                // Mass sums only the limb's bodies. It stays 0 for a living sever.
                job.Mass += b.mass;
                b.isKinematic = true;
                b.detectCollisions = false;
            }
            // This includes inactive colliders. It is -1 when the limb has none, and Execute then
            // uses a default radius.
            job.Radius = DisableColliders(bone);
            // m_bodies must lose the limb, or the loot may spawn near it.
            if (!Reflect.SetBodies(ragdoll, rest.ToArray()))
                Plugin.LogOnce("ragdoll-bodies",
                    "Dismemberment: could not update Ragdoll.m_bodies; loot may spawn near a severed limb.");

            // ColliderBuffer is shared with DisableColliders and MoveAttachments, so the ignore
            // list must be copied out of it here, before Execute reuses it. This also has to come
            // after DisableColliders, so that Ignore holds only the body's colliders that are
            // still enabled and none of the limb's.
            ColliderBuffer.Clear();
            ragdoll.GetComponentsInChildren(false, ColliderBuffer);
            for (int i = 0; i < ColliderBuffer.Count; i++)
                if (ColliderBuffer[i] != null && ColliderBuffer[i].enabled) job.Ignore.Add(ColliderBuffer[i]);

            Execute(job, fresh);
            if (Plugin.LogEvents)
                Plugin.Event("apply " + Utils.GetPrefabName(ragdoll.gameObject) + " bone=" + bone.name
                    + " fresh=" + fresh + " subtree=" + job.Subtree.Count
                    + " bodies=" + rest.Count + "/" + bodies.Length);
            return job.Subtree;
        }

        /// <summary>
        /// Severing a creature that has no ragdoll: the limb comes off the
        /// living body.
        /// </summary>
        internal static void ApplyToLiving(Character character, PrefabInfo info, Transform liveBone, PendingSever pending)
        {
            try
            {
                if (character == null || liveBone == null) return;
                // A body is severed at most once.
                if (character.GetComponent<DismembermentSevered>() != null) return;
                // The marker goes on before anything below can throw, so a failed attempt is never
                // retried.
                character.gameObject.AddComponent<DismembermentSevered>();
                GameObject visual = character.GetVisual();
                var job = new SeverJob
                {
                    SourceRoot = visual != null ? visual.transform : character.transform,
                    Bone = liveBone,
                    Subtree = CollectSubtree(liveBone),
                    StumpParent = null,
                    Dir = pending.Dir,
                    Info = info,
                    CreatureScale = WoundMarks.CreatureScale(character),
                    Seed = pending.Seed,
                    Living = true,
                };
                ZNetView view = Reflect.NView(character);
                // Without a valid view, SourceKey stays empty.
                if (view != null && view.IsValid())
                    job.SourceKey = LimbIdentity.SourceKeyOf(view.GetZDO().m_uid);
                Rigidbody body = character.GetComponent<Rigidbody>();
                job.Velocity = body != null ? body.linearVelocity : Vector3.zero;
                // Here the colliders are only disabled. The radius comes from SurfaceLocator,
                // using the pending live-bone name.
                DisableColliders(liveBone);
                job.Radius = SurfaceLocator.RadiusFor(info, pending.LiveBone, character);
                ColliderBuffer.Clear();
                character.GetComponentsInChildren(false, ColliderBuffer);
                for (int i = 0; i < ColliderBuffer.Count; i++)
                    if (ColliderBuffer[i] != null && ColliderBuffer[i].enabled) job.Ignore.Add(ColliderBuffer[i]);

                // A living sever always runs as fresh.
                Execute(job, true);
            }
            catch (System.Exception ex)
            {
                Plugin.LogOnce("sever-living",
                    "Dismemberment: severing a living creature threw (" + ex.GetType().Name + ": " + ex.Message + ").\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Shared tail for both body kinds: build the limb piece, move the
        /// attachments onto it, collapse the bone and play the blood. The stump
        /// pops along the bone, biased toward the blow.
        /// </summary>
        private static void Execute(SeverJob job, bool fresh)
        {
            Transform bone = job.Bone;
            Vector3 point = bone.position;
            // The axis runs from the parent to the bone. It falls back to the blow direction when
            // there is no parent or the two coincide.
            Vector3 axis = bone.parent != null ? bone.position - bone.parent.position : job.Dir;
            if (axis.sqrMagnitude < 1e-8f) axis = job.Dir;
            // This is the bone's axis plus half the blow direction. For example, axis (0,1,0) and
            // Dir (1,0,0) give (0.5,1,0), which normalizes to about (0.45,0.89,0). Two unit
            // vectors weighted 1 and 0.5 cannot cancel.
            Vector3 popDir = (axis.normalized + job.Dir.normalized * 0.5f).normalized;
            // Zero happens only when Dir is zero and the axis fell back to it.
            if (popDir.sqrMagnitude < 1e-8f) popDir = Vector3.up;

            // Attachments are reparented before the bone collapses, so they keep their full world
            // pose. Moved after the collapse, they would carry the tiny scale with them.
            if (fresh && LimbProps.Build(job, out Dictionary<Transform, Transform> clones) != null && clones != null)
                MoveAttachments(bone, clones);

            // Anything still under the bone shrinks with it. When fresh is false no piece and no
            // blood are made, and only the collapse is applied.
            bone.localScale = Vector3.one * CollapsedScale;

            if (fresh)
            {
                // The fallback scales with the creature. At scale 1.5 it is 0.12.
                float radius = job.Radius > 0f ? job.Radius : 0.08f * job.CreatureScale;
                BloodFx.PlaySever(point, popDir, job.Dir, job.StumpParent, job.CreatureScale,
                    radius, IsHead(bone.name), job.Info, bone.gameObject.layer,
                    job.Seed, job.Living);
            }
        }

        private static readonly List<Joint> JointBuffer = new List<Joint>();

        private static readonly List<Collider> ColliderBuffer = new List<Collider>();
        private static readonly List<Transform> TransformBuffer = new List<Transform>();

        /// <summary>
        /// Anything attached to the limb that isn't skinned (armor, weapons)
        /// moves onto the clone of its parent in the limb piece, keeping its
        /// world pose, with its colliders disabled.
        /// </summary>
        private static void MoveAttachments(Transform bone, Dictionary<Transform, Transform> clones)
        {
            RendererBuffer.Clear();
            bone.GetComponentsInChildren(true, RendererBuffer);
            Moved.Clear();
            for (int i = 0; i < RendererBuffer.Count; i++)
            {
                Renderer r = RendererBuffer[i];
                if (r == null || r is SkinnedMeshRenderer) continue;
                Transform t = r.transform;
                if (t == bone || t.parent == null) continue;
                // A renderer whose ancestor below the bone was already moved travels with that
                // ancestor.
                if (AncestorMoved(t, bone)) continue;
                // Only renderers whose parent has a clone in the limb piece are moved. The others
                // stay on the collapsed bone.
                if (!clones.TryGetValue(t.parent, out Transform target) || target == null) continue;
                ColliderBuffer.Clear();
                t.GetComponentsInChildren(true, ColliderBuffer);
                for (int k = 0; k < ColliderBuffer.Count; k++)
                    if (ColliderBuffer[k] != null) ColliderBuffer[k].enabled = false;
                // Passing true keeps the world pose across the reparent.
                t.SetParent(target, true);
                Moved.Add(t);
            }
            // Cleared so the static set keeps no references between calls.
            Moved.Clear();
        }

        private static readonly List<Renderer> RendererBuffer = new List<Renderer>();
        private static readonly HashSet<Transform> Moved = new HashSet<Transform>();

        private static bool AncestorMoved(Transform t, Transform stop)
        {
            // Walks up from t, stopping before stop.
            while (t != null && t != stop) { if (Moved.Contains(t)) return true; t = t.parent; }
            return false;
        }

        internal static HashSet<Transform> CollectSubtree(Transform bone)
        {
            TransformBuffer.Clear();
            // The set includes the bone itself and its inactive descendants.
            bone.GetComponentsInChildren(true, TransformBuffer);
            var set = new HashSet<Transform>();
            for (int i = 0; i < TransformBuffer.Count; i++) set.Add(TransformBuffer[i]);
            return set;
        }

        /// <summary>
        /// Disable the limb's colliders and return the largest radius among
        /// them, or -1 when it has none.
        /// </summary>
        private static float DisableColliders(Transform bone)
        {
            float radius = -1f;
            ColliderBuffer.Clear();
            bone.GetComponentsInChildren(true, ColliderBuffer);
            for (int i = 0; i < ColliderBuffer.Count; i++)
            {
                Collider c = ColliderBuffer[i];
                if (c == null) continue;
                radius = Mathf.Max(radius, SurfaceLocator.ColliderRadius(c));
                c.enabled = false;
            }
            return radius;
        }

        /// <summary>
        /// The ragdoll body nearest a point, for when the named bone isn't
        /// found in this clone. Jointed bodies only.
        /// </summary>
        private static Transform NearestJointedBody(Rigidbody[] bodies, Vector3 point)
        {
            Transform best = null;
            float bestSqr = float.MaxValue;
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody b = bodies[i];
                // Bodies without a joint are skipped. The result is null when none has one, and
                // the first body wins ties.
                if (b == null || b.GetComponent<Joint>() == null) continue;
                float sqr = (b.position - point).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = b.transform; }
            }
            return best;
        }

        internal static bool IsHead(string boneName)
        {
            // This is a case-insensitive substring match on either word.
            return boneName.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0
                || boneName.IndexOf("neck", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// A sever decided at the hit, waiting for the death that carries it out.
    /// </summary>
    internal sealed class PendingSever
    {
        internal string LiveBone;
        internal string RagdollBone;
        internal string Prefab;
        internal Vector3 Point;
        internal Vector3 Dir;
        internal int Seed;
        internal float Time;
        /// <summary>A body-wide cut (spine), not a bone removal.</summary>
        internal bool Cut;
        internal Vector3 CutPoint;
        internal Vector3 CutNormal;
        internal Vector3 CutSwing;
    }

    internal static class SeverPlanner
    {
        /// <summary>
        /// How long a decision stays usable after the hit.
        /// </summary>
        private const float PendingSeconds = 3f;

        // Decisions waiting for their death, by creature instance id.
        private static readonly Dictionary<int, PendingSever> Pending = new Dictionary<int, PendingSever>();
        // When each creature's sever was committed, by instance id.
        private static readonly Dictionary<int, float> Recent = new Dictionary<int, float>();
        private static readonly List<int> Expired = new List<int>();

        // The pending sever of the death now being handled.
        internal static PendingSever Current;
        /// <summary>Severs committed this session.</summary>
        internal static int SeversThisSession;

        /// <summary>
        /// Decide at a damaging hit whether the creature is cut through or
        /// loses a limb, and queue the sever for its death.
        /// </summary>
        internal static bool TryOwnerSever(Character character, HitData hit,
            PrefabInfo info, CreatureTier tier, GateResult gate, float fracAfter)
        {
            if (!DmConfig.EnableDismemberment.Value) return false;
            if (tier != CreatureTier.Full || gate != GateResult.CutAndDismember) return false;
            // Remaining health fraction after this hit.
            if (fracAfter >= DmConfig.DismemberThreshold.Value) return false;
            if (DmConfig.NeverDismemberTamed.Value && character.IsTamed()) return false;

            float chance = DmConfig.DismemberChance.Value;
            // A chance of 1 or more always passes without drawing. For example, 0.25 passes when
            // the draw is below 0.25.
            if (chance <= 0f || (chance < 1f && UnityEngine.Random.value >= chance)) return false;

            Vector3 point = hit.m_point;
            // A zero point is treated as missing, so a hit exactly at the world origin is also
            // replaced by the center point.
            if (point == Vector3.zero) point = character.GetCenterPoint();

            // A body-wide cut wins over a limb sever when the planner finds one.
            if (BodyCutPlanner.TryPlan(character, info, hit, point, out BodyCutPlan plan))
            {
                CommitCut(character, info, point, hit.m_dir, plan, fracAfter);
                return true;
            }

            if (!TryPick(character, info, point, hit.m_damage.m_slash, null, out BoneRow row, out Transform liveBone)) return false;
            Commit(character, info, row, liveBone, point, hit.m_dir, fracAfter);
            return true;
        }

        /// <summary>
        /// The forced bone if one is given, else the table's live bone closest
        /// to the hit, weighted by the row's weight, among rows whose minimum
        /// damage the hit's slash reaches.
        /// </summary>
        internal static bool TryPick(Character character, PrefabInfo info, Vector3 point,
            float slash, string forcedBone, out BoneRow row, out Transform liveBone)
        {
            row = null;
            liveBone = null;
            WoundCarrier carrier = WoundMarks.CarrierFor(character, info, true);
            if (carrier == null) return false;
            List<BoneRow> rows = info.Rows;

            if (!string.IsNullOrEmpty(forcedBone))
            {
                for (int i = 0; rows != null && i < rows.Count; i++)
                    if (string.Equals(rows[i].LiveBone, forcedBone, StringComparison.OrdinalIgnoreCase))
                    {
                        // The table row matches case-insensitively, but the carrier is searched
                        // with the row's own spelling. A row whose bone the carrier lacks is
                        // skipped.
                        int idx = carrier.IndexOf(rows[i].LiveBone);
                        if (idx >= 0) { row = rows[i]; liveBone = carrier.Bones[idx]; return true; }
                    }
                // Forced bone not in table: synthetic row, default props.
                int k = carrier.IndexOf(forcedBone);
                if (k < 0) return false;
                // The synthetic row has no damage floor and a neutral weight.
                row = new BoneRow { Prefab = info.Name, LiveBone = forcedBone, MinDamage = 0f, Weight = 1f, RagdollBone = forcedBone };
                liveBone = carrier.Bones[k];
                return true;
            }

            float best = float.MaxValue;
            for (int i = 0; rows != null && i < rows.Count; i++)
            {
                BoneRow r = rows[i];
                // Only the slash part of the hit is tested against MinDamage.
                if (r.MinDamage > slash) continue;
                int idx = carrier.IndexOf(r.LiveBone);
                if (idx < 0) continue;
                Transform bt = carrier.Bones[idx];
                if (bt == null) continue;
                // The distance is divided by the row's weight, with the weight floored at 0.01. A
                // weight-2 row at 0.4 m scores 0.2 and beats a weight-1 row at 0.3 m. A strict <
                // keeps the earlier row on ties.
                float d = SurfaceLocator.DistanceToBone(carrier, idx, point) / Mathf.Max(r.Weight, 0.01f);
                if (d < best) { best = d; row = r; liveBone = bt; }
            }
            return row != null;
        }

        /// <summary>
        /// Queue a limb sever for the creature's death and kill it. A creature
        /// without a ragdoll loses the limb from its living body right away.
        /// </summary>
        internal static void Commit(Character character, PrefabInfo info, BoneRow row, Transform liveBone,
            Vector3 point, Vector3 dir, float fracAfter)
        {
            // A zero direction falls back to the creature's forward.
            if (dir.sqrMagnitude < 1e-6f) dir = character.transform.forward;
            var pending = new PendingSever
            {
                LiveBone = row.LiveBone,
                RagdollBone = string.IsNullOrEmpty(row.RagdollBone) ? row.LiveBone : row.RagdollBone,
                Prefab = info.Name,
                Point = point,
                Dir = dir.normalized,
                Seed = UnityEngine.Random.Range(1, int.MaxValue),
                Time = Time.time,
            };
            int sid = character.GetInstanceID();
            // A later commit on the same instance replaces an earlier pending one.
            Pending[sid] = pending;
            Recent[sid] = Time.time;
            SeversThisSession++;
            if (character.GetHealth() > 0f) character.SetHealth(0f);
            if (Plugin.LogEvents)
                Plugin.Event("sever " + info.Name + " live=" + pending.LiveBone + " ragdoll=" + pending.RagdollBone
                    + " frac=" + fracAfter.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)
                    + (info.HasRagdoll ? "" : " (no ragdoll: limb from the living body)"));
            // No ragdoll means no corpse to carry the sever out.
            if (info.RagdollResolved && !info.HasRagdoll)
                RagdollSever.ApplyToLiving(character, info, liveBone, pending);
        }

        /// <summary>
        /// The body cut from the planner, queued exactly like Commit. A
        /// separate method so limb severs and body cuts stay distinguishable
        /// in the log.
        /// </summary>
        internal static void CommitCut(Character character, PrefabInfo info, Vector3 point, Vector3 dir,
            BodyCutPlan plan, float fracAfter)
        {
            if (dir.sqrMagnitude < 1e-6f) dir = character.transform.forward;
            var pending = new PendingSever
            {
                LiveBone = "",
                RagdollBone = "",
                Prefab = info.Name,
                Point = point,
                Dir = dir.normalized,
                Seed = UnityEngine.Random.Range(1, int.MaxValue),
                Time = Time.time,
                Cut = true,
                CutPoint = plan.Point,
                CutNormal = plan.Normal,
                CutSwing = plan.Swing,
            };
            int sid = character.GetInstanceID();
            Pending[sid] = pending;
            Recent[sid] = Time.time;
            SeversThisSession++;
            if (character.GetHealth() > 0f) character.SetHealth(0f);
            if (Plugin.LogEvents)
                Plugin.Event("bodycut " + info.Name + " s=" + plan.SpineS.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                    + " tilt=" + plan.Tilt.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                    + " swing=" + plan.Source + " frac=" + fracAfter.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Start handling a creature's death: its pending sever, if any,
        /// becomes Current and leaves the queue.
        /// </summary>
        internal static void BeginDeath(Character character)
        {
            // Cleared first, so a death without a pending sever never sees the previous one.
            Current = null;
            int sid = character.GetInstanceID();
            if (!Pending.TryGetValue(sid, out PendingSever pending)) return;
            Pending.Remove(sid);
            Current = pending;
        }

        /// <summary>
        /// True if a sever was committed on this creature within the last
        /// few seconds.
        /// </summary>
        internal static bool WasSevered(Character character)
        {
            // The <= matches Prune's >: a record exactly PendingSeconds old still counts and is
            // not yet pruned.
            return Recent.TryGetValue(character.GetInstanceID(), out float severed)
                && Time.time - severed <= PendingSeconds;
        }

        /// <summary>
        /// Pending-sever records outstanding.
        /// </summary>
        internal static int PendingCount => Pending.Count;

        /// <summary>
        /// Drop records past their TTL.
        /// </summary>
        /// <param name="now">Current Time.time.</param>
        internal static void Prune(float now)
        {
            if (Pending.Count > 0)
            {
                Expired.Clear();
                foreach (var kv in Pending) if (now - kv.Value.Time > PendingSeconds) Expired.Add(kv.Key);
                // Removal happens after enumeration, because the dictionary cannot change while it
                // is enumerated. An unconsumed pending sever is dropped once it passes the window.
                for (int i = 0; i < Expired.Count; i++) Pending.Remove(Expired[i]);
            }
            if (Recent.Count > 0)
            {
                // Expired is shared between both passes, so it is cleared again here.
                Expired.Clear();
                foreach (var kv in Recent) if (now - kv.Value > PendingSeconds) Expired.Add(kv.Key);
                for (int i = 0; i < Expired.Count; i++) Recent.Remove(Expired[i]);
            }
        }

        internal static void Reset()
        {
            Pending.Clear();
            Recent.Clear();
            Current = null;
        }
    }
}
