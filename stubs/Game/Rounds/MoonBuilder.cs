// Stand-in for the game's moon scenes: one call builds a small level (facility hall, outside ground, nodes, props), since the game's levels cannot be had here.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

public static class MoonBuilder
{
    public const float Floor = -100f;
    public const int RoomLayer = 8;
    static Material plain, rich;

    // Loaded HDRP/Lit materials such as a level has; kept for the whole process like loaded assets.
    public static Material Plain => plain != null ? plain : (plain = Mat("Concrete_Plain", new Color(0.46f, 0.45f, 0.43f), false));
    public static Material Rich => rich != null ? rich : (rich = Mat("MetalPanel_NM", new Color(0.35f, 0.37f, 0.4f), true));

    static Material Mat(string name, Color c, bool maps)
    {
        var m = new Material(Shader.Find("HDRP/Lit")) { name = name };
        m.SetColor("_BaseColor", c);
        if (maps)
        {
            m.EnableKeyword("_NORMALMAP");
            m.EnableKeyword("_NORMALMAP_TANGENT_SPACE");
            m.EnableKeyword("_MASKMAP");
        }
        return m;
    }

    static GameObject Box(string name, Vector3 center, Vector3 size, Material mat, Transform parent = null)
    {
        var go = new GameObject(name) { layer = RoomLayer };
        go.transform.position = center;
        if (parent != null) go.transform.SetParent(parent, true);
        go.AddComponent<BoxCollider>().size = size;
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        return go;
    }

    static GameObject Node(string tag, Vector3 pos)
    {
        var go = new GameObject(tag) { tag = tag };
        go.transform.position = pos;
        return go;
    }

