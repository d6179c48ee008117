/*
 * Checks plug-in loading: the config file written at startup, clamping of edited values,
 * registration of every mob with LethalLib, and recovery when resources or one mob fail. Error
 * paths run a second Plugin Awake under a temporary Harmony prefix through AwakeAgainWith, which
 * snapshots and restores the shared registration lists so later tests see the first load's state.
 * The last test builds a locker rig directly and checks posing, visibility and material swapping.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using LethalLib.Modules;
using MobPack.Core;
using MobPack.Mobs;
using UnityEngine;
using Xunit;

namespace MobPack.Tests
{
    [Collection("host")]
    public class LoadTests
    {
        /// <summary>
        /// Every section heading the written config must contain.
        /// </summary>
        static readonly string[] Sections = { "General", "Testing", "MimicLocker", "Tallyman", "PipeEel", "Bellwether", "Unlit", "Hush", "Wearer", "Crawlspace", "WeepingShepherd", "LightsOut" };

        [Fact]
        public void Load_WritesCfg_ClampsValues_RegistersEveryMob()
        {
            string cfg = File.ReadAllText(HostFixture.CfgPath);
            foreach (var s in Sections) Assert.Contains("[" + s + "]", cfg);
            // The user's edited value stays in the file and is clamped when read.
            Assert.Contains("Volume = 3.5", cfg);
            Assert.Equal(2f, Plugin.MasterVolume);
            // Ten mobs give ten spawn entries and ten LethalLib enemies with a MobPack_ name, each
            // with terminal text and a keyword.
            Assert.Equal(10, MobSpawns.Entries.Count);
            var mine = Enemies.spawnableEnemies.Where(e => e.enemy.name.StartsWith("MobPack_")).ToList();
            Assert.Equal(10, mine.Count);
            Assert.All(mine, e => { Assert.False(string.IsNullOrEmpty(e.terminalNode.displayText)); Assert.False(string.IsNullOrEmpty(e.infoKeyword.word)); });
            Assert.True(HostFixture.Logged("loaded: 10 mob(s) enabled."));
        }

        [Fact]
        public void DisabledMob_IsNotRegistered()
        {
            string path = Path.Combine(HostFixture.Dir, "disabled.cfg");
            // A config that turns only Hush off; the second ConfigFile argument saves the file on
            // creation.
            File.WriteAllText(path, "[Hush]\nEnabled = false\n");
            int entries = MobSpawns.Entries.Count, enemies = Enemies.spawnableEnemies.Count;
            // Registering Hush alone against that file adds nothing to either list.
            HushAI.Register(new ConfigFile(path, true));
            Assert.Equal(entries, MobSpawns.Entries.Count);
            Assert.Equal(enemies, Enemies.spawnableEnemies.Count);
        }

        /// <summary>
        /// A Harmony prefix with a ref parameter rewrites Res's argument, so only the audio.json
        /// request goes to a path that does not exist.
        /// </summary>
        static void MissingAudio(ref string name) { if (name == "audio.json") name = "missing/audio.json"; }
        /// <summary>
        /// A prefix that throws, so the patched method never runs and its caller sees the
        /// exception.
        /// </summary>
        static bool Throw() => throw new System.InvalidOperationException("broken mob");

        // A second plug-in instance runs Awake again under a patch; the shared lists are put back afterwards.
        static void AwakeAgainWith(System.Reflection.MethodBase target, HarmonyMethod prefix)
        {
            // Copies taken before patching so the finally block can put both lists back whatever
            // the second load did.
            var entries = MobSpawns.Entries.ToList();
            var enemies = Enemies.spawnableEnemies.ToList();
            var h = new Harmony("mobpack.tests.awake");
            h.Patch(target, prefix: prefix);
            try
            {
                // Cleared so the second load starts from an empty entry list.
                MobSpawns.Entries.Clear();
                new GameObject("SecondLoad").AddComponent<Plugin>();
            }
            finally
            {
                // Unpatching by owner id removes only this helper's prefix.
                h.UnpatchAll("mobpack.tests.awake");
                MobSpawns.Entries.Clear(); MobSpawns.Entries.AddRange(entries);
                Enemies.spawnableEnemies.Clear(); Enemies.spawnableEnemies.AddRange(enemies);
            }
        }

        [Fact]
        public void Awake_ErrorPaths()
        {
            // A missing embedded resource: the error is logged and nothing registers.
            Assert.Throws<FileNotFoundException>(() => MobModels.Res("missing/audio.json"));
            ((System.Collections.IDictionary)AccessTools.Field(typeof(MobAudio), "clips").GetValue(null)).Clear();
            AwakeAgainWith(AccessTools.Method(typeof(MobModels), nameof(MobModels.Res)), new HarmonyMethod(typeof(LoadTests), nameof(MissingAudio)));
            Assert.True(HostFixture.Logged("failed to load embedded models/audio, no mobs registered"));
            // Once the patch is gone, Get still yields a clip.
            Assert.NotNull(MobAudio.Get("bell_ring"));

            // One mob's registration throws: it is logged and the other nine register.
            AwakeAgainWith(AccessTools.Method(typeof(HushAI), nameof(HushAI.Register)), new HarmonyMethod(typeof(LoadTests), nameof(Throw)));
            Assert.True(HostFixture.Logged("MobPack: Hush failed to register"));
            Assert.True(HostFixture.Logged("loaded: 9 mob(s) enabled."));
        }

        [Fact]
        public void Rig_PoseSwapAndVisibility_KeepPartStates()
        {
            var rig = MobModels.Build("MimicLocker", new GameObject("RigTest").transform, 19);
            rig.ApplyMaterials();
            int door = rig.PartIndex("Door");
            // Pose adds the euler angles to the part's rest rotation and the offset to its rest
            // position, as the next two asserts check.
            rig.Pose(door, new Vector3(0f, -90f, 0f), new Vector3(0f, 0.1f, 0f));
            Assert.True(Quaternion.Angle(rig.restRot[door] * Quaternion.Euler(0f, -90f, 0f), rig.parts[door].localRotation) < 0.01f);
            Assert.Equal(rig.restPos[door] + new Vector3(0f, 0.1f, 0f), rig.parts[door].localPosition);
            // Index -1, which PartIndex returns for an unknown name, is ignored rather than
            // throwing.
            rig.Pose(-1, Vector3.one);
            Assert.Equal(-1, rig.PartIndex("NoSuchPart"));
            Assert.Null(rig.Anchor("NoSuchAnchor"));

            // Showing the whole model again keeps the mouth hidden.
            LockerKit.ShowMouth(rig, false);
            // Hiding disables every renderer, inactive children included.
            rig.SetVisible(false);
            Assert.All(rig.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
            // Showing again re-enables everything except the mouth hidden by ShowMouth false, so
            // the interior comes back.
            rig.SetVisible(true);
            var mouth = rig.Part("Mouth").GetComponentsInChildren<Renderer>(true);
            Assert.NotEmpty(mouth);
            Assert.All(mouth, r => Assert.False(r.enabled));
            Assert.All(rig.Part("Interior").GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));

            // Swap shows each key's partner material while on and restores it when off.
            var eye = rig.renderers.Where((r, i) => rig.keys[i] == "eye_off").ToArray();
            Assert.NotEmpty(eye);
            // With true, eye_off renderers take eye_glow; the call without the flag gives them
            // eye_off back.
            rig.Swap("eye_off", "eye_glow", true);
            Assert.All(eye, r => Assert.Same(MobMaterials.Get("eye_glow"), r.sharedMaterial));
            rig.Swap("eye_off", "eye_glow");
            Assert.All(eye, r => Assert.Same(MobMaterials.Get("eye_off"), r.sharedMaterial));
            // Destroying the parent removes the rig with it.
            Object.Destroy(rig.transform.parent.gameObject);
        }
    }
}
