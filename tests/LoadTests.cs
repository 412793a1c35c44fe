/*
 * Reads what plugin startup left on disk and on the console: the load line listing each patch, the
 * config sections, the bone table and the status line. It also checks that mod detection follows
 * which plugin GUIDs are registered with the chainloader.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Xunit;

namespace Dismemberment.Tests
{
    public class LoadTests : GameTest
    {
        [Fact]
        public void PluginLoadsWithEveryPatchTheConfigAndTheBoneTable()
        {
            string log = File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            Assert.Contains("Dismemberment 0.3.0 loaded. Blood FX: built-in blood effects (no blood bundle installed). Bone table: ", log);
            // Takes the first log line that carries the load message. Every patch name must appear
            // on that same line, and none may be reported with "(off:".
            string patches = log.Split('\n').First(l => l.Contains(" loaded. Blood FX"));
            foreach (string feature in new[] { "wounds+sever (owner)", "wounds (attacker)", "death hand-off", "ragdoll tag", "ragdoll apply",
                         "carry stance", "carry stance int", "carry throw", "carry equip", "carry show hands" })
                Assert.Contains(feature, patches);
            Assert.DoesNotContain("(off:", patches);

            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "bradatro.valheim.dismemberment.cfg"));
            // Counts the lines that start with "[", which are section headers in a BepInEx config;
            // nine are expected.
            Assert.Equal(9, cfg.Split('\n').Count(l => l.StartsWith("[")));
            // Double spaces are collapsed, so column padding in the table file does not break the
            // match.
            Assert.Contains("Draugr | LeftArm", File.ReadAllText(BoneTable.FilePath).Replace("  ", " "));

            Assert.Contains("Dismemberment 0.3.0 (enabled)", Game.Run("dm_status"));
        }

        [Fact]
        public void OtherModsAreDetectedByTheirGuids()
        {
            // Registering the GUID and then calling Detect makes the detection see that mod as
            // loaded. The finally block unregisters it and detects again, so later tests see it
            // absent even if an assertion fails.
            Chainloader.RegisterLoaded(Compat.CrimsonBloodGuid);
            try
            {
                Compat.Detect();
                Assert.True(Compat.CrimsonBloodLoaded);
                Assert.False(Compat.DeadRemainLoaded);
            }
            finally
            {
                Chainloader.PluginInfos.Remove(Compat.CrimsonBloodGuid);
                Compat.Detect();
            }
            Assert.False(Compat.CrimsonBloodLoaded);
        }
    }
}