    static GameObject Place(string name, Vector3 pos, float yaw)
    {
        var go = new GameObject(name);
        go.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));
        return go;
    }

    static Transform Child(GameObject parent, string name, Vector3 worldPos)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent.transform, false);
        t.position = worldPos;
        return t;
    }

    // Runs inside the moon scene's load, so everything made here dies with the scene.
    public static void Build(SelectableLevel level)
    {
        var rm = RoundManager.Instance;
        float y = Floor;

        // Outside: 200 x 200 m of ground at y = 0 around the ship (at the origin), nodes 35-89 m out.
        Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f), Rich);
        NavMesh.AddArea(Vector3.zero, new Vector2(200f, 200f));
        rm.outsideAINodes = Enumerable.Range(0, 12).Select(i =>
        {
            float a = (i * 30f + 15f) * Mathf.Deg2Rad, r = 35f + i % 4 * 18f;
            return Node("OutsideAINode", new Vector3(Mathf.Sin(a) * r, 0f, Mathf.Cos(a) * r));
        }).ToArray();
        rm.allPoweredLightsAnimators.Clear();
        rm.allPoweredLights.Clear();
        if (!level.spawnEnemiesAndScrap)
        {
            rm.insideAINodes = new GameObject[0];
            rm.allEnemyVents = new EnemyVent[0];
            System.Console.WriteLine($"[Game] built {level.PlanetName}: outside only");
            return;
        }

        // The facility: a 60 x 30 m hall (x -30..30, z -15..15), floor at y = -100, walls 6 m high,
        // split into three rooms by partitions at x = -10 and x = 10 with 2 m doorways at z -1..1.
        Box("Floor", new Vector3(0f, y - 0.5f, 0f), new Vector3(62f, 1f, 32f), Rich);
        Box("Ceiling", new Vector3(0f, y + 6.5f, 0f), new Vector3(62f, 1f, 32f), Plain);
        Box("WallNorth", new Vector3(0f, y + 3f, 15.5f), new Vector3(62f, 6f, 1f), Plain);
        Box("WallSouth", new Vector3(0f, y + 3f, -15.5f), new Vector3(62f, 6f, 1f), Plain);
        Box("WallWest", new Vector3(-30.5f, y + 3f, 0f), new Vector3(1f, 6f, 30f), Plain);
        Box("WallEast", new Vector3(30.5f, y + 3f, 0f), new Vector3(1f, 6f, 30f), Plain);
        foreach (float x in new[] { -10f, 10f })
        {
            Box("Partition", new Vector3(x, y + 3f, -8f), new Vector3(1f, 6f, 14f), Plain);
            Box("Partition", new Vector3(x, y + 3f, 8f), new Vector3(1f, 6f, 14f), Plain);
            // The door stands open, its leaf flat against the middle room's side of the partition.
            var door = Place("Door", new Vector3(x, y, 0f), 0f);
            var dl = door.AddComponent<DoorLock>();
            dl.isDoorOpened = true;
            dl.doorCollider = Box("DoorLeaf", new Vector3(x - Mathf.Sign(x) * 0.55f, y + 1.1f, 2f), new Vector3(0.1f, 2.2f, 2f), Rich, door.transform).GetComponent<BoxCollider>();
            NavMesh.AddArea(new Vector3(x, y, 0f), new Vector2(2f, 1.2f));
        }
        // Walkable rooms, kept 0.4 m off the walls.
        NavMesh.AddArea(new Vector3(-20.25f, y, 0f), new Vector2(18.7f, 29.2f));
        NavMesh.AddArea(new Vector3(0f, y, 0f), new Vector2(18.2f, 29.2f));
        NavMesh.AddArea(new Vector3(20.25f, y, 0f), new Vector2(18.7f, 29.2f));

        rm.insideAINodes = new[]
        {
            new Vector3(-27f, y, -12.5f), new Vector3(-22f, y, 0f), new Vector3(-20f, y, 12.5f), new Vector3(-12.5f, y, -7f),
            new Vector3(-5f, y, -12.5f), new Vector3(5f, y, 12.5f), new Vector3(0f, y, -3f), new Vector3(7.5f, y, -8f),
            new Vector3(15f, y, -12.5f), new Vector3(27.5f, y, 5f), new Vector3(20f, y, 12.5f),
        }.Select(p => Node("AINode", p)).ToArray();

        // Main entrance: the inside door on the west wall, the outside one 32 m north of the ship.
        var inside = Place("EntranceInside", new Vector3(-29.4f, y, 0f), 90f);
        var e0 = inside.AddComponent<EntranceTeleport>();
        e0.entrancePoint = Child(inside, "EntrancePoint", new Vector3(-28.2f, y, 0f));
        var outside = Place("EntranceOutside", new Vector3(0f, 0f, 32f), 180f);
        var e1 = outside.AddComponent<EntranceTeleport>();
        e1.isEntranceToBuilding = true;
        e1.entrancePoint = Child(outside, "EntrancePoint", new Vector3(0f, 0f, 30.8f));

        // Vents low on the walls, each with its floor node 1.3 m out.
        var vents = new (Vector3 at, Vector3 floor)[]
        {
            (new Vector3(-20f, y + 0.3f, 14.9f), new Vector3(-20f, y, 13.6f)),
            (new Vector3(4f, y + 0.3f, -14.9f), new Vector3(4f, y, -13.6f)),
            (new Vector3(24f, y + 0.3f, 14.9f), new Vector3(24f, y, 13.6f)),
            (new Vector3(29.9f, y + 0.3f, -6f), new Vector3(28.6f, y, -6f)),
        };
        rm.allEnemyVents = vents.Select(v =>
        {
            var d = v.floor - v.at;
            var go = Place("EnemyVent", v.at, Quaternion.LookRotation(new Vector3(d.x, 0f, d.z)).eulerAngles.y);
            go.AddComponent<MeshRenderer>().sharedMaterial = Rich;
            var vent = go.AddComponent<EnemyVent>();
            vent.floorNode = Child(go, "FloorNode", v.floor);
            return vent;
        }).ToArray();

        var breaker = Place("BreakerBox", new Vector3(-4f, y + 1.4f, 14.85f), 180f);
        breaker.AddComponent<MeshRenderer>().sharedMaterial = Rich;
        breaker.AddComponent<BreakerBox>();

        // Powered ceiling lamps 3.5 m above the floor, two per room.
        foreach (float x in new[] { -20f, 0f, 20f })
            foreach (float z in new[] { -6f, 6f })
            {
                var lamp = Place("PoweredLight", new Vector3(x, y + 3.5f, z), 0f);
                rm.allPoweredLightsAnimators.Add(lamp.AddComponent<Animator>());
                rm.allPoweredLights.Add(lamp.AddComponent<Light>());
            }
        System.Console.WriteLine($"[Game] built {level.PlanetName}: facility hall with {rm.insideAINodes.Length} nodes, {rm.allEnemyVents.Length} vents, {rm.allPoweredLights.Count} lamps");
    }
}
