/*
 * Keeps the table of bones each creature prefab can lose, loaded from a text file in the BepInEx
 * config folder. Load clears the table, writes the default text if the file is missing, then
 * parses each line into a per-prefab list of rows. If reading throws, it falls back to parsing the
 * built-in defaults. It bumps Version either way so cached lists can be refreshed. DefaultText
 * builds that default text through the static StringBuilder shared with Section, Rig and Row, so
 * those helpers are only valid while DefaultText runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Dismemberment
{
    /// <summary>
    /// One parsed table row; a prefab with several severable bones gets one BoneRow per bone.
    /// </summary>
    internal sealed class BoneRow
    {
        /// <summary>
        /// Stored trimmed, as written in the file; lookups through BoneTable.Rows ignore case.
        /// </summary>
        internal string Prefab;
        internal string LiveBone;
        internal float MinDamage;
        /// <summary>
        /// Always above zero for a row that passed ParseLine.
        /// </summary>
        internal float Weight;
        // Bone name on the ragdoll rig; defaults to LiveBone.
        internal string RagdollBone;
    }

    /// <summary>
    /// The severable-bone table: one row per creature per bone it may lose.
    ///
    /// It lives in a config file rather than in code, so a renamed bone can be fixed by
    /// editing the row and typing dm_reload -- or by running "dm_bones" on the creature
    /// first to read the rig off the skeleton itself.
    ///
    /// The file is written once with the defaults and then never overwritten, so editing
    /// it is safe; a damaged line costs that one row, not the whole table.
    ///
    /// Row format (pipe separated, # starts a comment):
    ///   PrefabName | BoneName | MinDamage | Weight | RagdollBone
    /// Columns 1-4 are required; RagdollBone defaults to BoneName. MinDamage must be >= 0
    /// and Weight > 0.
    /// </summary>
    internal static class BoneTable
    {
        /// <summary>
        /// Only the file name; FilePath joins it to the BepInEx config folder.
        /// </summary>
        internal const string FileName = "bradatro.valheim.dismemberment.bones.txt";

        /// <summary>
        /// Prefab name to its rows, case-insensitive, so "greydwarf" and "Greydwarf" share one
        /// list.
        /// </summary>
        private static readonly Dictionary<string, List<BoneRow>> Rows =
            new Dictionary<string, List<BoneRow>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One shared empty list handed out for every unknown prefab; callers must not add to it,
        /// or the rows would appear for all unknown prefabs.
        /// </summary>
        private static readonly List<BoneRow> NoRows = new List<BoneRow>();
        /// <summary>
        /// Counts accepted rows only; skipped lines are not counted.
        /// </summary>
        private static int rowCount;

        // Bumped on every Load so cached per-prefab row lists are refreshed.
        internal static int Version = 1;

        internal static string FilePath
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, FileName); }
        }

        /// <summary>
        /// A null prefab, or one with no rows, gets NoRows rather than null.
        /// </summary>
        internal static List<BoneRow> RowsFor(string prefab)
        {
            List<BoneRow> rows;
            return prefab != null && Rows.TryGetValue(prefab, out rows) ? rows : NoRows;
        }

        /// <summary>
        /// For example, 3 accepted rows for Greydwarf and Draugr gives "3 rows for 2 creatures".
        /// </summary>
        internal static string Summary()
        {
            return rowCount + " rows for " + Rows.Count + " creatures";
        }

        /// <summary>
        /// Clearing first keeps rows from an earlier Load from piling up when dm_reload calls this
        /// again.
        /// </summary>
        internal static void Load()
        {
            Rows.Clear();
            rowCount = 0;

            string path = FilePath;
            try
            {
                if (!File.Exists(path))
                {
                    // Only written when the file is absent, so user edits survive later loads.
                    File.WriteAllText(path, DefaultText());
                    Plugin.Log.LogInfo("Dismemberment: wrote the default bone table to " + path);
                }
                string[] lines = File.ReadAllLines(path);
                // Line numbers passed on are 1-based so warnings match an editor's numbering.
                for (int i = 0; i < lines.Length; i++) { ParseLine(lines[i], i + 1); }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Dismemberment: could not read " + path + " (" + ex.Message +
                                      "); using the built-in defaults.");
                // Cleared again because lines parsed before the exception may already have added
                // rows.
                Rows.Clear();
                rowCount = 0;
                // DefaultText ends every line with '\n' only, so splitting on it yields the same
                // lines the file would.
                string[] lines = DefaultText().Split('\n');
                for (int i = 0; i < lines.Length; i++) { ParseLine(lines[i], i + 1); }
            }
            // Runs after both the file path and the fallback path, so a failed read still
            // invalidates cached row lists.
            Version++;
        }

        private static void ParseLine(string raw, int lineNumber)
        {
            string line = raw.Trim();
            // A '#' anywhere cuts the rest of the line, so a trailing comment after a row is
            // allowed but a name cannot contain '#'.
            int comment = line.IndexOf('#');
            if (comment >= 0) { line = line.Substring(0, comment).Trim(); }
            if (line.Length == 0) { return; }

            string[] cols = line.Split('|');
            // Pipes only separate columns, so a ragdoll bone such as "mixamorig:LeftArm" keeps its
            // colon: "Greydwarf | l_arm1 | 0 | 1.0 | mixamorig:LeftArm" gives 5 columns. Columns
            // past the fifth are ignored.
            if (cols.Length < 4)
            {
                Warn(lineNumber, "needs at least 4 columns: PrefabName | BoneName | MinDamage | Weight [| RagdollBone]");
                return;
            }

            string prefab = cols[0].Trim();
            string bone = cols[1].Trim();
            if (prefab.Length == 0 || bone.Length == 0)
            {
                Warn(lineNumber, "prefab and bone names must not be empty");
                return;
            }
            float minDamage;
            // Invariant culture, so "0.8" parses the same on systems whose decimal separator is a
            // comma; a negative value rejects the row.
            if (!float.TryParse(cols[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out minDamage) || minDamage < 0f)
            {
                Warn(lineNumber, "MinDamage '" + cols[2].Trim() + "' is not a number >= 0");
                return;
            }
            float weight;
            // Zero is rejected as well as negatives.
            if (!float.TryParse(cols[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out weight) || weight <= 0f)
            {
                Warn(lineNumber, "Weight '" + cols[3].Trim() + "' is not a number > 0");
                return;
            }
            // An empty fifth column behaves like a missing one and falls back to the live bone
            // name.
            string ragdoll = cols.Length > 4 ? cols[4].Trim() : "";
            if (ragdoll.Length == 0) { ragdoll = bone; }

            List<BoneRow> rows;
            if (!Rows.TryGetValue(prefab, out rows))
            {
                rows = new List<BoneRow>();
                Rows[prefab] = rows;
            }
            // Duplicate rows are not merged; the same prefab and bone listed twice yields two
            // rows.
            rows.Add(new BoneRow { Prefab = prefab, LiveBone = bone, MinDamage = minDamage, Weight = weight, RagdollBone = ragdoll });
            rowCount++;
        }

        private static void Warn(int lineNumber, string problem)
        {
            Plugin.Log.LogWarning("Dismemberment: " + FileName + " line " + lineNumber + ": " + problem + " (skipped).");
        }

        /// <summary>
        /// Each row written here has MinDamage 0, so by default any slash damage can sever.
        /// </summary>
        private static string DefaultText()
        {
            text = new StringBuilder(16 * 1024);
            text.Append("# Dismemberment severable-bone table.\n");
            text.Append("# One row per line:  PrefabName | BoneName | MinDamage | Weight | RagdollBone\n");
            text.Append("#   PrefabName  = creature prefab (as dm_bones prints it).\n");
            text.Append("#   BoneName    = bone on the LIVING creature (the hit picks the nearest listed bone).\n");
            text.Append("#   MinDamage   = minimum slash damage of the hit to sever this bone (0 = any).\n");
            text.Append("#   Weight      = > 0; higher is preferred when two bones are equally near the hit.\n");
            text.Append("#   RagdollBone = optional; the bone collapsed on the ragdoll. Defaults to BoneName.\n");
            text.Append("# Lines starting with # are comments. This file is never overwritten: delete it to get the defaults back.\n");
            text.Append("# Console: dm_bones dumps the bones of the creature you look at; dm_reload re-reads this file.\n");

            // These prefabs use Row directly because their ragdoll bone names differ from the live
            // ones and need the fifth column.
            var greydwarfs = new[] { "Greydwarf", "Greydwarf_Elite", "Greyling", "Greydwarf_Frozen" };
            Section("Greydwarf family (live rig and ragdoll rig differ)");
            for (int i = 0; i < greydwarfs.Length; i++)
            {
                Row(greydwarfs[i], "l_arm1", 1f, "mixamorig:LeftArm");
                Row(greydwarfs[i], "r_arm1", 1f, "mixamorig:RightArm");
                Row(greydwarfs[i], "l_leg1", 0.8f, "mixamorig:LeftUpLeg");
                Row(greydwarfs[i], "r_leg1", 0.8f, "mixamorig:RightUpLeg");
                Row(greydwarfs[i], "head", 0.5f, "mixamorig:Neck");
            }
            // Each bone string is "name:weight"; Rig splits it and writes rows with no ragdoll
            // column.
            Rig("Greydwarf shamans", new[] { "Greydwarf_Shaman", "Greydwarf_Shaman_Frozen" },
                "l_arm1:1", "r_arm1:1", "l_leg1:0.8", "r_leg1:0.8", "head:0.5");

            Rig("Draugr", new[] { "Draugr", "Draugr_Elite", "Draugr_Ranged", "Draugr_sleeping", "Draugr_Elite_sleeping", "Draugr_Ranged_sleeping" },
                "LeftArm:1", "RightArm:1", "LeftUpLeg:0.8", "RightUpLeg:0.8", "Head:0.5");

            Rig("Goblins", new[] { "Goblin", "GoblinArcher", "GoblinDeepNorth" },
                "l_upperarm:1", "r_upperarm:1", "l_leg0:0.8", "r_leg0:0.8", "head:0.5");
            Rig("Goblin shamans", new[] { "GoblinShaman", "GoblinShaman_Hildir" },
                "L.Uarm:1", "R.Uarm:1", "L.Uleg:0.8", "R.Uleg:0.8", "Head:0.5");
            Rig("Goblin brutes (uppoerleg is the rig's own spelling)", new[] { "GoblinBrute", "GoblinBrute_Hildir" },
                "Upperarm.l:1", "Upperarm.r:1", "uppoerleg.l:0.8", "uppoerleg.r:0.8", "Head:0.5");
            Rig("Wolf, boar, deer (Boar thighs have no Rigidbody; collapsing them is still the right seam)",
                new[] { "Wolf", "Wolf_cub", "Boar", "Boar_piggy", "Deer", "Deer_White" },
                "L UpperArm:1", "R UpperArm:1", "L Thigh:0.8", "R Thigh:0.8", "Head:0.5");
            Rig("Neck, Fenrings, Ulv, Troll, Jotun",
                new[] { "Neck", "Fenring", "Fenring_Cultist", "Fenring_Cultist_Hildir", "Ulv", "Troll", "JotunWarrior", "JotunWarriorDualWield" },
                "LeftArm:1", "RightArm:1", "LeftUpLeg:0.8", "RightUpLeg:0.8", "Head:0.5");
            Rig("Lox", new[] { "Lox", "Lox_Calf" },
                "Frontupperleg.l:1", "Frontupperleg.r:1", "Backupperleg.l:0.8", "Backupperleg.r:0.8", "Head:0.5");
            Rig("Asksvin", new[] { "Asksvin", "Asksvin_hatchling" },
                "L.FrontUpperLeg2:1", "R.FrontUpperLeg2:1", "L.BackUpperLeg:0.8", "R.BackUpperLeg:0.8", "Head:0.5");
            Rig("Bears", new[] { "Bjorn", "Unbjorn" },
                "Front_UpperLeg.L:1", "Front_UpperLeg.R:1", "Back_UpperLeg.L:0.8", "Back_UpperLeg.R:0.8", "Head:0.5");
            Rig("Dvergr",
                new[] { "Dverger", "DvergerMage", "DvergerMageFire", "DvergerMageIce", "DvergerMageSupport", "DvergerAshlands", "DvergerDeepNorth" },
                "l.upperarm:1", "r.upperarm:1", "l.upperleg:0.8", "r.upperleg:0.8", "head:0.5");
            Rig("Hare", new[] { "Hare" },
                "FrontUpperLeg.l:1", "FrontUpperLeg.r:1", "BackUpperLeg.l:0.8", "BackUpperLeg.r:0.8", "Head:0.5");
            Rig("Abomination", new[] { "Abomination" },
                "l.upperarm:1", "r.upperarm:1", "l.upperleg:0.8", "r.upperleg:0.8", "head:0.5");
            Rig("Volture (wings as arms)", new[] { "Volture" },
                "l.wing1:1", "r.wing1:1", "l.uleg:0.8", "r.uleg:0.8", "head:0.5");
            Rig("Moose (Rigify: first leg Rigidbodies; DEF-neck.004 is the head body)", new[] { "Moose", "Moose_calf" },
                "DEF-forearm.L:1", "DEF-forearm.R:1", "DEF-lower_leg.L:0.8", "DEF-lower_leg.R:0.8", "DEF-neck.004:0.5");
            Rig("Elaking", new[] { "Elaking", "ElakingMole" },
                "l_upperarm:1", "r_upperarm:1", "l_leg0:0.8", "r_leg0:0.8", "head:0.5");
            Rig("Hatchling (wings and head only)", new[] { "Hatchling" },
                "Uwing.l:1", "Uwing.r:1", "Head:0.5");
            Rig("Seal", new[] { "Seal" },
                "FrontFlipper_02.l:1", "FrontFlipper_02.r:1", "Head:0.5");
            Rig("Barka (no head row: its head bone has no body and no vertices)", new[] { "Barka" },
                "l.upperarm:1", "r.upperarm:1", "l.upperleg:0.8", "r.upperleg:0.8");
            Rig("No ragdoll: skeletons (listed for completeness; NeverAffect skips them by default)",
                new[] { "Skeleton", "Skeleton_Poison", "Skeleton_DeepNorth" },
                "LeftArm:1", "RightArm:1", "LeftUpLeg:0.8", "RightUpLeg:0.8", "Head:0.5");
            Rig("No ragdoll: Charred",
                new[] { "Charred_Melee", "Charred_Archer", "Charred_Twitcher", "Charred_Mage" },
                "LeftArm:1", "RightArm:1", "LeftUpLeg:0.8", "RightUpLeg:0.8", "Head:0.5");
            Rig("No ragdoll: Seekers", new[] { "Seeker", "SeekerBrute" },
                "l.frontarm1:1", "r.frontarm1:1", "l.backleg1:0.8", "r.backleg1:0.8", "head:0.5");
            Rig("No ragdoll: Morgen (no head bone)", new[] { "Morgen" },
                "UpperArm.l:1", "UpperArm.r:1", "UpperLeg.l:0.8", "UpperLeg.r:0.8");

            // The builder is dropped after use; Section and Row would throw on a null text if
            // called outside DefaultText.
            string result = text.ToString();
            text = null;
            return result;
        }

        /// <summary>
        /// Shared by DefaultText, Section, Rig and Row; it is non-null only during a DefaultText
        /// call.
        /// </summary>
        private static StringBuilder text;
        private static void Section(string title)
        {
            text.Append("\n# ").Append(title).Append('\n');
        }

        /// <summary>
        /// Writes one section header, then prefabs times bones rows; 6 Draugr prefabs with 5 bones
        /// give 30 rows.
        /// </summary>
        private static void Rig(string title, string[] prefabs, params string[] bones)
        {
            Section(title);
            for (int p = 0; p < prefabs.Length; p++)
            {
                for (int b = 0; b < bones.Length; b++)
                {
                    // LastIndexOf, so only the final colon splits: "l_arm1:1" becomes bone
                    // "l_arm1" and weight 1.
                    int colon = bones[b].LastIndexOf(':');
                    // Passing null for the ragdoll bone leaves the column off, so ParseLine
                    // defaults it to the live bone.
                    Row(prefabs[p], bones[b].Substring(0, colon), float.Parse(bones[b].Substring(colon + 1), CultureInfo.InvariantCulture), null);
                }
            }
        }

        private static void Row(string prefab, string bone, float weight, string ragdollBone)
        {
            // Format "0.0##" keeps one decimal place at least: 1 becomes "1.0", 0.8 stays "0.8".
            text.Append(prefab).Append(" | ").Append(bone).Append(" | 0 | ").Append(weight.ToString("0.0##", CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(ragdollBone)) { text.Append(" | ").Append(ragdollBone); }
            text.Append('\n');
        }
    }
}
