/*
 * Exercises severed limbs from end to end. Each test drives the game through Game.Run, which takes
 * console-style commands such as spawn, dm_sever, wait, look and press and returns the text they
 * produced. The tests then check that text along with the limb's parent, position, physics and
 * removal. SeverArm is the usual starting point. Tests that change DmConfig values or the Dead
 * Remain fields put them back in finally blocks, so later tests start from the same settings. Peer
 * tests act as another player by writing CarrySync keys into that player's ZDO and waiting for
 * this client to read them.
 */
using System;
using System.Globalization;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TheDeadRemain
{
    // The Dead Remain's API as that mod gives it: a severed limb is tied to its carcass, untied when picked up.
    public static class DeadRemainApi
    {
        /// <summary>
        /// Present gates the whole API: while it is false, TieToCarcassOf refuses, Untie returns
        /// false and IsLocalPlayerDragging is false. Tests set Present and Dragging directly, then
        /// read TiedLimb, TiedTo and Untied to see which calls the plugin made.
        /// </summary>
        internal static bool Present;
        internal static GameObject TiedLimb, TiedTo, Untied;
        internal static bool Dragging;

        /// <summary>
        /// Records the pair only when Present, and the return value tells the caller whether the
        /// tie took.
        /// </summary>
        public static bool TieToCarcassOf(GameObject limb, GameObject body)
        {
            if (!Present)
                return false;
            TiedLimb = limb;
            TiedTo = body;
            return true;
        }

        /// <summary>
        /// Untied is recorded on every call, even when the API is not present, so a test can see
        /// the call was made. The result is true only for the limb most recently tied.
        /// </summary>
        public static bool Untie(GameObject limb)
        {
            Untied = limb;
            return Present && limb == TiedLimb;
        }

        public static bool IsLocalPlayerDragging()
        {
            return Present && Dragging;
        }
    }
}

namespace Dismemberment.Tests
{
    // Severed limbs lying in the world, picked up, carried, thrown; other players' limbs.
    public class CarryTests : GameTest
    {
        /// <summary>
        /// Hashes of the animator's float and int stance parameters. While a limb is carried, the
        /// pickup test expects 5 in both.
        /// </summary>
        private static readonly int Statef = ZSyncAnimation.GetHash("statef");
        private static readonly int Statei = ZSyncAnimation.GetHash("statei");

        // A Draugr close enough that its flung arm lands within dm_pickup's 5 m; the arm lying at rest.
        private static SeveredLimb SeverArm()
        {
            // The 6 s wait lets the flung arm land and settle, so each test that starts here
            // begins with OnTheGround true. The limb is looked up as Dismemberment_Limb_LeftArm.
            Game.Run("spawn Draugr 1.5", "dm_sever LeftArm", "wait 6");
            return Game.Spawned<SeveredLimb>("Dismemberment_Limb_LeftArm");
        }

        private static bool OnTheGround(SeveredLimb limb)
        {
            // Resting means the collider's lowest point is under 0.05 in height and the body has
            // been made kinematic, so physics no longer moves it.
            return limb.Collider.bounds.min.y < 0.05f && limb.Body.isKinematic;
        }

        private static Transform RightHand(Player player)
        {
            return player.GetVisEquipment().m_rightHand;
        }

        // A release as a carrier's client writes it into dm_thr.
        private static byte[] Release(byte format, int seq, double ageSeconds, string identity, Vector3 at, Vector3 velocity)
        {
            // Field order is format byte, seq, timestamp in milliseconds, identity text, position,
            // rotation, velocity and a final zero vector. The peer tests vary format, seq and age
            // to check what the reader accepts.
            var p = new ZPackage();
            p.Write(format);
            p.Write(seq);
            // The stamp is taken as now minus the age. For example, at 12.5 s with age 0 it is
            // 12500; with age 5 it is 7500, which the release test expects to be ignored as too
            // old.
            p.Write((long)((ZNet.instance.GetTimeSeconds() - ageSeconds) * 1000));
            p.Write(identity);
            p.Write(at);
            p.Write(Quaternion.identity);
            p.Write(velocity);
            p.Write(Vector3.zero);
            return p.GetArray();
        }

