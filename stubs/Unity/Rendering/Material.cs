// Stand-in for the Unity engine: Material and Shader (named shaders with declared properties), since the engine cannot run here.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();

        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public bool isSupported { get; private set; }
        public int renderQueue { get; private set; } = 2000;

        private static Shader Make(string name, params (string, object)[] props)
        {
            var s = new Shader { name = name, isSupported = true };
            foreach (var (k, v) in props) s.properties[k] = v;
            return s;
        }

        private static Shader Build(string name)
        {
            Color white = Color.white;
            switch (name)
            {
                case "HDRP/Lit":
                    return Make(name, ("_BaseColor", white), ("_Color", white), ("_BaseColorMap", null), ("_MainTex", null),
                        ("_BaseColorMap_ST", new Vector4(1f, 1f, 0f, 0f)), ("_UVMappingMask", new Vector4(1f, 0f, 0f, 0f)),
                        ("_SurfaceType", 0f), ("_MaterialID", 1f), ("_AlphaCutoffEnable", 0f), ("_DoubleSidedEnable", 0f),
                        ("_Metallic", 0f), ("_Smoothness", 0.5f), ("_MetallicRemapMin", 0f), ("_MetallicRemapMax", 1f),
                        ("_SmoothnessRemapMin", 0f), ("_SmoothnessRemapMax", 1f), ("_AORemapMin", 0f), ("_AORemapMax", 1f),
                        ("_NormalMap", null), ("_NormalScale", 1f), ("_MaskMap", null), ("_CoatMask", 0f), ("_CoatMaskMap", null),
                        ("_EmissiveColor", new Color(0f, 0f, 0f, 1f)), ("_EmissiveColorMap", null), ("_AlbedoAffectEmissive", 0f),
                        ("_UseEmissiveIntensity", 0f), ("_DetailMap", null), ("_SubsurfaceMaskMap", null), ("_ThicknessMap", null),
                        ("_BentNormalMap", null), ("_HeightMap", null), ("_AnisotropyMap", null), ("_SpecularColorMap", null),
                        ("_TangentMap", null), ("_IridescenceThicknessMap", null));
                case "Hidden/InternalErrorShader":
                    return Make(name);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Only the two names handled in Build resolve in this stub, and every other name gives
        /// null; Unity finds any shader included in the build.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (loaded.TryGetValue(name, out var s) && s != null) return s;
            s = Build(name);
            if (s != null) loaded[name] = s;
            return s;
        }
    }

    public class Material : Object
    {
        private Shader m_Shader;
        private int m_Queue = -1;
        private Dictionary<string, object> values = new Dictionary<string, object>();
        private HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            m_Shader = shader;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            m_Shader = source.m_Shader;
            m_Queue = source.m_Queue;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get => m_Shader; set { if (value != null) m_Shader = value; } }
        public int renderQueue { get => m_Queue >= 0 ? m_Queue : m_Shader != null ? m_Shader.renderQueue : 2000; set => m_Queue = value; }

        public bool HasProperty(string name) => m_Shader != null && m_Shader.properties.ContainsKey(name);

        private T Get<T>(string name)
        {
            // A value is returned only as the type it was set with, so a colour set with SetColor
            // reads as zero through GetVector here; Unity stores colour and vector properties
            // alike.
            if (values.TryGetValue(name, out var v) && v is T t) return t;
            if (m_Shader != null && m_Shader.properties.TryGetValue(name, out v) && v is T d) return d;
            return default;
        }

        public float GetFloat(string name) => Get<float>(name);
        public void SetFloat(string name, float value) => values[name] = value;
        public Color GetColor(string name) => Get<Color>(name);
        public void SetColor(string name, Color value) => values[name] = value;
        public Vector4 GetVector(string name) => Get<Vector4>(name);
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name);
        public void SetTexture(string name, Texture value) => values[name] = value;

        public Color color
        {
            get => GetColor(HasProperty("_BaseColor") ? "_BaseColor" : "_Color");
            set => SetColor(HasProperty("_BaseColor") ? "_BaseColor" : "_Color", value);
        }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public string[] shaderKeywords
        {
            get => keywords.OrderBy(k => k, StringComparer.Ordinal).ToArray();
            set => keywords = new HashSet<string>(value ?? new string[0]);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
