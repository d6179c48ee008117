/*
 * Builds the physical parts of the locker mimic around an existing rig and finds wall spots for
 * it. ShowMouth switches between the monster parts and the interior. BuildShell adds thin box
 * colliders on the Room layer for the walls, roof and floor, plus a door collider, an interaction
 * trigger and a carving nav obstacle. FindWallSpot searches navmesh points near a start position
 * for a wall face with room for the body and space in front, away from entrances, door locks and
 * the lockers listed by Occupied, and InsideNodes supplies candidate points for that search.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using MobPack.Mobs;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace MobPack.Core
{
    /// <summary>
    /// The locker kit: part names "Door"/"Mouth"/"Eyes"/"Tongue"/"DoorMouth" and "Interior",
    /// the scan point, the solid shell with the door trigger, the door-first showing and wall placement.
    /// </summary>
    internal static class LockerKit
    {
        internal const string Interior = "Interior";
        /// <summary>
        /// The parts shown while the mouth is showing; Interior is the group shown instead.
        /// </summary>
        internal static readonly string[] Monster = { "Mouth", "Eyes", "Tongue", "DoorMouth" };
        internal static readonly Vector3 ScanPos = new Vector3(0f, 1.4f, 0.3f);
        internal const string Tip = "Open locker : [E]";
        internal const float OpenAngle = 108f;

        internal static int RoomLayer
        {
            get
            {
                int r = LayerMask.NameToLayer("Room");
                // Uses layer 8 when no layer named Room exists.
                return r < 0 ? 8 : r;
            }
        }

        /// <summary>Door-first showing: either the monster parts or the interior.</summary>
        internal static void ShowMouth(MobRig rig, bool on)
        {
            // The two groups are set to opposite visibility.
            rig.SetPartsVisible(on, Monster);
            rig.SetPartsVisible(!on, Interior);
        }

        /// <summary>The solid shell (walls, roof and floor on the Room layer) plus the door collider, the door trigger and a carving nav obstacle.</summary>
        internal static void BuildShell(Transform root, MobRig rig, out InteractTrigger trigger, out Collider doorCol, out NavMeshObstacle obstacle)
        {
            var solid = new GameObject("Solid");
            solid.transform.SetParent(root, false);
            solid.layer = RoomLayer;
            // Each call adds another BoxCollider to the same Solid object, so every shell piece
            // shares its Room layer and transform.
            void Box(Vector3 c, Vector3 s)
            {
                var b = solid.AddComponent<BoxCollider>();
                b.center = c;
                b.size = s;
            }
            // Side walls at x = ±0.485, a back wall at z = -0.385, then roof and floor slabs; no
            // box covers the front, where the door collider goes.
            Box(new Vector3(-0.485f, 1.275f, 0f), new Vector3(0.03f, 2.35f, 0.8f));
            Box(new Vector3(0.485f, 1.275f, 0f), new Vector3(0.03f, 2.35f, 0.8f));
            Box(new Vector3(0f, 1.275f, -0.385f), new Vector3(1f, 2.35f, 0.03f));
            Box(new Vector3(0f, 2.435f, 0f), new Vector3(1.02f, 0.04f, 0.82f));
            Box(new Vector3(0f, 0.06f, 0f), new Vector3(1f, 0.12f, 0.8f));

            Transform door = rig.Part("Door");
            var dc = new GameObject("DoorCollider");
            // Parented to the door part so the collider moves with the door transform.
            dc.transform.SetParent(door, false);
            dc.layer = RoomLayer;
            var bc = dc.AddComponent<BoxCollider>();
            bc.center = new Vector3(0.47f, 1.1f, 0f);
            bc.size = new Vector3(0.92f, 2.22f, 0.04f);
            doorCol = bc;

            // the trigger on the door's outer face
            trigger = MobFactory.MakeTrigger(door, "OpenTrigger", new Vector3(0.47f, 1.02f, 0.07f), new Vector3(0.95f, 2.2f, 0.1f), Tip);

            var obj = new GameObject("NavObstacle");
            obj.transform.SetParent(root, false);
            obstacle = obj.AddComponent<NavMeshObstacle>();
            obstacle.shape = NavMeshObstacleShape.Box;
            obstacle.center = new Vector3(0f, 1.2f, 0f);
            obstacle.size = new Vector3(1.05f, 2.4f, 0.85f);
            // Carving cuts the locker's footprint out of the navmesh so agents path around it.
            obstacle.carving = true;
        }

        /// <summary>Body positions of every placed locker mimic and decoy — two lockers must not collapse into one.</summary>
        internal static List<Vector3> Occupied(Object except)
        {
            // Skips the excluded object and any mimic not yet placed; decoys count unless they are
            // the excluded object.
            var occ = MobCleanup.Mobs.OfType<MimicLockerAI>()
                .Where(m => m != null && m != except && m.IsPlaced).Select(m => m.transform.position).ToList();
            occ.AddRange(DecoyLocker.All.Where(d => d != null && d != except).Select(d => d.transform.position));
            return occ;
        }

        /// <summary>A wall spot for the door mimic: a point off a wall standing on navmesh ground, clear of geometry, doors and other lockers, facing away from the wall.</summary>
        internal static bool FindWallSpot(Vector3 near, IList<Vector3> nodes, Object except, out Vector3 pos, out float yaw, float searchRadius = 30f)
        {
            pos = near;
            yaw = 0f;
            // Requires StartOfRound.Instance to exist.
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            var doors = Object.FindObjectsOfType<EntranceTeleport>().Select(e => e.transform.position)
                .Concat(Object.FindObjectsOfType<DoorLock>().Select(d => d.transform.position)).ToList();
            var occ = Occupied(except);
            // The start point is tried first, then up to 40 random nodes within searchRadius; with
            // null nodes only the start point is tried.
            List<Vector3> tried = (nodes ?? new List<Vector3>()).Where(p => Vector3.Distance(p, near) < searchRadius)
                .OrderBy(p => Random.value).Take(40).Prepend(near).ToList();
            foreach (Vector3 t in tried)
            {
                // Each candidate is snapped to navmesh within 2 m or skipped.
                if (!NavMesh.SamplePosition(t, out NavMeshHit nh, 2f, NavMesh.AllAreas))
                {
                    continue;
                }
                float start = Random.Range(0f, 360f);
                // Twelve horizontal rays 30 degrees apart from a random heading, cast from 1.2 m
                // up, look for a wall within 3 m.
                for (int k = 0; k < 12; k++)
                {
                    var dir = Quaternion.Euler(0f, start + k * 30f, 0f) * Vector3.forward;
                    // A hit whose normal has more than 0.2 vertical part is treated as floor or
                    // slope, not wall.
                    if (!Physics.Raycast(nh.position + Vector3.up * 1.2f, dir, out RaycastHit wh, 3f, mask, QueryTriggerInteraction.Ignore)
                        || Mathf.Abs(wh.normal.y) > 0.2f)
                    {
                        continue;
                    }
                    var outward = new Vector3(wh.normal.x, 0f, wh.normal.z).normalized;
                    // Steps 0.43 m off the wall along its flattened normal, then drops a ray from
                    // 1 m up to find the floor height there.
                    Vector3 p = new Vector3(wh.point.x, nh.position.y, wh.point.z) + outward * 0.43f;
                    if (!Physics.Raycast(p + Vector3.up * 1f, Vector3.down, out RaycastHit gh, 2.5f, mask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    p.y = gh.point.y;
                    Quaternion q = Quaternion.LookRotation(outward);
                    // Rejects the spot if the body box overlaps geometry, the box 1.15 m in front
                    // is blocked, no navmesh lies within 0.8 m of a point 1.1 m out, or it is
                    // within 3.5 m of an entrance or door lock or 2.5 m of another locker.
                    if (Physics.CheckBox(p + Vector3.up * 1.3f, new Vector3(0.5f, 1.05f, 0.36f), q, mask, QueryTriggerInteraction.Ignore)
                        || Physics.CheckBox(p + outward * 1.15f + Vector3.up * 1.3f, new Vector3(0.55f, 0.9f, 0.4f), q, mask, QueryTriggerInteraction.Ignore)
                        || !NavMesh.SamplePosition(p + outward * 1.1f, out _, 0.8f, NavMesh.AllAreas)
                        || doors.Any(d => Vector3.Distance(d, p) < 3.5f) || occ.Any(d => Vector3.Distance(d, p) < 2.5f))
                    {
                        continue;
                    }
                    pos = p;
                    // The yaw turns the locker's forward away from the wall.
                    yaw = q.eulerAngles.y;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Walkable inside positions: the level's own inside AI nodes, else any tagged node.</summary>
        internal static List<Vector3> InsideNodes()
        {
            RoundManager rm = RoundManager.Instance;
            // Falls back to every AINode-tagged object, with no check on area, when the level has
            // no inside nodes.
            return ((rm != null && rm.insideAINodes != null && rm.insideAINodes.Length > 0)
                ? rm.insideAINodes
                : GameObject.FindGameObjectsWithTag("AINode")).Where(n => n != null).Select(n => n.transform.position).ToList();
        }
    }
}
