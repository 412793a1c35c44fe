using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Dismemberment
{
    // Other players' carried limbs, replicated by writing two keys onto the carrying player's
    // own ZDO and reading them from everyone's watch of it. The state is a fragment a moment
    // old, so it is eventually consistent: a late or dropped update changes what a distant
    // observer sees for a few frames and loses nothing, because the limb is still there and
    // whoever grabs it again gets a current copy.
    //
    //   dm_hold   ""            nothing
    //             "a:k1j2a"     the creature's LimbIdentity; a copy must be in the hand
    //   dm_thr    {fmt,seq,time,identity,pos,rot,vel,spin}   ONE release event
    //
    // The throw key is a RELEASE, not a baseline. One dated seq cannot be torn (one array,
    // one assignment), and carries its own identity while the hold field may already name
    // the next limb. One throw per receiving watch per seq.
    internal static class CarrySync
    {
        /// <summary>
        /// A stable hash gives every client the same key id for the same name.
        /// </summary>
        internal static readonly int KeyHold = "dm_hold".GetStableHashCode();
        internal static readonly int KeyThrow = "dm_thr".GetStableHashCode();
        private const byte ThrowFormat = 1;
        private const float PollSeconds = 0.25f;
        private const double FreshMilliseconds = 3000; // a release older than this is noise, not a throw
        /// <summary>
        /// After this many rebuilds of a lost copy, the hand stays empty until the hold changes.
        /// </summary>
        private const int MaxRebuilds = 2;

        private sealed class Carrier
        {
            internal Player Player;
            internal bool Seen;          // first reading taken; a held limb is not a new throw
            internal uint Revision;
            internal int ThrowSeq;       // last release seq acted on
            internal SeveredLimb Copy;
            /// <summary>
            /// Kept separately from Copy, so a copy destroyed elsewhere (Copy reads null) can still
            /// be recognised as lost.
            /// </summary>
            internal bool HasCopy;
            internal LimbIdentity Identity;
            internal int Rebuilds;
            internal bool Present;
            internal string Hold = "";
        }

        private static readonly List<Carrier> Carriers = new List<Carrier>();
        private static float nextPoll;
        /// <summary>
        /// Per-client counter, so the first release written is seq 1. Readers only test for a
        /// change, never for order.
        /// </summary>
        private static int throwSeq;

        internal static int CopyCount
        {
            get
            {
                int n = 0;
                for (int i = 0; i < Carriers.Count; i++)
                    if (Carriers[i].Copy != null)
                        n++;
                return n;
            }
        }

        // ----- the writer side: our own carrier's ZDO -----

        internal static void WriteHold(Player player, string identity)
        {
            try
            {
                ZDO zdo = OwnZdo(player);
                if (zdo == null)
                    return;
                // Null is written as "", which readers take to mean nothing is held.
                zdo.Set(KeyHold, identity ?? "");
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("carry-write-hold", "Dismemberment: writing dm_hold threw (" + ex.Message
                    + "); other players may not see the carried limb.");
            }
        }

        // One release, one event: identity, pose, velocity and spin in one package under the
        // next seq, so observers see what was let go of, where it went, and how fast.
        internal static void WriteThrow(Player player, string identity, Vector3 position, Quaternion rotation,
            Vector3 velocity, Vector3 spin)
        {
            try
            {
                ZDO zdo = OwnZdo(player);
                if (zdo == null)
                    return;
                ZPackage p = new ZPackage();
                p.Write(ThrowFormat);
                p.Write(++throwSeq);
                p.Write(NowMilliseconds());
                p.Write(identity ?? "");
                p.Write(position);
                p.Write(rotation);
                p.Write(velocity);
                p.Write(spin);
                // The whole release is set as one array, so a reader never sees a mix of two
                // releases.
                zdo.Set(KeyThrow, p.GetArray());
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("carry-write-throw", "Dismemberment: writing dm_thr threw (" + ex.Message + "); other players may not see the throw.");
            }
        }

        private static ZDO OwnZdo(Player player)
        {
            ZNetView view = Reflect.NView(player);
            // Only the owner writes its ZDO. Others get null and skip the write.
            if (view == null || !view.IsValid() || !view.IsOwner())
                return null;
            return view.GetZDO();
        }

        // ----- the reader side: the local copy of every other player -----

        internal static void Tick()
        {
            // Throttled to four polls a second, while posing in LateTick still runs every frame.
            if (Time.time < nextPoll)
                return;
            nextPoll = Time.time + PollSeconds;
            try
            {
                // Turning carrying off drops every remote copy and starts over when it is turned
                // back on.
                if (!LimbCarry.Enabled)
                {
                    if (Carriers.Count > 0) Reset();
                    return;
                }
                // Mark and sweep: a carrier no longer among the players stays unmarked and is
                // removed below.
                for (int i = 0; i < Carriers.Count; i++)
                    Carriers[i].Present = false;

                List<Player> players = Player.GetAllPlayers();
                Player local = Player.m_localPlayer;
                for (int i = 0; i < players.Count; i++)
                {
                    Player player = players[i];
                    // The local player's own carry is not read back from its ZDO here.
                    if (player == null || player == local)
                        continue;
                    Carrier carrier = Find(player);
                    if (carrier == null)
                    {
                        carrier = new Carrier { Player = player };
                        Carriers.Add(carrier);
                    }
                    carrier.Present = true;
                    Poll(carrier);
                }
                // Runs in reverse so RemoveAt does not skip the next entry.
                for (int i = Carriers.Count - 1; i >= 0; i--)
                {
                    if (Carriers[i].Present)
                        continue;
                    RemoveCopy(Carriers[i], "player gone");
                    Carriers.RemoveAt(i);
                }
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("carry-sync", "Dismemberment: reading other players' carried limbs threw ("
                    + ex.GetType().Name + ": " + ex.Message + ").\n" + ex.StackTrace);
            }
        }

        // After vanilla has moved the carrier's hand for the frame.
        internal static void LateTick()
        {
            if (Carriers.Count == 0)
                return;
            float dt = Time.deltaTime;
            for (int i = 0; i < Carriers.Count; i++)
            {
                Carrier carrier = Carriers[i];
                // Identity is needed for the hold mode. A carrier without a copy is not posed.
                if (carrier.Copy == null || carrier.Player == null || carrier.Identity == null)
                    continue;
                try
                {
                    CarryPose.Apply(carrier.Copy, carrier.Player, carrier.Identity.TwoHanded, dt);
                }
                catch (Exception ex)
                {
                    Plugin.LogOnce("carry-pose-remote", "Dismemberment: posing another player's limb threw (" + ex.Message + ").");
                }
            }
        }

        private static Carrier Find(Player player)
        {
            for (int i = 0; i < Carriers.Count; i++)
                if (Carriers[i].Player == player)
                    return Carriers[i];
            return null;
        }

        private static void Poll(Carrier carrier)
        {
            ZNetView view = Reflect.NView(carrier.Player);
            // Readers need a valid view but not ownership.
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null)
                return;

            // We are showing a limb but it has gone. Rebuild from the identity, up to a bounded
            // number of times; past that the hand reads empty until the next change.
            if (carrier.HasCopy && carrier.Copy == null)
                Recover(carrier);

            // No field has been written since we last acted: nothing can have changed. DataRevision
            // moves only when some field is set, so a carrier standing still, holding a limb,
            // costs next to nothing per poll. The first poll for a carrier always takes the full
            // path, because that is what adopts a limb he was already holding.
            if (carrier.Seen && zdo.DataRevision == carrier.Revision)
                return;
            // The revision is taken before reading, so a write landing after this poll is picked
            // up by the next one.
            carrier.Revision = zdo.DataRevision;

            string hold = zdo.GetString(KeyHold, "");
            ReleaseEvent release;
            // A missing, empty, wrong-format or truncated array counts as no release.
            bool hasRelease = TryRead(zdo.GetByteArray(KeyThrow, null), out release);

            if (!carrier.Seen)
            {
                // First reading: baseline the sequence too, so a carrier whose watch is set up
                // mid-hold is not thrown the limb he is already holding.
                carrier.Seen = true;
                carrier.ThrowSeq = hasRelease ? release.Seq : 0;
            }
            else if (hasRelease && release.Seq != carrier.ThrowSeq)
            {
                // A new release: launch the remembered limb or rebuild the named one, then
                // pick the hold. seq alone drives this; "" beside it means nothing is held.
                carrier.ThrowSeq = release.Seq;
                // A stale release still advances ThrowSeq, so it is consumed without launching
                // anything.
                if (Fresh(release.Time))
                    Launch(carrier, release);
            }

            // Checked after the release, so a throw followed by a new hold in the same poll
            // launches the old copy first and then takes up the new limb.
            if (!string.Equals(hold, carrier.Hold, StringComparison.Ordinal))
            {
                carrier.Hold = hold;
                ApplyHold(carrier);
            }
        }

        // A release reaching this watch: hand the remembered copy to the local physics pass
        // with the carrier's own pose and velocity when it is the limb the release names;
        // otherwise take the matching limb from the world, or rebuild it.
        private static void Launch(Carrier carrier, ReleaseEvent release)
        {
            LimbIdentity thrown = LimbIdentity.Parse(release.Identity);
            if (thrown == null)
                return;

            SeveredLimb limb;
            string from;
            // A copy already in the hand is only reused when its key matches the released limb.
            if (carrier.Copy != null && carrier.Identity != null && carrier.Identity.Key == thrown.Key)
            {
                limb = carrier.Copy;
                carrier.Copy = null;
                carrier.HasCopy = false;
                carrier.Identity = null;
                carrier.Hold = ""; // the hand is empty now: a hold naming this limb again takes it back
                from = "hand";
            }
            else if ((limb = TakeOwnCopy(thrown)) != null)
                from = "own";
            else
            {
                limb = LimbProps.Rebuild(thrown);
                from = "rebuilt";
            }
            if (limb == null)
                return;

            LimbProps.Give(limb, release.Position, release.Rotation, release.Velocity, release.Spin);
            if (Plugin.LogEvents)
                Plugin.Event("remote-release player=" + carrier.Player.GetPlayerName()
                    + " " + limb.DisplayName + " key=" + thrown.Key + " copy=" + from
                    + " speed=" + release.Velocity.magnitude.ToString("0.0", CultureInfo.InvariantCulture));
        }

        private static void ApplyHold(Carrier carrier)
        {
            LimbIdentity id = carrier.Hold.Length > 0 ? LimbIdentity.Parse(carrier.Hold) : null;
            // A copy is dropped when the hold is empty, unparseable, or names a different limb.
            if (carrier.HasCopy && (id == null || carrier.Identity == null || carrier.Identity.Key != id.Key))
                RemoveCopy(carrier, "hands empty");
            if (id == null || carrier.HasCopy)
                return;

            SeveredLimb limb = TakeOwnCopy(id);
            string from = limb != null ? "own" : "rebuilt";
            if (limb == null)
                limb = LimbProps.Rebuild(id);
            if (limb == null)
                return;

            // If the copy cannot be attached to the hand, it is destroyed so it does not lie loose
            // in the world.
            if (!Hold(carrier, limb, id))
            {
                UnityEngine.Object.Destroy(limb.gameObject);
                return;
            }
            // Only a successful hold resets the rebuild budget.
            carrier.Rebuilds = 0;
            if (Plugin.LogEvents)
                Plugin.Event("remote-hold player=" + carrier.Player.GetPlayerName()
                    + " " + limb.DisplayName + " key=" + id.Key + " copy=" + from
                    + " hands=" + (id.TwoHanded ? 2 : 1));
        }

        // Stand a limb in a remote carrier's hand, in their own hold mode, adopted like ours.
        private static bool Hold(Carrier carrier, SeveredLimb limb, LimbIdentity id)
        {
            LimbProps.PrepareForHand(limb);
            if (!CarryPose.Attach(limb, carrier.Player))
                return false;
            carrier.Copy = limb;
            carrier.HasCopy = true;
            carrier.Identity = id;
            return true;
        }

        // The copy of this limb already in the world, taken out of the way so that carrying
        // it here, or throwing it, cannot put a duplicate body on the ground. A limb still tied
        // to a remain that cannot be untied is replaced by a rebuild. Null for a world we
        // cannot match.
        private static SeveredLimb TakeOwnCopy(LimbIdentity id)
        {
            if (!id.Matchable)
                return null;
            SeveredLimb found = LimbProps.FindWorldLimb(id.Key);
            if (found == null)
                return null;
            bool tied;
            LimbProps.Detach(found.gameObject, out tied);
            if (tied && !Compat.UntieFromDeadRemain(found.gameObject))
            {
                SeveredLimb rebuilt = LimbProps.Rebuild(id);
                // The found limb is destroyed after the rebuild, so only one body of this limb
                // remains.
                UnityEngine.Object.Destroy(found.gameObject);
                return rebuilt;
            }
            return found;
        }

        private static void Recover(Carrier carrier)
        {
            // Clearing HasCopy means one loss triggers at most one rebuild attempt. A failed
            // attempt leaves the hand empty.
            carrier.HasCopy = false;
            LimbIdentity id = carrier.Identity;
            carrier.Identity = null;
            if (id == null || carrier.Rebuilds >= MaxRebuilds)
                return;
            carrier.Rebuilds++;
            SeveredLimb limb = LimbProps.Rebuild(id);
            if (limb == null)
                return;
            if (!Hold(carrier, limb, id))
                UnityEngine.Object.Destroy(limb.gameObject);
        }

        private static void RemoveCopy(Carrier carrier, string reason)
        {
            bool had = carrier.Copy != null;
            if (had)
                UnityEngine.Object.Destroy(carrier.Copy.gameObject);
            carrier.Copy = null;
            carrier.HasCopy = false;
            carrier.Identity = null;
            if (had && Plugin.LogEvents)
                Plugin.Event("remote-clear reason=" + reason);
        }

        private static bool TryRead(byte[] data, out ReleaseEvent release)
        {
            release = default(ReleaseEvent);
            if (data == null || data.Length == 0)
                return false;
            try
            {
                ZPackage p = new ZPackage(data);
                // A different format byte is ignored rather than misread.
                if (p.ReadByte() != ThrowFormat)
                    return false;
                release.Seq = p.ReadInt();
                release.Time = p.ReadLong();
                release.Identity = p.ReadString();
                release.Position = p.ReadVector3();
                release.Rotation = p.ReadQuaternion();
                release.Velocity = p.ReadVector3();
                release.Spin = p.ReadVector3();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static long NowMilliseconds()
        {
            // Without a network instance the time is 0, and Fresh rejects that.
            return ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000) : 0;
        }

        // True when the release is recent enough to be a throw, by network time, allowing
        // a little skew either way.
        private static bool Fresh(long time)
        {
            if (ZNet.instance == null || time <= 0)
                return false;
            // At a network time of 1000 s, a release stamped 998,500 ms is 1,500 ms old and counts
            // as fresh.
            double age = ZNet.instance.GetTimeSeconds() * 1000 - time;
            return age < FreshMilliseconds && age > -FreshMilliseconds;
        }

        internal static void Reset()
        {
            // Deliberately does not touch this client's own dm_hold / dm_thr.
            for (int i = 0; i < Carriers.Count; i++)
                if (Carriers[i].Copy != null)
                    UnityEngine.Object.Destroy(Carriers[i].Copy.gameObject);
            Carriers.Clear();
            // Zeroing nextPoll makes the next Tick poll at once.
            nextPoll = 0f;
        }

        private struct ReleaseEvent
        {
            internal int Seq;
            internal long Time;
            internal string Identity;
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal Vector3 Velocity;
            internal Vector3 Spin;
        }
    }
}
