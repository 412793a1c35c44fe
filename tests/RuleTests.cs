/*
 * Tests the parsing that loading depends on, with no creatures spawned. PatternSet reads comma
 * lists with * wildcards, BoneTable reads pipe-separated lines, and DmConfig list settings are
 * re-read as soon as their value is assigned. Tests that edit the table file or a setting put the
 * original back in finally.
 */
using System.IO;
using Xunit;

namespace Dismemberment.Tests
{
    // The rules loading rests on: name patterns, bone-table lines, list settings.
    public class RuleTests : GameTest
    {
        [Fact]
        public void PatternSetMatchesExactPrefixSuffixContainsAndGlobs()
        {
            // Six patterns are checked. Matching ignores case ("troll" matches Troll) and is
            // anchored at both ends, so "Troll" rejects Troll_sleeping. A * can span any run of
            // characters: Ab*ion takes "Abomination" but not "Abominations", and an empty name
            // matches nothing.
            PatternSet set = PatternSet.Parse("Troll, Draugr*, *_Hildir, *Fader*, Goblin*Bros*, Ab*ion");
            Assert.Equal(6, set.Count);
            Assert.True(set.Matches("troll"));
            Assert.False(set.Matches("Troll_sleeping"));
            Assert.True(set.Matches("Draugr_Elite"));
            Assert.True(set.Matches("Skeleton_Hildir"));
            Assert.False(set.Matches("Hildir_Skeleton"));
            Assert.True(set.Matches("Charred_Melee_Fader_2"));
            Assert.True(set.Matches("GoblinBruteBros_Hildir"));
            Assert.False(set.Matches("BrosGoblin"));
            Assert.True(set.Matches("Abomination"));
            Assert.False(set.Matches("Abominations"));
            Assert.False(set.Matches(""));
        }

        [Fact]
        public void BoneTableSkipsBadLinesAndDefaultsTheRagdollBone()
        {
            string saved = File.ReadAllText(BoneTable.FilePath);
            try
            {
                // The comment line and the line with only three fields are skipped. The Leg row
                // (negative third field) and the Ear row (zero fourth field) are dropped. The Jaw
                // row keeps its fifth field, with the trailing comment stripped.
                File.WriteAllText(BoneTable.FilePath, string.Join("\n",
                    "# comment",
                    "Wolf | Head | 5 | 1",
                    "Wolf | Tail | 0",
                    "Wolf | Leg | -1 | 1",
                    "Wolf | Ear | 0 | 0",
                    "Wolf | Jaw | 0 | 2 | JawBody  # trailing comment"));
                BoneTable.Load();
                // The lookup is by lowercase "wolf", so creature names match case-insensitively.
                var rows = BoneTable.RowsFor("wolf");
                Assert.Equal(2, rows.Count);
                // The Head row has no fifth field, so its ragdoll bone defaults to the live bone
                // name.
                Assert.Equal("Head", rows[0].RagdollBone);
                Assert.Equal(5f, rows[0].MinDamage);
                Assert.Equal("JawBody", rows[1].RagdollBone);
                Assert.Equal("2 rows for 1 creatures", BoneTable.Summary());
            }
            finally
            {
                // The real table is written back and reloaded, so later tests see the shipped
                // rows.
                File.WriteAllText(BoneTable.FilePath, saved);
                BoneTable.Load();
            }
        }

        [Fact]
        public void ListSettingsSkipUnknownSkillsAndBadTintRules()
        {
            string skills = DmConfig.SlashSkills.Value, tints = DmConfig.BloodTints.Value;
            try
            {
                // Unknown skill names are skipped, so three names yield two skills. The derived
                // set updates on assignment, with no reload call.
                DmConfig.SlashSkills.Value = "Swords, Bogus, Axes";
                Assert.Equal(2, DmConfig.SlashSkillSet.Count);
                Assert.Contains(Skills.SkillType.Axes, DmConfig.SlashSkillSet);

                // Rules are separated by ';' and take the form pattern=r,g,b. "broken" has no '='
                // and "Wolf=1,2" has only two components, so only the Troll* rule survives.
                DmConfig.BloodTints.Value = "Troll*=0.1,0.2,0.3;broken;Wolf=1,2";
                Assert.Single(DmConfig.TintRules);
                Assert.True(DmConfig.TintRules[0].Key.Matches("Troll_sleeping"));
                Assert.Equal(0.2f, DmConfig.TintRules[0].Value.g);
            }
            finally
            {
                DmConfig.SlashSkills.Value = skills;
                DmConfig.BloodTints.Value = tints;
            }
        }
    }
}
