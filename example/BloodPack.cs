// The --blood-pack placeholder: bradatro_bloodfx_v1 with blank assets, registered as the copy another mod (Crimson Blood) loaded.
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    internal static class BloodPack
    {
        internal static void Register()
        {
            var assets = new Dictionary<string, Object>();
            // The manifest is text with one entry per line, fields split by '|' and options
            // written as key=value; it is built up next to the assets and stored last as
            // mbf_manifest.
            var manifest = new StringBuilder("# placeholder pack\nversion|1\nbundle|bradatro_bloodfx_v1\n");
            var holder = new GameObject("bradatro_bloodfx_v1 assets");
            // Kept inactive so each placeholder prefab parented under it is inactive in the
            // hierarchy and its components do not run in the scene.
            holder.SetActive(false);
            // In Unity, Shader.Find gives null when no shader of that name is loaded; whatever it
            // gives is stored and used for every placeholder material below.
            Shader shader = Shader.Find("BloodFX_PBR");
            assets["BloodFX_PBR"] = shader;

            foreach (string name in new[] { "BloodSplash_01", "BloodSplash_02" })
            {
                assets[name] = Prefab(holder, name, true);
                manifest.Append("splash|").Append(name).Append("|duration=1.5\n");
            }
            assets["BloodSpurt_01"] = Prefab(holder, "BloodSpurt_01", true);
            manifest.Append("splashloop|BloodSpurt_01\n");
            foreach (string name in new[] { "Gut_01", "Gut_02" })
            {
                GameObject gut = Prefab(holder, name, false);
                gut.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name + "_mesh" };
                gut.AddComponent<MeshRenderer>().sharedMaterial = new Material(shader) { name = name + "_mat" };
                assets[name] = gut;
                manifest.Append("gut|").Append(name).Append('\n');
            }
            assets["BloodPool_Sheet_mat"] = new Material(shader) { name = "BloodPool_Sheet_mat" };
            manifest.Append("decalsheet|BloodPool_Sheet|material=BloodPool_Sheet_mat|tilesX=4|tilesY=4|lifetime=3\n");
            // Decals get assets but no manifest line: n = 2 gives BloodDecal_02_Static (a
            // material) plus BloodDecal_02_Desaturated and BloodDecal_02_Normal (4x4 textures).
            for (int n = 1; n <= 3; n++)
            {
                string name = "BloodDecal_0" + n;
                assets[name + "_Static"] = new Material(shader) { name = name + "_Static" };
                assets[name + "_Desaturated"] = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name + "_Desaturated" };
                assets[name + "_Normal"] = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name + "_Normal" };
            }
            assets["mbf_manifest"] = new TextAsset(manifest.ToString());
            AssetBundle.RegisterLoaded("bradatro_bloodfx_v1", assets);
        }

        /// <summary>
        /// Makes an empty named child of holder with an identity local transform
        /// (worldPositionStays is false), adding a ParticleSystem only when particles is true.
        /// </summary>
        private static GameObject Prefab(GameObject holder, string name, bool particles)
        {
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            if (particles)
                go.AddComponent<ParticleSystem>();
            return go;
        }
    }
}
