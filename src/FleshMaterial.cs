/*
 * Builds replacement materials for the faces of a cut. For clones a renderer's material once per
 * shader for each of the flesh and bone kinds, points its main texture at a painted sheet, and
 * resets every listed property the shader has. Each clone is cached so later requests with the
 * same shader return that one instance. The two sheets are painted on first use from seeded value
 * noise through Noise and Sample, turned into textures by Make, and kept in static fields.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Dismemberment
{
    // The flesh and bone materials of a cut. Cloning the creature's own material keeps its
    // shader's behaviour; what cannot apply to a wound is then cleared per property, and
    // only where the shader declares it.
    internal static class FleshMaterial
    {
        /// <summary>
        /// Both sheets are this many pixels square, and Sample divides pixel coordinates by it to
        /// map them onto a noise grid.
        /// </summary>
        private const int TextureSize = 128;

        // One per shader, swapped for the shared instance.
        private static readonly Dictionary<Shader, Material> FleshByShader = new Dictionary<Shader, Material>();
        private static readonly Dictionary<Shader, Material> BoneByShader = new Dictionary<Shader, Material>();
        private static Texture2D flesh;
        private static Texture2D bone;

        // From the renderer's own material; null when there is no material or shader.
        internal static Material For(Material source, bool skeletal)
        {
            if (source == null || source.shader == null)
                return null;
            Dictionary<Shader, Material> cache = skeletal ? BoneByShader : FleshByShader;
            Material material;
            // A cached material that Unity has since destroyed compares equal to null, so it is
            // rebuilt here and the entry is overwritten below.
            if (cache.TryGetValue(source.shader, out material) && material != null)
                return material;

            // The copy starts with the source's shader and property values, which is why each
            // property below has to be reset.
            material = new Material(source);
            material.name = (skeletal ? "Dismemberment_Bone_" : "Dismemberment_Flesh_") + source.shader.name;

            // The sheet, and the shader's maps, styles, glow and snow switched off.
            Texture2D sheet = skeletal ? Bone() : Flesh();
            Set(material, "_MainTex", sheet);
            SetColor(material, "_Color", Color.white);
            Set(material, "_BumpMap", null);
            SetFloat(material, "_BumpScale", 0f);
            Set(material, "_MetallicGlossMap", null);
            SetFloat(material, "_UseGlossmap", 0f);
            SetFloat(material, "_Metallic", 0f);
            // Bone gets a lower smoothness than flesh, so it looks duller under the same light.
            SetFloat(material, "_Glossiness", skeletal ? 0.2f : 0.55f);
            Set(material, "_EmissionMap", null);
            SetColor(material, "_EmissionColor", Color.black);
            SetFloat(material, "_UseStyles", 0f);
            Set(material, "_StyleTex", null);
            Set(material, "_NoiseGlowTex", null);
            SetFloat(material, "_NoiseGlowEnabled", 0f);
            SetFloat(material, "_SnowCover", 0f);
            SetFloat(material, "_Cull", 2f);
            SetFloat(material, "_Hue", 0f);
            SetFloat(material, "_Saturation", 0f);
            SetFloat(material, "_Value", 0f);
            // The clone inherits the source's tiling and offset for the main texture, and
            // resetting them makes the sheet repeat once per unit of UV.
            material.SetTextureScale("_MainTex", Vector2.one);
            material.SetTextureOffset("_MainTex", Vector2.zero);

            cache[source.shader] = material;
            return material;
        }

        private static void Set(Material material, string property, Texture texture)
        {
            if (material.HasProperty(property))
                material.SetTexture(property, texture);
        }

        private static void SetFloat(Material material, string property, float value)
        {
            if (material.HasProperty(property))
                material.SetFloat(property, value);
        }

        private static void SetColor(Material material, string property, Color value)
        {
            if (material.HasProperty(property))
                material.SetColor(property, value);
        }

        // Fresh cut meat: dark red with lighter sinew and darker shade.
        private static Texture2D Flesh()
        {
            if (flesh != null)
                return flesh;
            // The fixed seed gives the same sheet every time it is built. The three grids draw
            // from one generator, so their order decides their contents.
            System.Random rng = new System.Random(4511);
            float[] coarse = Noise(rng, 8);
            float[] fine = Noise(rng, 32);
            float[] vein = Noise(rng, 16);
            Color32[] pixels = new Color32[TextureSize * TextureSize];
            for (int v = 0; v < TextureSize; v++)
                for (int u = 0; u < TextureSize; u++)
                {
                    float big = Sample(coarse, 8, u, v);
                    float small = Sample(fine, 32, u, v);
                    float grain = Sample(vein, 16, u, v);
                    // Brightness runs from 0.55, when both noises are at zero, to 1.0, when both
                    // are at one, and it scales the base red.
                    float lift = 0.55f + 0.3f * big + 0.15f * small;
                    // Sinew shows only where the mid grid exceeds 0.72 and reaches full strength
                    // at 0.92. For example, 0.82 gives 0.5, which is blended in at 0.35.
                    float sinew = Mathf.Clamp01((grain - 0.72f) * 5f);
                    // Shade ramps in as the fine noise falls below 0.25. It is applied after
                    // sinew, so dark patches can cover it.
                    float shade = Mathf.Clamp01((0.25f - small) * 4f);
                    Color colour = new Color(0.55f * lift, 0.07f * lift, 0.06f * lift);
                    colour = Color.Lerp(colour, new Color(0.78f, 0.52f, 0.42f), sinew * 0.7f);
                    colour = Color.Lerp(colour, new Color(0.18f, 0.01f, 0.01f), shade * 0.8f);
                    pixels[v * TextureSize + u] = colour;
                }
            flesh = Make("Dismemberment_FleshTexture", pixels);
            return flesh;
        }

        // Dull bone: a pale, slightly mottled sheet.
        private static Texture2D Bone()
        {
            if (bone != null)
                return bone;
            System.Random rng = new System.Random(977);
            float[] coarse = Noise(rng, 8);
            float[] fine = Noise(rng, 32);
            Color32[] pixels = new Color32[TextureSize * TextureSize];
            for (int v = 0; v < TextureSize; v++)
                for (int u = 0; u < TextureSize; u++)
                {
                    // Brightness stays between 0.7 and 1.0, so the mottling is faint.
                    float lift = 0.7f + 0.2f * Sample(coarse, 8, u, v) + 0.1f * Sample(fine, 32, u, v);
                    pixels[v * TextureSize + u] = new Color(0.78f * lift, 0.72f * lift, 0.6f * lift);
                }
            bone = Make("Dismemberment_BoneTexture", pixels);
            return bone;
        }

        // A repeating, mipmapped sheet, made non-readable once uploaded.
        private static Texture2D Make(string name, Color32[] pixels)
        {
            Texture2D texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, true);
            texture.name = name;
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Bilinear;
            texture.anisoLevel = 2;
            texture.SetPixels32(pixels);
            // Apply uploads the pixels and fills the mip chain. Because the CPU copy is dropped,
            // the texture must be complete before this call.
            texture.Apply(true, true);
            return texture;
        }

        private static float[] Noise(System.Random rng, int cells)
        {
            float[] grid = new float[cells * cells];
            for (int i = 0; i < grid.Length; i++)
                grid[i] = (float)rng.NextDouble();
            return grid;
        }

        /// <summary>
        /// Value noise with smooth interpolation: the pixel is scaled into grid cells, the fraction
        /// is eased with 3t²−2t³, and the four surrounding cells are blended. With 8 cells, x=20
        /// gives fx=1.25, cell 1 and an eased weight of 0.156.
        /// </summary>
        private static float Sample(float[] grid, int cells, int x, int y)
        {
            float fx = x * cells / (float)TextureSize;
            float fy = y * cells / (float)TextureSize;
            int ix = (int)fx;
            int iy = (int)fy;
            float tx = fx - ix;
            float ty = fy - iy;
            tx = tx * tx * (3f - 2f * tx);
            ty = ty * ty * (3f - 2f * ty);
            // The modulo wraps the last column and row onto the first. With 8 cells, x=127 blends
            // cell 7 with cell 0, so the sheet tiles without a seam.
            int ix1 = (ix + 1) % cells;
            int iy1 = (iy + 1) % cells;
            ix %= cells;
            iy %= cells;
            float a = Mathf.Lerp(grid[iy * cells + ix], grid[iy * cells + ix1], tx);
            float b = Mathf.Lerp(grid[iy1 * cells + ix], grid[iy1 * cells + ix1], tx);
            return Mathf.Lerp(a, b, ty);
        }
    }
}
