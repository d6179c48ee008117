// Stand-in for the game's StartOfRound (players, the ship, landing and leaving), since the game cannot run here.
using System;
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

public partial class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public static readonly Vector3 InsideSpawn = new Vector3(-27f, -100f, 3f);
    public static readonly Vector3 OutsideSpawn = new Vector3(3f, 0f, 13f);
    public const float TakeOffSeconds = 3f;

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public GameObject[] allPlayerObjects = new GameObject[0];
    public PlayerControllerB localPlayerController;
    public bool allPlayersDead;
    public int connectedPlayersAmount;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool hangarDoorsClosed = true;
    public int randomMapSeed;
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels;
    public Collider shipBounds;
    public Transform elevatorTransform;
    public int collidersAndRoomMask = 1 << 8 | 1 << 11;
    public int collidersAndRoomMaskAndDefault = 1 | 1 << 8 | 1 << 11;
    public UnlockablesList unlockablesList;

    void Awake()
    {
        Instance = this;
    }

    public bool InShip(GrabbableObject g) =>
        g != null && (g.isInShipRoom || (shipBounds != null && shipBounds.bounds.Contains(g.transform.position)));

    public int GetValueOfAllScrap(bool onlyScrapCollected = true, bool onlyNewScrap = false)
    {
        // onlyNewScrap is ignored in this stub, so scrap kept from earlier rounds is always
        // counted, while the game leaves that scrap out when the flag is set.
        return FindObjectsOfType<GrabbableObject>()
            .Where(g => g.itemProperties != null && g.itemProperties.isScrap && (!onlyScrapCollected || InShip(g)))
            .Sum(g => g.scrapValue);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        if (!inShipPhase) return;
        inShipPhase = false;
        allPlayersDead = false;
        var rm = RoundManager.Instance;
        rm.LoadNewLevel(randomMapSeed, currentLevel);
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            var p = allPlayerScripts[i];
            // Even-indexed players start inside the facility and odd-indexed ones outside, each
            // pair 1.5 units further along z (player 3 lands at OutsideSpawn plus 1.5 in z),
            // unlike the game, where every player arrives in the ship; on the company moon
            // everyone starts outside.
            bool inside = i % 2 == 0 && currentLevel.spawnEnemiesAndScrap;
            p.transform.position = (inside ? InsideSpawn : OutsideSpawn) + new Vector3(0f, 0f, i / 2 * 1.5f);
            p.isInsideFactory = inside;
            p.isInHangarShipRoom = false;
        }
        Physics.SyncTransforms();
        rm.SpawnScrapInLevel();
        shipHasLanded = true;
        hangarDoorsClosed = false;
        rm.FinishGeneratingNewLevelClientRpc();
        Console.WriteLine($"[Game] landed on {currentLevel.PlanetName} (seed {randomMapSeed}), {rm.insideAINodes.Length} inside node(s), {rm.allEnemyVents.Length} vent(s)");
    }

    void Update()
    {
        if (inShipPhase || shipIsLeaving || allPlayerScripts.Length == 0) return;
        allPlayersDead = allPlayerScripts.All(p => p == null || p.isPlayerDead || !p.isPlayerControlled);
        if (allPlayersDead)
        {
            Console.WriteLine("[Game] all players are dead");
            ShipLeave();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        if (inShipPhase || shipIsLeaving) return;
        shipIsLeaving = true;
        Console.WriteLine($"[Game] the ship is leaving {currentLevel.PlanetName}");
        StartCoroutine(TakeOff());
    }

    // The leaving sequence runs over frames, as in the game: the ship lifts off, has left, then the
    // round's objects go in steps and the moon unloads.
    IEnumerator TakeOff()
    {
        yield return new WaitForSeconds(TakeOffSeconds);
        ShipHasLeft();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft()
    {
        StartCoroutine(EndOfRound());
    }

    IEnumerator EndOfRound()
    {
        var rm = RoundManager.Instance;
        yield return null;
        rm.UnloadSceneObjectsEarly();
        yield return null;
        rm.DespawnPropsAtEndOfRound();
        yield return null;
        UnloadMoon();
        foreach (var p in allPlayerScripts)
        {
            if (p == null) continue;
            p.transform.position = new Vector3(Array.IndexOf(allPlayerScripts, p) - 1f, 0.1f, 0f);
            p.isInsideFactory = false;
            p.isInHangarShipRoom = true;
        }
        ReviveDeadPlayers();
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.EndDay();
        shipIsLeaving = false;
        hangarDoorsClosed = true;
        Console.WriteLine("[Game] the ship has left, back in orbit");
    }

    void UnloadMoon()
    {
        var rm = RoundManager.Instance;
        shipHasLanded = false;
        if (currentLevel != null && SceneManager.GetSceneByName(currentLevel.sceneName).isLoaded)
            SceneManager.UnloadSceneAsync(currentLevel.sceneName);
        NavMesh.ClearAreas();
        rm.SpawnedEnemies.Clear();
        rm.insideAINodes = rm.outsideAINodes = new GameObject[0];
        rm.allEnemyVents = new EnemyVent[0];
        rm.allPoweredLightsAnimators.Clear();
        rm.allPoweredLights.Clear();
        inShipPhase = true;
    }

    void ReviveDeadPlayers()
    {
        foreach (var p in allPlayerScripts)
        {
            if (p == null) continue;
            p.health = 100;   // survivors heal up too
            if (!p.isPlayerDead) continue;
            p.isPlayerDead = false;
            p.isPlayerControlled = true;
        }
        allPlayersDead = false;
    }

    // After being fired: every item goes and the quota starts over.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip()
    {
        RoundManager.Instance.DespawnPropsAtEndOfRound(true);
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.ResetQuota();
        Console.WriteLine("[Game] ship reset");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLocalDisconnect()
    {
        if (!inShipPhase) UnloadMoon();
        Console.WriteLine("[Game] local client disconnected");
    }
}
