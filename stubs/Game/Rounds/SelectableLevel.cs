// Stand-in for the game's moon data (SelectableLevel and the moon table), since the game cannot run here.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public partial class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public string sceneName;
    public int levelID;
    public bool spawnEnemiesAndScrap = true;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
}

[Serializable]
public partial class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

[Serializable]
public partial class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

// The moons and the scrap every moon (except the company) can spawn. Built once per process.
public static class MoonTable
{
    static SelectableLevel[] levels;
    static List<SpawnableItemWithRarity> scrap;
    static GameObject holder;

    public static SelectableLevel[] Levels()
    {
        if (levels != null) return levels;
        var table = new (int id, string planet, string scene, string asset)[]
        {
            (0, "41 Experimentation", "Level1Experimentation", "ExperimentationLevel"),
            (1, "220 Assurance", "Level2Assurance", "AssuranceLevel"),
            (2, "56 Vow", "Level3Vow", "VowLevel"),
            (3, "71 Gordion", "CompanyBuilding", "CompanyBuildingLevel"),
            (4, "61 March", "Level4March", "MarchLevel"),
            (5, "85 Rend", "Level5Rend", "RendLevel"),
            (6, "7 Dine", "Level6Dine", "DineLevel"),
            (7, "21 Offense", "Level7Offense", "OffenseLevel"),
            (8, "8 Titan", "Level8Titan", "TitanLevel"),
        };
        levels = new SelectableLevel[table.Length];
        foreach (var t in table)
        {
            var l = ScriptableObject.CreateInstance<SelectableLevel>();
            l.name = t.asset;
            l.levelID = t.id;
            l.PlanetName = t.planet;
            l.sceneName = t.scene;
            l.spawnEnemiesAndScrap = t.scene != "CompanyBuilding";
            if (l.spawnEnemiesAndScrap) l.spawnableScrap.AddRange(Scrap());
            levels[t.id] = l;
        }
        return levels;
    }

    static List<SpawnableItemWithRarity> Scrap()
    {
        if (scrap != null) return scrap;
        holder = new GameObject("ScrapPrefabs");
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        scrap = new List<SpawnableItemWithRarity>
        {
            Make("Brass bell", 48, 80, false, 30),
            Make("Tea kettle", 32, 56, false, 40),
            Make("Large axle", 36, 56, true, 20),
            Make("Toy cube", 10, 30, false, 50),
        };
        return scrap;
    }

    static SpawnableItemWithRarity Make(string itemName, int min, int max, bool twoHanded, int rarity)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = itemName;
        item.isScrap = true;
        item.minValue = min;
        item.maxValue = max;
        item.twoHanded = twoHanded;
        var go = new GameObject(itemName);
        go.transform.SetParent(holder.transform, false);
        go.layer = 6; // Props
        go.AddComponent<NetworkObject>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.4f);
        go.AddComponent<MeshRenderer>().sharedMaterial = MoonBuilder.Plain;
        var g = go.AddComponent<GrabbableObject>();
        g.itemProperties = item;
        item.spawnPrefab = go;
        return new SpawnableItemWithRarity { spawnableItem = item, rarity = rarity };
    }

    // Registers the scrap prefabs with a freshly started host.
    public static void RegisterPrefabs(NetworkManager nm)
    {
        Levels();
        foreach (var s in Scrap()) nm.AddNetworkPrefab(s.spawnableItem.spawnPrefab);
    }
}