        [Fact]
        public void SeveredLimbsFallComeToRestAndShrinkAwayAfterTheirLifetime()
        {
            SeveredLimb limb = SeverArm();
            Assert.NotNull(limb);
            Assert.True(OnTheGround(limb));
            Assert.Equal(LayerMask.NameToLayer("item"), limb.Collider.gameObject.layer);
            Assert.Contains("limbs 1,", Game.Run("dm_status"));

            // The lifetime is saved and restored in finally so the short value set below does not
            // carry over into other tests.
            float lifetime = DmConfig.SeveredLimbLifetimeSeconds.Value;
            try
            {
                // The arm has already lain about 6 s since SeverArm, so a 5 s lifetime is already
                // past. Within 0.5 s it has started shrinking, and after 1 s more it is gone.
                Game.Run("set SeveredLimbLifetimeSeconds 5", "wait 0.5");
                Assert.True(limb != null && limb.transform.localScale.x < 0.9f);
                Game.Run("wait 1");
                // Unity's equality operator reports a destroyed object as equal to null, so this
                // checks that the limb was removed.
                Assert.True(limb == null);
            }
            finally
            {
                DmConfig.SeveredLimbLifetimeSeconds.Value = lifetime;
            }
        }

        [Fact]
        public void LimbsPastMaxSeveredLimbsOrLimbDespawnDistanceAreRemoved()
        {
            int max = DmConfig.MaxSeveredLimbs.Value;
            float distance = DmConfig.LimbDespawnDistance.Value;
            try
            {
                // With a cap of one, severing the second arm below has to remove the first.
                Game.Run("set MaxSeveredLimbs 1");
                SeveredLimb first = SeverArm();
                Game.Run("spawn Draugr 1.5", "dm_sever RightArm", "wait 1");
                Assert.True(first == null);
                Assert.NotNull(Game.Spawned<SeveredLimb>("Dismemberment_Limb_RightArm"));

                // The cap is raised to 12 so that only distance can remove anything. The Draugr 30
                // away leaves an arm beyond the 20 set next, while the near right arm stays.
                Game.Run("set MaxSeveredLimbs 12", "spawn Draugr 30", "dm_sever LeftArm", "wait 1");
                SeveredLimb far = Game.Spawned<SeveredLimb>("Dismemberment_Limb_LeftArm");
                Assert.NotNull(far);
                Game.Run("set LimbDespawnDistance 20", "wait 0.1");
                Assert.True(far == null);
                Assert.NotNull(Game.Spawned<SeveredLimb>("Dismemberment_Limb_RightArm"));
            }
            finally
            {
                DmConfig.MaxSeveredLimbs.Value = max;
                DmConfig.LimbDespawnDistance.Value = distance;
            }
        }

        [Fact]
        public void ARestingLimbFallsAgainWhenWhatHeldItUpIsGone()
        {
            // The box spans 0.4 to 0.6 in height on the piece layer, so the arm comes to rest on
            // it above 0.55. Destroying the box has to make the arm fall again, logged as
            // limb-fall.
            var deck = new GameObject("Deck") { layer = LayerMask.NameToLayer("piece") };
            var box = deck.AddComponent<BoxCollider>();
            box.size = new Vector3(20f, 0.2f, 20f);
            box.center = new Vector3(0f, 0.5f, 0f);
            try
            {
                SeveredLimb limb = SeverArm();
                Assert.True(limb.Collider.bounds.min.y > 0.55f);
                Object.Destroy(deck);
                string log = Game.Run("wait 4");
                Assert.Contains("[dm] limb-fall Severed arm of Draugr", log);
                Assert.True(OnTheGround(limb));
            }
            finally
            {
                // This also removes the deck when an assertion failed before the Destroy in the
                // try block.
                if (deck != null)
                    Object.Destroy(deck);
            }
        }

        [Fact]
        public void DmPickupHangsTheLimbFromTheRightHandInTheCarryStance()
        {
            SeveredLimb limb = SeverArm();
            Player player = Game.Player;
            var anim = player.GetComponent<ZSyncAnimation>();

            string said = Game.Run("dm_pickup");
            Assert.Contains("Picking up Severed arm of Draugr (key " + limb.Key + ").", said);
            Game.Run("wait 0.5");
            Assert.Same(RightHand(player), limb.transform.parent);
            // The limb hangs from the hand, more than 0.3 below it.
            Assert.True(limb.transform.position.y < RightHand(player).position.y - 0.3f);

            Assert.Equal(5f, anim.GetFloat(Statef));
            Assert.Equal(5, anim.GetInt(Statei));
            anim.SetFloat(Statef, 0f); // the game sets the stance of its own hand items
            anim.SetInt(Statei, 0);
            // The stance reads 5 again right after the game-style writes, so the carry keeps its
            // stance in place against them.
            Assert.Equal(5f, anim.GetFloat(Statef));
            Assert.Equal(5, anim.GetInt(Statei));
            Assert.Contains("Carrying: Severed arm of Draugr (holding, right hand", Game.Run("dm_status"));
        }

