using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Dismemberment
{
    /// <summary>
    /// Records what each humanoid's right hand is doing while it is in an attack, so that when that
    /// attack kills something, the wound can be cut ALONG the blade's path instead of through the
    /// middle of the body.
    ///
    /// m_rightItemInstance is the equipped weapon model. The blade axis runs from the weapon
    /// trail's base to its tip, or, when the weapon has no trail, along the item's own forward.
    /// The tip's position this frame minus its position in an earlier frame gives its velocity.
    ///
    /// A swing moves the blade across its own axis; motion mostly along the axis is a thrust and
    /// yields no cut direction.
    /// </summary>
    internal static class SwingTracker
    {
        const int Samples = 6;
        const float Range = 50f;
        const float MaxAge = 0.35f;

        sealed class Track
        {
            internal Humanoid Owner;
            internal GameObject Item;
            internal Transform Base;
            internal Transform Tip;
            internal bool AlongForward;
            internal int Count;
            internal int Head;
            internal float LastSeen;

            internal readonly Vector3[] TipAt = new Vector3[Samples];
            internal readonly Vector3[] BaseAt = new Vector3[Samples];
            internal readonly float[] TimeAt = new float[Samples];
        }

        static readonly Dictionary<int, Track> Tracks = new Dictionary<int, Track>();
        /// <summary>
        /// Keys are gathered first because a Dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        static readonly List<int> Stale = new List<int>();

        // FieldRefAccess throws when the field does not exist, and a throw from a static
        // initializer would break the whole class for good. A missing field is logged once and
        // leaves the accessor null, which switches tracking off.
        static AccessTools.FieldRef<T, F> Field<T, F>(string name) where T : class
        {
            try
            {
                return AccessTools.FieldRefAccess<T, F>(name);
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("swing-field-" + name,
                               "Dismemberment: " + typeof(T).Name + "." + name + " not found (" + ex.Message + "); " +
                               "body cuts slant at random instead of following the swing.");
                return null;
            }
        }

        static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightItem =
            Field<VisEquipment, GameObject>("m_rightItemInstance");
        static readonly AccessTools.FieldRef<MeleeWeaponTrail, Transform> TrailBase =
            Field<MeleeWeaponTrail, Transform>("_base");
        static readonly AccessTools.FieldRef<MeleeWeaponTrail, Transform> TrailTip =
            Field<MeleeWeaponTrail, Transform>("_tip");

        internal static void Tick()
        {
            if (!DmConfig.BodyCuts.Value || RightItem == null || TrailBase == null || TrailTip == null)
            {
                return;
            }
            Camera cam = Utils.GetMainCamera();
            if (cam == null)
            {
                return;
            }
            Vector3 camPos = cam.transform.position;
            float now = Time.time;

            List<Character> chars = Character.GetAllCharacters();
            for (int i = 0; i < chars.Count; i++)
            {
                Humanoid humanoid = chars[i] as Humanoid;
                // Comparing squared distances avoids a square root: only humanoids within 50 units
                // of the camera are sampled.
                if (humanoid == null || !humanoid.InAttack() || (humanoid.transform.position - camPos).sqrMagnitude > Range * Range)
                {
                    continue;
                }
                Sample(humanoid, now);
            }

            if (Tracks.Count == 0)
            {
                return;
            }
            // A tracked humanoid that vanished or stopped attacking must not keep its last sample
            // alive forever.
            Stale.Clear();
            foreach (KeyValuePair<int, Track> kv in Tracks)
            {
                // Owner == null also catches a destroyed Unity object. Two seconds without a
                // sample drops the track.
                if (kv.Value.Owner == null || now - kv.Value.LastSeen > 2f)
                {
                    Stale.Add(kv.Key);
                }
            }
            for (int i = 0; i < Stale.Count; i++)
            {
                Tracks.Remove(Stale[i]);
            }
        }

        static void Sample(Humanoid humanoid, float now)
        {
            int key = humanoid.GetInstanceID();
            VisEquipment visEq = humanoid.GetComponent<VisEquipment>();
            GameObject rightItem = visEq != null ? RightItem(visEq) : null;

            Track track;
            if (!Tracks.TryGetValue(key, out track))
            {
                // Only a humanoid holding an item gets a new track. An existing track stays, and
                // Record skips it while Base or Tip is null.
                if (rightItem == null)
                {
                    return;
                }
                track = new Track { Owner = humanoid };
                Tracks[key] = track;
            }
            track.LastSeen = now;

            // A weapon change clears the count, so no velocity is taken between samples of two
            // different items.
            if (rightItem != track.Item)
            {
                track.Item = rightItem;
                track.Base = null;
                track.Tip = null;
                track.AlongForward = false;
                track.Count = 0;

                // Inactive children are included, so a trail object that is switched off can still
                // supply its joints.
                MeleeWeaponTrail trail = rightItem != null ? rightItem.GetComponentInChildren<MeleeWeaponTrail>(true) : null;
                if (trail != null)
                {
                    track.Base = TrailBase(trail);
                    track.Tip = TrailTip(trail);
                }
                if (track.Base == null || track.Tip == null)
                {
                    // No trail joints: use the equipped item's own transform and its local FORWARD
                    // as the blade axis.
                    if (rightItem != null)
                    {
                        track.Base = rightItem.transform;
                        track.Tip = rightItem.transform;
                        track.AlongForward = true;
                    }
                }
            }
            Record(track, now);
        }

        // The blade axis's tip point this frame: a real blade whose two trail joints were found, or
        // a point one unit along the item's forward.
        static Vector3 TipOf(Track track)
        {
            if (!track.AlongForward)
            {
                return track.Tip.position;
            }
            // In this mode Base and Tip are the same transform. The blade vector is then the unit
            // forward.
            return track.Base.position + track.Base.forward;
        }

        static void Record(Track track, float now)
        {
            if (track.Base == null || track.Tip == null)
            {
                return;
            }
            Vector3 tip = TipOf(track);
            // Compared against the newest sample only. A tip that moved less than 0.0001 units
            // since then is treated as the same pose.
            if (track.Count > 0 && (tip - track.TipAt[track.Head]).sqrMagnitude < 1e-8f)
            {
                return; // animator did not advance; sampling it again invents a velocity
            }
            // The ring advances before writing, so Head always indexes the newest sample. With six
            // slots, the seventh sample overwrites the oldest.
            track.Head = (track.Head + 1) % Samples;
            track.TipAt[track.Head] = tip;
            track.BaseAt[track.Head] = track.Base.position;
            track.TimeAt[track.Head] = now;
            if (track.Count < Samples)
            {
                track.Count++;
            }
            track.LastSeen = now;
        }

        /// <summary>
        /// The attacker's swing right now: motion = the fastest tip velocity among the newest three
        /// sample pairs; blade = the blade axis (blade or item-forward) at that sample.
        /// </summary>
        internal static bool TryGet(Character attacker, out Vector3 motion, out Vector3 blade)
        {
            motion = Vector3.zero;
            blade = Vector3.zero;
            Track track;
            if (attacker == null || !Tracks.TryGetValue(attacker.GetInstanceID(), out track))
            {
                return false;
            }
            float now = Time.time;
            // Make sure the latest pose is in the ring: the killing blow may land before this
            // frame's sample was recorded.
            if (track.Owner != null && track.Base != null && track.Tip != null)
            {
                // The small offset keeps this sample's time later than one already recorded at
                // this frame's time. A pose that has not moved is dropped by Record.
                Record(track, now + 0.0001f);
            }
            if (track.Count < 2)
            {
                return false;
            }
            // The newest sample must be fresh, and so must the older end of each pair used, or a
            // difference could span two separate attacks.
            if (now - track.TimeAt[track.Head] > MaxAge)
            {
                return false;
            }
            float best = 0f;
            // k + 1 < Count keeps "under" on a slot that holds a recorded sample. k < 3 limits the
            // search to the newest three pairs.
            for (int k = 0; k + 1 < track.Count && k < 3; k++)
            {
                // Adding Samples keeps the index non-negative, because C# % keeps the sign of a
                // negative left operand. With Head = 0 and k = 1, top is 5 and under is 4.
                int top = (track.Head - k + Samples) % Samples;
                int under = (top - 1 + Samples) % Samples;
                // Going further back only reaches older samples, so the first stale pair ends the
                // search.
                if (now - track.TimeAt[under] > MaxAge)
                {
                    break;
                }
                // The floor stops samples recorded almost together from producing a huge velocity.
                // Two samples 0.0001 s apart are divided by 0.001.
                float dt = Mathf.Max(0.001f, track.TimeAt[top] - track.TimeAt[under]);
                Vector3 v = (track.TipAt[top] - track.TipAt[under]) / dt;
                if (v.sqrMagnitude > best)
                {
                    best = v.sqrMagnitude;
                    motion = v;
                    blade = track.TipAt[top] - track.BaseAt[top];
                }
            }
            // best is a squared speed, so this rejects tip speeds of 1 unit/s or less and blades
            // shorter than 0.01 units.
            if (best <= 1f || blade.sqrMagnitude <= 0.0001f)
            {
                return false;
            }
            // A cutting swing moves across the blade; motion mostly along it is a thrust.
            return Mathf.Abs(Vector3.Dot(motion.normalized, blade.normalized)) < 0.8f;
        }

        internal static int TrackCount => Tracks.Count;

        internal static void ClearAll()
        {
            Tracks.Clear();
        }
    }
}
