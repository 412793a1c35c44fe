// Stand-in for Unity's renderers, LOD groups, materials, shaders, textures and SystemInfo.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }

    // No graphics device drives this stand-in.
    public enum GraphicsDeviceType { Null = 4 }
}

namespace UnityEngine
{
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public static class SystemInfo
    {
        /// <summary>
        /// Always reports the Null device and no compute shader support, unlike Unity, which
        /// reports the graphics API and capabilities of the device actually running.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType { get { return GraphicsDeviceType.Null; } }
        public static bool supportsComputeShaders { get { return false; } }
    }

    // ==================================================================== renderers

    public class Renderer : Component
    {
        private bool isEnabled = true;
        private Material[] materialArray = new Material[0];
        private MaterialPropertyBlock block;

        public bool enabled { get { return isEnabled; } set { isEnabled = value; } }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get { return materialArray.Length > 0 ? materialArray[0] : null; }
            set
            {
                materialArray = materialArray.Length > 0 ? (Material[])materialArray.Clone() : new Material[1];
                materialArray[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])materialArray.Clone(); }
            set { materialArray = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        // The world box of what it draws.
        public Bounds bounds { get { return WorldBounds(); } }

        internal virtual Bounds WorldBounds()
        {
            return new Bounds(transform.position, Vector3.zero);
        }

        internal static Bounds Transformed(Bounds local, Matrix4x4 m)
        {
            Vector3 c = local.center, e = local.extents;
            Bounds b = new Bounds(m.MultiplyPoint3x4(c - e), Vector3.zero);
            for (int k = 1; k < 8; k++)
                b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((k & 1) == 0 ? -e.x : e.x, (k & 2) == 0 ? -e.y : e.y, (k & 4) == 0 ? -e.z : e.z)));
            return b;
        }

        // An empty block clears the renderer's.
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = properties == null || properties.isEmpty ? null : properties.Copy();
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (block != null)
                properties.CopyFrom(block);
        }

        public bool HasPropertyBlock()
        {
            return block != null;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds WorldBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null)
                return base.WorldBounds();
            return Transformed(filter.sharedMesh.bounds, transform.localToWorldMatrix);
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] boneArray = new Transform[0];
        private Mesh mesh;
        private Bounds local;

        public Transform[] bones
        {
            get { return (Transform[])boneArray.Clone(); }
            set { boneArray = value != null ? (Transform[])value.Clone() : new Transform[0]; }
        }

        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;
        public Bounds localBounds { get { return local; } set { local = value; } }

        public Mesh sharedMesh
        {
            get { return mesh; }
            set
            {
                mesh = value;
                if (value != null)
                    local = value.bounds;
            }
        }

        // Bind space -> target space through each bone; a missing bone follows the renderer.
        private Matrix4x4[] SkinMatrices(Matrix4x4 toSpace)
        {
            Matrix4x4[] binds = mesh.Bindposes;
            Matrix4x4[] m = new Matrix4x4[binds.Length];
            for (int j = 0; j < m.Length; j++)
            {
                Transform bone = j < boneArray.Length ? boneArray[j] : null;
                m[j] = toSpace * (bone != null ? bone.localToWorldMatrix : transform.localToWorldMatrix) * binds[j];
            }
            return m;
        }

        private int MaxInfluences
        {
            get { return quality == SkinQuality.Auto ? 4 : (int)quality; }
        }

        private void Skin(Matrix4x4 toSpace, out Vector3[] pos, out Vector3[] nrm, out Vector4[] tan)
        {
            mesh.Skin(SkinMatrices(toSpace), toSpace * transform.localToWorldMatrix, MaxInfluences, out pos, out nrm, out tan);
        }

        // The skinned mesh in this renderer's space, readable, without skin data.
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null)
                throw new System.ArgumentNullException("mesh");
            Vector3[] pos = new Vector3[0], nrm = null;
            Vector4[] tan = null;
            if (this.mesh != null)
                Skin(transform.worldToLocalMatrix, out pos, out nrm, out tan);
            mesh.TakeBake(this.mesh, pos, nrm, tan);
        }

        // The skinned output: position, normal and tangent per vertex, in this renderer's space.
        public GraphicsBuffer GetVertexBuffer()
        {
            if (mesh == null)
                return null;
            Vector3[] pos, nrm;
            Vector4[] tan;
            Skin(transform.worldToLocalMatrix, out pos, out nrm, out tan);
            Mesh output = new Mesh();
            output.TakeBake(null, pos, nrm, tan);
            output.vertexBufferTarget = vertexBufferTarget;
            return output.GetVertexBuffer(0);
        }

        internal override Bounds WorldBounds()
        {
            if (mesh == null || mesh.vertexCount == 0)
                return base.WorldBounds();
            Vector3[] pos, nrm;
            Vector4[] tan;
            Skin(Matrix4x4.identity, out pos, out nrm, out tan);
            Bounds b = new Bounds(pos[0], Vector3.zero);
            for (int i = 1; i < pos.Length; i++)
                b.Encapsulate(pos[i]);
            return b;
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
            fadeTransitionWidth = 0f;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];

        public LOD[] GetLODs()
        {
            return (LOD[])lods.Clone();
        }

        public void SetLODs(LOD[] lods)
        {
            this.lods = (LOD[])lods.Clone();
        }
    }

    // ==================================================================== shaders and materials

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        // What every shader found here declares: the usual Standard properties and those of
        // Valheim's creature and the blood pack's decal shaders, with their defaults.
        internal static readonly string[] ColorNames = { "_Color", "_EmissionColor" };
        internal static readonly string[] TextureNames = { "_MainTex", "_BumpMap", "_NormalMap", "_MetallicGlossMap", "_EmissionMap", "_StyleTex", "_NoiseGlowTex" };
        internal static readonly string[] FloatNames =
        {
            "_Glossiness", "_Metallic", "_BumpScale", "_UseGlossmap", "_UseStyles", "_NoiseGlowEnabled", "_SnowCover",
            "_Cull", "_Hue", "_Saturation", "_Value", "_Opacity", "_ViewDirMaskThreshold"
        };
        internal static readonly float[] FloatDefaults = { 0.5f, 0f, 1f, 0f, 0f, 0f, 0f, 2f, 0f, 0f, 0f, 1f, 0f };

        private int queue;

        // Built-in transparent and particle shaders draw in the transparent queue.
        public static Shader Find(string name)
        {
            Shader shader;
            if (name == null)
                return null;
            // Any non-null name yields a shader, created once and then reused from the cache,
            // unlike Unity, which returns null when no shader has that name; the queue is guessed
            // from the name alone (3000 or 2000), not read from the shader.
            if (!Found.TryGetValue(name, out shader) || shader == null)
            {
                shader = new Shader();
                shader.name = name;
                shader.queue = name.Contains("Transparent") || name.Contains("Sprites") || name.Contains("Particles") ? 3000 : 2000;
                Found[name] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            int id;
            if (!Ids.TryGetValue(name, out id))
                Ids[name] = id = Ids.Count + 1;
            return id;
        }

        public int renderQueue { get { return queue; } }

        public int GetPropertyCount()
        {
            // Gives 22 (2 colors, 7 textures, 13 floats) for every shader, unlike Unity, where
            // each shader's own declared properties set the count and names; HasProperty and
            // Declares follow this list too.
            return ColorNames.Length + TextureNames.Length + FloatNames.Length;
        }

        public string GetPropertyName(int propertyIndex)
        {
            if (propertyIndex < ColorNames.Length)
                return ColorNames[propertyIndex];
            propertyIndex -= ColorNames.Length;
            if (propertyIndex < TextureNames.Length)
                return TextureNames[propertyIndex];
            return FloatNames[propertyIndex - TextureNames.Length];
        }

        internal bool Declares(int id)
        {
            for (int i = 0; i < GetPropertyCount(); i++)
                if (PropertyToID(GetPropertyName(i)) == id)
                    return true;
            return false;
        }
    }

    public class Material : Object
    {
        private Shader shaderRef;
        private Dictionary<int, Color> colors = new Dictionary<int, Color>();
        private Dictionary<int, float> floats = new Dictionary<int, float>();
        private Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        private Dictionary<int, Vector2> offsets = new Dictionary<int, Vector2>();
        private Dictionary<int, Vector2> scales = new Dictionary<int, Vector2>();
        private HashSet<string> keywords = new HashSet<string>();
        private int queue = -1;

        public Material(Shader shader)
        {
            if (shader == null)
                throw new System.ArgumentNullException("shader");
            this.shader = shader;
        }

        public Material(Material source)
        {
            shaderRef = source.shaderRef;
            CopyPropertiesFromMaterial(source);
            queue = source.queue;
            name = source.name;
        }

        // A new shader's properties start at its defaults; values already set are kept.
        public Shader shader
        {
            get { return shaderRef; }
            set
            {
                shaderRef = value;
                if (value == null)
                    return;
                for (int i = 0; i < Shader.ColorNames.Length; i++)
                    if (!colors.ContainsKey(Shader.PropertyToID(Shader.ColorNames[i])))
                        colors[Shader.PropertyToID(Shader.ColorNames[i])] = i == 0 ? Color.white : Color.black;
                for (int i = 0; i < Shader.FloatNames.Length; i++)
                    if (!floats.ContainsKey(Shader.PropertyToID(Shader.FloatNames[i])))
                        floats[Shader.PropertyToID(Shader.FloatNames[i])] = Shader.FloatDefaults[i];
            }
        }

        public int renderQueue
        {
            get { return queue >= 0 ? queue : shaderRef != null ? shaderRef.renderQueue : 2000; }
            set { queue = value; }
        }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }
        public bool HasProperty(int nameID) { return shaderRef != null && shaderRef.Declares(nameID); }

        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { colors[nameID] = value; }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public Color GetColor(int nameID) { Color c; return colors.TryGetValue(nameID, out c) ? c : default(Color); }

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { floats[nameID] = value; }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public float GetFloat(int nameID) { float f; return floats.TryGetValue(nameID, out f) ? f : 0f; }

        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { textures[nameID] = value; }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int nameID) { Texture t; return textures.TryGetValue(nameID, out t) ? t : null; }

        public void SetTextureOffset(string name, Vector2 value) { offsets[Shader.PropertyToID(name)] = value; }
        public void SetTextureScale(string name, Vector2 value) { scales[Shader.PropertyToID(name)] = value; }

        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            colors = new Dictionary<int, Color>(mat.colors);
            floats = new Dictionary<int, float>(mat.floats);
            textures = new Dictionary<int, Texture>(mat.textures);
            offsets = new Dictionary<int, Vector2>(mat.offsets);
            scales = new Dictionary<int, Vector2>(mat.scales);
            keywords = new HashSet<string>(mat.keywords);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private Dictionary<int, object> values = new Dictionary<int, object>();

        public bool isEmpty { get { return values.Count == 0; } }
        public void Clear() { values.Clear(); }
        public void SetColor(int nameID, Color value) { values[nameID] = value; }
        public void SetFloat(int nameID, float value) { values[nameID] = value; }

        internal MaterialPropertyBlock Copy()
        {
            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            copy.CopyFrom(this);
            return copy;
        }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (KeyValuePair<int, object> pair in other.values)
                values[pair.Key] = pair.Value;
        }
    }

    // ==================================================================== textures

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;
        private bool readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            // mipChain is ignored and only one level of pixels is kept, unlike Unity, which
            // allocates a full mip chain when it is true.
            pixels = new Color32[width * height];
        }

        public TextureFormat format { get; private set; }
        public bool isReadable { get { return readable; } }

        private void Read()
        {
            if (!readable)
                throw new System.InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        public void SetPixels32(Color32[] colors)
        {
            Read();
            if (colors == null || colors.Length != pixels.Length)
                throw new System.ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            pixels = (Color32[])colors.Clone();
        }

        // Uploads the pixels; with makeNoLongerReadable the CPU copy can no longer be read.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // Nothing is uploaded and updateMipmaps is ignored; the call only checks readability
            // and may turn it off, whereas Unity sends the pixel data to the GPU here.
            Read();
            if (makeNoLongerReadable)
                readable = false;
        }
    }
}
