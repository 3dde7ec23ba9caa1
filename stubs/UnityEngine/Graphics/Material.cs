// Stand-in for the game engine's Material, MaterialPropertyBlock and Shader (UnityEngine): keep properties and keywords by name/id, draw nothing; see README.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Property values keyed by Shader.PropertyToID ids; shared by materials, property blocks and shader globals.</summary>
    [Serializable]
    internal sealed class PropertyStore
    {
        internal readonly Dictionary<int, float> Floats = new();
        internal readonly Dictionary<int, Vector4> Vectors = new();
        internal readonly Dictionary<int, Texture> Textures = new();
        internal readonly Dictionary<int, Vector4[]> VectorArrays = new();
        internal bool Has(int id) => Floats.ContainsKey(id) || Vectors.ContainsKey(id) || Textures.ContainsKey(id) || VectorArrays.ContainsKey(id);
        internal bool Empty => Floats.Count == 0 && Vectors.Count == 0 && Textures.Count == 0 && VectorArrays.Count == 0;
        internal void Clear() { Floats.Clear(); Vectors.Clear(); Textures.Clear(); VectorArrays.Clear(); }
        internal void CopyFrom(PropertyStore other)
        {
            Clear();
            foreach (var p in other.Floats) Floats[p.Key] = p.Value;
            foreach (var p in other.Vectors) Vectors[p.Key] = p.Value;
            foreach (var p in other.Textures) Textures[p.Key] = p.Value;
            foreach (var p in other.VectorArrays) VectorArrays[p.Key] = (Vector4[])p.Value.Clone();
        }
        internal float Float(int id) => Floats.TryGetValue(id, out var v) ? v : 0f;
        internal Vector4 Vector(int id) => Vectors.TryGetValue(id, out var v) ? v : Vector4.zero;
        internal Texture Texture(int id) => Textures.TryGetValue(id, out var v) ? v : null;
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new();
        static readonly Dictionary<string, Shader> ByName = new();
        static readonly PropertyStore Globals = new();
        static readonly HashSet<string> GlobalKeywords = new();

        internal Shader(string shaderName) { name = shaderName; keywordSpace = new LocalKeywordSpace(); }

        /// <summary>A stable id per property name for the life of the process.</summary>
        public static int PropertyToID(string name)
        {
            lock (Ids) { if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1; return id; }
        }

        /// <summary>The game's shaders all exist here; one Shader object per name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Unity's Shader.Find gives null for a name with no loaded shader, but here any
            // non-empty name yields a Shader, made on first request and reused after.
            if (!ByName.TryGetValue(name, out var shader) || shader == null) ByName[name] = shader = new Shader(name);
            return shader;
        }

        public bool isSupported => true;
        /// <summary>
        /// These are fixed values: every shader counts as supported with exactly one pass, while
        /// Unity answers from the shader's actual subshaders and passes.
        /// </summary>
        public int passCount => 1;
        public LocalKeywordSpace keywordSpace { get; }

        public static void SetGlobalFloat(string name, float value) => Globals.Floats[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int nameID, float value) => Globals.Floats[nameID] = value;
        public static float GetGlobalFloat(string name) => Globals.Float(PropertyToID(name));
        public static float GetGlobalFloat(int nameID) => Globals.Float(nameID);
        public static void SetGlobalVector(string name, Vector4 value) => Globals.Vectors[PropertyToID(name)] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => Globals.Vectors[nameID] = value;
        public static Vector4 GetGlobalVector(string name) => Globals.Vector(PropertyToID(name));
        public static Vector4 GetGlobalVector(int nameID) => Globals.Vector(nameID);
        internal static void SetGlobalTexture(int nameID, Texture value) => Globals.Textures[nameID] = value;
        public static void EnableKeyword(string keyword) => GlobalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => GlobalKeywords.Remove(keyword);
        public static bool IsKeywordEnabled(string keyword) => GlobalKeywords.Contains(keyword);
    }

    public sealed class Material : Object
    {
        readonly PropertyStore _props = new();
        readonly HashSet<string> _keywords = new();
        readonly Dictionary<string, string> _tags = new();
        readonly HashSet<string> _disabledPasses = new();
        int _renderQueue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader; name = shader.name;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name; CopyFrom(source);
        }

        void CopyFrom(Material source)
        {
            shader = source.shader; _props.CopyFrom(source._props);
            _keywords.Clear(); _keywords.UnionWith(source._keywords);
            _tags.Clear(); foreach (var t in source._tags) _tags[t.Key] = t.Value;
            _disabledPasses.Clear(); _disabledPasses.UnionWith(source._disabledPasses);
            _renderQueue = source._renderQueue; doubleSidedGI = source.doubleSidedGI;
        }

        public Shader shader { get; set; }
        /// <summary>-1 (the shader's queue) reads as the geometry queue, as the engine answers for an opaque shader.</summary>
        public int renderQueue { get => _renderQueue < 0 ? (int)RenderQueue.Geometry : _renderQueue; set => _renderQueue = value; }
        public bool doubleSidedGI { get; set; }

        static readonly int MainTex = Shader.PropertyToID("_MainTex");
        static readonly int ColorId = Shader.PropertyToID("_Color");
        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }
        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }

        /// <summary>True when the property has a value on this material (set on it or copied from its source).</summary>
        public bool HasProperty(string name) => _props.Has(Shader.PropertyToID(name));
        /// <summary>
        /// Unity's HasProperty tells whether the shader declares the property, but here the shader
        /// is never consulted, so a declared property reads false until a value is set on this
        /// material or copied to it.
        /// </summary>
        public bool HasProperty(int nameID) => _props.Has(nameID);

        public void SetFloat(string name, float value) => _props.Floats[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => _props.Floats[nameID] = value;
        public float GetFloat(string name) => _props.Float(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => _props.Float(nameID);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public void SetColor(string name, Color value) => _props.Vectors[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => _props.Vectors[nameID] = value;
        public Color GetColor(string name) => _props.Vector(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => _props.Vector(nameID);
        public void SetVector(string name, Vector4 value) => _props.Vectors[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => _props.Vectors[nameID] = value;
        public Vector4 GetVector(string name) => _props.Vector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => _props.Vector(nameID);
        public void SetVectorArray(string name, Vector4[] values) => _props.VectorArrays[Shader.PropertyToID(name)] = (Vector4[])values.Clone();
        public void SetTexture(string name, Texture value) => _props.Textures[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => _props.Textures[nameID] = value;
        public Texture GetTexture(string name) => _props.Texture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => _props.Texture(nameID);
        public void SetTextureScale(string name, Vector2 value)
        {
            int id = Shader.PropertyToID(name + "_ST"); var st = _props.Vectors.TryGetValue(id, out var v) ? v : new Vector4(1, 1, 0, 0);
            _props.Vectors[id] = new Vector4(value.x, value.y, st.z, st.w);
        }

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string val) { if (string.IsNullOrEmpty(val)) _tags.Remove(tag); else _tags[tag] = val; }

        /// <summary>The stand-in shaders have no named passes.</summary>
        public int FindPass(string passName) => -1;
        public void SetShaderPassEnabled(string passName, bool enabled) { if (enabled) _disabledPasses.Remove(passName); else _disabledPasses.Add(passName); }
        public bool GetShaderPassEnabled(string passName) => !_disabledPasses.Contains(passName);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore Props = new();
        public bool isEmpty => Props.Empty;
        public void Clear() => Props.Clear();
        public void SetFloat(string name, float value) => Props.Floats[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => Props.Floats[nameID] = value;
        public float GetFloat(string name) => Props.Float(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Props.Float(nameID);
        public void SetColor(string name, Color value) => Props.Vectors[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => Props.Vectors[nameID] = value;
        public Color GetColor(string name) => Props.Vector(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Props.Vector(nameID);
        public void SetVector(string name, Vector4 value) => Props.Vectors[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => Props.Vectors[nameID] = value;
        public Vector4 GetVector(string name) => Props.Vector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => Props.Vector(nameID);
        public void SetTexture(string name, Texture value) => Props.Textures[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => Props.Textures[nameID] = value;
        public Texture GetTexture(string name) => Props.Texture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Props.Texture(nameID);
    }
}

namespace UnityEngine.Rendering
{
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }

    public struct LocalKeyword
    {
        public bool isValid => false;
    }

    public sealed class LocalKeywordSpace
    {
        /// <summary>Stand-in shaders declare no keywords, so a found keyword is never valid.</summary>
        public LocalKeyword FindKeyword(string name) => default;
    }
}
