using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dismemberment
{
    internal sealed class WoundSnapshot
    {
        internal string Prefab;
        internal Vector3 Position;
        internal float Time;
        /// <summary>
        /// Zero means unbound. Once bound, Find matches it only against this ragdoll's id.
        /// </summary>
        internal int RagdollId;
        /// <summary>
        /// Set by Apply. Find skips used snapshots, so one snapshot dresses at most one ragdoll.
        /// </summary>
        internal bool Used;

        internal readonly List<WoundRecord> Wounds = new List<WoundRecord>();
    }

    internal static class CorpseWounds
    {
        // How long a snapshot waits for its ragdoll, how long a ragdoll waits for its
        // snapshot, and how far apart the two may be.
        private const float SnapshotSeconds = 3.0f;
        private const float WaitSeconds = 1.0f;
        private const float MatchDistance = 2.0f;

        private static readonly List<WoundSnapshot> Snapshots = new List<WoundSnapshot>();
        private static readonly List<Waiting> WaitingRagdolls = new List<Waiting>();

        /// <summary>
        /// The snapshot from the latest death call, if it produced one. BindCurrent ties it to the
        /// ragdoll that follows.
        /// </summary>
        internal static WoundSnapshot Current;
        // Diagnostic surface: how many snapshots are currently held.
        internal static int SnapshotCount { get { return Snapshots.Count; } }

        internal static void SnapshotOnDeath(Character character)
        {
            // Cleared first, so a death with no carrier or no wounds cannot hand the previous
            // death's snapshot to BindCurrent.
            Current = null;
            WoundCarrier carrier = WoundMarks.CarrierFor(character, null, false);
            if (carrier == null)
                return;

            // If something else snapshots this corpse later (a drag can happen after the
            // ragdoll already exists), it must not apply the same wounds a second time.
            carrier.SnapshotTaken = true;
            Current = Take(carrier);
        }

        // Called when a carrier is destroyed: a snapshot is taken from it, and a ragdoll
        // already waiting for one gets its wounds right away.
        internal static void OnCarrierDestroyed(WoundCarrier carrier)
        {
            // Enabled is checked for null first, because this can run before the settings exist.
            if (DmConfig.Enabled == null || !DmConfig.Enabled.Value || !DmConfig.KeepWoundsOnCorpse.Value)
                return;
            if (ZNet.instance == null)
                return;
            // Marked even when Take returns null, so FromDyingCarrier never looks at this carrier
            // again.
            carrier.SnapshotTaken = true;
            WoundSnapshot taken = Take(carrier);
            if (taken != null)
                MatchWaiting(taken);
        }

        private static WoundSnapshot Take(WoundCarrier carrier)
        {
            // No wounds, or no prefab record, means no snapshot and nothing added to the list.
            if (carrier == null || carrier.Wounds.Count == 0 || carrier.Info == null)
                return null;

            WoundSnapshot snapshot = new WoundSnapshot
            {
                Prefab = carrier.Info.Name,
                Position = carrier.transform.position,
                Time = Time.time
            };
            for (int i = 0; i < carrier.Wounds.Count; i++)
            {
                WoundQuad quad = carrier.Wounds[i];
                if (quad == null || string.IsNullOrEmpty(quad.BoneName))
                    continue;
                snapshot.Wounds.Add(new WoundRecord
                {
                    Bone = quad.BoneName,
                    Offset = quad.Offset,
                    Rotation = quad.Rotation,
                    Tier = quad.Tier,
                    Variant = quad.Variant,
                    Length = quad.Length,
                    Width = quad.Width
                });
            }
            // Every quad lacked a bone name, so nothing could be placed again. Such a snapshot is
            // not kept.
            if (snapshot.Wounds.Count == 0)
                return null;

            Snapshots.Add(snapshot);

            return snapshot;
        }

        internal static void BindCurrent(Ragdoll ragdoll)
        {
            if (Current != null && ragdoll != null)
                Current.RagdollId = ragdoll.GetInstanceID();
        }

        // ---------------------------------------------------------------- ragdoll side

        internal static void OnRagdollStart(Ragdoll ragdoll, RagdollBones bones, HashSet<Transform> severed, bool owner)
        {
            // Cheap exit: with no snapshots and no live carriers nothing could match.
            if (Snapshots.Count == 0 && WoundMarks.CarrierCount == 0)
                return;

            string ragdollName = Utils.GetPrefabName(ragdoll.gameObject);
            Vector3 position = ragdoll.transform.position;

            // A stored snapshot is tried before a dying carrier, so a wound set is never taken
            // twice for one corpse.
            WoundSnapshot snapshot = Find(ragdoll.GetInstanceID(), ragdollName, position);
            if (snapshot == null)
                snapshot = FromDyingCarrier(ragdollName, position);

            if (snapshot != null)
            {
                Apply(ragdoll, bones, snapshot, severed);
                return;
            }

            // Another player's corpse: its death came through their client and this
            // snapshot is theirs. Wait for it. The timeout is what keeps the list
            // from filling with corpses nobody will tell us about.
            if (owner)
                return;
            // At most 32 ragdolls wait. The oldest is dropped to make room.
            if (WaitingRagdolls.Count >= 32)
                WaitingRagdolls.RemoveAt(0);
            WaitingRagdolls.Add(new Waiting
            {
                Ragdoll = ragdoll,
                RagdollName = ragdollName,
                Bones = bones,
                Severed = severed,
                Time = Time.time
            });
        }

        private static WoundSnapshot Find(int ragdollId, string ragdollName, Vector3 position)
        {
            WoundSnapshot match = null;
            // Squared, to compare with sqrMagnitude: 2 m gives 4. Scanning newest to oldest with
            // <=, an equal distance leaves the older snapshot chosen.
            float best = MatchDistance * MatchDistance;
            float now = Time.time;

            for (int i = Snapshots.Count - 1; i >= 0; i--)
            {
                WoundSnapshot snapshot = Snapshots[i];
                if (snapshot.Used)
                    continue;

                if (snapshot.RagdollId != 0)
                {
                    // A bound snapshot ignores age, prefab and distance. It fits its own ragdoll
                    // or none.
                    if (snapshot.RagdollId == ragdollId)
                        return snapshot;
                    continue;
                }

                // Unbound snapshots only match within 3 s of being taken.
                if (now - snapshot.Time > SnapshotSeconds)
                    continue;
                if (!DiesInto(snapshot.Prefab, ragdollName))
                    continue;

                float d = (snapshot.Position - position).sqrMagnitude;
                if (d <= best)
                {
                    best = d;
                    match = snapshot;
                }
            }

            return match;
        }

        // When no snapshot exists yet, the snapshot is taken from the dying carrier instead,
        // which still holds its marks - and SnapshotTaken then keeps a late death call from
        // taking a second one.
        private static WoundSnapshot FromDyingCarrier(string ragdollName, Vector3 position)
        {
            List<WoundCarrier> carriers = WoundMarks.AllCarriers;
            for (int i = 0; i < carriers.Count; i++)
            {
                WoundCarrier carrier = carriers[i];
                if (carrier == null || carrier.SnapshotTaken || carrier.Character == null || carrier.Info == null)
                    continue;
                if (!string.Equals(carrier.Info.RagdollName, ragdollName, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Same 2 m limit, squared, as Find.
                if ((carrier.transform.position - position).sqrMagnitude > MatchDistance * MatchDistance)
                    continue;
                // A carrier whose character is still above zero is alive - wounding a
                // standing creature's corpse is not what this is for.
                if (carrier.Character.GetHealth() > 0f)
                    continue;

                // Marked before Take, so a later death or destroy call on this carrier does not
                // snapshot it again.
                carrier.SnapshotTaken = true;
                return Take(carrier);
            }
            return null;
        }

        private static bool DiesInto(string prefab, string ragdollName)
        {
            PrefabInfo info = CreatureTiers.Info(prefab);
            return info != null && info.HasRagdoll
                && string.Equals(info.RagdollName, ragdollName, StringComparison.OrdinalIgnoreCase);
        }

        private static void MatchWaiting(WoundSnapshot snapshot)
        {
            for (int i = WaitingRagdolls.Count - 1; i >= 0; i--)
            {
                Waiting waiting = WaitingRagdolls[i];
                if (waiting.Ragdoll == null)
                {
                    WaitingRagdolls.RemoveAt(i);
                    continue;
                }
                if (!DiesInto(snapshot.Prefab, waiting.RagdollName))
                    continue;
                if ((waiting.Ragdoll.transform.position - snapshot.Position).sqrMagnitude > MatchDistance * MatchDistance)
                    continue;

                WaitingRagdolls.RemoveAt(i);
                Apply(waiting.Ragdoll, waiting.Bones, snapshot, waiting.Severed);
                // Only one waiting ragdoll takes a snapshot. Ragdolls that waited less long are
                // tried first.
                return;
            }
        }

        private static void Apply(Ragdoll ragdoll, RagdollBones bones, WoundSnapshot snapshot, HashSet<Transform> severed)
        {
            // Marked used before the rig check, so a skipped snapshot is not offered to another
            // ragdoll.
            snapshot.Used = true;

            PrefabInfo info = CreatureTiers.Info(snapshot.Prefab);
            // Prefabs listed as having a different corpse rig get no corpse wounds at all.
            if (info.CorpseRigDiffers)
                return;

            if (bones == null)
                bones = RagdollBones.Build(ragdoll.transform);

            // The setting is clamped to 1–24. With 30 wounds and a cap of 24, first is 6 and
            // wounds 6–29 are drawn.
            int cap = Mathf.Clamp(DmConfig.MaxWoundsPerCreature.Value, 1, 24);
            // Oldest dropped: the wounds just taken on the killing drag are the point of
            // severing, so they survive even when a creature beats the configured count.
            int first = Mathf.Max(0, snapshot.Wounds.Count - cap);

            int applied = 0;
            for (int i = first; i < snapshot.Wounds.Count; i++)
            {
                WoundRecord record = snapshot.Wounds[i];
                Transform bone = bones.Find(record.Bone);
                if (bone == null)
                    continue;
                // The snapshot describes the whole creature, but a piece carved off earlier
                // is its own object now: do not draw a gash over a hollow where a limb was.
                if (severed != null && severed.Contains(bone))
                    continue;

                WoundMarks.CreateOnBone(bone, record.Offset, record.Rotation, record.Length, record.Width, record.Tier, record.Variant, info);
                applied++;
            }

            if (Plugin.LogEvents)
                Plugin.Event("corpse " + snapshot.Prefab + " -> " + Utils.GetPrefabName(ragdoll.gameObject)
                    + " wounds=" + applied + "/" + snapshot.Wounds.Count);
        }

        internal static void Tick()
        {
            if (WaitingRagdolls.Count == 0)
                return;
            float now = Time.time;
            for (int i = WaitingRagdolls.Count - 1; i >= 0; i--)
            {
                Waiting waiting = WaitingRagdolls[i];
                // A ragdoll waits at most 1 s, or less if it is destroyed, for a snapshot from
                // OnCarrierDestroyed.
                if (waiting.Ragdoll == null || now - waiting.Time > WaitSeconds)
                    WaitingRagdolls.RemoveAt(i);
            }
        }

        internal static void Prune(float now)
        {
            for (int i = Snapshots.Count - 1; i >= 0; i--)
            {
                // Age alone decides, so bound snapshots go too after 3 s.
                if (now - Snapshots[i].Time > SnapshotSeconds)
                    Snapshots.RemoveAt(i);
            }
        }

        /// <summary>
        /// Clears snapshots, waiting ragdolls and the current snapshot together, so nothing carries
        /// over.
        /// </summary>
        internal static void Reset()
        {
            Snapshots.Clear();
            WaitingRagdolls.Clear();
            Current = null;
        }

        private sealed class Waiting
        {
            internal Ragdoll Ragdoll;
            internal string RagdollName;
            internal RagdollBones Bones;
            internal HashSet<Transform> Severed;
            internal float Time;
        }
    }
}