        [Fact]
        public void DmDropPutsTheLimbDownAndEndsTheStance()
        {
            SeveredLimb limb = SeverArm();
            // Dropping with nothing carried is answered and changes nothing.
            Assert.Contains("You carry nothing.", Game.Run("dm_drop"));

            Game.Run("dm_pickup", "wait 0.5");
            string said = Game.Run("dm_drop");
            Assert.Contains("Dropped.", said);
            Assert.Contains("[dm] drop Severed arm of Draugr key=" + limb.Key + " reason=command", said);
            // The 3 s wait lets the dropped limb land. After that it has no parent, is at rest,
            // counts as a world limb again, and the stance float is back to 0.
            Game.Run("wait 3");
            Assert.Null(limb.transform.parent);
            Assert.True(OnTheGround(limb));
            Assert.True(LimbProps.IsWorldLimb(limb.gameObject));
            Assert.Equal(0f, Game.Player.GetComponent<ZSyncAnimation>().GetFloat(Statef));
            Assert.Contains("You carry nothing.", Game.Run("dm_drop"));
        }

        [Fact]
        public void DmThrowLetsGoAtTheGesturesImpactAtThrowSpeedAndTheLimbLands()
        {
            SeveredLimb limb = SeverArm();
            Game.Run("dm_pickup", "wait 0.5");
            Vector3 from = limb.transform.position;

            // At 0.4 s into the throw gesture the limb is still in the hand. By 0.6 s it has been
            // let go and logged.
            Assert.Contains("Throwing.", Game.Run("dm_throw", "wait 0.4"));
            Assert.Same(RightHand(Game.Player), limb.transform.parent);
            string log = Game.Run("wait 0.2");
            // The expected speed is ThrowSpeed divided by the square root of the limb's mass,
            // formatted to one decimal place. For example, 10 and a mass of 4 give 5.0.
            string speed = (DmConfig.ThrowSpeed.Value / Mathf.Sqrt(limb.Mass)).ToString("0.0", CultureInfo.InvariantCulture);
            Assert.Contains("[dm] throw Severed arm of Draugr key=" + limb.Key + " speed=" + speed, log);
            Assert.Null(limb.transform.parent);

            Game.Run("wait 4");
            Assert.True(OnTheGround(limb));
            Assert.True(Vector3.Distance(limb.transform.position, from) > 1f);
            Assert.True(LimbProps.IsWorldLimb(limb.gameObject));
        }

        [Fact]
        public void UsePickUpKeyHideEquipAndAttackCarryDropAndThrow()
        {
            SeveredLimb limb = SeverArm();
            try
            {
                // The hover text names the Use key, shown here as E, next to Pick up.
                Assert.Contains("Severed arm of Draugr [<color=yellow><b>E</b></color>] Pick up", Game.Run("look Limb"));
                Assert.Contains("[dm] pickup Severed arm of Draugr key=" + limb.Key + " via=use", Game.Run("press Use"));
                // Hiding the hands ends the carry with reason show hands. The P key then picks up
                // with via=key, and equipping a one-handed weapon drops with reason equip.
                Assert.Contains("reason=show hands", Game.Run("wait 0.5", "press Hide"));

                Game.Run("wait 2");
                Assert.Contains("via=key", Game.Run("look Limb", "press P"));
                Assert.Contains("reason=equip", Game.Run("wait 0.5", "equip OneHandedWeapon"));

                Game.Run("wait 2", "look Limb", "press Use", "wait 0.5");
                Assert.True(LimbCarry.IsCarrying);
                // Attack while carrying starts a throw, logging throw-start and then throw within
                // 0.6 s.
                string log = Game.Run("press Attack", "wait 0.6");
                Assert.Contains("[dm] throw-start Severed arm of Draugr", log);
                Assert.Contains("[dm] throw Severed arm of Draugr", log);

                Game.Run("wait 3", "look Limb", "press Use", "wait 0.5");
                // Pressing Use while looking at the ground drops the limb with reason use.
                Assert.Contains("reason=use", Game.Run("look Ground", "press Use"));
                Assert.False(LimbCarry.IsCarrying);
            }
            finally
            {
                // Unequips the weapon equipped above, so later tests start bare-handed.
                Game.Player.EquipItem(null, false);
            }
        }

