/*
 * Gathers static helpers that monster code uses for player checks, torch light, facility power and
 * placement. Player queries walk StartOfRound's player array and keep only controlled, living
 * players. The map is split into interior and exterior by height alone, and Nearest, Alone and
 * Sees build on those checks. Torch jamming raises a flashlight's interference level to 1 and
 * records an expiry in a shared dictionary; TickJams must be called repeatedly to restore expired
 * lights, and ClearJams resets them all. SafeRelease snaps a player to navmesh ground and pushes
 * them out of overlapping colliders, and AlongPath measures distance along navmesh corners instead
 * of straight lines.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace MobPack.Core
{
    /// <summary>
    /// Player-side interaction helpers: torch light (perception + jamming), path-aware placement and
    /// safe release, facility power and lamps.
    /// </summary>
    internal static class Horror
    {
        // ---- torch / flashlight ------------------------------------------------------------------
        private static readonly Dictionary<FlashlightItem, float> jammed = new Dictionary<FlashlightItem, float>();

        /// <summary>
        /// A null, uncontrolled or dead entry fails, so slots in the player array that are not
        /// player-controlled are skipped everywhere this is used.
        /// </summary>
        internal static bool Alive(PlayerControllerB p)
        {
            return p != null && p.isPlayerControlled && !p.isPlayerDead;
        }

        /// <summary>
        /// Yields living players lazily in array order; with no round instance or array it yields
        /// nothing, so callers can loop without null checks. The array is walked again on every
        /// enumeration, including each Any inside Alone.
        /// </summary>
        internal static IEnumerable<PlayerControllerB> Players()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allPlayerScripts == null)
            {
                yield break;
            }
            foreach (PlayerControllerB p in sor.allPlayerScripts)
            {
                if (Alive(p))
                {
                    yield return p;
                }
            }
        }

        /// <summary>
        /// Bounds-checked index into the player array; out-of-range ids, including the -1 that IdOf
        /// returns, give null instead of throwing.
        /// </summary>
        internal static PlayerControllerB ById(int id)
        {
            return id >= 0 && StartOfRound.Instance != null && id < StartOfRound.Instance.allPlayerScripts.Length
                ? StartOfRound.Instance.allPlayerScripts[id] : null;
        }

        /// <summary>
        /// Inverse of ById: the array index, or -1 for a null player, no round instance, or a
        /// player not in the array.
        /// </summary>
        internal static int IdOf(PlayerControllerB p)
        {
            return p == null || StartOfRound.Instance == null ? -1 : System.Array.IndexOf(StartOfRound.Instance.allPlayerScripts, p);
        }

        /// <summary>
        /// Falls back to a fixed mask when no round instance exists, so Sees can still run.
        /// </summary>
        internal static int SightMask =>
            StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : 1107298561;

        /// <summary>
        /// Height alone decides the area: y = -120 counts as inside, y = 5 as outside.
        /// </summary>
        internal static bool InInterior(Vector3 p)
        {
            return p.y < -80f;
        }

        /// <summary>
        /// True when both points are inside or both are outside; distance plays no part.
        /// </summary>
        internal static bool SameArea(Vector3 a, Vector3 b)
        {
            return InInterior(a) == InInterior(b);
        }

        /// <summary>The nearest living player in the same area as pos (filtered), within max metres.</summary>
        internal static PlayerControllerB Nearest(Vector3 pos, float max, System.Func<PlayerControllerB, bool> ok = null)
        {
            PlayerControllerB best = null;
            // The best distance starts at max, so a player at or beyond max is never chosen and
            // null comes back when nobody is closer.
            float bd = max;
            foreach (PlayerControllerB p in Players())
            {
                if (!SameArea(p.transform.position, pos))
                {
                    continue;
                }
                if (ok != null && !ok(p))
                {
                    continue;
                }
                float d = Vector3.Distance(p.transform.position, pos);
                // Strict less-than keeps the first player found when two are equally close.
                if (d < bd)
                {
                    bd = d;
                    best = p;
                }
            }
            return best;
        }

        /// <summary>
        /// True when no other living player is strictly within r. Area is not checked here.
        /// Example: another player 4 m away with r = 5 makes this false.
        /// </summary>
        internal static bool Alone(PlayerControllerB p, float r)
        {
            return !Players().Any(o => o != p && Vector3.Distance(o.transform.position, p.transform.position) < r);
        }

        /// <summary>The point is within range, inside the player's view cone, and has a clear line (no wall between, eyes to the point).</summary>
        internal static bool Sees(PlayerControllerB p, Vector3 pt, float range, float halfAngle)
        {
            if (p == null)
            {
                return false;
            }
            // The camera gives eye position and facing; the body transform stands in when the
            // camera is missing.
            Transform cam = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
            Vector3 d = pt - cam.position;
            float dist = d.magnitude;
            if (dist > range)
            {
                return false;
            }
            // Points closer than 0.3 m skip the cone test because the direction is unreliable near
            // zero length. halfAngle is measured from view forward, so 45 makes a 90-degree cone.
            if (dist > 0.3f && Vector3.Angle(cam.forward, d) > halfAngle)
            {
                return false;
            }
            // Any non-trigger hit on the sight mask between the eye and the point blocks sight.
            return !Physics.Linecast(cam.position, pt, SightMask, QueryTriggerInteraction.Ignore);
        }

        internal static FlashlightItem Torch(PlayerControllerB p)
        {
            if (p == null)
            {
                return null;
            }
            // The held item wins; a pocketed torch counts only when the held item is not a
            // flashlight in use.
            FlashlightItem held = p.currentlyHeldObjectServer as FlashlightItem;
            if (held != null && held.isBeingUsed)
            {
                return held;
            }
            FlashlightItem inv = p.pocketedFlashlight as FlashlightItem;
            return inv != null && inv.isBeingUsed ? inv : null;
        }

        /// <summary>The player is holding or has pocketed a torch that is on, has charge, and is not knocked out by interference.</summary>
        internal static bool TorchLit(PlayerControllerB p)
        {
            FlashlightItem f = Torch(p);
            if (f == null)
            {
                return false;
            }
            // A torch with no inserted battery passes this check; only an empty flag or a charge
            // at or below zero fails it.
            if (f.insertedBattery != null && (f.insertedBattery.empty || f.insertedBattery.charge <= 0f))
            {
                return false;
            }
            // Levels 0 and 1 still count as lit, 1 being the flicker level Jam sets; 2 or more, on
            // the torch or globally, counts as off.
            return f.flashlightInterferenceLevel < 2 && FlashlightItem.globalFlashlightInterferenceLevel < 2;
        }

        /// <summary>Lit and pointed at (within the cone) that point inside range, with line of sight.</summary>
        internal static bool InBeam(PlayerControllerB p, Vector3 pt, float range, float halfAngle)
        {
            if (!TorchLit(p))
            {
                return false;
            }
            // At level 1 each call has a 50% chance to fail, so a jammed torch catches a target
            // only intermittently across frames.
            if (Torch(p).flashlightInterferenceLevel == 1 && Random.value < 0.5f)
            {
                return false;                                   // a flickering light misses half the time
            }
            return Sees(p, pt, range, halfAngle);
        }

        /// <summary>Interfere with the light (interference level 1) for seconds, keeping the broken light broken.</summary>
        internal static void Jam(FlashlightItem f, float seconds)
        {
            if (f == null)
            {
                return;
            }
            // Only a light at level 0 is raised to 1 and plays the flicker sound; a light already
            // at 2 or higher is left alone and is not recorded below.
            if (f.flashlightInterferenceLevel == 0)
            {
                f.flashlightInterferenceLevel = 1;
                // Audio errors are swallowed so the interference change still stands.
                try
                {
                    if (f.flashlightAudio && f.flashlightFlicker)
                    {
                        f.flashlightAudio.PlayOneShot(f.flashlightFlicker, 0.6f);
                    }
                }
                catch
                {
                }
            }
            // Sets or replaces the expiry for any level-1 light, including one jammed earlier:
            // Jam(f, 3) at time 10 followed by Jam(f, 1) at time 11 ends at 12.
            if (f.flashlightInterferenceLevel == 1)
            {
                jammed[f] = Time.time + seconds;
            }
        }

        internal static void TickJams()
        {
            if (jammed.Count == 0)
            {
                return;
            }
            // Loops over a copy because entries are removed inside the loop.
            foreach (KeyValuePair<FlashlightItem, float> kv in jammed.ToList())
            {
                // Destroyed flashlights compare equal to null under Unity's equality and are
                // dropped without touching them.
                if (kv.Key == null)
                {
                    jammed.Remove(kv.Key);
                }
                else if (Time.time > kv.Value)
                {
                    // Only level 1 is reset, so a light raised to 2 in the meantime keeps that
                    // level.
                    if (kv.Key.flashlightInterferenceLevel == 1)
                    {
                        kv.Key.flashlightInterferenceLevel = 0;
                    }
                    jammed.Remove(kv.Key);
                }
            }
        }

        internal static void ClearJams()
        {
            // Restores every light still at level 1 immediately, ignoring expiry times, then
            // empties the table.
            foreach (FlashlightItem f in jammed.Keys.ToList())
            {
                if (f != null && f.flashlightInterferenceLevel == 1)
                {
                    f.flashlightInterferenceLevel = 0;
                }
            }
            jammed.Clear();
        }

        // ---- power --------------------------------------------------------------------------------
        private static BreakerBox box;
        /// <summary>
        /// Starts far in the past so the first Box access searches at once.
        /// </summary>
        private static float boxAt = -99f;

        internal static BreakerBox Box
        {
            get
            {
                // Cached lookup: while no box is found the scene is searched again every 2 s, and
                // once one is found every 10 s, which limits FindObjectOfType scans.
                if (Time.time - boxAt > (box == null ? 2f : 10f))
                {
                    box = Object.FindObjectOfType<BreakerBox>();
                    boxAt = Time.time;
                }
                return box;
            }
        }

        /// <summary>Facility power: not cut permanently and the breaker box on.</summary>
        internal static bool PowerOn()
        {
            RoundManager rm = RoundManager.Instance;
            if (rm != null && rm.powerOffPermanently)
            {
                return false;
            }
            BreakerBox b = Box;
            // With no breaker box in the scene the power counts as on.
            return b == null || b.isPowerOn;
        }

        /// <summary>The nearest active powered light within r of pos (only-on: currently ON — what the player sees).</summary>
        internal static Animator NearestLamp(Vector3 pos, float r, bool onlyOn)
        {
            RoundManager rm = RoundManager.Instance;
            if (rm == null || rm.allPoweredLightsAnimators == null)
            {
                return null;
            }
            Animator best = null;
            // Unlike Nearest, the reject test here is d > bd, so a lamp exactly at r can still be
            // chosen.
            float bd = r;
            foreach (Animator a in rm.allPoweredLightsAnimators)
            {
                if (a == null || !a.isActiveAndEnabled)
                {
                    continue;
                }
                float d = Vector3.Distance(a.transform.position, pos);
                if (d > bd)
                {
                    continue;
                }
                if (onlyOn)
                {
                    bool on;
                    try
                    {
                        // Reads the animator's "on" bool; an exception counts as off, so that lamp
                        // is skipped when onlyOn is set.
                        on = a.GetBool("on");
                    }
                    catch
                    {
                        on = false;
                    }
                    if (!on)
                    {
                        continue;
                    }
                }
                bd = d;
                best = a;
            }
            return best;
        }

        // ---- path-aware placement and safe release ------------------------------------------------
        /// <summary>Puts a released player on reachable ground and pushes them out of any geometry they overlap, else to the fallback.</summary>
        internal static void SafeRelease(PlayerControllerB p, Vector3 fallback)
        {
            if (p == null)
            {
                return;
            }
            try
            {
                Vector3 at = p.transform.position;
                // Snaps to the nearest navmesh point within 1.5 m of the current position; with
                // none in range the fallback is used as is.
                if (NavMesh.SamplePosition(at, out NavMeshHit nh, 1.5f, NavMesh.AllAreas))
                {
                    at = nh.position;           // on reachable ground
                }
                else
                {
                    at = fallback;
                }
                Put(p, at);

                // Without a CharacterController the overlap step is skipped and the navmesh
                // placement stands.
                CharacterController cc = p.thisController;
                if (cc == null)
                {
                    return;
                }
                int mask = LayerMask.GetMask("Room", "Colliders", "Default");
                // Up to three pushes, each re-measuring overlap after the previous move, since one
                // push can shove the player into another collider.
                for (int pass = 0; pass < 3; pass++)
                {
                    Vector3 push = Penetration(p, cc, mask);
                    if (push == Vector3.zero)
                    {
                        return;                 // clear
                    }
                    // A downward push is dropped so the player is never driven into the floor.
                    push.y = Mathf.Max(0f, push.y);   // only out / up
                    Put(p, p.transform.position + push);
                }
                // 0.0036 is 0.06 squared: if more than 6 cm of push remains after three passes,
                // the player goes to the fallback.
                if (Penetration(p, cc, mask).sqrMagnitude > 0.0036f)
                {
                    Put(p, fallback);   // safest reachable spot
                }
            }
            catch (System.Exception ex)
            {
                // On any exception the player stays wherever the last Put left them.
                Plugin.Log.LogWarning("[MobPack] safe release: " + ex.Message);
            }
        }

        private static Vector3 Penetration(PlayerControllerB p, CharacterController cc, int mask)
        {
            var center = p.transform.TransformPoint(cc.center);
            // A slightly shrunk radius keeps surfaces that only touch the controller from counting
            // as overlap.
            float r = cc.radius * 0.95f;
            // Half the distance between the capsule's two sphere centres; a height under twice the
            // radius collapses it to a sphere.
            float half = Mathf.Max(0f, cc.height * 0.5f - cc.radius);
            // Fills the shared 24-slot buffer, so at most 24 colliders are weighed per call.
            int n = Physics.OverlapCapsuleNonAlloc(center + Vector3.up * half, center - Vector3.up * half, r, buf, mask, QueryTriggerInteraction.Ignore);
            Vector3 total = Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                Collider c = buf[i];
                // Skips the player's own controller, colliders with a rigidbody and anything
                // parented under the player.
                if (c == null || c == cc || c.attachedRigidbody != null || c.transform.IsChildOf(p.transform))
                {
                    continue;
                }
                // Non-convex mesh colliders are left out of the push sum.
                if (c is MeshCollider mc && !mc.convex)
                {
                    continue;
                }
                // Overlaps of 6 cm or less are ignored; deeper ones add direction times depth, so
                // two walls combine into one diagonal push.
                if (Physics.ComputePenetration(cc, p.transform.position, p.transform.rotation, c, c.transform.position, c.transform.rotation, out Vector3 dir, out float dist) && dist > 0.06f)
                {
                    total += dir * dist;
                }
            }
            return total;
        }

        /// <summary>
        /// Reused by every Penetration call so overlap queries do not allocate.
        /// </summary>
        private static readonly Collider[] buf = new Collider[24];

        internal static void Put(PlayerControllerB p, Vector3 pos)
        {
            p.transform.position = pos;
            // Pushes the new position into the physics scene at once so the overlap queries that
            // follow see it.
            Physics.SyncTransforms();
        }

        /// <summary>The point dist metres along the walkable path from a to b (the navmesh corners), the path's end if it is shorter, or null if there is no path. Never a beeline through walls.</summary>
        internal static Vector3? AlongPath(Vector3 a, Vector3 b, float dist, out float pathLen)
        {
            pathLen = 0f;
            var path = new NavMeshPath();
            // Returns null when path calculation fails or yields fewer than two corners.
            if (!NavMesh.CalculatePath(a, b, NavMesh.AllAreas, path) || path.corners.Length < 2)
            {
                return null;
            }
            // pathLen is always the full path length, even when dist stops short of the end.
            for (int i = 1; i < path.corners.Length; i++)
            {
                pathLen += Vector3.Distance(path.corners[i - 1], path.corners[i]);
            }
            float rem = dist;
            for (int i = 1; i < path.corners.Length; i++)
            {
                float seg = Vector3.Distance(path.corners[i - 1], path.corners[i]);
                // Subtracts segment lengths until the remainder falls inside one: corners at 0, 4
                // and 10 m along a line with dist 6 give a point 2 m into the second segment.
                if (seg >= rem)
                {
                    // The 0.001 floor avoids division by zero on repeated corners; a negative dist
                    // returns the first corner because Lerp clamps.
                    return Vector3.Lerp(path.corners[i - 1], path.corners[i], rem / Mathf.Max(seg, 0.001f));
                }
                rem -= seg;
            }
            // A dist longer than the path returns the last corner.
            return path.corners[path.corners.Length - 1];
        }

        // ---- UI audio -----------------------------------------------------------------------------

        internal static void PlayUI(string clip, float vol)
        {
            // A missing clip, missing HUD audio or a playback error plays nothing; volume is
            // scaled by the plugin master volume.
            try
            {
                var c = MobAudio.Get(clip);
                if (c != null && HUDManager.Instance != null && HUDManager.Instance.UIAudio != null)
                {
                    HUDManager.Instance.UIAudio.PlayOneShot(c, vol * Plugin.MasterVolume);
                }
            }
            catch
            {
            }
        }
    }
}
