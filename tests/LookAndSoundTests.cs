/*
 * Checks how mobs look and sound: materials built from the moon's own templates, the scoring that
 * picks those templates, and audio played through mob sources, walkie-talkies, noise and the UI.
 * Private members of MobMaterials, MobAudio and MobAI are reached through Harmony's AccessTools.
 * The low quality material pass and the mu-law decode need fresh static state, so they save the
 * caches, empty them, run, and put every entry back in a finally block to leave the session
 * unaffected.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using MobPack.Core;
using MobPack.Mobs;
using UnityEngine;
using Xunit;

namespace MobPack.Tests
{
    [Collection("host")]
    public class LookAndSoundTests
    {
        /// <summary>
        /// Expected base colour: each palette channel times gain, capped at 1, with alpha forced to
        /// 1; with gain 3 a channel of 0.4 becomes 1.
        /// </summary>
        static Color Palette(string key, float gain = 1f)
        {
            var c = MobModels.Palette[key].color;
            return new Color(Mathf.Min(1f, c[0] * gain), Mathf.Min(1f, c[1] * gain), Mathf.Min(1f, c[2] * gain), 1f);
        }

        [Fact]
        public void SpawnedMob_WearsTunedMaterials_FromTheMoonsTemplates()
        {
            HostFixture.Land();
            var bell = HostFixture.Spawn<BellwetherAI>(new Vector3(40f, 0f, 40f));
            HostSession.Run(0.02f);
            // The report names the chosen plain and textured templates and counts one decoded
            // texture set.
            Assert.Contains("template 'Concrete_Plain' [] score 100; textured template 'MetalPanel_NM'", MobMaterials.Report);
            Assert.Contains("; 1 texture sets;", MobMaterials.Report);
            var rig = bell.rig;
            for (int r = 0; r < rig.renderers.Length; r++)
            {
                var m = rig.renderers[r].sharedMaterial;
                // Each renderer's material is named after its key and tinted with that key's
                // palette colour.
                Assert.Equal("MobPack_" + rig.keys[r], m.name);
                Assert.Equal(Palette(rig.keys[r]), m.GetColor("_BaseColor"));
            }
            // A key with a texture set: the textured template, the decoded set and the mask remaps.
            var iron = rig.renderers[System.Array.IndexOf(rig.keys, "bell_iron")].sharedMaterial;
            Assert.True(iron.IsKeywordEnabled("_MASKMAP") && iron.IsKeywordEnabled("_NORMALMAP"));
            var t = new[] { "_BaseColorMap", "_NormalMap", "_MaskMap" }.Select(n => iron.GetTexture(n));
            // The metal set's albedo, normal and mask textures are each 16 pixels wide.
            Assert.Equal(new[] { "MobPack_metal_Albedo 16", "MobPack_metal_Normal 16", "MobPack_metal_Mask 16" }, t.Select(x => x.name + " " + x.width));
            var f = new[] { "_NormalScale", "_MetallicRemapMin", "_MetallicRemapMax", "_SmoothnessRemapMin", "_SmoothnessRemapMax" };
            // Values are rounded to four places to drop float noise read back from the material.
            Assert.Equal(new[] { 0.8f, 0.55f, 1f, 0.1f, 0.6f }, f.Select(n => (float)System.Math.Round(iron.GetFloat(n), 4)));
            // A flat key: the plain template tinted by the grime texture.
            var wool = rig.renderers[System.Array.IndexOf(rig.keys, "bell_wool")].sharedMaterial;
            // No normal or mask keywords: the grime texture tints it and a flat normal stands in.
            Assert.Empty(wool.shaderKeywords);
            Assert.Equal("MobPack_Grime", wool.GetTexture("_BaseColorMap").name);
            Assert.Equal("MobPack_FlatNormal", wool.GetTexture("_NormalMap").name);
        }

        // MobMaterials resolves once per process: its static state is emptied for a fresh Resolve and put back.
        [Fact]
        public void LowQuality_KeepsTheFlatTemplate_GainScales_UnknownKeyFallsBack()
        {
            HostFixture.Land();
            var saved = new Dictionary<FieldInfo, object>();
            foreach (var f in typeof(MobMaterials).GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
            {
                var v = f.GetValue(null);
                // Dictionaries are copied, then emptied in place; other writable fields are reset
                // to their type's default, and readonly fields that are not dictionaries are left
                // alone.
                if (v is IDictionary d) { saved[f] = d.Keys.Cast<object>().ToDictionary(k => k, k => d[k]); d.Clear(); }
                else if (!f.IsInitOnly) { saved[f] = v; f.SetValue(null, f.FieldType.IsValueType ? System.Activator.CreateInstance(f.FieldType) : null); }
            }
            // Low quality keeps the plain template even though a textured one exists.
            Plugin.HighQualityMaterials = false;
            try
            {
                AccessTools.Method(typeof(MobMaterials), "Resolve").Invoke(null, null);
                Assert.Contains("template 'Concrete_Plain' [] score 100; no normal/mask template", MobMaterials.Report);
                var meta = (IDictionary)AccessTools.Field(typeof(MobMaterials), "texMeta").GetValue(null);
                // The metal set's gain is raised to 3 before bell_iron is built, so its colour
                // must be the palette times 3, capped.
                AccessTools.Field(meta["metal"].GetType(), "gain").SetValue(meta["metal"], 3f);
                var iron = MobMaterials.Get("bell_iron");
                Assert.Empty(iron.shaderKeywords);
                Assert.Equal("MobPack_metal_Albedo", iron.GetTexture("_BaseColorMap").name);
                Assert.Equal("MobPack_FlatNormal", iron.GetTexture("_NormalMap").name);
                Assert.Equal(Palette("bell_iron", 3f), iron.GetColor("_BaseColor"));
                // An unknown key still yields a material named after it, coloured like the first
                // palette key, and is logged.
                var odd = MobMaterials.Get("no_such_key");
                Assert.Equal("MobPack_no_such_key", odd.name);
                Assert.Equal(Palette(MobModels.Palette.Keys.First(), 3f), odd.GetColor("_BaseColor"));
                Assert.True(HostFixture.Logged("unknown material key no_such_key"));
            }
            finally
            {
                Plugin.HighQualityMaterials = true;
                foreach (var kv in saved)
                {
                    // Dictionaries are refilled from the copies; other fields get their saved
                    // values back.
                    if (kv.Key.GetValue(null) is IDictionary d) { d.Clear(); foreach (DictionaryEntry e in (IDictionary)kv.Value) d[e.Key] = e.Value; }
                    else kv.Key.SetValue(null, kv.Value);
                }
            }
        }

        [Theory]
        [InlineData("Hidden/InternalErrorShader", 2000, "", -1, -1)]
        [InlineData("HDRP/Lit", 3000, "", -1, -1)]
        [InlineData("HDRP/Lit", 2000, "_ALPHATEST_ON", -1, -1)]
        [InlineData("HDRP/Lit", 2000, "", 100, -1)]
        [InlineData("HDRP/Lit", 2000, "_NORMALMAP", 90, -1)]
        [InlineData("HDRP/Lit", 2000, "_NORMALMAP _NORMALMAP_TANGENT_SPACE", 90, 160)]
        [InlineData("HDRP/Lit", 2000, "_MASKMAP", 70, 130)]
        [InlineData("HDRP/Lit", 2000, "_DISABLE_DECALS _MASKMAP _NORMALMAP _NORMALMAP_TANGENT_SPACE", 55, 185)]
        public void TemplateScores(string shader, int queue, string keywords, int score, int rich)
        {
            // A probe material whose shader, render queue and keywords vary by row.
            var m = new Material(Shader.Find(shader)) { name = "ScoreProbe", renderQueue = queue };
            m.shaderKeywords = keywords.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            try
            {
                // Score is -1 for the error shader, the transparent queue 3000 and alpha test, 100
                // for plain opaque Lit, and lower as normal and mask keywords are added; RichScore
                // is -1 unless a tangent-space normal map or a mask map is on.
                Assert.Equal(score, (int)AccessTools.Method(typeof(MobMaterials), "Score").Invoke(null, new object[] { m }));
                Assert.Equal(rich, (int)AccessTools.Method(typeof(MobMaterials), "RichScore").Invoke(null, new object[] { m }));
            }
            finally { Object.DestroyImmediate(m); }
        }

        class Ear : EnemyAI
        {
            public readonly List<float> heard = new List<float>();
            /// <summary>
            /// Records each loudness it is sent, so the test sees whether and how loud a mob's
            /// noise was.
            /// </summary>
            public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) => heard.Add(noiseLoudness);
        }

        [Fact]
        public void MobSounds_PlayAtVolume_RelayToWalkies_RaiseNoise_AndUiSounds()
        {
            HostFixture.Land();
            var bell = HostFixture.Spawn<BellwetherAI>(new Vector3(40f, 0f, 40f));
            HostSession.Run(0.02f);
            var play = AccessTools.Method(typeof(MobAI), "Play");
            var held = WalkieTalkie.Create(bell.transform.position);
            var far = WalkieTalkie.Create(new Vector3(-80f, 0f, -80f));
            // Both walkies are on; only one is held, by player 1, and it stands at the mob.
            held.isBeingUsed = far.isBeingUsed = true;
            held.playerHeldBy = HostFixture.Player(1);
            var ear = new GameObject("Ear").AddComponent<Ear>();
            ear.transform.position = bell.transform.position;
            // Registered as a spawned enemy so the mob's noise reaches it.
            RoundManager.Instance.SpawnedEnemies.Add(ear);
            try
            {
                // Volume 0.5, pitch 1.2, no noise; each volume comes out doubled here, matching
                // the MasterVolume of 2 read from the config.
                play.Invoke(bell, new object[] { "bell_ring", 0.5f, 1.2f, false, 0f });
                var clip = bell.creatureSFX.played.Last().clip;
                Assert.Equal(("MobPack_bell_ring", 1f), (clip.name, bell.creatureSFX.played.Last().volume));
                var bank = JsonUtility.FromJson<MobAudio.Bank>(Encoding.UTF8.GetString(MobModels.Res("audio.json")));
                // The clip is decoded with the sample count and rate listed in the embedded
                // audio.json.
                Assert.Equal(bank.clips.First(c => c.name == "bell_ring").samples, clip.samples);
                Assert.Equal(bank.rate, clip.frequency);
                Assert.Equal(1.2f, bell.creatureSFX.pitch);
                // Only the far walkie relays, at 0.4; the one held at the mob stays silent and no
                // noise is raised.
                Assert.Equal((clip, 0.4f), far.thisAudio.played.Single());
                Assert.Empty(held.thisAudio.played);
                Assert.Empty(ear.heard);
                // With the noise flag on and 10 as the last argument, the groan goes to the voice
                // source at 0.5 and the ear hears loudness 0.6.
                play.Invoke(bell, new object[] { "bell_groan", 0.25f, 1f, true, 10f });
                Assert.Equal(("MobPack_bell_groan", 0.5f), (bell.creatureVoice.played.Last().clip.name, bell.creatureVoice.played.Last().volume));
                Assert.Equal(new[] { 0.6f }, ear.heard);
                // UI sounds are doubled too: 0.3 plays at 0.6.
                Horror.PlayUI("bell_ring", 0.3f);
                Assert.Equal((clip, 0.6f), HUDManager.Instance.UIAudio.played.Last());
            }
            finally
            {
                RoundManager.Instance.SpawnedEnemies.Remove(ear);
                Object.DestroyImmediate(ear.gameObject);
                Object.DestroyImmediate(held.gameObject);
                Object.DestroyImmediate(far.gameObject);
            }
        }

        /// <summary>
        /// A prefix on Res that returns false with a made-up result for the two audio resources, so
        /// the original is skipped, and true for anything else.
        /// </summary>
        static bool FakeBank(string name, ref byte[] __result)
        {
            if (name == "audio.json") __result = Encoding.UTF8.GetBytes("{\"rate\":8000,\"codec\":\"mulaw\",\"clips\":[{\"name\":\"ends\",\"offset\":1,\"samples\":3}]}");
            else if (name == "audio.bin") __result = new byte[] { 7, 0, 128, 255 };
            else return true;
            return false;
        }

        [Fact]
        public void MuLawTable_Ends()
        {
            var clips = (IDictionary)AccessTools.Field(typeof(MobAudio), "clips").GetValue(null);
            // Loads first so the real clips are cached and can be saved for restoring.
            MobAudio.Load();
            var saved = clips.Keys.Cast<object>().ToDictionary(k => k, k => clips[k]);
            var h = new Harmony("mobpack.tests.mulaw");
            h.Patch(AccessTools.Method(typeof(MobModels), "Res"), prefix: new HarmonyMethod(typeof(LookAndSoundTests), nameof(FakeBank)));
            try
            {
                // Cleared so Get rebuilds from the fake bank: one three-sample clip at offset 1 in
                // the mulaw codec.
                clips.Clear();
                var ends = MobAudio.Get("ends");
                var s = new float[3];
                Assert.True(ends.GetData(s, 0));
                // The three decoded samples must be -1, about 0 and 1.
                Assert.Equal(-1f, s[0], 5);
                Assert.InRange(s[1], 0f, 0.001f);
                Assert.Equal(1f, s[2], 5);
            }
            finally
            {
                h.UnpatchAll(h.Id);
                clips.Clear();
                foreach (var kv in saved) clips[kv.Key] = kv.Value;
            }
        }
    }
}