        [Fact]
        public void IsLocalPlayerCarryingFollowsTheCarry()
        {
            SeverArm();
            Assert.False(DismembermentApi.IsLocalPlayerCarrying());
            Game.Run("dm_pickup");
            Assert.True(DismembermentApi.IsLocalPlayerCarrying());
            Game.Run("wait 0.5", "dm_throw");
            // Carrying is still reported right after dm_throw, because the limb only leaves the
            // hand partway through the gesture, as the throw test shows.
            Assert.True(DismembermentApi.IsLocalPlayerCarrying());
            Game.Run("wait 0.6");
            Assert.False(DismembermentApi.IsLocalPlayerCarrying());
        }

        [Fact]
        public void PickUpIsRefusedWithCarryingOffWhileBusyAndForALimbNotLyingInTheWorld()
        {
            SeverArm();
            Game.Run("spawn Draugr 1.5", "dm_sever RightArm", "wait 6");

            bool carrying = DmConfig.EnableCarrying.Value;
            try
            {
                Game.Run("set EnableCarrying false");
                // The refusal names the config section and key that turn carrying off. Pressing
                // Use shows no Pick up prompt and logs the refusal.
                Assert.Contains("Refused: carrying is off (8 - Carrying, EnableCarrying).", Game.Run("dm_pickup"));
                string looked = Game.Run("look Limb", "press Use");
                Assert.Contains("Looking at Dismemberment_Limb", looked);
                Assert.DoesNotContain("Pick up", looked);
                Assert.Contains("[dm] pickup-refused carrying is off", looked);
            }
            finally
            {
                DmConfig.EnableCarrying.Value = carrying;
            }

            Assert.Contains("Picking up", Game.Run("dm_pickup"));
            // A second pickup during the reach is refused, and so is a throw before the limb is in
            // hand.
            Assert.Contains("Refused: busy reaching.", Game.Run("dm_pickup"));
            Assert.Contains("Not now: still picking it up, or already throwing.", Game.Run("dm_throw"));
            Game.Run("wait 0.5");
            SeveredLimb held = RightHand(Game.Player).GetComponentInChildren<SeveredLimb>();
            // Calling PickUp directly on the limb already in hand fails, and LastRefusal holds the
            // reason text.
            Assert.False(LimbCarry.PickUp(Game.Player, held, false, "use"));
            Assert.Equal("that limb is not lying in the world", LimbCarry.LastRefusal);
            Game.Run("dm_throw");
            // During the throw gesture a new pickup is refused as busy throwing.
            Assert.Contains("Refused: busy throwing.", Game.Run("dm_pickup"));
        }

