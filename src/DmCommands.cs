/*
 * Registers the mod's dm_* debug console commands and answers each one with text built from the
 * mod's other subsystems. Every command goes through Run, which turns exceptions into a "failed:"
 * line, writes the result to the log and copies it line by line into the console. Commands that
 * act on a creature pick it with FindTarget: the hovered non-player creature, else the nearest
 * non-player within 15 m. dm_sever and dm_cut pass the same chain of refusals (mod switched off,
 * no target, player, boss, not the network owner, already dying) before handing the kill to
 * SeverPlanner. dm_bones renders its bone dumps with SkinBones, ActiveChain and DumpTree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Dismemberment
{
    // The dm_* console commands for checking the death scenes: wounds, sever, body cuts, carry, throw and clean-up.
    internal static class DmCommands
    {
        /// <summary>
        /// Keeps repeated Register calls from creating a second set of console commands.
        /// </summary>
        private static bool registered;

        internal static void Register()
        {
            if (registered) return;
            // The flag is set before the try, so if one constructor throws, later calls do not
            // retry; commands created before the failure stay registered.
            registered = true;
            try
            {
                // The constructed objects are not kept; building each ConsoleCommand is all the
                // registration this method does. Each handler wraps its method in Run, so a
                // throwing command prints an error instead of escaping into the console.
                new Terminal.ConsoleCommand("dm_status",
                    "Dismemberment: version, blood bundle, live counts",
                    args => Run(args, Status));

                new Terminal.ConsoleCommand("dm_bones",
                    "Dismemberment: dump the bones of the creature you look at (or the nearest)",
                    args => Run(args, Bones));

                new Terminal.ConsoleCommand("dm_wound",
                    "Dismemberment: [cut|deep] [random] add a wound to the creature you look at, on the side facing you (visual only)",
                    args => Run(args, Wound));

                new Terminal.ConsoleCommand("dm_sever",
                    "Dismemberment: [boneName] sever a limb of the creature you look at and kill it (owner only)",
                    args => Run(args, Sever));

                new Terminal.ConsoleCommand("dm_cut",
                    "Dismemberment: [slant] [turn] [height] cut the creature you look at in two and kill it (owner only). slant/turn in degrees, height 0-1 along the spine; random when left out",
                    args => Run(args, Cut));

                new Terminal.ConsoleCommand("dm_pickup",
                    "Dismemberment: pick up the nearest severed limb within 5 m (as E on it)",
                    args => Run(args, PickUp));

                new Terminal.ConsoleCommand("dm_drop",
                    "Dismemberment: drop the severed limb you carry",
                    args => Run(args, Drop));

                new Terminal.ConsoleCommand("dm_throw",
                    "Dismemberment: throw the severed limb you carry (as an attack)",
                    args => Run(args, Throw));

                new Terminal.ConsoleCommand("dm_clear",
                    "Dismemberment: remove every severed limb, gut, pool and splash",
                    args => Run(args, Clear));

                new Terminal.ConsoleCommand("dm_reload",
                    "Dismemberment: re-read the bone table and the creature lists",
                    args => Run(args, Reload));

                new Terminal.ConsoleCommand("dm_meshprobe",
                    "Dismemberment: [prefab ...] what this build can read from creature meshes (diagnostics)",
                    args => Run(args, MeshProbe.Run));
            }
            catch (Exception e)
            {
                // LogOnce with the "commands" key, so a repeated failure is reported a single
                // time.
                Plugin.LogOnce("commands", "Dismemberment: console commands could not be registered (" + e.Message + ").");
            }
        }

        /// <summary>
        /// A command returns the text to show; null or empty means nothing is logged or printed.
        /// </summary>
        private delegate string Command(Terminal.ConsoleEventArgs args);

        /// <summary>
        /// The result goes to the log under the command name (args[0]) as a header, then to the
        /// console one line per AddString call. With no console context the result is only logged.
        /// </summary>
        private static void Run(Terminal.ConsoleEventArgs args, Command command)
        {
            string result;
            try
            {
                result = command(args);
            }
            catch (Exception e)
            {
                // Only the exception type and message are kept; the stack trace is dropped from
                // the reply.
                result = "failed: " + e.GetType().Name + ": " + e.Message;
            }

            if (string.IsNullOrEmpty(result)) return;
            Plugin.Log.LogInfo("[" + args[0] + "]\n" + result);
            if (args.Context == null) return;
            // Splitting on '\n' matters for trailing newlines: "a\n" would give "a" and an empty
            // line, which is why the reporting commands end without one.
            string[] lines = result.Split('\n');
            for (int i = 0; i < lines.Length; i++) args.Context.AddString(lines[i]);
        }

        /// <summary>
        /// Each line reads live counts or flags from another subsystem; the "(... off)" notes are
        /// appended only when that setting is off, so an empty string is appended otherwise.
        /// </summary>
        private static string Status(Terminal.ConsoleEventArgs args)
        {
            var b = new StringBuilder();
            b.Append(Plugin.Name).Append(' ').Append(Plugin.Version).Append(DmConfig.Enabled.Value ? " (enabled)" : " (DISABLED)").Append('\n');
            b.Append("Blood FX: ").Append(BloodFxBundle.Status).Append(DmConfig.UseBloodPack.Value ? "" : " (UseBloodPack off)").Append('\n');
            b.Append("Crimson Blood: ").Append(Compat.CrimsonBloodLoaded ? "loaded" : "not loaded").Append('\n');
            b.Append("Bone table: ").Append(BoneTable.Summary()).Append(" (").Append(BoneTable.FilePath).Append(")\n");
            b.Append("Creature lists: full ").Append(DmConfig.FullSet.Count)
                .Append(", cuts only ").Append(DmConfig.CutsOnlySet.Count)
                .Append(", never ").Append(DmConfig.NeverSet.Count)
                .Append("; prefabs seen ").Append(CreatureTiers.CachedPrefabCount).Append('\n');
            b.Append("Carriers ").Append(WoundMarks.CarrierCount).Append(", wounds ").Append(WoundMarks.WoundCount).Append(", corpse wounds made ").Append(WoundMarks.CorpseWoundsMade).Append(", snapshots ").Append(CorpseWounds.SnapshotCount).Append('\n');
            b.Append("Severs this session ").Append(SeverPlanner.SeversThisSession)
                .Append(", pending ").Append(SeverPlanner.PendingCount)
                .Append(", bleeding wounds ").Append(WoundBleed.Count)
                .Append(", drip stains ").Append(DripStains.Count)
                .Append(", limbs ").Append(LimbProps.Count)
                .Append(", guts ").Append(BloodFx.GutCount)
                .Append(", splashes ").Append(BloodFx.ActiveSplashCount)
                .Append(", ground pools ").Append(BloodFx.PoolCount).Append('\n');
            b.Append("Body cuts this session ").Append(BodyCut.CutsThisSession)
                .Append(", settling ").Append(BodyCut.ActiveCount)
                .Append(", meshes read ").Append(MeshData.CachedCount)
                .Append(", swings tracked ").Append(SwingTracker.TrackCount)
                .Append(DmConfig.BodyCuts.Value ? "" : " (BodyCuts off)").Append('\n');
            // The last line has no trailing '\n', so Run does not print an empty line after the
            // report.
            b.Append("Carrying: ").Append(LimbCarry.Describe())
                .Append("; other players' limbs shown ").Append(CarrySync.CopyCount).Append(LimbCarry.Enabled ? "" : " (EnableCarrying off)")
                .Append("; The Dead Remain untie ").Append(Compat.CanUntie ? "bound" : "not bound");
            return b.ToString();
        }

        /// <summary>
        /// Builds up to three sections: the skin bones of the live creature, the bone-table rows
        /// for its prefab, and, when a ragdoll prefab exists, that prefab's bones with physics
        /// markers. The final TrimEnd drops the last '\n' so the console gets no blank line.
        /// </summary>
        private static string Bones(Terminal.ConsoleEventArgs args)
        {
            Character target = FindTarget();
            if (target == null) return "No creature under the crosshair or within 15 m.";

            PrefabInfo info = CreatureTiers.InfoFor(target);
            var text = new StringBuilder();
            text.Append("Prefab ").Append(info.Name).Append(", tier ").Append(CreatureTiers.TierOf(target, info))
                .Append(", ragdoll ").Append(info.HasRagdoll ? info.RagdollName : "(none)")
                .Append(", scale ").Append(WoundMarks.CreatureScale(target).ToString("0.00", CultureInfo.InvariantCulture)).Append('\n');

            GameObject visual = target.GetVisual();
            // GetVisual can return null; the character's own transform is then used as the root to
            // search.
            Transform live = visual != null ? visual.transform : target.transform;
            // Live objects are searched without inactive children, so only bones of renderers
            // currently shown are listed.
            HashSet<Transform> liveBones = SkinBones(live, false);
            text.Append("Live skin bones (").Append(liveBones.Count).Append("):\n");
            // A null markersRoot makes DumpTree print names only, without [RB], [C] or [J] markers
            // and without forcing rigidbodies into the list.
            DumpTree(text, live, liveBones, null, 1);

            List<BoneRow> rows = info.Rows;
            text.Append("Bone-table rows (").Append(rows.Count).Append("):\n");
            for (int i = 0; i < rows.Count; i++)
            {
                text.Append("  ").Append(rows[i].LiveBone)
                    .Append(" | min ").Append(rows[i].MinDamage.ToString("0.##", CultureInfo.InvariantCulture))
                    .Append(" | weight ").Append(rows[i].Weight.ToString("0.##", CultureInfo.InvariantCulture))
                    .Append(" | ragdoll ").Append(rows[i].RagdollBone).Append('\n');
            }

            if (info.HasRagdoll && info.RagdollPrefab != null)
            {
                Transform rag = info.RagdollPrefab.transform;
                // For the ragdoll prefab inactive children are searched too, and ActiveChain then
                // drops renderers hidden under an inactive parent.
                HashSet<Transform> ragBones = SkinBones(rag, true);
                text.Append("Ragdoll ").Append(info.RagdollName).Append(" bones (")
                    .Append(ragBones.Count).Append("; [RB] rigidbody, [C] collider, [J] joint):\n");
                DumpTree(text, rag, ragBones, rag, 1);
            }

            return text.ToString().TrimEnd('\n');
        }

        /// <summary>
        /// Unlike dm_sever and dm_cut this command does not consult SwitchedOff, and it only
        /// refuses players.
        /// </summary>
        private static string Wound(Terminal.ConsoleEventArgs args)
        {
            Character target = FindTarget();
            if (target == null) return "No creature under the crosshair or within 15 m.";
            if (target.IsPlayer()) return "Players are never wounded by this mod.";

            // Only the first letter of the first argument counts: "deep", "d" or "Dx" give
            // DeepCut, while "cut", any other word or no argument give Cut.
            WoundTier tier = args.Length > 1 && args[1].StartsWith("d", StringComparison.OrdinalIgnoreCase)
                ? WoundTier.DeepCut
                : WoundTier.Cut;
            PrefabInfo info = CreatureTiers.InfoFor(target);

            // "dm_wound <cut|deep> random" puts the wound anywhere on the body; without it the wound goes
            // on the side facing the camera.
            bool placed = args.Length > 2 && args[2].StartsWith("r", StringComparison.OrdinalIgnoreCase)
                ? WoundMarks.AddRandom(target, info, tier)
                : WoundMarks.AddFacingCamera(target, info, tier);
            if (!placed) return "Could not place a wound on " + info.Name + " (no skinned bones found).";
            return "Added a " + (tier == WoundTier.Cut ? "cut" : "deep cut") + " to " + info.Name + ".";
        }

        /// <summary>
        /// The refusals run in order from cheapest to the ones that need the network view and
        /// health, and each returns its own reason.
        /// </summary>
        private static string Sever(Terminal.ConsoleEventArgs args)
        {
            string off = SwitchedOff();
            if (off != null) return off;

            Character target = FindTarget();
            if (target == null) return "No creature under the crosshair or within 15 m.";
            if (target.IsPlayer()) return "Refused: players are never dismembered.";
            if (target.IsBoss()) return "Refused: bosses are never dismembered.";

            ZNetView view = Reflect.NView(target);
            // A missing or invalid network view is treated the same as one owned by another
            // player.
            if (view == null || !view.IsValid() || !view.IsOwner())
                return "Refused: another player owns this creature; only the owner can kill it.";
            // Zero or negative health counts as already dying, so a creature is not severed twice.
            if (target.GetHealth() <= 0f) return "Refused: it is already dying.";

            PrefabInfo info = CreatureTiers.InfoFor(target);
            // ArgsAll is used rather than args[1] so a bone name containing spaces arrives whole;
            // Trim removes the surrounding whitespace.
            string wanted = args.Length > 1 ? args.ArgsAll.Trim() : null;
            Camera camera = Utils.GetMainCamera();
            // The sever direction follows the camera's view, or the creature's own facing when no
            // main camera exists.
            Vector3 dir = camera != null ? camera.transform.forward : target.transform.forward;
            Vector3 hit = target.GetCenterPoint();

            // Without a named bone the planner can only choose from table rows, so a prefab with
            // no rows is refused here with a hint to name a bone.
            if (string.IsNullOrEmpty(wanted) && info.Rows.Count == 0)
                return "Refused: " + info.Name + " has no rows in " + BoneTable.FileName + " (name a bone: dm_sever <bone>).";

            BoneRow row;
            Transform bone;
            if (!SeverPlanner.TryPick(target, info, hit, float.MaxValue, wanted, out row, out bone))
            {
                if (!string.IsNullOrEmpty(wanted))
                    return "Refused: no skin bone named '" + wanted + "' on " + info.Name + " (see dm_bones).";
                return "Refused: none of " + info.Name + "'s table bones exist on this creature.";
            }
            // When the planner chose the bone itself, the hit point moves from the body centre
            // onto that bone; a named bone keeps the centre point.
            if (string.IsNullOrEmpty(wanted)) hit = bone.position;

            SeverPlanner.Commit(target, info, row, bone, hit, dir, 0f);
            return "Severing " + info.Name + ": live " + row.LiveBone + ", ragdoll " + row.RagdollBone
                + (info.HasRagdoll ? "" : " (no ragdoll)") + ".";
        }

        /// <summary>
        /// Adds to dm_sever's refusals the need for a ragdoll prefab and a readable rest pose, then
        /// builds the cut plane from slant, turn and height.
        /// </summary>
        private static string Cut(Terminal.ConsoleEventArgs args)
        {
            string off = SwitchedOff();
            if (off != null) return off;

            Character target = FindTarget();
            if (target == null) return "No creature under the crosshair or within 15 m.";
            if (target.IsPlayer()) return "Refused: players are never cut.";
            if (target.IsBoss()) return "Refused: bosses are never cut.";

            ZNetView view = Reflect.NView(target);
            if (view == null || !view.IsValid() || !view.IsOwner())
                return "Refused: another player owns this creature; only the owner can kill it.";
            if (target.GetHealth() <= 0f) return "Refused: it is already dying.";

            PrefabInfo info = CreatureTiers.InfoFor(target);
            if (!info.HasRagdoll || info.RagdollPrefab == null)
                return "Refused: " + info.Name + " has no ragdoll to cut.";

            RestRig rig = RestRig.For(info.RagdollPrefab);
            if (rig == null) return "Refused: could not read " + info.RagdollName + "'s rest pose (see the log).";

            // Any value left out is drawn at random.
            float slant = ArgFloat(args, 1, UnityEngine.Random.Range(-60f, 60f));
            float turn = ArgFloat(args, 2, UnityEngine.Random.Range(0f, 360f));
            float height = ArgFloat(args, 3, UnityEngine.Random.Range(0.3f, 0.8f));

            BodyCutPlan plan;
            // Command fails when the plane would leave the hips and head on the same side, so no
            // cut is made.
            if (!BodyCutPlanner.Command(rig, slant, turn, height, out plan))
                return "Refused: that plane does not separate the hips from the head.";

            Camera camera = Utils.GetMainCamera();
            Vector3 dir = camera != null ? camera.transform.forward : target.transform.forward;
            SeverPlanner.CommitCut(target, info, target.GetCenterPoint(), dir, plan, 0f);

            // The reported height is plan.SpineS, the value of the plan the planner returned, not
            // the raw third argument.
            return "Cutting " + info.Name + " (" + info.RagdollName + "): slant "
                + slant.ToString("0", CultureInfo.InvariantCulture) + ", turn "
                + turn.ToString("0", CultureInfo.InvariantCulture) + ", height "
                + plan.SpineS.ToString("0.00", CultureInfo.InvariantCulture) + ", tilt "
                + plan.Tilt.ToString("0", CultureInfo.InvariantCulture) + " from straight across.";
        }

        /// <summary>
        /// Returns null when both the master switch and EnableDismemberment are on; otherwise a
        /// refusal naming the setting to change.
        /// </summary>
        private static string SwitchedOff()
        {
            if (!DmConfig.Enabled.Value) return "Refused: Dismemberment is disabled (1 - General, Enabled).";
            if (!DmConfig.EnableDismemberment.Value) return "Refused: EnableDismemberment is off, so the body would not be cut.";
            return null;
        }

        /// <summary>
        /// Parses with the invariant culture, so "0.5" means one half whatever the system locale; a
        /// missing index or unparsable text returns the fallback.
        /// </summary>
        private static float ArgFloat(Terminal.ConsoleEventArgs args, int index, float fallback)
        {
            if (args.Length > index &&
                float.TryParse(args[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                return value;
            return fallback;
        }

        private static string PickUp(Terminal.ConsoleEventArgs args)
        {
            // The refusal names the settings section and key that turn carrying back on.
            if (!LimbCarry.Enabled) return "Refused: carrying is off (8 - Carrying, EnableCarrying).";
            Player player = Player.m_localPlayer;
            if (player == null) return "No local player.";

            // The 5 m search is centred on the player's position, not on the crosshair.
            SeveredLimb limb = LimbProps.Nearest(player.transform.position, 5f);
            if (limb == null) return "No severed limb lying within 5 m.";

            // On refusal LimbCarry.LastRefusal supplies the reason shown after "Refused:".
            if (!LimbCarry.PickUp(player, limb, true, "command")) return "Refused: " + LimbCarry.LastRefusal + ".";
            return "Picking up " + limb.DisplayName + " (key " + limb.Key + ").";
        }

        private static string Drop(Terminal.ConsoleEventArgs args)
        {
            if (!LimbCarry.IsCarrying) return "You carry nothing.";
            LimbCarry.Drop("command");
            return "Dropped.";
        }

        private static string Throw(Terminal.ConsoleEventArgs args)
        {
            if (!LimbCarry.IsCarrying) return "You carry nothing.";
            // A carried limb is required first, so "You carry nothing." takes precedence over
            // StartThrow's own refusal.
            if (!LimbCarry.StartThrow()) return "Not now: still picking it up, or already throwing.";
            return "Throwing.";
        }

        private static string Clear(Terminal.ConsoleEventArgs args)
        {
            // Let go of a carried limb before the props are removed.
            LimbCarry.Discard("dm_clear");
            // Counts are read before the clear calls so the reply reports how many of each were
            // removed.
            int props = LimbProps.Count;
            int guts = BloodFx.GutCount;
            int pools = BloodFx.PoolCount;
            int splashes = BloodFx.ActiveSplashCount;
            int drips = DripStains.Count;
            BloodFx.ClearAll();
            LimbProps.ClearAll();
            DripStains.ClearAll();
            return "Cleared " + props + " limbs, " + guts + " guts, " + pools + " ground pools, " + splashes +
                   " splashes, " + drips + " drip stains.";
        }

        private static string Reload(Terminal.ConsoleEventArgs args)
        {
            // The bone table and the config lists are re-read first and CreatureTiers is
            // invalidated after both, so anything it rebuilds afterwards sees the new data.
            BoneTable.Load();
            DmConfig.Reparse();
            CreatureTiers.Invalidate();
            return "Reloaded: " + BoneTable.Summary() + "; lists full " + DmConfig.FullSet.Count +
                   ", cuts only " + DmConfig.CutsOnlySet.Count + ", never " + DmConfig.NeverSet.Count + ".";
        }

        /// <summary>The creature under the crosshair, else the nearest one within 15 m.</summary>
        private static Character FindTarget()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return null;

            Character hover = player.GetHoverCreature();
            // A hovered player is ignored and the search below runs instead.
            if (hover != null && !hover.IsPlayer()) return hover;

            Character nearest = null;
            // Distances are compared squared to skip the square root: 15 m gives 225, so a
            // creature 14 m away (196) qualifies and one 16 m away (256) does not. The strict
            // comparison keeps the first found on a tie.
            float best = 15f * 15f;
            List<Character> all = Character.GetAllCharacters();
            Vector3 at = player.transform.position;
            for (int i = 0; i < all.Count; i++)
            {
                Character candidate = all[i];
                // Null entries and every player are skipped, so only non-player creatures can be
                // chosen.
                if (candidate == null || candidate.IsPlayer()) continue;
                float d = (candidate.transform.position - at).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    nearest = candidate;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Collects every bone referenced by the enabled skinned renderers under root; the set
        /// removes bones shared by several renderers.
        /// </summary>
        private static HashSet<Transform> SkinBones(Transform root, bool prefab)
        {
            var set = new HashSet<Transform>();
            // The prefab flag doubles as includeInactive, so for a prefab renderers under inactive
            // objects are found and then filtered by ActiveChain.
            SkinnedMeshRenderer[] renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(prefab);
            for (int i = 0; i < renderers.Length; i++)
            {
                SkinnedMeshRenderer smr = renderers[i];
                if (smr == null || !smr.enabled) continue;
                if (prefab && !ActiveChain(smr.transform, root)) continue;

                Transform[] bones = smr.bones;
                for (int j = 0; j < bones.Length; j++)
                    if (bones[j] != null) set.Add(bones[j]);
            }
            return set;
        }

        /// <summary>
        /// Walks from t up to root, root included, and returns false at the first object whose own
        /// active flag is off. Example: a renderer under an inactive "LOD1" child returns false. If
        /// root is never reached, reaching the top of the hierarchy returns true.
        /// </summary>
        private static bool ActiveChain(Transform t, Transform root)
        {
            while (t != null)
            {
                if (!t.gameObject.activeSelf) return false;
                if (t == root) return true;
                t = t.parent;
            }
            return true;
        }

        /// <summary>
        /// Depth-first walk that prints only wanted children but still descends into every child,
        /// so bones hidden behind unlisted parents still appear. Indentation is depth times two
        /// spaces: with root → Armature (not shown) → Hips (shown) → Spine, Hips prints at depth 1
        /// with two spaces and Spine at depth 2 with four.
        /// </summary>
        private static void DumpTree(StringBuilder text, Transform node, HashSet<Transform> show, Transform markersRoot, int depth)
        {
            for (int i = 0; i < node.childCount; i++)
            {
                Transform child = node.GetChild(i);
                // markersRoot is only checked for null; it switches on the rigidbody rule and the
                // markers.
                bool isRigidbody = markersRoot != null && child.GetComponent<Rigidbody>() != null;
                bool wanted = show.Contains(child) || isRigidbody;

                // Rigidbodies are shown even when no skin bone uses them.
                if (wanted)
                {
                    text.Append(' ', depth * 2).Append(child.name);
                    if (markersRoot != null)
                    {
                        if (isRigidbody) text.Append(" [RB]");
                        if (child.GetComponent<Collider>() != null) text.Append(" [C]");
                        if (child.GetComponent<Joint>() != null) text.Append(" [J]");
                        // Marks objects inactive on their own; an inactive parent alone does not
                        // add the note.
                        if (!child.gameObject.activeSelf) text.Append(" (inactive)");
                    }
                    text.Append('\n');
                }

                // Depth grows only below a printed node, so unprinted levels add no indentation.
                DumpTree(text, child, show, markersRoot, wanted ? depth + 1 : depth);
            }
        }
    }
}
