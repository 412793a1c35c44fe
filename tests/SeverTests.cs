/*
 * Tests severing and cutting end to end by running console commands and matching the log lines
 * they print. It also drives the pieces directly: the mesh slicer, reading an unreadable mesh from
 * the GPU, the rest rig, body-cut plane fitting, bone-row picking and the blood bundle manifest.
 * Column builds small synthetic skinned meshes for the slicer and vertex-count tests. Any shared
 * prefab mesh, setting or static field a test replaces is restored in finally.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Unity.Collections;
using UnityEngine;
using Xunit;

namespace Dismemberment.Tests
{
    public class SeverTests : GameTest
    {
        [Fact]
        public void SeverCommandTakesTheLimbOffTheRagdoll()
        {
            // dm_sever prints its plan at once. The ragdoll "apply" line appears only after the
            // session has advanced.
            Assert.Contains("Severing Draugr: live LeftArm, ragdoll LeftArm.", Game.Run("spawn Draugr 2", "dm_sever LeftArm"));
            Assert.Contains("apply Draugr_ragdoll bone=LeftArm fresh=True", Game.Run("wait 2"));
            Transform arm = Game.Spawned<global::Ragdoll>("Draugr_ragdoll").GetComponentsInChildren<Transform>().First(t => t.name == "LeftArm");
            // On the ragdoll, the severed bone is scaled to almost nothing rather than removed.
            // The limb is a separate object, and its collider must have come down near the ground.
            Assert.True(arm.localScale.x < 0.01f);
            SeveredLimb limb = Game.Spawned<SeveredLimb>("Dismemberment_Limb_LeftArm");
            Assert.True(limb.Collider.bounds.min.y < 0.1f);
            // Status then counts one limb and one splash for this single sever.
            Assert.Contains("limbs 1, guts 0, splashes 1", Game.Run("dm_status"));
        }

        [Fact]
        public void SeverCommandRefusesWhatItMayNotSever()
        {
            // With nothing spawned there is no target. The refusals that follow are checked in
            // order: unknown bone, boss flag, then another player's ownership.
            Assert.Contains("No creature under the crosshair or within 15 m.", Game.Run("dm_sever"));
            Assert.Contains("Refused: no skin bone named 'Tail' on Draugr", Game.Run("spawn Draugr", "dm_sever Tail"));
            // The boss flag is set directly on the spawned creature rather than through a command.
            Game.Spawned<Character>("Draugr").m_boss = true;
            Assert.Contains("Refused: bosses", Game.Run("dm_sever LeftArm"));
            // Clean removes the boss Draugr, so the next dm_sever targets the newly spawned
            // creature owned by a peer.
            Game.Clean();
            Assert.Contains("Refused: another player owns this creature", Game.Run("spawn Draugr 3 peer", "dm_sever LeftArm"));
        }

        [Fact]
        public void CutCommandSplitsTheRagdollInTwo()
        {
            string text = Game.Run("spawn Draugr", "dm_cut 20 0 0.5", "wait 0.5");
            Assert.Contains("Cutting Draugr (Draugr_ragdoll): slant 20, turn 0, height 0.50", text);
            // [1-9]\d* requires split and caps to be positive counts, so a cut that split nothing
            // or capped nothing fails the match.
            Assert.Matches("cut Draugr_ragdoll fresh=True .* split=[1-9]\\d* caps=[1-9]\\d*", text);
        }

        [Fact]
        public void CutCommandReadsAnUnreadableMeshFromTheGpu()
        {
            string text = Game.Run("spawn Troll", "dm_cut 20 0 0.5", "wait 0.5");
            // The Troll ragdoll body is unreadable on the CPU, so the meshdata line must report a
            // GPU read of its 360 vertices before the cut succeeds.
            Assert.Contains("meshdata Troll_ragdoll_body verts=360 subs=1 (gpu)", text);
            Assert.Matches("cut Troll_ragdoll fresh=True .* split=[1-9]\\d* caps=[1-9]\\d*", text);
        }

        [Fact]
        public void QualifyingSlashSeversATableBone()
        {
            string text = Game.Run("spawn Draugr", "hit 95 Knives", "wait 0.5");
            // A hit of 95 with Knives must sever one of the five Draugr table bones. Which one is
            // chosen is left open.
            Assert.Matches("sever Draugr live=(LeftArm|RightArm|LeftUpLeg|RightUpLeg|Head) ", text);
            Assert.Matches("apply Draugr_ragdoll bone=\\w+ fresh=True", text);
            Assert.NotNull(Game.Spawned<SeveredLimb>("Dismemberment_Limb"));
        }

        [Fact]
        public void QualifyingSwordBlowCutsTheBodyAlongTheTrackedSwing()
        {
            // A BodyCutChance of 1 makes the body cut the outcome here. The one-handed weapon
            // gives the swing tracking a blade to follow.
            Game.Run("set BodyCutChance 1", "equip OneHandedWeapon");
            try
            {
                // A hit without a preceding attack has no tracked swing, and is reported as
                // swing=blow.
                Assert.Contains("swing=blow", Game.Run("spawn Draugr", "hit 95 Swords"));
                Game.Clean();
                // Pressing Attack and waiting 0.2 s before the hit gives a tracked swing, so the
                // cut follows the blade (swing=blade) and the ragdoll is split.
                string text = Game.Run("spawn Draugr", "press Attack", "wait 0.2", "hit 95 Swords", "wait 0.5");
                Assert.Contains("bodycut Draugr", text);
                Assert.Contains("swing=blade", text);
                Assert.Contains("cut Draugr_ragdoll fresh=True", text);
            }
            finally
            {
                // The default is restored through the console command, in the same way the test
                // set it. The weapon is unequipped.
                Game.Run("set BodyCutChance " + DmConfig.BodyCutChance.DefaultValue);
                Game.Player.EquipItem(null, false);
            }
        }

        [Fact]
        public void CreatureWithoutARagdollLosesTheLimbAlive()
        {
            Game.Run("spawn Charred_Melee 2");
            // The arm transform is taken before severing, so its scale on the living body can be
            // checked afterwards.
            Character charred = Game.Spawned<Character>("Charred_Melee");
            Transform arm = charred.GetComponentsInChildren<Transform>().First(t => t.name == "RightArm");
            string text = Game.Run("dm_sever RightArm");
            Assert.Contains("Severing Charred_Melee: live RightArm, ragdoll RightArm (no ragdoll).", text);
            Assert.Contains("(no ragdoll: limb from the living body)", text);
            // With no ragdoll, the living creature's own bone is shrunk and the limb is spawned
            // from the live body.
            Assert.True(arm.localScale.x < 0.01f);
            Assert.NotNull(Game.Spawned<SeveredLimb>("Dismemberment_Limb_RightArm"));
        }

        [Fact]
        public void ApiTellsASeveredCreatureForAFewSeconds()
        {
            Game.Run("spawn Draugr");
            Character draugr = Game.Spawned<Character>("Draugr");
            Assert.False(DismembermentApi.WasSevered(draugr));
            // The command is run directly, without capturing output. The creature must read as
            // severed immediately and no longer after 3.5 s of session time.
            Game.Session.World.Console.TryRunCommand("dm_sever LeftArm");
            Assert.True(DismembermentApi.WasSevered(draugr));
            Game.Run("wait 3.5");
            Assert.False(SeverPlanner.WasSevered(draugr));
        }

        [Fact]
        public void BloodPackFromAnotherModFeedsTheSeverBlood()
        {
            // The blood-pack scenario runs in a separate Example.dll process. This process's
            // session is created once and would not load the pack fresh.
            string dir = Path.GetDirectoryName(typeof(Example.Session).Assembly.Location);
            var start = new ProcessStartInfo("dotnet", "Example.dll --blood-pack")
            {
                WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
            };
            using (Process example = Process.Start(start))
            {
                // The script ends with quit, so the child process exits and ReadToEnd, which waits
                // for end of stream, can return.
                example.StandardInput.Write("spawn Draugr\ndm_sever LeftArm\nwait 1\ndm_status\nquit\n");
                string text = example.StandardOutput.ReadToEnd();
                example.WaitForExit();
                // The child reports that the shared bundle name was already loaded by another mod.
                // The sever still draws on the pack's assets (two guts, a ground pool).
                Assert.Contains("Blood FX: shared: 'bradatro_bloodfx_v1' was already loaded by another mod", text);
                Assert.Contains("blood pack ready: 2 bursts, 1 spurts, 2 guts, 1 pool sheets.", text);
                Assert.Contains("guts 2, splashes 2, ground pools 1", text);
            }
        }

        // ---- the rules the severs rest on ----------------------------------------------------

        [Fact]
        public void SlicerBindsEachSideToItsOwnBonesAndClosesTheCut()
        {
            // Nine rings from y 0 to 1, spaced 0.125 apart and weighted from bone 0 to bone 1,
            // with identity bind poses. The plane at y 0.5 passes exactly through the middle ring.
            Mesh mesh = Column(9, 0f, 1f, 0, 1, new[] { Matrix4x4.identity, Matrix4x4.identity });

            var input = new SliceInput
            {
                Data = MeshData.Get(mesh),
                Skin = new[] { Matrix4x4.identity, Matrix4x4.identity },
                BoneRest = new[] { Matrix4x4.identity, Matrix4x4.identity },
                BoneGroup = new[] { 0, 1 },
                BoneBody = new[] { 0, 1 },
                Point = new Vector3(0f, 0.5f, 0f),
                Normal = Vector3.up,
                Caps = true,
                CapUvMetres = 0.18f,
                BodyRest = new[] { Vector3.zero, Vector3.up },
                BodyGroup = new[] { 0, 1 },
                BodyBone = new[] { 0, 1 },
                Size = 1f,
            };
            // Slicing a closed column across its middle must split at least two triangles per side
            // quad (8) and close each side with a cap. No open edges may be dropped.
            SliceResult result = MeshSlicer.Slice(input);
            Assert.True(result.HasCut);
            Assert.True(result.SplitTriangles >= 8);
            Assert.True(result.CapTriangles >= 4);
            Assert.Equal(0, result.OpenDropped);

            var cut = new List<Vector3>();
            result.Mesh.GetVertices(cut);
            byte[] perVertex = result.Mesh.GetBonesPerVertex().ToArray();
            BoneWeight1[] all = result.Mesh.GetAllBoneWeights().ToArray();
            // w advances by each vertex's weight count, so it always points at that vertex's first
            // weight in the flat array.
            for (int v = 0, w = 0; v < cut.Count; w += perVertex[v], v++)
            {
                // Vertices lying on the plane belong to both sides and are skipped.
                if (Mathf.Abs(cut[v].y - 0.5f) < 0.01f)
                    continue;
                // Every other vertex may keep non-zero weight only on its own side's bone. For
                // example, the ring at y 0.375 starts with a 0.25 weight on bone 1, which the
                // slicer must remove.
                int side = cut[v].y > 0.5f ? 1 : 0;
                for (int k = 0; k < perVertex[v]; k++)
                    Assert.True(all[w + k].boneIndex == side || all[w + k].weight == 0f);
            }
        }

        [Fact]
        public void BodyCutCapsTheCutOnlyOnSkinsOfSixtyVerticesOrMore()
        {
            // The shared mesh is swapped on the prefab, so each Draugr spawned afterwards carries
            // the synthetic column.
            SkinnedMeshRenderer skin = Game.Session.World.Prefab("Draugr_ragdoll").GetComponentInChildren<SkinnedMeshRenderer>(true);
            Mesh saved = skin.sharedMesh;
            try
            {
                // 14 rings of 4 corners give 56 vertices, below sixty, so the cut must add no
                // caps.
                skin.sharedMesh = Column(14, 1f, 0.6f, 0, 2, saved.bindposes);
                Assert.Matches("cut Draugr_ragdoll .* split=[1-9]\\d* caps=0 ", Game.Run("spawn Draugr", "dm_cut 0 0 0.5", "wait 0.5"));
                Game.Clean();
                // 15 rings give 60 vertices, so caps must now appear.
                skin.sharedMesh = Column(15, 1f, 0.6f, 0, 2, saved.bindposes);
                Assert.Matches("cut Draugr_ragdoll .* split=[1-9]\\d* caps=[1-9]", Game.Run("spawn Draugr", "dm_cut 0 0 0.5", "wait 0.5"));
            }
            finally
            {
                // The prefab's real mesh is put back, so later spawns are not columns.
                skin.sharedMesh = saved;
            }
        }

        // A closed square column of rings, skinned from the lower bone at its foot to the upper bone at its top.
        private static Mesh Column(int rows, float bottom, float height, int lowerBone, int upperBone, Matrix4x4[] bindposes)
        {
            var positions = new List<Vector3>();
            var triangles = new List<int>();
            var counts = new List<byte>();
            var weights = new List<BoneWeight1>();
            Vector3[] corners = { new Vector3(-0.2f, 0f, -0.2f), new Vector3(0.2f, 0f, -0.2f), new Vector3(0.2f, 0f, 0.2f), new Vector3(-0.2f, 0f, 0.2f) };
            for (int r = 0; r < rows; r++)
                foreach (Vector3 c in corners)
                {
                    // t runs from 0 at the bottom ring to 1 at the top ring.
                    float t = r / (rows - 1f);
                    positions.Add(c + Vector3.up * (bottom + t * height));
                    // The upper bone's share is 0 up to t = 0.25 and 1 from t = 0.75, and blends
                    // linearly between. For example, t = 0.5 gives 0.5 on each bone.
                    float upper = Mathf.Clamp01((t - 0.25f) * 2f);
                    // Only blended vertices carry two weights. The weights are appended in vertex
                    // order, matching the counts that SetBoneWeights expects.
                    counts.Add(upper > 0f && upper < 1f ? (byte)2 : (byte)1);
                    if (upper < 1f)
                        weights.Add(new BoneWeight1 { boneIndex = lowerBone, weight = 1f - upper });
                    if (upper > 0f)
                        weights.Add(new BoneWeight1 { boneIndex = upperBone, weight = upper });
                }
            for (int r = 0; r + 1 < rows; r++)
                for (int k = 0; k < 4; k++)
                {
                    // a and b are neighbouring corners on ring r, and a+4 and b+4 are the same
                    // corners one ring up. Each side quad becomes two triangles.
                    int a = r * 4 + k, b = r * 4 + (k + 1) % 4;
                    triangles.AddRange(new[] { a, a + 4, b, b, a + 4, b + 4 });
                }
            int top = (rows - 1) * 4;
            // The bottom and top rings are closed with two triangles each, in opposite index
            // order, so the ends wind oppositely.
            triangles.AddRange(new[] { 0, 1, 2, 0, 2, 3, top, top + 2, top + 1, top, top + 3, top + 2 });
            var mesh = new Mesh { name = "column_" + rows };
            mesh.SetVertices(positions);
            mesh.SetTriangles(triangles, 0);
            mesh.bindposes = bindposes;
            mesh.SetBoneWeights(new NativeArray<byte>(counts.ToArray(), Allocator.Temp), new NativeArray<BoneWeight1>(weights.ToArray(), Allocator.Temp));
            return mesh;
        }

        [Fact]
        public void GpuReadOfAnUnreadableMeshEqualsTheCpuRead()
        {
            Mesh readable = Game.Session.World.Prefab("Draugr_ragdoll").GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMesh;
            // The copy is made non-readable by UploadMeshData(true), which forces MeshData.Get
            // onto its GPU path. Its results must equal the CPU read of the original.
            Mesh unreadable = Object.Instantiate(readable);
            unreadable.UploadMeshData(true);
            MeshData cpu = MeshData.Get(readable), gpu = MeshData.Get(unreadable);
            Assert.False(cpu.FromGpu);
            Assert.True(gpu.FromGpu);
            Assert.Equal(cpu.Positions, gpu.Positions);
            Assert.Equal(cpu.Normals, gpu.Normals);
            // Only the first submesh's triangle list is compared.
            Assert.Equal(cpu.Triangles[0], gpu.Triangles[0]);
            Assert.Equal(cpu.BoneIndex, gpu.BoneIndex);
            Assert.Equal(cpu.BoneWeight, gpu.BoneWeight);
        }

        [Fact]
        public void RestRigFindsRootHeadAndSpineOfTheRagdoll()
        {
            RestRig rig = RestRig.For(Game.Session.World.Prefab("Draugr_ragdoll"));
            // BodyNode maps a body index to an entry in Nodes. The spine runs from the root body
            // up to the head.
            Assert.Equal("Hips", rig.Nodes[rig.BodyNode[rig.RootBody]].name);
            Assert.Equal("Head", rig.Nodes[rig.BodyNode[rig.HeadBody]].name);
            Assert.Equal(new[] { "Hips", "Spine1", "Head" }, rig.Spine.Select(b => rig.Nodes[rig.BodyNode[b]].name));
        }

        [Fact]
        public void BodyCutPlaneMustPutRootAndHeadOnOppositeSides()
        {
            // The rig has root body 0 at the origin, spine body 1 at y 1, and the head off to the
            // side at y 0.2.
            var rig = new RestRig { BodyRest = new[] { Vector3.zero, Vector3.up, new Vector3(1f, 0.2f, 0f) }, Spine = new[] { 0, 1 }, RootBody = 0, HeadBody = 2 };
            // The plane at y 0.5 leaves both the root (y 0) and the head (y 0.2) below it, so no
            // cut plan is fitted.
            Assert.False(BodyCutPlanner.Fit(rig, new Vector3(0f, 0.5f, 0f), Vector3.up, 0f, 0f, out _));
            rig.BodyRest[2] = new Vector3(0f, 1.2f, 0f);
            // With the head moved to y 1.2 it lies above the plane. Although down was passed in,
            // the fitted normal comes back as up.
            Assert.True(BodyCutPlanner.Fit(rig, new Vector3(0f, 0.5f, 0f), Vector3.down, 0f, 0f, out BodyCutPlan plan));
            Assert.Equal(Vector3.up, plan.Normal);
            // The spine runs from y 0 to y 1, so the plane at 0.5 crosses it halfway along.
            Assert.Equal(0.5f, plan.SpineS, 3);
        }

        [Fact]
        public void SeverPicksTheNearestRowByWeightThatTheDamageReaches()
        {
            Game.Run("spawn Draugr");
            Character draugr = Game.Spawned<Character>("Draugr");
            PrefabInfo info = CreatureTiers.InfoFor(draugr);
            Transform head = draugr.GetComponentsInChildren<Transform>().First(t => t.name == "Head");
            // With 100 damage at the head's position, the Head row is picked and the live head
            // transform is returned.
            Assert.True(SeverPlanner.TryPick(draugr, info, head.position, 100f, null, out BoneRow row, out Transform bone));
            Assert.Equal("Head", row.LiveBone);
            Assert.Same(head, bone);
            List<BoneRow> saved = info.Rows;
            // The rows are copied with Head requiring 50 damage and every other row 0. With only
            // 20 damage the head can no longer be picked, and another row is chosen.
            info.Rows = saved.Select(r => new BoneRow { LiveBone = r.LiveBone, RagdollBone = r.RagdollBone, Weight = r.Weight, MinDamage = r.LiveBone == "Head" ? 50f : 0f }).ToList();
            Assert.True(SeverPlanner.TryPick(draugr, info, head.position, 20f, null, out row, out _));
            Assert.NotEqual("Head", row.LiveBone);
            info.Rows = saved;
        }

        [Fact]
        public void BundleManifestReadsKindsValuesAndChecksTheBundleName()
        {
            var assets = new Dictionary<string, Object>
            {
                ["mbf_manifest"] = new TextAsset("# c\nversion|1\nbundle|other_bundle\nsplash|A|duration=2.5\nsplash|B\ngut|G\nnonsense\n"),
            };
            AssetBundle.RegisterLoaded("manifest_test", assets);
            AssetBundle bundle = AssetBundle.GetAllLoadedAssetBundles().First(b => b.name == "manifest_test");
            var type = typeof(BloodFxBundle);
            var bundleField = type.GetField("bundle", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var entriesField = type.GetField("entries", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            // The private statics are set by reflection: bundle points at the registered test
            // bundle, and entries is cleared so the manifest is parsed again.
            bundleField.SetValue(null, bundle);
            entriesField.SetValue(null, null);
            try
            {
                // The first parse warns that the bundle name does not match, yet both splash
                // entries are still returned.
                string text = Capture(() => Assert.Equal(2, BloodFxBundle.Entries("splash", Plugin.Log).Count));
                Assert.Contains("manifest names bundle 'other_bundle', expected 'bradatro_bloodfx_v1'", text);
                Assert.Equal(2.5f, BloodFxBundle.Entries("splash", Plugin.Log)[0].GetFloat("duration", 1f));
                // Entry B has no duration, so GetFloat returns the given fallback of 1.5.
                Assert.Equal(1.5f, BloodFxBundle.Entries("splash", Plugin.Log)[1].GetFloat("duration", 1.5f));
                Assert.Single(BloodFxBundle.Entries("gut", Plugin.Log));
            }
            finally
            {
                // Clearing both statics again means later code does not see the test bundle or its
                // parsed entries.
                bundleField.SetValue(null, null);
                entriesField.SetValue(null, null);
            }
        }

        /// <summary>
        /// Runs any action with Console.Out redirected and restores the console in finally, in the
        /// same way Game.Run does for console lines.
        /// </summary>
        private static string Capture(System.Action action)
        {
            TextWriter old = System.Console.Out;
            var captured = new StringWriter();
            System.Console.SetOut(captured);
            try { action(); }
            finally { System.Console.SetOut(old); }
            return captured.ToString();
        }
    }
}
