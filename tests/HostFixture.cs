using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace MobPack.Tests
{
    /// <summary>
    /// The plug-in keeps static state, so the process loads it once, as BepInEx does: the cfg is written
    /// first, then LethalLib's stand-in and MobPack are loaded and the host started with two players.
    /// </summary>
    public sealed class HostFixture
    {
        public static readonly List<string> Log = new List<string>();
        public static string Dir, CfgPath;

        public HostFixture()
        {
            Dir = Path.Combine(Path.GetTempPath(), "mobpack-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
            Directory.SetCurrentDirectory(Dir);
            CfgPath = Path.Combine(Dir, "BepInEx", "config", "alravio.mobpack.cfg");
            File.WriteAllText(CfgPath, "[General]\nVolume = 3.5\n");
            ManualLogSource.LineWritten += l => { lock (Log) Log.Add(l); };
            Chainloader.Load(typeof(LethalLib.Plugin).Assembly);
            Chainloader.Load(typeof(Plugin).Assembly);
            HostSession.StartHost(2);
        }

        public static bool Logged(string part) { lock (Log) return Log.Exists(l => l.Contains(part)); }

        public static PlayerControllerB Player(int i) => StartOfRound.Instance.allPlayerScripts[i];

        /// <summary>Lands on a moon as the start does, with every player alive and player 0 at the entrance.</summary>
        public static void Land(string moon = "Experimentation", int seed = 1)
        {
            HostSession.Land(HostSession.Moon(moon), seed);
            HostSession.Run(0.1f);
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture> { }
}