        [Fact]
        public void LimbIdentityTextRoundTripsAndRejectsWhatItCannotRead()
        {
            var id = new LimbIdentity { SourceKey = "1:42", Bone = "LeftArm", RagdollPrefab = "Draugr_ragdoll", CreaturePrefab = "Draugr", Scale = 1.25f, Flags = LimbIdentity.FlagTwoHanded };
            string text = id.Format();
            // The text is version, source key, bone, ragdoll prefab, creature prefab, scale and
            // flags, joined by bars. The two-handed flag gives the final 1.
            Assert.Equal("1|1:42|LeftArm|Draugr_ragdoll|Draugr|1.25|1", text);
            LimbIdentity back = LimbIdentity.Parse(text);
            Assert.Equal(id.Key, back.Key);
            Assert.Equal("Draugr_ragdoll", back.RagdollPrefab);
            Assert.Equal("Draugr", back.CreaturePrefab);
            Assert.Equal(1.25f, back.Scale);
            Assert.True(back.TwoHanded);

            // Parse rejects version 2, an empty bone and too few fields. A scale of 500 or a
            // non-number falls back to 1 instead of failing the whole parse.
            Assert.Null(LimbIdentity.Parse("2|1:42|LeftArm|Draugr_ragdoll|Draugr|1|0"));
            Assert.Null(LimbIdentity.Parse("1|1:42||Draugr_ragdoll|Draugr|1|0"));
            Assert.Null(LimbIdentity.Parse("1|1:42|LeftArm"));
            Assert.Equal(1f, LimbIdentity.Parse("1|1:42|LeftArm|Draugr_ragdoll|Draugr|500|0").Scale);
            Assert.Equal(1f, LimbIdentity.Parse("1|1:42|LeftArm|Draugr_ragdoll|Draugr|x|0").Scale);

            // Source keys are user id and id joined by a colon. An empty key, a missing user id, a
            // negative id and a key with no colon are all rejected.
            Assert.True(LimbIdentity.TryParseSource("7:42", out ZDOID zdoid));
            Assert.Equal(new ZDOID(7L, 42u), zdoid);
            Assert.Equal("7:42", LimbIdentity.SourceKeyOf(zdoid));
            Assert.False(LimbIdentity.TryParseSource("", out _));
            Assert.False(LimbIdentity.TryParseSource(":42", out _));
            Assert.False(LimbIdentity.TryParseSource("7:-1", out _));
            Assert.False(LimbIdentity.TryParseSource("7", out _));
        }

        [Fact]
        public void APeerPlayersHoldShowsItsLimbInItsHandAndItsReleaseReplaysTheThrow()
        {
            SeveredLimb limb = SeverArm();
            // The peer stands 3 m along x. Writing its hold key with this limb's identity makes
            // this client move its own limb object into the peer's right hand, logged as copy=own.
            Player peer = Game.Session.World.AddPeerPlayer(new Vector3(3f, 0f, 0f));
            ZDO zdo = peer.GetComponent<ZNetView>().GetZDO();
            string identity = LimbIdentity.Of(limb, false).Format();

            zdo.Set(CarrySync.KeyHold, identity);
            string log = Game.Run("wait 0.5");
            Assert.Contains("[dm] remote-hold player=Peer Severed arm of Draugr key=" + limb.Key + " copy=own hands=1", log);
            Assert.Same(RightHand(peer), limb.transform.parent);
            Assert.Contains("other players' limbs shown 1", Game.Run("dm_status"));

            zdo.Set(CarrySync.KeyHold, "");
            // The velocity (-4, 1, 0) has length √17 ≈ 4.12, logged as speed=4.1. Thrown toward -x
            // from x=3, the limb comes to rest below x=2.
            zdo.Set(CarrySync.KeyThrow, Release(1, 1, 0, identity, limb.transform.position, new Vector3(-4f, 1f, 0f)));
            log = Game.Run("wait 0.5");
            Assert.Contains("[dm] remote-release player=Peer Severed arm of Draugr key=" + limb.Key + " copy=hand speed=4.1", log);
            Assert.Null(limb.transform.parent);
            Game.Run("wait 4");
            Assert.True(OnTheGround(limb));
            Assert.True(limb.transform.position.x < 2f);
            Assert.True(LimbProps.IsWorldLimb(limb.gameObject));

            // Dropped and picked up again between two reads: the limb is back in its hand.
            zdo.Set(CarrySync.KeyHold, identity);
            Game.Run("wait 0.5");
            zdo.Set(CarrySync.KeyHold, "");
            // Between two reads, the hold is cleared, release seq 2 is written and the hold is set
            // again. The hold that is current at the read wins, so the limb ends up back in the
            // peer's hand.
            zdo.Set(CarrySync.KeyThrow, Release(1, 2, 0, identity, limb.transform.position, Vector3.zero));
            zdo.Set(CarrySync.KeyHold, identity);
            Game.Run("wait 0.5");
            Assert.Same(RightHand(peer), limb.transform.parent);
        }

