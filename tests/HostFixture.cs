using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using System.Linq;
using GameNetcodeStuff;
using MobPack.Core;
using Unity.Netcode;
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

        /// <summary>Players keep what they hold across rounds: drops everything in the player's slots.</summary>
        public static void DropAll(PlayerControllerB p)
        {
            foreach (var g in p.ItemSlots.ToArray())
                if (g != null) { p.currentlyHeldObjectServer = g; p.DiscardHeldObject(); }
        }

        /// <summary>Lands on a moon as the start does, with every player alive and player 0 at the entrance;
        /// the host's spawn waves stay off unless asked for.</summary>
        public static void Land(string moon = "Experimentation", int seed = 1, bool waves = false)
        {
            HostSession.Land(HostSession.Moon(moon), seed);
            if (!waves) RoundManager.Instance.wavesSpawned = RoundManager.Waves;
            HostSession.Run(0.1f);
        }

        /// <summary>Spawns a registered mob as the host's waves do.</summary>
        public static T Spawn<T>(Vector3 pos, float yRot = 0f) where T : MobAI
        {
            var type = MobSpawns.Entries.First(e => e.type.enemyPrefab.GetComponent<T>() != null).type;
            NetworkObjectReference r = RoundManager.Instance.SpawnEnemyGameObject(pos, yRot, -1, type);
            r.TryGet(out NetworkObject no);
            return no.GetComponent<T>();
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture> { }
}
