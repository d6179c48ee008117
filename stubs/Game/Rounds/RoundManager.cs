// Stand-in for the game's RoundManager (level loading, enemy waves, noise, power, scrap), since the game cannot run here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

[Serializable]
public class PowerSwitchEvent : UnityEvent<bool> { }

public partial class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public const float WaveInterval = 10f;
    public const int Waves = 3;

    public SelectableLevel currentLevel;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public EnemyVent[] allEnemyVents = new EnemyVent[0];
    public Transform spawnedScrapContainer;
    public float scrapValueMultiplier = 1f;
    public int scrapToSpawn = 8;
    public bool powerOffPermanently;
    public PowerSwitchEvent onPowerSwitch = new PowerSwitchEvent();
    public List<Animator> allPoweredLightsAnimators = new List<Animator>();
    public List<Light> allPoweredLights = new List<Light>();
    public bool dungeonCompletedGenerating;
    public System.Random LevelRandom;
    [NonSerialized] public int wavesSpawned;
    float waveTimer;

    void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        currentLevel = newLevel;
        LevelRandom = new System.Random(randomSeed);
        UnityEngine.Random.InitState(randomSeed);
        dungeonCompletedGenerating = false;
        wavesSpawned = 0;
        waveTimer = 0f;
        powerOffPermanently = false;
        SpawnedEnemies.Clear();
        foreach (var t in Resources.FindObjectsOfTypeAll<EnemyType>()) t.numberSpawned = 0;
        SceneManager.LoadScene(newLevel.sceneName, _ => MoonBuilder.Build(newLevel));
    }

    // The server scatters scrap over the inside AI nodes and tells the clients its values.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        var pool = currentLevel.spawnableScrap.Where(s => s != null && s.spawnableItem != null && s.rarity > 0 && s.spawnableItem.spawnPrefab != null).ToList();
        if (!IsServer || !currentLevel.spawnEnemiesAndScrap || pool.Count == 0 || insideAINodes.Length == 0) return;
        var refs = new List<NetworkObjectReference>();
        var values = new List<int>();
        for (int i = 0; i < scrapToSpawn; i++)
        {
            var item = Pick(pool, s => s.rarity).spawnableItem;
            var node = insideAINodes[LevelRandom.Next(insideAINodes.Length)].transform.position;
            var pos = node + new Vector3((float)LevelRandom.NextDouble() * 3f - 1.5f, 0.2f, (float)LevelRandom.NextDouble() * 3f - 1.5f);
            var go = Instantiate(item.spawnPrefab, pos, Quaternion.Euler(item.restingRotation), spawnedScrapContainer);
            var g = go.GetComponent<GrabbableObject>();
            g.isInFactory = true;
            var no = go.GetComponent<NetworkObject>();
            no.Spawn();
            refs.Add(new NetworkObjectReference(no));
            values.Add((int)(LevelRandom.Next(item.minValue, item.maxValue + 1) * scrapValueMultiplier));
        }
        SyncScrapValuesClientRpc(refs.ToArray(), values.ToArray());
    }

    [ClientRpc]
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length && i < allScrapValue.Length; i++)
            if (spawnedScrap[i].TryGet(out NetworkObject no) && no.GetComponent<GrabbableObject>() is GrabbableObject g)
                g.SetScrapValue(allScrapValue[i]);
    }

    // Entered twice on the host as in the game: the caller sends it, the handler executes the body once.
    [ClientRpc]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingNewLevelClientRpc()
    {
        var nm = NetworkManager; if (nm == null || !nm.IsListening) return;
        if (__rpc_exec_stage != __RpcExecStage.Execute && (nm.IsServer || nm.IsHost))
        {
            var w = __beginSendClientRpc(FinishGeneratingRpcId, default, RpcDelivery.Reliable);
            __endSendClientRpc(ref w, FinishGeneratingRpcId, default, RpcDelivery.Reliable);
        }
        if (__rpc_exec_stage != __RpcExecStage.Execute || (!nm.IsClient && !nm.IsHost)) return;
        __rpc_exec_stage = __RpcExecStage.Send;
        dungeonCompletedGenerating = true;
        foreach (var b in FindObjectsOfType<BreakerBox>()) { b.isPowerOn = true; b.leversSwitchedOff = 0; }
        TurnOnAllLights(true);
    }

    const uint FinishGeneratingRpcId = 192551691u;

    protected override void __initializeRpcs()
    {
        __registerRpc(FinishGeneratingRpcId, (target, reader, rpcParams) =>
        {
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((RoundManager)target).FinishGeneratingNewLevelClientRpc();
            target.__rpc_exec_stage = __RpcExecStage.Send;
        }, nameof(FinishGeneratingNewLevelClientRpc));
        base.__initializeRpcs();
    }

    void Update()
    {
        if (!dungeonCompletedGenerating || !IsServer || currentLevel == null || !currentLevel.spawnEnemiesAndScrap || wavesSpawned >= Waves) return;
        var sor = StartOfRound.Instance;
        if (sor == null || !sor.shipHasLanded || sor.shipIsLeaving) return;
        waveTimer += Time.deltaTime;
        if (waveTimer < WaveInterval) return;
        waveTimer = 0f;
        wavesSpawned++;
        var spawned = new List<string>();
        if (allEnemyVents.Length > 0 && SpawnFrom(currentLevel.Enemies, allEnemyVents[LevelRandom.Next(allEnemyVents.Length)].floorNode.position) is string a)
            spawned.Add(a + " (inside)");
        if (outsideAINodes.Length > 0 && SpawnFrom(currentLevel.OutsideEnemies, outsideAINodes[LevelRandom.Next(outsideAINodes.Length)].transform.position) is string b)
            spawned.Add(b + " (outside)");
        if (spawned.Count > 0) Console.WriteLine($"[Game] wave {wavesSpawned}: spawned " + string.Join(", ", spawned));
    }

    // Picks a type by rarity weight among those below their MaxCount and spawns it; returns its name.
    string SpawnFrom(List<SpawnableEnemyWithRarity> list, Vector3 pos)
    {
        var pool = list.Where(e => e != null && e.rarity > 0 && e.enemyType != null && e.enemyType.enemyPrefab != null
            && Math.Max(e.enemyType.numberSpawned, SpawnedEnemies.Count(s => s != null && !s.isEnemyDead && s.enemyType == e.enemyType)) < e.enemyType.MaxCount).ToList();
        if (pool.Count == 0) return null;
        var type = Pick(pool, e => e.rarity).enemyType;
        SpawnEnemyGameObject(pos, (float)LevelRandom.NextDouble() * 360f, -1, type);
        return type.enemyName;
    }

    T Pick<T>(List<T> pool, Func<T, int> weight)
    {
        int roll = LevelRandom.Next(pool.Sum(weight));
        foreach (var x in pool)
        {
            roll -= weight(x);
            if (roll < 0) return x;
        }
        return pool[pool.Count - 1];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        if (enemyType == null) enemyType = currentLevel.Enemies[enemyNumber].enemyType;
        var go = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var ai = go.GetComponentInChildren<EnemyAI>();
        if (ai != null && ai.enemyType == null) ai.enemyType = enemyType;
        var no = go.GetComponentInChildren<NetworkObject>();
        no.Spawn(true);
        enemyType.numberSpawned++;
        return new NetworkObjectReference(no);
    }

    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        if (noiseIsInsideClosedShip) noiseRange /= 2f;
        foreach (var e in SpawnedEnemies.ToList())
            if (e != null && !e.isEnemyDead && Vector3.Distance(e.transform.position, noisePosition) <= noiseRange)
                e.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
    }

    public void TurnBreakerSwitchesOff()
    {
        foreach (var b in FindObjectsOfType<BreakerBox>()) { b.leversSwitchedOff = BreakerBox.Switches; b.isPowerOn = false; }
        TurnOnAllLights(false);
        onPowerSwitch.Invoke(false);
    }

    public void SwitchPower(bool on)
    {
        if (on && powerOffPermanently) return;
        TurnOnAllLights(on);
        onPowerSwitch.Invoke(on);
    }

    public void TurnOnAllLights(bool on)
    {
        foreach (var a in allPoweredLightsAnimators) if (a != null) a.SetBool("on", on);
        foreach (var l in allPoweredLights) if (l != null) l.enabled = on;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnloadSceneObjectsEarly()
    {
        dungeonCompletedGenerating = false;
    }

    // Despawns the enemies and every loose item that is not in the ship (all items with despawnAllItems).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        if (!IsServer) return;
        int items = 0, enemies = 0;
        foreach (var g in FindObjectsOfType<GrabbableObject>())
            if ((despawnAllItems || (g.playerHeldBy == null && !StartOfRound.Instance.InShip(g))) && Remove(g.gameObject)) items++;
        foreach (var e in SpawnedEnemies.Concat(FindObjectsOfType<EnemyAI>()).Distinct().ToList())
            if (e != null && Remove(e.gameObject)) enemies++;
        SpawnedEnemies.Clear();
        if (items + enemies > 0) Console.WriteLine($"[Game] despawned {enemies} enemy(ies) and {items} item(s) at the end of the round");
    }

    // False when the object was already despawned (its destroy is pending).
    static bool Remove(GameObject go)
    {
        var no = go.GetComponent<NetworkObject>();
        if (no == null) Destroy(go);
        else if (no.IsSpawned) no.Despawn();
        else return false;
        return true;
    }
}
