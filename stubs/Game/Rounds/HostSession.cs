// Stand-in for the game's own host flow (menu -> host -> land -> leave), driven by a program since the game cannot run here.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public static class HostSession
{
    public const float Dt = 0.02f;
    static readonly string[] Names = { "Ada", "Ben", "Cleo", "Dev" };

    // Starts the host in the ship scene (the engine's first scene) with the given players; player 0 is the
    // local one. Once per process: a second call does nothing.
    public static void StartHost(int players = 2)
    {
        if (StartOfRound.Instance != null) return;
        var nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        nm.StartHost();
        MoonTable.RegisterPrefabs(nm);
        var gnm = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();

        var ship = new GameObject("HangarShip");
        var bounds = new GameObject("ShipBounds") { layer = 2 };
        bounds.transform.SetParent(ship.transform, false);
        var box = bounds.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = new Vector3(0f, 3f, 0f);
        box.size = new Vector3(12f, 6f, 20f);

        var sor = Networked<StartOfRound>("StartOfRound");
        sor.levels = MoonTable.Levels();
        sor.currentLevel = sor.levels[0];
        sor.randomMapSeed = 1;
        sor.shipBounds = box;
        sor.elevatorTransform = ship.transform;
        sor.unlockablesList = Suits();
        var rm = Networked<RoundManager>("RoundManager");
        rm.spawnedScrapContainer = new GameObject("SpawnedScrapContainer").transform;
        new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
        var hud = new GameObject("HUDManager");
        hud.AddComponent<HUDManager>().UIAudio = hud.AddComponent<AudioSource>();
        new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();

        var list = new List<PlayerControllerB>();
        for (int i = 0; i < players; i++)
        {
            var p = PlayerControllerB.Create(i, i < Names.Length ? Names[i] : "Player" + i);
            p.transform.position = new Vector3(i - 1f, 0.1f, 0f);
            p.isInHangarShipRoom = true;
            list.Add(p);
        }
        sor.allPlayerScripts = list.ToArray();
        sor.allPlayerObjects = list.Select(p => p.gameObject).ToArray();
        sor.connectedPlayersAmount = players - 1;
        sor.localPlayerController = gnm.localPlayerController = list[0];
        Console.WriteLine($"[Game] host started with {players} player(s) in the ship");
    }

    static T Networked<T>(string name) where T : NetworkBehaviour
    {
        var go = new GameObject(name);
        go.AddComponent<NetworkObject>();
        var b = go.AddComponent<T>();
        go.GetComponent<NetworkObject>().Spawn();
        return b;
    }

    static UnlockablesList Suits()
    {
        var l = ScriptableObject.CreateInstance<UnlockablesList>();
        l.unlockables = new List<UnlockableItem>();
        foreach (var (n, c) in new[] { ("Orange suit", new Color(0.9f, 0.45f, 0.1f)), ("Green suit", new Color(0.2f, 0.5f, 0.2f)), ("Hazard suit", new Color(0.9f, 0.8f, 0.1f)) })
        {
            var m = new Material(Shader.Find("HDRP/Lit")) { name = "Suit_" + n.Split(' ')[0] };
            m.SetColor("_BaseColor", c);
            l.unlockables.Add(new UnlockableItem { unlockableName = n, suitMaterial = m });
        }
        return l;
    }

    // A moon by a fragment of its planet or scene name, e.g. "Experimentation", "Rend", "Gordion".
    public static SelectableLevel Moon(string name)
    {
        return StartOfRound.Instance.levels.FirstOrDefault(l => l.PlanetName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0
            || l.sceneName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
            ?? throw new ArgumentException("no moon named " + name);
    }

    public static void Land(SelectableLevel level, int seed = 1)
    {
        var sor = StartOfRound.Instance;
        if (!sor.inShipPhase) Leave();
        sor.currentLevel = level;
        sor.randomMapSeed = seed;
        sor.StartGame();
    }

    public static void Run(float seconds)
    {
        for (int i = 0, n = (int)Math.Round(seconds / Dt); i < n; i++) EngineLoop.Step(Dt);
    }

    public static void Leave()
    {
        var sor = StartOfRound.Instance;
        sor.ShipLeave();
        for (int i = 0; i < 1000 && !sor.inShipPhase; i++) EngineLoop.Step(Dt);
        EngineLoop.Step(Dt);
    }
}
