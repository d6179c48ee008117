/*
 * Turns palette keys into HDRP/Lit materials by cloning a material already loaded in the game. On
 * the first Get, Resolve scans every loaded material and picks two templates. The flat one carries
 * only allowed keywords. The textured one also needs a normal or mask map and is used only when
 * HighQualityMaterials is on. Resolve also builds the grime, flat-normal and white-mask textures
 * and reads the textures.json index. Get then fills a clone with palette colour, texture maps,
 * remap ranges and emission. Both materials and decoded texture sets are cached, so each key and
 * each texture class is built at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace MobPack.Core
{
    /// <summary>Tuned HDRP/Lit materials per palette key. A full texture set (albedo + normal + mask) is layered
    /// on top when one exists for that material's texture class (textures.json); flat colour otherwise.</summary>
    internal static class MobMaterials
    {
        private static Material template;   // flat-colour (albedo/smooth/metal) template
        private static Material rich;       // textured template (normal tangent-space + mask map)
        /// <summary>
        /// Keyed by the requested palette key. An entry is reused only while its material has not
        /// been destroyed.
        /// </summary>
        private static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();
        /// <summary>
        /// Stays empty until Resolve runs, then holds the summary line it logs.
        /// </summary>
        internal static string Report = "";

        // HDRP/Lit keywords we either know are safe or that only tune reflection/SSR/static-lighting for surfaces
        // (never add transparency, alpha test, double-sided, refraction, tessellation, detail combine, etc).
        private static readonly string[] Allowed =
        {
            "_DISABLE_SSR_TRANSPARENT", "_NORMALMAP_TANGENT_SPACE", "_NORMALMAP", "_MASKMAP",
            "_DISABLE_DECALS", "_ENABLE_GEOMETRIC_SPECULAR_AA"
        };

        /// <summary>
        /// Rejects anything that is not a supported, opaque, standard HDRP/Lit material in the
        /// opaque queue range, and returns false on any exception. kws stays null when the material
        /// is rejected before the keyword check.
        /// </summary>
        private static bool Eligible(Material m, out string[] kws)
        {
            kws = null;
            try
            {
                if (m == null || m.shader == null || m.shader.name != "HDRP/Lit" || !m.shader.isSupported) return false;
                if (m.renderQueue < 1900 || m.renderQueue > 2460) return false;             // never transparent / overlay / post-process queues
                if (m.HasProperty("_SurfaceType") && m.GetFloat("_SurfaceType") > 0.5f) return false;   // 0 = opaque
                if (m.HasProperty("_MaterialID") && !Mathf.Approximately(m.GetFloat("_MaterialID"), 1f)) return false; // 1 = standard PBR
                if (m.HasProperty("_AlphaCutoffEnable") && m.GetFloat("_AlphaCutoffEnable") > 0.5f) return false;
                if (m.HasProperty("_DoubleSidedEnable") && m.GetFloat("_DoubleSidedEnable") > 0.5f) return false;
                kws = m.shaderKeywords ?? new string[0];
                // An empty keyword list passes. One keyword outside Allowed rejects the material.
                return !kws.Any(k => !Allowed.Contains(k));
            }
            catch { return false; }
        }

        /// <summary>
        /// Starts at 100 and subtracts for each feature. A bare material scores 100, normal map
        /// only 90, mask map only 70, both 60, and decals disabled cost 5 more. Ineligible
        /// materials score -1.
        /// </summary>
        private static int Score(Material m)
        {
            if (!Eligible(m, out string[] kws)) return -1;
            int s = 100;
            if (kws.Contains("_MASKMAP")) s -= 30;
            if (kws.Contains("_NORMALMAP")) s -= 10;     // normal-less still beats mask-less
            if (kws.Contains("_DISABLE_DECALS")) s -= 5;
            return s;
        }

        // Richest template for the rich tier: tangent-space normal map + mask map.
        private static int RichScore(Material m)
        {
            // A tangent-space normal plus a mask map scores 190, normal only 160 and mask only
            // 130. _NORMALMAP without tangent space, or neither map, gives -1, and decals disabled
            // cost 5.
            if (!Eligible(m, out string[] kws)) return -1;
            bool n = kws.Contains("_NORMALMAP") && kws.Contains("_NORMALMAP_TANGENT_SPACE");
            bool k = kws.Contains("_MASKMAP");
            if (kws.Contains("_NORMALMAP") && !n) return -1;   // has a normal slot but not tangent-space
            if (!n && !k) return -1;
            int s = 100 + (n ? 60 : 0) + (k ? 30 : 0);
            if (kws.Contains("_DISABLE_DECALS")) s -= 5;
            return s;
        }

        private static void Resolve()
        {
            // Runs once, since template is set on every path below.
            if (template != null) return;
            Material best = null, bestRich = null;
            int bs = -1, ds = -1, total = 0;
            foreach (var mat in Resources.FindObjectsOfTypeAll<Material>())
            {
                total++;
                int s = Score(mat);
                // Ties go to the ordinally smaller name, so the pick does not depend on
                // enumeration order. A material scoring -1 can never replace the starting -1, so
                // best stays null when nothing is eligible.
                if (s > bs || (s == bs && s >= 0 && best != null && string.CompareOrdinal(mat.name, best.name) < 0)) { best = mat; bs = s; }
                int r = RichScore(mat);
                if (r > ds || (r == ds && r >= 0 && bestRich != null && string.CompareOrdinal(mat.name, bestRich.name) < 0)) { bestRich = mat; ds = r; }
            }
            if (best != null) template = best;
            else
            {
                var sh = Shader.Find("HDRP/Lit");
                Plugin.Log.LogWarning("MobPack: no suitable loaded HDRP/Lit material; using a fresh HDRP/Lit material (" + (sh ? "shader found" : "shader NOT found") + ").");
                // With no eligible material, a fresh HDRP/Lit material is made instead, or the
                // internal error shader if HDRP/Lit cannot be found.
                template = new Material(sh != null ? sh : Shader.Find("Hidden/InternalErrorShader")) { name = "MobPack_Fallback" };
            }
            // Without this, rich stays null and every material, textured or not, is cloned from
            // the flat template.
            if (bestRich != null && Plugin.HighQualityMaterials) { rich = bestRich; richNormal = rich.IsKeywordEnabled("_NORMALMAP"); richMask = rich.IsKeywordEnabled("_MASKMAP"); }
            grime = MakeGrime(256);
            // The colour (0.5, 0.5, 1) encodes an unbent tangent-space normal, so this texture
            // leaves shading unchanged.
            flatNormal = Solid(new Color(0.5f, 0.5f, 1f), true, "MobPack_FlatNormal");
            maskWhite = Solid(new Color(1f, 1f, 1f), true, "MobPack_Mask");
            try
            {
                // Duplicate set names make ToDictionary throw. As with a missing or unreadable
                // file, the catch leaves an empty index, and every palette entry then falls back
                // to flat colour.
                var idx = JsonUtility.FromJson<TexIndex>(Encoding.UTF8.GetString(MobModels.Res("textures.json")));
                texMeta = idx.sets.ToDictionary(t => t.name, t => t);
            }
            catch (Exception e) { texMeta = new Dictionary<string, TexMeta>(); Plugin.Log.LogWarning("MobPack: texture index missing: " + e.Message); }
            Report = $"template '{template.name}' [{string.Join(" ", template.shaderKeywords ?? new string[0])}] score {bs}; " +
                     (rich != null ? $"textured template '{rich.name}' [{string.Join(" ", rich.shaderKeywords ?? new string[0])}] normal={richNormal} mask={richMask}" : "no normal/mask template (albedo detail only)") +
                     $"; {texMeta.Count} texture sets; scanned {total} loaded materials";
            Plugin.Log.LogInfo("MobPack materials: " + Report);
        }

        internal static Material Get(string key)
        {
            // Calling Resolve after the cache check keeps repeat lookups free of the template
            // scan.
            if (cache.TryGetValue(key, out var m) && m != null) return m;
            Resolve();
            if (!MobModels.Palette.TryGetValue(key, out var p))
            {
                Plugin.Log.LogWarning("MobPack: unknown material key " + key);
                // An unknown key borrows the first palette entry and is still cached under its own
                // key. First throws if the palette is empty.
                p = MobModels.Palette.Values.First();
            }
            var set = string.IsNullOrEmpty(p.tex) ? null : Set(p.tex);
            // The textured template is cloned only when the palette names a texture class, that
            // set decoded, and a textured template exists.
            var basis = set != null && rich != null ? rich : template;
            m = new Material(basis) { name = "MobPack_" + key };
            // Clears texture slots the clone copied from the template, so the borrowed material's
            // own maps do not show on the mob. The mask slot is refilled below when the mask
            // keyword is on.
            foreach (var kw in new[] { "_MaskMap", "_EmissiveColorMap", "_DetailMap", "_SubsurfaceMaskMap", "_ThicknessMap", "_CoatMaskMap", "_BentNormalMap", "_HeightMap", "_AnisotropyMap", "_SpecularColorMap", "_TangentMap", "_IridescenceThicknessMap" })
                if (m.HasProperty(kw)) m.SetTexture(kw, null);
            float gain = set != null ? set.gain : 1f;   // brightness normalisation from the texture index
            // For example, a colour channel of 0.6 with gain 1.5 becomes 0.9, while 0.8 × 1.5 =
            // 1.2 is clamped to 1.
            var col = new Color(Mathf.Min(1f, p.color[0] * gain), Mathf.Min(1f, p.color[1] * gain), Mathf.Min(1f, p.color[2] * gain), 1f);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", col);
            if (m.HasProperty("_Color")) m.SetColor("_Color", col);
            // Palette tiling applies only to real texture sets. The grime map always tiles once.
            float tile = set != null && p.tile > 0f ? p.tile : 1f;
            // With no set, the grime map multiplies the base colour, darkening it by at most about
            // 22 percent.
            if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", set != null ? set.a : grime);
            if (m.HasProperty("_BaseColorMap_ST")) m.SetVector("_BaseColorMap_ST", new Vector4(tile, tile, 0f, 0f));
            if (m.HasProperty("_UVMappingMask")) m.SetVector("_UVMappingMask", new Vector4(1f, 0f, 0f, 0f));
            // The normal map is used only when the textured template was cloned and has
            // _NORMALMAP. In every other case the flat normal at scale 1 leaves surfaces unbent,
            // and a palette strength below 0.05 is raised to 0.05.
            bool usingNormal = set != null && basis == rich && richNormal;
            if (m.HasProperty("_NormalMap")) m.SetTexture("_NormalMap", usingNormal ? set.n : flatNormal);
            if (m.HasProperty("_NormalScale")) m.SetFloat("_NormalScale", usingNormal ? Mathf.Max(0.05f, p.normalStr) : 1f);
            if (m.IsKeywordEnabled("_MASKMAP") && m.HasProperty("_MaskMap"))
            {
                if (set != null)
                {
                    m.SetTexture("_MaskMap", set.m);
                    // remap the mask's continuous value into the intended range (metallic ≈ 0 / 1, smoothness ∈ [0,1])
                    float mLo = p.metal > 0f ? Mathf.Max(0f, p.metal - 0.35f) : 0f, mHi = p.metal > 0f ? Mathf.Min(1f, p.metal + 0.35f) : 0f;
                    if (m.HasProperty("_MetallicRemapMin")) { m.SetFloat("_MetallicRemapMin", mLo); m.SetFloat("_MetallicRemapMax", mHi); }
                    if (m.HasProperty("_SmoothnessRemapMin")) { m.SetFloat("_SmoothnessRemapMin", Mathf.Max(0f, p.smooth - 0.25f)); m.SetFloat("_SmoothnessRemapMax", Mathf.Min(1f, p.smooth + 0.25f)); }
                    if (m.HasProperty("_AORemapMin")) { m.SetFloat("_AORemapMin", 0.15f); m.SetFloat("_AORemapMax", 1f); }
                }
                else
                {
                    // With no texture set, the white mask and equal min and max values fix
                    // metallic and smoothness at the palette values and turn ambient occlusion
                    // off.
                    m.SetTexture("_MaskMap", maskWhite);
                    if (m.HasProperty("_MetallicRemapMin")) { m.SetFloat("_MetallicRemapMin", p.metal); m.SetFloat("_MetallicRemapMax", p.metal); }
                    if (m.HasProperty("_SmoothnessRemapMin")) { m.SetFloat("_SmoothnessRemapMin", p.smooth); m.SetFloat("_SmoothnessRemapMax", p.smooth); }
                    if (m.HasProperty("_AORemapMin")) { m.SetFloat("_AORemapMin", 1f); m.SetFloat("_AORemapMax", 1f); }
                }
            }
            // These scalar values also reach materials whose template has no mask-map keyword.
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", p.smooth);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", p.metal);
            if (m.HasProperty("_CoatMask")) m.SetFloat("_CoatMask", 0f);
            if (m.HasProperty("_AlbedoAffectEmissive")) m.SetFloat("_AlbedoAffectEmissive", 0f);
            if (m.HasProperty("_UseEmissiveIntensity")) m.SetFloat("_UseEmissiveIntensity", 0f);
            // For example, emit (1, 0.5, 0) at intensity 2 gives (2, 1, 0). A missing emit array
            // or zero intensity gives black.
            var emit = p.emitI > 0f && p.emit != null ? new Color(p.emit[0], p.emit[1], p.emit[2], 1f) * p.emitI : Color.black;
            if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", emit);
            cache[key] = m;
            return m;
        }

        /// <summary>
        /// Null until Resolve runs; Set checks for that.
        /// </summary>
        private static Dictionary<string, TexMeta> texMeta;
        private static Texture2D grime, flatNormal, maskWhite;
        private static bool richNormal, richMask;

        /// <summary>
        /// Stores a null for any class that is missing or failed, so those classes are not tried
        /// again.
        /// </summary>
        private static readonly Dictionary<string, TexSet> texSets = new Dictionary<string, TexSet>();

        /// <summary>
        /// Loads the albedo, normal and mask JPGs for a texture class, with a gain of 0 or less
        /// treated as 1. If any one image throws, the whole set becomes null and a warning is
        /// logged.
        /// </summary>
        private static TexSet Set(string cls)
        {
            if (texSets.TryGetValue(cls, out var s)) return s;
            s = null;
            try
            {
                if (texMeta != null && texMeta.TryGetValue(cls, out var meta))
                {
                    s = new TexSet { gain = meta.gain > 0f ? meta.gain : 1f };
                    s.a = Decode("tex/" + cls + "_a.jpg", false, 0, "MobPack_" + cls + "_Albedo");
                    s.n = Decode("tex/" + cls + "_n.jpg", true, 1, "MobPack_" + cls + "_Normal");
                    s.m = Decode("tex/" + cls + "_m.jpg", true, 2, "MobPack_" + cls + "_Mask");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"MobPack: texture set {cls} failed ({e.Message}); using flat colour."); s = null; }
            texSets[cls] = s;
            return s;
        }

        /// <summary>
        /// Decodes into a scratch texture, which is destroyed in finally even when decoding fails.
        /// The pixels are then copied into a new mipmapped RGBA32 texture. Apply(true, true) builds
        /// the mips and drops the CPU copy. linear is false for albedo and true for normal and mask
        /// data.
        /// </summary>
        private static Texture2D Decode(string res, bool linear, int mode, string name)
        {
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false, linear);
            int w, h;
            Color32[] px;
            try
            {
                if (!ImageConversion.LoadImage(t, MobModels.Res(res), false)) throw new Exception("decode " + res);
                w = t.width; h = t.height;
                px = t.GetPixels32();
            }
            finally { UnityEngine.Object.Destroy(t); }
            // Mode 2 moves the JPG's blue channel into alpha and zeroes blue. Every other mode
            // forces alpha to 255.
            for (int i = 0; i < px.Length; i++)
            {
                var c = px[i];
                if (mode == 2) px[i] = new Color32(c.r, c.g, 0, c.b);  // mask: R=metallic, G=AO, B=none, A=smoothness
                else px[i] = new Color32(c.r, c.g, c.b, 255);
            }
            var o = new Texture2D(w, h, TextureFormat.RGBA32, true, linear) { name = name };
            o.wrapMode = TextureWrapMode.Repeat; o.filterMode = FilterMode.Trilinear; o.anisoLevel = 4;
            o.SetPixels32(px);
            o.Apply(true, true);
            return o;
        }

        /// <summary>
        /// A 4×4 texture of one colour, without mips and unreadable once applied.
        /// </summary>
        private static Texture2D Solid(Color c, bool linear, string name)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false, linear) { name = name };
            var px = Enumerable.Repeat((Color32)c, 16).ToArray();
            t.SetPixels32(px);
            t.Apply(false, true);
            return t;
        }

        // seamless tiling greyscale grime mask (3 octaves of tileable value noise), tinted by each part's base color.
        private static Texture2D MakeGrime(int n)
        {
            var px = new Color32[n * n];
            // A fixed seed yields the same grime texture on every run.
            var rnd = new System.Random(4242);
            // Builds a per×per random lattice and blends it bilinearly with a smoothstep. Indices
            // wrap with modulo, so the result tiles. For example, with n 256 and per 4, x 100
            // gives fx 1.5625, cell 1 and weight 0.5625, which eases to about 0.593.
            float[] Oct(int per)
            {
                var g = new float[per * per];
                for (int i = 0; i < g.Length; i++) g[i] = (float)rnd.NextDouble();
                var o = new float[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float fx = x * per / (float)n, fy = y * per / (float)n;
                        int x0 = (int)fx, y0 = (int)fy;
                        float tx = fx - x0, ty = fy - y0;
                        tx = tx * tx * (3 - 2 * tx); ty = ty * ty * (3 - 2 * ty);
                        float a = g[(y0 % per) * per + (x0 % per)], b = g[(y0 % per) * per + ((x0 + 1) % per)],
                              cc = g[((y0 + 1) % per) * per + (x0 % per)], d = g[((y0 + 1) % per) * per + ((x0 + 1) % per)];
                        o[y * n + x] = Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(cc, d, tx), ty);
                    }
                return o;
            }
            // All three octaves draw from one generator, so changing their order changes the
            // texture.
            var o4 = Oct(4); var o16 = Oct(16); var o64 = Oct(64);
            for (int i = 0; i < px.Length; i++)
            {
                float v = 0.5f * o4[i] + 0.3f * o16[i] + 0.2f * o64[i];
                // The weights sum to 1, so v lies in 0..1. The brightness 0.78 + 0.30v is clamped,
                // which gives bytes from about 198 to 255.
                byte c = (byte)(255f * Mathf.Clamp01(0.78f + 0.30f * v));
                px[i] = new Color32(c, c, c, 255);
            }
            // Created with linear false, so it is sampled as sRGB colour, unlike the normal and
            // mask maps.
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true, false) { name = "MobPack_Grime" };
            t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 2;
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        /// <summary>
        /// One textures.json entry. name matches a palette texture class, and gain scales the base
        /// colour.
        /// </summary>
        [Serializable]
        private class TexMeta
        {
            public string name;
            public float mean;
            public float gain;
        }

        /// <summary>
        /// Root object of textures.json, which JsonUtility fills from its "sets" array.
        /// </summary>
        [Serializable]
        private class TexIndex
        {
            public TexMeta[] sets;
        }

        /// <summary>
        /// The decoded albedo (a), normal (n) and mask (m) textures of one class, plus the colour
        /// gain.
        /// </summary>
        private class TexSet
        {
            public Texture2D a;
            public Texture2D n;
            public Texture2D m;
            public float gain = 1f;
        }
    }
}
