/*
 * BepInEx entry point that sets up the mod in a fixed order during Awake. It runs the assembly's
 * Netcode initializers, then reads the General and Testing config into static fields, then loads
 * the embedded models and audio. Next it registers each mob, then initializes cleanup and
 * spawning. If loading assets fails, Awake returns before any mob registers or any later setup
 * runs.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using LethalLib.Modules;
using MobPack.Core;
using Unity.Netcode;
using UnityEngine;

namespace MobPack;

[BepInPlugin("alravio.mobpack", "Mega Noodle Mob Pack", "1.2.1")]
[BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    internal static ManualLogSource Log;
    internal static float MasterVolume = 1f;
    internal static bool HighQualityMaterials = true;

    void Awake()
    {
        // Runs one registration so that its exception is logged with the given name, and the
        // remaining mobs still register.
        void Reg(string name, Action g)
        {
            try { g(); }
            catch (Exception e) { Log.LogError($"MobPack: {name} failed to register: {e}"); }
        }
        // This must be set before the first Reg call, because Reg's catch block writes to Log.
        Log = Logger;

        // Clients need NetworkBehaviour.__rpc_exec rewritten before any
        // NetworkObject prefab deserializes, or the first synced RPC fails.
        InitNetcodePatcher();

        // A configured value outside the allowed range is pinned to it: 3 becomes 2, and -0.5
        // becomes 0.
        MasterVolume = Mathf.Clamp(Config.Bind("General", "Volume", 1f,
            "Volume multiplier for every MobPack sound (0-2).").Value, 0f, 2f);
        HighQualityMaterials = Config.Bind("General", "HighQualityMaterials", true,
            "Use normal + mask maps on the mobs (borrows a game material that already has those "
            + "features). Set false if a mob ever looks invisible or wrong: colour + detail textures only.").Value;

        // Read the config here, not when the mod first runs: the config files only get
        // written at this point, so values read during gameplay never show up for editing.
        MobSpawns.TestSpawn = Config.Bind("Testing", "SpawnOnLanding", false,
            "TESTING: on every landing, spawn one of each enabled mob right away (indoor ones at vents, the Bellwether outside) and boost their spawn weights. Leave false for normal play.").Value;
        MobSpawns.SetTestList(Config.Bind("Testing", "SpawnOnLandingMobs", "",
            "Which mobs SpawnOnLanding applies to (spawned on landing + boosted weights): comma-separated names, e.g. Unlit,Hush,Wearer,Crawlspace,WeepingShepherd,LightsOut. "
            + "Names: MimicLocker (includes its decoy lockers), Tallyman, PipeEel, Bellwether, Unlit, Hush, Wearer, Crawlspace, WeepingShepherd, LightsOut (spaces/case ignored). Empty = all mobs. Mobs not listed spawn normally by Rarity.").Value);
        // MobModels.Load runs first, so if it throws, MobAudio.Load is never attempted.
        try { MobModels.Load(); MobAudio.Load(); }
        catch (Exception e)
        {
            // Returning here also skips MobCleanup.Init and MobSpawns.Init.
            Log.LogError("MobPack: failed to load embedded models/audio, no mobs registered: " + e);
            return;
        }

        // Mobs register in this listed order, and each receives the plugin's ConfigFile.
        Reg("Mimic Locker", () => Mobs.MimicLockerAI.Register(Config));
        Reg("Tallyman", () => Mobs.TallymanAI.Register(Config));
        Reg("Pipe Eel", () => Mobs.PipeEelAI.Register(Config));
        Reg("Bellwether", () => Mobs.BellwetherAI.Register(Config));
        Reg("Unlit", () => Mobs.UnlitAI.Register(Config));
        Reg("Hush", () => Mobs.HushAI.Register(Config));
        Reg("Wearer", () => Mobs.WearerAI.Register(Config));
        Reg("Crawlspace", () => Mobs.CrawlspaceAI.Register(Config));
        Reg("Weeping Shepherd", () => Mobs.ShepherdAI.Register(Config));
        Reg("Lights Out", () => Mobs.LightsOutAI.Register(Config));

        // These run once every registration has been attempted, including when some of them failed
        // and were only logged.
        MobCleanup.Init();
        MobSpawns.Init();
        Log.LogInfo($"Mega Noodle Mob Pack 1.2.1 loaded: {MobSpawns.Entries.Count} mob(s) enabled.");
    }

    /// <summary>
    /// Walks every type in the executing assembly and invokes its
    /// [RuntimeInitializeOnLoadMethod] methods. This is the hook Unity uses to
    /// run Netcode's code-gen initialization on every NetworkBehaviour
    /// before scene objects exist.
    /// </summary>
    static void InitNetcodePatcher()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        foreach (Type type in assembly.GetTypes())
        {
            // The binding flags leave out public methods, so only non-public static and instance
            // methods are scanned.
            foreach (MethodInfo method in type.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
            {
                // Passing false for inherit means only attributes declared directly on the method
                // are matched.
                if (method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length > 0)
                {
                    // Invoking with a null target and no arguments fits a static method that takes
                    // no parameters.
                    method.Invoke(null, null);
                }
            }
        }
    }
}