        [Fact]
        public void APeersReleaseIsActedOnOncePerSeqAndOnlyWhenFreshAndReadable()
        {
            Player peer = Game.Session.World.AddPeerPlayer(new Vector3(3f, 0f, 0f));
            ZDO zdo = peer.GetComponent<ZNetView>().GetZDO();
            const string identity = "1|9:999|RightArm|Draugr_ragdoll|Draugr|1|0"; // a limb this client never saw
            var at = new Vector3(3f, 1.5f, 1f);

            // Already there when this client first sees the player: an old throw, not a new one.
            zdo.Set(CarrySync.KeyThrow, Release(1, 1, 0, identity, at, Vector3.zero));
            Assert.DoesNotContain("remote-release", Game.Run("wait 0.5"));

            // Seq 2 is new and fresh. Because this client never saw limb 9:999, it is rebuilt from
            // the identity text, giving key 9:999|RightArm and one limb in all.
            zdo.Set(CarrySync.KeyThrow, Release(1, 2, 0, identity, at, Vector3.zero));
            Assert.Contains("[dm] remote-release player=Peer Severed arm of Draugr key=9:999|RightArm copy=rebuilt", Game.Run("wait 0.5"));
            Assert.Equal(1, LimbProps.Count);

            zdo.Set(CarrySync.KeyHold, ""); // another key written: the same seq is not a new throw
            Assert.DoesNotContain("remote-release", Game.Run("wait 0.5"));
            zdo.Set(CarrySync.KeyThrow, Release(1, 3, 5, identity, at, Vector3.zero)); // 5 s old
            Assert.DoesNotContain("remote-release", Game.Run("wait 0.5"));
            zdo.Set(CarrySync.KeyThrow, Release(2, 4, 0, identity, at, Vector3.zero)); // a format this build cannot read
            Assert.DoesNotContain("remote-release", Game.Run("wait 0.5"));
            zdo.Set(CarrySync.KeyThrow, new byte[] { 1, 5 }); // cut short
            Assert.DoesNotContain("remote-release", Game.Run("wait 0.5"));
            Assert.Equal(1, LimbProps.Count);

            zdo.Set(CarrySync.KeyThrow, Release(1, 6, 0, identity, at, Vector3.zero));
            Assert.Contains("key=9:999|RightArm copy=own", Game.Run("wait 0.5")); // the same limb again, no duplicate
            Assert.Equal(1, LimbProps.Count);
        }

        [Fact]
        public void WithTheDeadRemainALimbIsTiedToItsCarcassAndUntiedWhenPickedUp()
        {
            // Registering the mod's GUID lets Compat.Detect report The Dead Remain as loaded, and
            // Present switches its API on.
            Chainloader.RegisterLoaded(Compat.DeadRemainGuid);
            TheDeadRemain.DeadRemainApi.Present = true;
            try
            {
                Compat.Detect();
                Assert.True(Compat.DeadRemainLoaded);
                SeveredLimb limb = SeverArm();
                Assert.Same(limb.gameObject, TheDeadRemain.DeadRemainApi.TiedLimb);
                // The limb has to be tied to the body that carries the Ragdoll component.
                Assert.NotNull(TheDeadRemain.DeadRemainApi.TiedTo.GetComponent<global::Ragdoll>());

                TheDeadRemain.DeadRemainApi.Dragging = true;
                string said = Game.Run("dm_pickup");
                // While the player drags a carcass, dm_pickup refuses, both with a message to let
                // go and with a Refused line.
                Assert.Contains("Let go of the body first", said);
                Assert.Contains("Refused: dragging a carcass (The Dead Remain).", said);

                TheDeadRemain.DeadRemainApi.Dragging = false;
                said = Game.Run("dm_pickup");
                Assert.Contains("[dm] pickup Severed arm of Draugr key=" + limb.Key + " via=command hands=1", said);
                // The pickup logs tied=True, reuses the same limb rather than a rebuilt one, and
                // unties it through the API.
                Assert.Contains("tied=True", said);
                Assert.DoesNotContain("rebuilt", said);
                Assert.Same(limb.gameObject, TheDeadRemain.DeadRemainApi.Untied);
            }
            finally
            {
                // Every API field, the registered GUID and the detection result are reset so later
                // tests run without the compat.
                TheDeadRemain.DeadRemainApi.Present = false;
                TheDeadRemain.DeadRemainApi.Dragging = false;
                TheDeadRemain.DeadRemainApi.TiedLimb = TheDeadRemain.DeadRemainApi.TiedTo = TheDeadRemain.DeadRemainApi.Untied = null;
                Chainloader.PluginInfos.Remove(Compat.DeadRemainGuid);
                Compat.Detect();
            }
        }
    }
}
