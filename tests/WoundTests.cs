/*
 * These tests drive the wound system in two ways. Console-style commands go through Game.Run,
 * which returns the printed text, and the tests match that text or inspect the spawned components.
 * WoundGate, CreatureTiers and DismembermentApi are also called directly with hand-built HitData.
 * Tests that change shared config values put them back, so later tests run with the defaults.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Dismemberment.Tests
{
    public class WoundTests : GameTest
    {
        [Fact]
        public void BonesDumpsTierRagdollSkinRowsAndRagdollBodies()
        {
            // dm_bones prints the prefab's tier and ragdoll name, then counts of live skin bones
            // and bone-table rows, with bracketed tags per bone.
            string text = Game.Run("spawn Draugr", "dm_bones");
            Assert.Contains("Prefab Draugr, tier Full, ragdoll Draugr_ragdoll", text);
            Assert.Contains("Live skin bones (15)", text);
            Assert.Contains("Bone-table rows (5)", text);
            Assert.Contains("Head [RB] [C] [J]", text);
            // Carriage returns are removed so the line ending matches on any platform; the
            // trailing newline proves the Hips row stops after [C] and carries no [J] tag.
            Assert.Contains("Hips [RB] [C]\n", text.Replace("\r", ""));
        }

        [Fact]
        public void WoundCommandAddsAMark()
        {
            string text = Game.Run("spawn Draugr", "dm_wound deep random");
            Assert.Contains("Added a deep cut to Draugr.", text);
            // Assert.Single requires exactly one wound on the carrier, so the command adds one
            // mark and no more.
            Assert.Single(Game.Spawned<WoundCarrier>("Draugr").Wounds);
        }

        [Fact]
        public void OwnerHitsLeaveACutThenADeepCutOnTheSkin()
        {
            // A 10-damage hit is expected to log a Cut placed on the skin, and the later 50-damage
            // hit a DeepCut, both via the owner path.
            Assert.Matches("wound Draugr Cut bone=\\w+ skin path=owner", Game.Run("spawn Draugr", "hit 10"));
            Assert.Matches("wound Draugr DeepCut bone=\\w+ skin path=owner", Game.Run("hit 50"));
            Assert.Equal(2, Game.Spawned<WoundCarrier>("Draugr").Wounds.Count);
        }

        [Fact]
        public void UnreadableMeshPlacesTheWoundFromTheBone()
        {
            // For Troll the placement word is "estimated" rather than "skin", while the owner path
            // stays the same.
            Assert.Matches("wound Troll Cut bone=\\w+ estimated path=owner", Game.Run("spawn Troll", "hit 10"));
        }

        [Fact]
        public void AttackerWoundsACreatureAnotherPeerOwns()
        {
            // The creature is spawned for another peer, so the expected log shows path=attacker
            // and any placement word.
            string text = Game.Run("spawn Draugr 3 peer", "hit 10");
            Assert.Matches("wound Draugr Cut bone=\\w+ \\w+ path=attacker", text);
            // Health remains 100 after the hit, so the wound is logged on this side without the
            // damage being applied here.
            Assert.Equal(100f, Game.Spawned<Character>("Draugr").GetHealth());
        }

        [Fact]
        public void WoundsMoveToTheCorpseBones()
        {
            // Both chances are set to 0 so that only plain wounds come from these hits.
            Game.Run("set BodyCutChance 0", "set DismemberChance 0", "spawn Draugr", "hit 10", "hit 20");
            string text = Game.Run("hit 90", "wait 0.5");
            // Defaults are restored before any assertion runs, so a failing assertion cannot leave
            // later tests with zero chances.
            Game.Run("set BodyCutChance " + DmConfig.BodyCutChance.DefaultValue, "set DismemberChance " + DmConfig.DismemberChance.DefaultValue);
            // The backreference \1 needs both counts to be equal: wounds=2/2 matches, but 2/3 does
            // not.
            Assert.Matches("corpse Draugr -> Draugr_ragdoll wounds=([1-9])/\\1", text);
            global::Ragdoll corpse = Game.Spawned<global::Ragdoll>("Draugr_ragdoll");
            Assert.True(corpse.GetComponentsInChildren<Transform>().Count(t => t.name == "Dismemberment_Wound") >= 2);
            Assert.Contains("corpse wounds made", Game.Run("dm_status"));
        }

        [Fact]
        public void ApiOwnsWoundsForSlashingHitsOnAffectedCreaturesOnly()
        {
            Game.Run("spawn Draugr");
            Character draugr = Game.Spawned<Character>("Draugr");
            Assert.True(DismembermentApi.OwnsWoundsFor(draugr, Game.SwordHit(draugr, 10f)));
            Assert.False(DismembermentApi.OwnsWoundsFor(Game.Player, Game.SwordHit(Game.Player, 10f)));
            // The club hit deals only blunt damage and the Clubs skill, so it is rejected.
            HitData club = Game.SwordHit(draugr, 0f, Skills.SkillType.Clubs);
            club.m_damage.m_blunt = 20f;
            Assert.False(DismembermentApi.OwnsWoundsFor(draugr, club));
            // This is a Draugr instance renamed to Skeleton, so the rejection depends on the name
            // alone.
            Character skeleton = Object.Instantiate(Game.Session.World.Prefab("Draugr")).GetComponent<Character>();
            skeleton.name = "Skeleton(Clone)";
            Assert.False(DismembermentApi.OwnsWoundsFor(skeleton, Game.SwordHit(skeleton, 10f)));
        }

        [Fact]
        public void WoundGateJudgesPlayerSkillsSlashDominanceAndCreatureAttackers()
        {
            Game.Run("spawn Draugr", "spawn Charred_Melee 6");
            Character target = Game.Spawned<Character>("Draugr");
            Character attacker = Game.Spawned<Character>("Charred_Melee");

            HitData hit = Game.SwordHit(target, 5f);
            hit.m_damage.m_blunt = 20f;
            // With the Swords skill, a hit still qualifies even when blunt 20 outweighs slash 5.
            Assert.Equal(GateResult.CutAndDismember, WoundGate.Classify(hit, target));
            hit.m_skill = Skills.SkillType.Unarmed;
            Assert.Equal(GateResult.None, WoundGate.Classify(hit, target));
            hit.m_skill = Skills.SkillType.Fishing;
            Assert.Equal(GateResult.None, WoundGate.Classify(hit, target));
            // Fishing alone fails, but once slash 5 outweighs blunt 1 the hit qualifies again.
            hit.m_damage.m_blunt = 1f;
            Assert.Equal(GateResult.CutAndDismember, WoundGate.Classify(hit, target));
            hit.m_damage.m_slash = 0f;
            Assert.Equal(GateResult.None, WoundGate.Classify(hit, target));

            // A creature bite with only pierce damage gives None, and adding slash 12 gives only
            // Cut.
            var bite = new HitData { m_hitType = HitData.HitType.EnemyHit, m_attacker = attacker.GetComponent<ZNetView>().GetZDO().m_uid };
            bite.m_damage.m_pierce = 10f;
            Assert.Equal(GateResult.None, WoundGate.Classify(bite, target));
            bite.m_damage.m_slash = 12f;
            Assert.Equal(GateResult.Cut, WoundGate.Classify(bite, target));
            // This Draugr clone is renamed Wolf, and as the attacker its pierce-only bite gives
            // CutAndDismember.
            GameObject wolf = Object.Instantiate(Game.Session.World.Prefab("Draugr"), new Vector3(5f, 0f, 5f), Quaternion.identity);
            wolf.name = "Wolf(Clone)";
            bite.m_attacker = wolf.GetComponent<ZNetView>().GetZDO().m_uid;
            bite.m_damage.m_slash = 0f;
            Assert.Equal(GateResult.CutAndDismember, WoundGate.Classify(bite, target));
            // With the Fall hit type the result is None, whoever the attacker is.
            bite.m_hitType = HitData.HitType.Fall;
            Assert.Equal(GateResult.None, WoundGate.Classify(bite, target));
        }

        [Fact]
        public void TierResolutionPutsNeverOverFullOverCutsOnlyAndSparesPlayersAndBosses()
        {
            string full = DmConfig.FullCreatures.Value, cuts = DmConfig.CutsOnlyCreatures.Value, never = DmConfig.NeverAffect.Value;
            try
            {
                DmConfig.FullCreatures.Value = "Wolf*";
                DmConfig.CutsOnlyCreatures.Value = "Wolf,Deer,Wolf_cub";
                DmConfig.NeverAffect.Value = "*_cub";
                // Wolf is in both lists, and the Full pattern wins; Wolf_cub also matches "*_cub",
                // and NeverAffect beats both.
                Assert.Equal(CreatureTier.Full, CreatureTiers.TierFor("Wolf"));
                Assert.Equal(CreatureTier.None, CreatureTiers.TierFor("Wolf_cub"));
                Assert.Equal(CreatureTier.CutsOnly, CreatureTiers.TierFor("Deer"));
                Assert.Equal(CreatureTier.None, CreatureTiers.TierFor("Boar"));
            }
            finally
            {
                DmConfig.FullCreatures.Value = full;
                DmConfig.CutsOnlyCreatures.Value = cuts;
                DmConfig.NeverAffect.Value = never;
            }
            Game.Run("spawn Draugr");
            Character draugr = Game.Spawned<Character>("Draugr");
            // Even with Draugr's info, the player is given None, and so is a boss until m_boss is
            // cleared.
            Assert.Equal(CreatureTier.None, CreatureTiers.TierOf(Game.Player, CreatureTiers.InfoFor(draugr)));
            draugr.m_boss = true;
            Assert.Equal(CreatureTier.None, CreatureTiers.TierOf(draugr, CreatureTiers.InfoFor(draugr)));
            draugr.m_boss = false;
            Assert.Equal(CreatureTier.Full, CreatureTiers.TierOf(draugr, CreatureTiers.InfoFor(draugr)));
        }
    }
}
