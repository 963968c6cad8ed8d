// Stand-in for Unity's shader/material state: Shader (Find, property ids, global values), Material, MaterialPropertyBlock.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Shader, material and property-block values sit in dictionaries keyed by run-wide property
    /// ids, with no rendering behind them.
    /// </summary>
    public enum BlendMode { One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Always = 8 }
    public enum RenderQueue { Transparent = 3000, Overlay = 4000 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    // Named shader values keyed by property id. Numbers are kept as float (Unity's SetInt stores a float too).
    internal sealed class PropertySheet
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        internal PropertySheet() { }
        internal PropertySheet(PropertySheet src) { if (src != null) foreach (var kv in src.values) values[kv.Key] = kv.Value; }
        internal void Set(int id, object v) => values[id] = v;
        internal T Get<T>(int id) => values.TryGetValue(id, out var v) && v is T t ? t : default;
        internal float Float(int id) => Get<float>(id);
        internal Color Color(int id) => values.TryGetValue(id, out var v) && v is Color c ? c : new Color(0f, 0f, 0f, 0f);
    }

    public sealed class Shader : Object
    {
        static readonly HashSet<string> s_Known = new HashSet<string>
        {
            "Universal Render Pipeline/Particles/Unlit", "Universal Render Pipeline/Unlit", "Sprites/Default",
            "Custom/IndicatorOverlay", "Unlit/Color", "Standard", "Particles/Additive", "Hidden/InternalErrorShader",
            "Custom/SpriteLit3D", "Shader Graphs/Wave",
        };
        static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static PropertySheet s_Globals = new PropertySheet();

        Shader() { }

        public static Shader Find(string name)
        {
            // Any name outside the fixed set gives null here, whereas Unity finds any shader
            // included in the build.
            if (name == null || !s_Known.Contains(name)) return null;
            if (!s_Found.TryGetValue(name, out var s) || s == null) s_Found[name] = s = new Shader { name = name };
            return s;
        }

        // Ids are stable for the whole run: the game caches them in static fields.
        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1;
            return id;
        }

        public static void SetGlobalInt(int nameID, int value) => s_Globals.Set(nameID, (float)value);
        public static int GetGlobalInt(int nameID) => (int)s_Globals.Float(nameID);
        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals.Set(nameID, value);
        public static Vector4 GetGlobalVector(int nameID) => s_Globals.Get<Vector4>(nameID);
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => s_Globals.Set(nameID, (Vector4[])values.Clone());
        public static Vector4[] GetGlobalVectorArray(int nameID) => (Vector4[])s_Globals.Get<Vector4[]>(nameID)?.Clone();

        internal static void ResetState()
        {
            s_Globals = new PropertySheet();
            s_Found.Clear();
            Renderer.ResetState();
        }
    }

    public class Material : Object
    {
        internal PropertySheet m_Props = new PropertySheet();
        HashSet<string> m_Keywords = new HashSet<string>();
        Dictionary<string, string> m_Tags = new Dictionary<string, string>();
        static readonly int s_Color = Shader.PropertyToID("_Color"), s_MainTex = Shader.PropertyToID("_MainTex");

        Material() { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            m_Props = new PropertySheet(source.m_Props);
            m_Keywords = new HashSet<string>(source.m_Keywords);
            m_Tags = new Dictionary<string, string>(source.m_Tags);
        }

        protected internal override void OnAfterClone()
        {
            m_Props = new PropertySheet(m_Props);
            m_Keywords = new HashSet<string>(m_Keywords);
            m_Tags = new Dictionary<string, string>(m_Tags);
        }

        public Shader shader { get; set; }
        /// <summary>
        /// Fixed at 2000 whatever the shader, whereas Unity reports the shader's own queue until
        /// one is set.
        /// </summary>
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor(s_Color); set => SetColor(s_Color, value); }
        public Texture mainTexture { get => m_Props.Get<Texture>(s_MainTex); set => m_Props.Set(s_MainTex, value); }

        /// <summary>
        /// True only once a value has been set on this material, whereas Unity asks whether the
        /// shader declares the property.
        /// </summary>
        public bool HasProperty(int nameID) => m_Props.values.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => m_Props.Set(nameID, value);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => m_Props.Float(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetInt(int nameID, int value) => m_Props.Set(nameID, (float)value);
        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Props.Set(nameID, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => m_Props.Color(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetVectorArray(int nameID, Vector4[] values) => m_Props.Set(nameID, (Vector4[])values.Clone());

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string val) => m_Tags[tag] = val;
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertySheet m_Props = new PropertySheet();

        public bool isEmpty => m_Props.values.Count == 0;
        public void Clear() => m_Props.values.Clear();
        public void SetFloat(int nameID, float value) => m_Props.Set(nameID, value);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => m_Props.Float(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => m_Props.Set(nameID, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => m_Props.Color(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => m_Props.Set(nameID, value);
        public Texture GetTexture(int nameID) => m_Props.Get<Texture>(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetMatrix(int nameID, Matrix4x4 value) => m_Props.Set(nameID, value);
    }
}
