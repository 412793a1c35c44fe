/*
 * Builds the text report for a mesh diagnostics command. It starts with the graphics device and
 * engine version. For each named prefab, or a default list, it describes every skinned renderer's
 * mesh, materials and vertex layout, and repeats this for the prefab's ragdoll when one is known.
 * It then lists the properties of every shader seen and runs GPU buffer reads on the first
 * unreadable and first readable mesh found. Finally it bakes the skin of the nearest non-player
 * character and starts a coroutine that logs that skin's GPU output a couple of frames later. Each
 * risky read sits in its own try block, so a throw is written into the report and the rest still
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

namespace Dismemberment
{
    // Read-only inspection for the dm_meshprobe console command - answers what a prefab's
    // mesh asset offers: storage modes, vertex streams, bone counts.
    internal static class MeshProbe
    {
        /// <summary>
        /// args[0] is the command itself, so prefab names start at index 1. With no names given,
        /// DefaultPrefabs is probed.
        /// </summary>
        internal static string Run(Terminal.ConsoleEventArgs args)
        {
            StringBuilder text = new StringBuilder();
            text.Append("Graphics ").Append(SystemInfo.graphicsDeviceType)
                .Append(", Unity ").Append(Application.unityVersion)
                .Append(", compute ").Append(SystemInfo.supportsComputeShaders).Append('\n');

            List<string> prefabs = new List<string>();
            for (int i = 1; i < args.Length; i++)
                prefabs.Add(args[i]);
            if (prefabs.Count == 0)
                prefabs.AddRange(DefaultPrefabs);

            // Across all prefabs, only the first readable and the first unreadable mesh are kept,
            // and they are the only meshes that get GPU tests.
            Mesh readable = null;
            Mesh unreadable = null;
            // A set, so a shader shared by many materials is listed once.
            HashSet<Shader> shaders = new HashSet<Shader>();
            for (int i = 0; i < prefabs.Count; i++)
            {
                // Without a ZNetScene instance, every name is reported as having no prefab.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabs[i]) : null;
                if (prefab == null)
                {
                    text.Append(prefabs[i]).Append(": no prefab\n");
                    continue;
                }
                // The ragdoll section appears only when tier info exists and names a ragdoll
                // prefab. A missing info entry does not stop the live prefab being described.
                PrefabInfo info = CreatureTiers.Info(prefabs[i]);
                text.Append(prefabs[i]).Append(" (live)\n");
                DescribeSkins(text, prefab, shaders, ref unreadable, ref readable);
                if (info != null && info.RagdollPrefab != null)
                {
                    // The corpse carries the re-applied wounds, so its meshes are described too.
                    text.Append("  ragdoll ").Append(info.RagdollPrefab.name).Append('\n');
                    DescribeSkins(text, info.RagdollPrefab, shaders, ref unreadable, ref readable);
                }
            }
            foreach (Shader shader in shaders)
            {
                if (shader == null)
                    continue;
                text.Append("Shader ").Append(shader.name).Append(": ");
                int count = shader.GetPropertyCount();
                for (int i = 0; i < count; i++)
                    text.Append(shader.GetPropertyName(i)).Append(i + 1 < count ? ", " : "");
                text.Append('\n');
            }

            if (unreadable != null)
                GpuTests(text, "unreadable " + unreadable.name, unreadable);
            if (readable != null)
                GpuTests(text, "readable " + readable.name, readable);

            SkinnedMeshRenderer skin = NearestLiveSkin();
            if (skin != null)
            {
                text.Append("Live skin ").Append(skin.name).Append(" on ").Append(skin.transform.root.name)
                    .Append(", mesh readable ").Append(skin.sharedMesh != null && skin.sharedMesh.isReadable).Append('\n');
                try
                {
                    // Baking into a fresh mesh reads the posed vertices on the CPU whether or not
                    // the asset is readable. The temporary mesh is destroyed once it has been
                    // reported.
                    Mesh baked = new Mesh();
                    skin.BakeMesh(baked);
                    List<Vector3> verts = new List<Vector3>();
                    baked.GetVertices(verts);
                    text.Append("  BakeMesh: ").Append(baked.vertexCount).Append(" verts, readable ")
                        .Append(baked.isReadable).Append(", first ")
                        .Append(verts.Count > 0 ? verts[0].ToString("F3") : "-")
                        .Append(", tris ").Append(baked.triangles.Length / 3).Append('\n');
                    UnityEngine.Object.Destroy(baked);
                }
                catch (Exception ex)
                {
                    text.Append("  BakeMesh threw ").Append(ex.GetType().Name).Append(": ").Append(ex.Message).Append('\n');
                }
                // The skinned output of one live renderer is read a few frames after the
                // buffer target flag is set; the result goes to the log.
                try
                {
                    // OR-ing keeps the renderer's existing buffer targets while adding Raw. The
                    // flag is set on the live renderer itself.
                    skin.vertexBufferTarget |= GraphicsBuffer.Target.Raw;
                    // A static class cannot run coroutines, so the plugin instance hosts the
                    // delayed read. The command's text returns before that read happens.
                    Plugin.Instance.StartCoroutine(ReadSkinnedOutput(skin));
                    text.Append("  skinned output: reading next frames (see the [dm_meshprobe skin] log line)\n");
                }
                catch (Exception ex)
                {
                    text.Append("  vertexBufferTarget threw ").Append(ex.GetType().Name).Append(": ").Append(ex.Message).Append('\n');
                }
            }
            else
                text.Append("No live creature within 15 m for the BakeMesh / skinned-output tests.\n");

            // Every section ends in a newline, so the trailing one is trimmed.
            return text.ToString().TrimEnd('\n');
        }

        // Two frames later the renderer has skinned with the new buffer target.
        private static System.Collections.IEnumerator ReadSkinnedOutput(SkinnedMeshRenderer skin)
        {
            yield return null;
            yield return null;
            StringBuilder result = new StringBuilder("[dm_meshprobe skin] ");
            try
            {
                // A destroyed skin yields no buffer and is reported as such. The using block
                // disposes the buffer after reading.
                using (GraphicsBuffer vb = skin != null ? skin.GetVertexBuffer() : null)
                {
                    if (vb == null)
                    {
                        result.Append("no skinned output buffer (off screen or not skinned yet)");
                    }
                    else
                    {
                        result.Append("target=").Append(vb.target).Append(" stride=").Append(vb.stride)
                            .Append(" count=").Append(vb.count);
                        // stride / 4 is floats per vertex, and doubling it covers two vertices,
                        // capped at 12. A 40-byte stride gives 10 floats per vertex and 20 for
                        // two, so 12 are read. A 12-byte stride reads 6.
                        float[] data = new float[Mathf.Min(12, vb.stride / 4 * 2)];
                        vb.GetData(data);
                        result.Append(" data=");
                        for (int i = 0; i < data.Length; i++)
                            result.Append(data[i].ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(i + 1 < data.Length ? " " : "");
                    }
                }
            }
            catch (Exception ex)
            {
                result.Append("threw ").Append(ex.GetType().Name).Append(": ").Append(ex.Message);
            }
            // Goes to the log, not the console, because the command's output was already returned.
            Plugin.Log.LogInfo(result.ToString());
        }

        /// <summary>
        /// Returns null with no local player.
        /// </summary>
        private static SkinnedMeshRenderer NearestLiveSkin()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return null;
            SkinnedMeshRenderer best = null;
            // Squared distances are compared, starting at 15 m squared, and the limit tightens
            // each time a closer skinned character is found.
            float bestDist = 15f * 15f;
            List<Character> chars = Character.GetAllCharacters();
            for (int i = 0; i < chars.Count; i++)
            {
                Character candidate = chars[i];
                if (candidate == null || candidate.IsPlayer())
                    continue;
                float d = (candidate.transform.position - player.transform.position).sqrMagnitude;
                // Characters without a skinned renderer are skipped and do not tighten the limit.
                if (d >= bestDist)
                    continue;
                // Only the first active skinned renderer under the character is used.
                SkinnedMeshRenderer skin = candidate.GetComponentInChildren<SkinnedMeshRenderer>();
                if (skin == null)
                    continue;
                bestDist = d;
                best = skin;
            }
            return best;
        }

        /// <summary>
        /// Looked up by name in ZNetScene when the command is given no arguments.
        /// </summary>
        private static readonly string[] DefaultPrefabs =
        {
            "Draugr", "Draugr_Elite", "Greydwarf", "Greyling", "Boar", "Wolf", "Deer", "Neck",
            "Goblin", "GoblinBrute", "Ulv", "Fenring", "Dverger", "Charred_Melee", "Asksvin", "Troll", "Lox", "Skeleton"
        };

        private static void DescribeSkins(StringBuilder text, GameObject root, HashSet<Shader> shaders, ref Mesh firstUnreadable, ref Mesh firstReadable)
        {
            // Includes inactive children, which are marked in the output.
            SkinnedMeshRenderer[] skins = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int s = 0; s < skins.Length; s++)
            {
                SkinnedMeshRenderer skin = skins[s];
                Mesh mesh = skin.sharedMesh;
                text.Append("  ").Append(skin.name).Append(skin.gameObject.activeSelf ? "" : " (inactive)").Append(": ");
                if (mesh == null)
                {
                    text.Append("no mesh\n");
                    continue;
                }
                text.Append(mesh.name).Append(" readable=").Append(mesh.isReadable)
                    .Append(" verts=").Append(mesh.vertexCount).Append(" subs=").Append(mesh.subMeshCount)
                    .Append(" blend=").Append(mesh.blendShapeCount)
                    .Append(" bones=").Append(skin.bones.Length)
                    .Append(" streams=").Append(mesh.vertexBufferCount);
                try
                {
                    // Each attribute is printed as attribute:format x dimension @ stream index.
                    VertexAttributeDescriptor[] attrs = mesh.GetVertexAttributes();
                    text.Append(" layout=");
                    for (int a = 0; a < attrs.Length; a++)
                        text.Append(attrs[a].attribute).Append(':').Append(attrs[a].format).Append('x').Append(attrs[a].dimension)
                            .Append("@s").Append(attrs[a].stream).Append(a + 1 < attrs.Length ? "," : "");
                }
                catch (Exception ex)
                {
                    text.Append(" layout threw ").Append(ex.Message);
                }
                Material[] mats = skin.sharedMaterials;
                text.Append(" mats=");
                for (int m = 0; m < mats.Length; m++)
                {
                    Material mat = mats[m];
                    text.Append(mat != null ? mat.name + "[" + (mat.shader != null ? mat.shader.name : "?") + "]" : "null")
                        .Append(m + 1 < mats.Length ? "," : "");
                    if (mat != null && mat.shader != null)
                        shaders.Add(mat.shader);
                }
                text.Append('\n');
                // The ref slots are filled once and never replaced, so the earliest prefab in the
                // list supplies the meshes for the GPU tests.
                if (mesh.isReadable)
                {
                    if (firstReadable == null)
                        firstReadable = mesh;
                }
                else if (firstUnreadable == null)
                    firstUnreadable = mesh;
            }
        }

        // Runs the individual GPU buffer reads against one mesh, each guarded on its own.
        private static void GpuTests(StringBuilder text, string label, Mesh mesh)
        {
            text.Append("GPU tests on ").Append(label).Append(":\n");
            // Each vertex stream is read in its own try, so one failing stream does not hide the
            // others.
            for (int stream = 0; stream < mesh.vertexBufferCount; stream++)
            {
                try
                {
                    using (GraphicsBuffer buffer = mesh.GetVertexBuffer(stream))
                    {
                        text.Append("  VB").Append(stream).Append(" target=").Append(buffer.target)
                            .Append(" stride=").Append(buffer.stride).Append(" count=").Append(buffer.count);
                        // Same sizing as the skinned read: up to two vertices' worth of floats, at
                        // most 12.
                        float[] data = new float[Mathf.Min(12, buffer.stride / 4 * 2)];
                        buffer.GetData(data);
                        text.Append(" data=");
                        for (int i = 0; i < data.Length; i++)
                            text.Append(data[i].ToString("0.###", CultureInfo.InvariantCulture)).Append(i + 1 < data.Length ? " " : "");
                        text.Append('\n');
                    }
                }
                catch (Exception ex)
                {
                    text.Append("  VB").Append(stream).Append(" threw ").Append(ex.GetType().Name).Append(": ").Append(ex.Message).Append('\n');
                }
            }
            try
            {
                using (GraphicsBuffer ib = mesh.GetIndexBuffer())
                {
                    text.Append("  IB target=").Append(ib.target).Append(" stride=").Append(ib.stride)
                        .Append(" count=").Append(ib.count).Append(" format=").Append(mesh.indexFormat);
                    // The element type must match the index format, so 16-bit indices read into
                    // ushort and any other format into int. Only the first four indices are read.
                    Array data = mesh.indexFormat == IndexFormat.UInt16 ? (Array)new ushort[4] : new int[4];
                    ib.GetData(data);
                    text.Append(" data=").Append(data.GetValue(0)).Append(' ').Append(data.GetValue(1)).Append(' ').Append(data.GetValue(2)).Append(' ').Append(data.GetValue(3)).Append('\n');
                }
            }
            catch (Exception ex)
            {
                text.Append("  IB threw ").Append(ex.GetType().Name).Append(": ").Append(ex.Message).Append('\n');
            }
            try
            {
                // Reports the bindpose count property and the length of the bindpose array.
                text.Append("  bindposes ").Append(mesh.bindposeCount).Append(" / ").Append(mesh.bindposes.Length).Append('\n');
            }
            catch (Exception ex)
            {
                text.Append("  bindposes threw ").Append(ex.GetType().Name).Append(": ").Append(ex.Message).Append('\n');
            }
            try
            {
                text.Append("  bone weights ").Append(mesh.GetAllBoneWeights().Length)
                    .Append(", per-vertex counts ").Append(mesh.GetBonesPerVertex().Length).Append('\n');
            }
            catch (Exception ex)
            {
                text.Append("  bone weights threw ").Append(ex.GetType().Name).Append(": ").Append(ex.Message).Append('\n');
            }
            try
            {
                // Only submesh 0 is described.
                text.Append("  submesh 0: start ").Append(mesh.GetSubMesh(0).indexStart)
                    .Append(" count ").Append(mesh.GetSubMesh(0).indexCount)
                    .Append(", bounds ").Append(mesh.bounds.size.ToString("F2")).Append('\n');
            }
            catch (Exception ex)
            {
                text.Append("  submesh threw ").Append(ex.Message).Append('\n');
            }

            // If the asset itself is not readable, test the copy Instantiate gives back.
            if (!mesh.isReadable)
            {
                try
                {
                    // The test runs on an instantiated copy of the unreadable asset. The Raw flag
                    // below is set on that copy, not on the asset, and the copy is destroyed
                    // afterwards.
                    Mesh copy = UnityEngine.Object.Instantiate(mesh);
                    text.Append("  Instantiate copy: readable=").Append(copy.isReadable)
                        .Append(" verts=").Append(copy.vertexCount).Append('\n');
                    try
                    {
                        copy.vertexBufferTarget |= GraphicsBuffer.Target.Raw;
                        using (GraphicsBuffer buffer = copy.GetVertexBuffer(0))
                        {
                            // Six floats are fetched, and the first three are printed.
                            float[] data = new float[6];
                            buffer.GetData(data);
                            text.Append("  copy VB0 raw target=").Append(buffer.target)
                                .Append(" data=").Append(data[0].ToString("0.###", CultureInfo.InvariantCulture)).Append(' ')
                                .Append(data[1].ToString("0.###", CultureInfo.InvariantCulture)).Append(' ')
                                .Append(data[2].ToString("0.###", CultureInfo.InvariantCulture)).Append('\n');
                        }
                    }
                    catch (Exception ex)
                    {
                        text.Append("  copy raw threw ").Append(ex.GetType().Name).Append(": ").Append(ex.Message).Append('\n');
                    }
                    UnityEngine.Object.Destroy(copy);
                }
                catch (Exception ex)
                {
                    text.Append("  Instantiate threw ").Append(ex.GetType().Name).Append(": ").Append(ex.Message).Append('\n');
                }
            }
        }
    }
}
