/*
 * Covers what plays out over session time: wound bleeding and drip stains, counts from dm_clear,
 * bone-table reload, dm_meshprobe output, a setting changed mid-session, and leaving the world.
 * Stains() lets tests check how many stains exist, where they are and how large. Each setting a
 * test changes is restored in finally.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Dismemberment.Tests
{
    // Bleeding and drip stains, dm_clear, dm_reload, dm_meshprobe, settings, leaving the world.
    public class UpkeepTests : GameTest
    {
        private static Transform[] Stains()
        {
            // Only active renderers named exactly Dismemberment_DripStain are counted.
            return UnityHost.Objects<MeshRenderer>()
                .Where(r => r.name == "Dismemberment_DripStain" && r.gameObject.activeInHierarchy)
                .Select(r => r.transform).ToArray();
        }

        [Fact]
        public void WoundDripsLeaveOneStainThatGrowsThenShrinksAway()
        {
            float seconds = DmConfig.DripStainSeconds.Value, rate = DmConfig.BleedRate.Value;
            try
            {
                Game.Run("spawn Draugr 1.5", "hit 10", "wait 3");
                // Three seconds after a wounding hit there is exactly one stain, lying on the
                // ground.
                Transform stain = Assert.Single(Stains());
                Assert.InRange(stain.position.y, 0f, 0.01f);
                float first = stain.localScale.x;

                Assert.Contains("bleeding wounds 1, drip stains 1,", Game.Run("wait 10", "dm_status"));
                // Ten seconds later the same stain has grown, rather than a second stain being
                // added.
                Assert.True(stain.localScale.x > first);

                // With stain life cut to 5 s and 25 s more, both the bleeding and the stain are
                // gone.
                Assert.Contains("bleeding wounds 0, drip stains 0,", Game.Run("set DripStainSeconds 5", "wait 25", "dm_status"));
                Assert.Empty(Stains());

                // A wound whose flow faded out slowly stops dripping when its time is up.
                Game.Clean();
                // With a slower bleed rate and 40 s passed, status is checked every 4 s for 240 s.
                // No stain may reappear.
                Game.Run("set BleedRate 0.5", "spawn Draugr 1.5", "hit 10", "wait 40");
                for (int i = 0; i < 60; i++)
                    Assert.Contains("drip stains 0,", Game.Run("wait 4", "dm_status"));
            }
            finally
            {
                DmConfig.DripStainSeconds.Value = seconds;
                DmConfig.BleedRate.Value = rate;
            }
        }

        [Fact]
        public void DripStainsMergeNearbyDropsUpToTheirCapAndKeepToMaxDripStains()
        {
            int max = DmConfig.MaxDripStains.Value;
            try
            {
                DripStains.Add(new Vector3(0f, 0f, 5f), Vector3.up, 0.1f, 1f, Color.white);
                Transform stain = Assert.Single(Stains());
                float first = stain.localScale.x;
                // A drop 0.03 m from the first stain merges into it and grows it, rather than
                // adding a second stain.
                DripStains.Add(new Vector3(0.03f, 0f, 5f), Vector3.up, 0.1f, 1f, Color.white);
                Assert.Equal(1, DripStains.Count);
                Assert.True(stain.localScale.x > first);
                // Twenty more drops on the same spot cannot push the stain past its size cap.
                for (int i = 0; i < 20; i++)
                    DripStains.Add(new Vector3(0.03f, 0f, 5f), Vector3.up, 0.1f, 1f, Color.white);
                Assert.Equal(0.3f, stain.localScale.x, 3); // 0.3 x the bleeder's scale

                DmConfig.MaxDripStains.Value = 2;
                // With the limit at 2, the drop at x 1 adds a second stain. The drop at x 2 moves
                // the oldest stain there instead of adding a third.
                DripStains.Add(new Vector3(1f, 0f, 5f), Vector3.up, 0.1f, 1f, Color.white);
                DripStains.Add(new Vector3(2f, 0f, 5f), Vector3.up, 0.1f, 1f, Color.white);
                Assert.Equal(2, DripStains.Count);
                Assert.Equal(2f, stain.position.x, 3); // the oldest stain was reused

                DmConfig.MaxDripStains.Value = 0;
                // A limit of 0 neither adds a stain nor removes the two that exist.
                DripStains.Add(new Vector3(3f, 0f, 5f), Vector3.up, 0.1f, 1f, Color.white);
                Assert.Equal(2, DripStains.Count);
            }
            finally
            {
                DmConfig.MaxDripStains.Value = max;
            }
        }

        [Fact]
        public void OnlyTheNewestWoundsBleedAndNoneWithWoundsBleedOff()
        {
            int cap = DmConfig.MaxBleedingWounds.Value;
            try
            {
                // With bleeding off, a wounding hit leaves no bleeding wound, no stain and no
                // bleed particle system.
                DmConfig.WoundsBleed.Value = false;
                Game.Run("spawn Draugr 1.5", "hit 10", "wait 4");
                Assert.Contains("bleeding wounds 0, drip stains 0,", Game.Run("dm_status"));
                Assert.Null(Game.Spawned<ParticleSystem>("Dismemberment_Bleed"));
                Game.Clean();

                DmConfig.WoundsBleed.Value = true;
                DmConfig.MaxBleedingWounds.Value = 1;
                // Two Draugr are wounded in turn with the cap at 1, and only one wound counts as
                // bleeding.
                Game.Run("spawn Draugr 4", "dm_wound", "spawn Draugr 1.5", "dm_wound");
                Assert.Contains("bleeding wounds 1,", Game.Run("dm_status"));
                // dm_clear removes existing stains. Any stain present 8 s later comes from a wound
                // that still bleeds.
                Game.Run("wait 1", "dm_clear", "wait 8");
                Vector3 near = Game.Player.transform.position + Game.Player.transform.forward * 1.5f;
                Assert.NotEmpty(Stains());
                // Every such stain must lie within 1 m of the point 1.5 m in front of the player.
                Assert.All(Stains(), s => Assert.True(Vector3.Distance(s.position, near) < 1f, "a stain under the older wound"));
            }
            finally
            {
                DmConfig.WoundsBleed.Value = true;
                DmConfig.MaxBleedingWounds.Value = cap;
            }
        }

        [Fact]
        public void ClearRemovesLimbsBloodAndStainsAndSaysHowMany()
        {
            Game.Run("spawn Draugr 1.5", "hit 10", "wait 3", "dm_sever LeftArm", "wait 1");
            Assert.Equal(1, LimbProps.Count);
            Assert.True(DripStains.Count > 0 && BloodFx.ActiveSplashCount > 0);
            // The expected message is built from the live counters, so it matches whatever amounts
            // the blood effects produced.
            string expected = "Cleared 1 limbs, " + BloodFx.GutCount + " guts, " + BloodFx.PoolCount + " ground pools, " +
                              BloodFx.ActiveSplashCount + " splashes, " + DripStains.Count + " drip stains.";

            Assert.Contains(expected, Game.Run("dm_clear"));
            Assert.Contains("drip stains 0, limbs 0, guts 0, splashes 0, ground pools 0", Game.Run("dm_status"));
            Assert.Empty(Stains());
        }

        [Fact]
        public void ReloadReadsTheEditedBoneTable()
        {
            string saved = File.ReadAllText(BoneTable.FilePath);
            try
            {
                // The current row count is read from status. The Draugr Head line is then removed;
                // the regex tolerates spacing around the pipes.
                int rows = int.Parse(Regex.Match(Game.Run("dm_status"), @"Bone table: (\d+) rows").Groups[1].Value);
                File.WriteAllLines(BoneTable.FilePath, saved.Split('\n').Where(l => !Regex.IsMatch(l, @"^Draugr\s*\|\s*Head\s*\|")));

                // The reload must report exactly one row fewer, and the spawned Draugr's bone list
                // must show four rows with no Head.
                Assert.Contains("Reloaded: " + (rows - 1) + " rows for ", Game.Run("dm_reload"));
                string bones = Game.Run("spawn Draugr", "dm_bones");
                Assert.Contains("Bone-table rows (4):", bones);
                Assert.DoesNotContain("Head | min", bones);
            }
            finally
            {
                // The original table is written back and reloaded, so later tests use every row.
                File.WriteAllText(BoneTable.FilePath, saved);
                Game.Run("dm_reload");
            }
        }

        [Fact]
        public void MeshProbeDescribesSkinsGpuReadsAndTheLiveSkin()
        {
            // One probe lists the live and ragdoll prefabs, which meshes are readable, the vertex
            // stream layout, a GPU read of an unreadable mesh and a bake of the live skin.
            string probe = Game.Run("spawn Draugr", "dm_meshprobe Draugr Troll");
            foreach (string part in new[] { "Draugr (live)", "  ragdoll Draugr_ragdoll", "Troll (live)", "  ragdoll Troll_ragdoll",
                         "Body: Draugr_body readable=True", "Body: Troll_ragdoll_body readable=False",
                         "streams=3 layout=Position:Float32x3@s0,Normal:Float32x3@s0,TexCoord0:Float32x2@s1",
                         "GPU tests on unreadable Troll_body:\n  VB0 target=Vertex stride=24 count=360 data=",
                         "Live skin Body on Draugr(Clone)", "BakeMesh: 360 verts" })
                Assert.Contains(part, probe.Replace("\r", ""));
            Assert.DoesNotContain("threw", probe);
            // The live-skin GPU result is not in the immediate output. It appears only after the
            // session advances.
            Assert.DoesNotContain("[dm_meshprobe skin] target", probe);
            Assert.Contains("[dm_meshprobe skin] target=Vertex, Raw stride=24 count=360 data=", Game.Run("wait 0.1"));

            // An unknown name is reported as having no prefab.
            Assert.Contains("Nothing: no prefab", Game.Run("dm_meshprobe Nothing"));
        }

        [Fact]
        public void FullCreaturesSetInTheWindowTakesEffectAtOnce()
        {
            string full = DmConfig.FullCreatures.Value;
            try
            {
                Assert.Contains("Carriers 1, wounds 1,", Game.Run("spawn Draugr 1.5", "hit 10", "dm_status"));
                // Changing FullCreatures in the same session applies to the next hit at once.
                // Health reads 80/100 after two hits of 10 from 100, and the carrier and wound
                // counts stay at one.
                string next = Game.Run("set FullCreatures Troll", "hit 10", "dm_status");
                Assert.Contains("health 80/100", next);
                Assert.Contains("Carriers 1, wounds 1,", next);
            }
            finally
            {
                DmConfig.FullCreatures.Value = full;
            }
        }

        [Fact]
        public void LeavingTheWorldClearsThePerWorldState()
        {
            Assert.Contains("bleeding wounds 1, drip stains 1,", Game.Run("spawn Draugr 1.5", "hit 10", "wait 3", "dm_status"));

            // After leave, the carrier, wound, bleeding and stain counts are all zero, and no
            // stain object remains.
            string status = Game.Run("leave", "dm_status");
            Assert.Contains("Carriers 0, wounds 0,", status);
            Assert.Contains("bleeding wounds 0, drip stains 0,", status);
            Assert.Empty(Stains());
            // ZNet.instance must still exist after leave.
            Assert.NotNull(ZNet.instance);
        }
    }
}
