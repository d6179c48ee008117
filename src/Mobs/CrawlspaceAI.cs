/*
 * A networked indoor enemy hides in a wall or under a door, reaches for one player, grabs their
 * ankle, drags them and holds them while dealing damage. The server's DoAIInterval runs a
 * four-state machine: 0 hidden, 1 reaching, 2 striking and 3 gripping. It places the hand and
 * tells clients what happened through client RPCs. MobUpdate runs every frame on every client to
 * animate arm extension and finger curl from the current state. On the victim's own client it also
 * drives the drag, the damage ticks and the Jump-mash struggle. Register fills CrawlSettings once
 * from the config file before the enemy is built and added to spawning.
 */
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using MobPack.Core;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Random = UnityEngine.Random;

namespace MobPack.Mobs
{
    /// <summary>
    /// THE CRAWLSPACE (indoor): arms that reach out of walls and from under doors and grab your ankle,
    /// dragging you into a corner where it holds you. Mash Jump to struggle (or get a teammate to hit
    /// the hand).
    /// </summary>
    public class CrawlspaceAI : MobAI
    {
        /// <summary>
        /// Rig part indices are resolved once in OnMobStart and reused every frame for posing;
        /// iFing holds the four finger parts.
        /// </summary>
        int iArm, iFore, iHand, iThumb;
        int[] iFing;
        Transform grip, hitbox, scanT;
        /// <summary>
        /// Full arm length in metres; OnMobStart replaces it with the grip anchor's forward offset
        /// inside the model, with a floor of 1.
        /// </summary>
        float reachLen = 2.4f;
        /// <summary>
        /// stateT counts seconds in the current state on the server and is zeroed on each switch;
        /// cd is the server's wait before the next hunt; scratchCd spaces the scratching sounds on
        /// clients.
        /// </summary>
        float stateT, cd, scratchCd, struggleTip;
        /// <summary>
        /// dmgAcc carries fractional damage between ticks; holdT is the victim client's own clock
        /// since the grab and drives the drag curve.
        /// </summary>
        float dmgAcc, holdT;
        /// <summary>
        /// Id of the hunted player, -1 when none; other Crawlspace instances read it so two hands
        /// never pick the same player.
        /// </summary>
        int targetId = -1;
        float ext; // eased arm extension
        int lastState = -1;
        float swayT;
        int presses;
        /// <summary>
        /// grabStart is where the victim stood when grabbed and where they are put back on release;
        /// dragEnd is where the drag finishes.
        /// </summary>
        Vector3 grabStart, dragEnd;

        internal static void Register(ConfigFile cfg)
        {
            // When disabled, nothing is registered or added to spawning.
            bool on = cfg.Bind("Crawlspace", "Enabled", true, "Add Crawlspace (indoor): hands from the walls and under doors that grab your ankle and drag you.").Value;
            if (!on) return;
            int rarity = cfg.Bind("Crawlspace", "Rarity", 30, "Indoor spawn weight on each allowed moon. 0 = never spawns.").Value;
            string moons = cfg.Bind("Crawlspace", "Moons", "All", "Moons it spawns on: All, or comma-separated planet-name fragments. Prefix ! to exclude. Never the Company.").Value;
            int maxCount = Mathf.Max(1, cfg.Bind("Crawlspace", "MaxCount", 2, "Most Crawlspace hands at once.").Value);
            // Each tuning value is clamped into a fixed range before use, so a GrabRange of 10
            // becomes 4 and a DragSeconds of 0.1 becomes 0.3.
            CrawlSettings.GrabRange = Mathf.Clamp(cfg.Bind("Crawlspace", "GrabRange", 2.6f, "How far from the wall the hand can grab (metres).").Value, 1f, 4f);
            CrawlSettings.DragSeconds = Mathf.Clamp(cfg.Bind("Crawlspace", "DragSeconds", 2.0f, "Time to drag a grabbed player to the wall.").Value, 0.3f, 8f);
            CrawlSettings.DamagePerSecond = Mathf.Clamp(cfg.Bind("Crawlspace", "DamagePerSecond", 10f, "Damage per second while held. Player health is 100.").Value, 0f, 100f);
            CrawlSettings.MaxHold = Mathf.Clamp(cfg.Bind("Crawlspace", "MaxHoldSeconds", 7f, "It lets go by itself after this long (with the default damage a full-health player survives a hold).").Value, 1f, 60f);
            CrawlSettings.StrugglePresses = Mathf.Max(0, cfg.Bind("Crawlspace", "StrugglePresses", 14, "Presses of Jump to struggle free. 0 = struggling disabled (only a teammate can free you).").Value);
            CrawlSettings.Cooldown = Mathf.Clamp(cfg.Bind("Crawlspace", "Cooldown", 18f, "Seconds between grabs.").Value, 2f, 300f);
            CrawlSettings.UnderDoors = cfg.Bind("Crawlspace", "UnderDoors", true, "Also reach out from under doors.").Value;
            CrawlSettings.HP = Mathf.Max(1, cfg.Bind("Crawlspace", "HP", 3, "Hits to kill the hand (any hit frees a grabbed player).").Value);

            // speed and angular are zero because the hand never walks; the server moves it
            // straight to wall spots.
            var spec = new MobSpec
            {
                id = "Crawlspace",
                enemyName = "Crawlspace",
                model = "CrawlHand",
                keyword = "crawlspace",
                outside = false,
                hp = CrawlSettings.HP,
                maxCount = maxCount,
                power = 1f,
                agentRadius = 0.2f,
                agentHeight = 0.5f,
                speed = 0f,
                angular = 0f,
                accel = 8f,
                hitCenter = Vector3.zero,
                hitSize = new Vector3(0.7f, 0.6f, 0.7f),
                scanPos = Vector3.zero,
                scanHeader = "Crawlspace",
                scanSub = "Hit it to let go!",
                audioMax = 25f,
                voiceMax = 20f,
                bestiary =
                    "CRAWLSPACE\n\nSigurd's danger level: 45%\n\nScientific name: Manus parietalis\n\n" +
                    "Something lives inside the walls of the facilities. We have only ever seen its hands: " +
                    "pale, with fingers far too long.\n\nYou will hear it first - scratching, very close, " +
                    "low down. Move away from the wall. If it gets your ankle it will drag you into the " +
                    "corner and hold you there. Struggle (mash jump), or have a teammate hit the hand."
            };
            MobFactory.Build<CrawlspaceAI>(spec, out var type, out var node, out var kw);
            LethalLib.Modules.Enemies.RegisterEnemy(type, rarity, LethalLib.Modules.Levels.LevelTypes.None, LethalLib.Modules.Enemies.SpawnType.Default, node, kw);
            // The spawn entry clamps rarity at 0, so a negative weight acts like 0 there.
            MobSpawns.Entries.Add(new MobSpawns.Entry { type = type, rarity = Mathf.Max(0, rarity), moons = moons, outside = false });
            Plugin.Log.LogInfo($"Crawlspace registered (weight {rarity}, moons '{moons}', grab {CrawlSettings.GrabRange}m, struggle {CrawlSettings.StrugglePresses}).");
        }

        protected override void OnMobStart()
        {
            iArm = rig.PartIndex("Arm"); iFore = rig.PartIndex("Fore"); iHand = rig.PartIndex("Hand"); iThumb = rig.PartIndex("Thumb");
            iFing = Enumerable.Range(0, 4).Select(i => rig.PartIndex("Finger" + i)).ToArray();
            grip = rig.Anchor("Grip");
            hitbox = transform.Find("Hitbox");
            scanT = scan != null ? scan.transform : null;
            // A grip at local z 2.0 gives a reachLen of 2.0; a grip at 0.6 gives 1.
            if (grip != null) reachLen = Mathf.Max(1f, rig.model.InverseTransformPoint(grip.position).z);
            enemyHP = CrawlSettings.HP;
            // The first hunt is delayed a random 4 to 10 seconds, so hands spawned at the same
            // moment start at different times.
            cd = Random.Range(4f, 10f);
            DetachAgent();
            rig.SetVisible(false);
        }

        // ------------------------------------------------------------------ BRAIN (server)

        public override void DoAIInterval()
        {
            base.DoAIInterval();
            DetachAgent();
            // Nothing runs once the hand is dead, being removed, or every player is dead; the
            // cooldown and the state clock pause too.
            if (isEnemyDead || removing || StartOfRound.Instance.allPlayersDead) return;
            float dt = AIIntervalTime;
            stateT += dt;
            if (cd > 0f) cd -= dt;

            int s = currentBehaviourStateIndex;
            var victimP = Horror.ById(targetId);

            if (s == 0) // HIDDEN: pick a wall point near a player
            {
                if (cd > 0f) return;
                // Only players inside the factory within 200 m count, and a player already
                // targeted by another Crawlspace is skipped; with none left the hand retries in 3
                // seconds.
                var p = Horror.Nearest(transform.position, 200f, x => x.isInsideFactory
                    && !MobCleanup.Mobs.OfType<CrawlspaceAI>().Any(o => o != this && o.targetId == Horror.IdOf(x)));
                if (p == null) { cd = 3f; return; }
                // With a spot found, the server moves the hand, sends the same placement to
                // clients and starts reaching; with no spot it retries after 2 seconds.
                if (FindSpot(p, out var spot, out var yaw))
                {
                    targetId = Horror.IdOf(p);
                    transform.position = spot;
                    transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                    MoveClientRpc(spot, yaw, targetId);
                    SwitchToBehaviourState(1);
                    stateT = 0f;
                }
                else cd = 2f;
            }
            else if (s == 1) // REACH: arm extends; grab when the player gets close
            {
                if (victimP == null || !Horror.Alive(victimP) || !victimP.isInsideFactory) { ResetHand(4f); return; }
                float d = FlatDist(victimP.transform.position, transform.position);
                // A grab needs all of these: at least 2.5 s of reaching, a horizontal distance
                // under GrabRange + 0.3 (2.9 m by default), less than 1.3 m height difference, and
                // a player who is neither held by another enemy nor in a special interaction.
                if (stateT > 2.5f && d < CrawlSettings.GrabRange + 0.3f
                    && Mathf.Abs(victimP.transform.position.y - transform.position.y) < 1.3f
                    && victimP.inAnimationWithEnemy == null && !victimP.inSpecialInteractAnimation)
                {
                    SwitchToBehaviourState(2);
                    stateT = 0f;
                    ReachClientRpc();
                }
                else if (stateT > 12f || d > 14f) ResetHand(5f);
            }
            else if (s == 2) // strike
            {
                // The first 0.35 s lets the arm shoot out before the hit is judged.
                if (stateT < 0.35f) return;
                // The margin widens to GrabRange + 0.5 here, but a player already held elsewhere
                // makes it a miss with a 6 s cooldown.
                if (victimP != null && Horror.Alive(victimP)
                    && FlatDist(victimP.transform.position, transform.position) < CrawlSettings.GrabRange + 0.5f
                    && victimP.inAnimationWithEnemy == null)
                {
                    SwitchToBehaviourState(3);
                    stateT = 0f;
                    GrabClientRpc(targetId, victimP.transform.position);
                }
                else
                {
                    MissClientRpc();
                    ResetHand(6f);
                }
            }
            else if (s == 3) // GRIP: the victim is locked; release on timer, on death, or at distance
            {
                // The limit uses the server's stateT, so the default hold ends after 7 + 2 = 9
                // seconds; the distance check is full 3D, so a victim more than 6 m away in any
                // direction also ends the grip.
                if (victimP == null || !Horror.Alive(victimP) || stateT > CrawlSettings.MaxHold + CrawlSettings.DragSeconds
                    || Vector3.Distance(victimP.transform.position, transform.position) > 6f)
                {
                    ReleaseClientRpc();
                    ResetHand(CrawlSettings.Cooldown);
                }
            }
        }

        /// <summary>
        /// Every path back to hidden goes through here, so the target is cleared and clients hide
        /// the hand and free any victim as the cooldown starts.
        /// </summary>
        void ResetHand(float cooldown)
        {
            cd = cooldown;
            targetId = -1;
            SwitchToBehaviourState(0);
            stateT = 0f;
            HideClientRpc();
        }

        /// <summary>
        /// Horizontal distance only; the heights are zeroed on local copies.
        /// </summary>
        static float FlatDist(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }

        /// Finds a factory wall point near the player: a wall that separates interior, facing the player.
        /// Occasionally a door instead (door under reach).
        bool FindSpot(PlayerControllerB p, out Vector3 spot, out float yaw)
        {
            spot = default;
            yaw = 0f;
            var from = p.transform.position + Vector3.up * 0.2f;

            // With UnderDoors on, 40% of searches first try the nearest door lock within 7 m and
            // fall through to the wall search if that fails.
            if (CrawlSettings.UnderDoors && Random.value < 0.4f)
            {
                var door = Object.FindObjectsOfType<DoorLock>().Where(dl => dl != null && Vector3.Distance(dl.transform.position, p.transform.position) < 7f)
                    .OrderBy(dl => Vector3.Distance(dl.transform.position, p.transform.position)).FirstOrDefault();
                // The floor under the door is found by casting 3 m down from 1 m above the door
                // position.
                if (door != null && Physics.Raycast(door.transform.position + Vector3.up * 1f, Vector3.down, out var hit, 3f, Horror.SightMask, QueryTriggerInteraction.Ignore))
                {
                    Vector3 back = p.transform.position - door.transform.position; back.y = 0f;
                    // The player must be more than 0.5 m from the door horizontally (0.25 is 0.5
                    // squared) so the facing direction is defined; the hand then faces along
                    // door-to-player.
                    if (back.sqrMagnitude > 0.25f)
                    {
                        spot = new Vector3(door.transform.position.x, hit.point.y + 0.06f, door.transform.position.z);
                        yaw = Quaternion.LookRotation(back).eulerAngles.y;
                        return true;
                    }
                }
            }

            // Sixteen rays 22.5° apart cover the full circle; the random start changes which hit
            // wins, e.g. start 5 tries 112.5° first.
            int start = Random.Range(0, 16);
            for (int a = 0; a < 16; a++)
            {
                Vector3 dir = Quaternion.Euler(0f, (start + a) * 22.5f, 0f) * Vector3.forward;
                if (!Physics.Raycast(from, dir, out var wall, 4f, Horror.SightMask, QueryTriggerInteraction.Ignore)) continue;
                // Walls nearer than 1.2 m are skipped, and hits whose normal is more than 0.3
                // vertical are floors, ceilings or steep slopes rather than walls.
                if (wall.distance < 1.2f || Mathf.Abs(wall.normal.y) > 0.3f) continue;
                // the wall counts only if there is floor just in front of it
                Vector3 n = wall.normal; n.y = 0f; n.Normalize();
                // It looks 0.3 m out from the wall, casting 2 m down from 0.5 m up.
                if (Physics.Raycast(wall.point + n * 0.3f + Vector3.up * 0.5f, Vector3.down, out var floor, 2f, Horror.SightMask, QueryTriggerInteraction.Ignore))
                {
                    // The spot sits 0.12 m above that floor and 0.02 m out from the wall surface,
                    // facing along the wall normal into the room.
                    spot = new Vector3(wall.point.x, floor.point.y + 0.12f, wall.point.z) + n * 0.02f;
                    yaw = Quaternion.LookRotation(n).eulerAngles.y;
                    return true;
                }
            }
            return false;
        }

        // ------------------------------------------------------------------ RPCs

        [ClientRpc]
        void MoveClientRpc(Vector3 at, float yaw, int target)
        {
            // Every client applies the server's placement directly and resets extension to 0, so
            // the arm grows out from the wall again; serverPosition and targetYRotation are set to
            // the same placement.
            transform.position = at;
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            serverPosition = at;
            targetYRotation = yaw;
            targetId = target;
            ext = 0f;
            scratchCd = 0f;
            rig.SetVisible(true);
        }

        [ClientRpc]
        void ReachClientRpc()
        {
            Play("crawl_knock", 0.9f);
        }

        [ClientRpc]
        void MissClientRpc()
        {
            Play("crawl_scratch0", 0.8f, 1.3f);
        }

        [ClientRpc]
        void HideClientRpc()
        {
            rig.SetVisible(false);
            // Hiding also frees a victim still held on this client.
            if (victim != null) FreeVictimLocal();
        }

        [ClientRpc]
        void GrabClientRpc(int id, Vector3 startPos)
        {
            var p = Horror.ById(id);
            // If the player id resolves to nothing, this client's grab state is left untouched.
            if (p == null) return;
            targetId = id;
            grabStart = startPos;
            holdT = 0f;
            presses = 0;
            dmgAcc = 0f;
            struggleTip = 0f;
            Play("crawl_grab", 1.3f);
            Play("crawl_drag", 1.0f, 1f, true);
            LockVictim(p);
            // the drag target: just in front of the hand, on the NavMesh
            Vector3 end = transform.position + transform.forward * 0.55f;
            end.y = startPos.y;
            dragEnd = end;
            // The NavMesh raycast from the victim's spot stops the drag at the first NavMesh edge
            // on the way; if the path is clear, end is snapped to the NavMesh within 0.8 m; with
            // no NavMesh nearby the victim is held at startPos.
            if (NavMesh.SamplePosition(startPos, out var nm, 1.5f, NavMesh.AllAreas))
            {
                if (NavMesh.Raycast(nm.position, end, out var rh, NavMesh.AllAreas)) dragEnd = rh.position;
                else if (NavMesh.SamplePosition(end, out var dest, 0.8f, NavMesh.AllAreas)) dragEnd = dest.position;
                else dragEnd = startPos;
            }
            else dragEnd = startPos;
            // Only the grabbed player's client shakes and shows the tip; the tip drops the
            // struggle hint when StrugglePresses is 0, and a failure while showing it is ignored.
            if (IsLocal(p))
            {
                Shake(transform.position, 5f, 5f);
                try { HUDManager.Instance.DisplayTip("Something has your ankle!", CrawlSettings.StrugglePresses > 0 ? "Mash [Jump] to struggle free, or get a teammate to hit it." : "Get a teammate to hit it!", true, false, "LC_Tip1"); } catch { }
            }
        }

        [ServerRpc(RequireOwnership = false)]
        void StruggleFreeServerRpc()
        {
            // This is checked on the server, so a struggle press arriving after a release or a
            // teammate's hit does nothing.
            if (currentBehaviourStateIndex != 3) return;
            ReleaseClientRpc();
            ResetHand(CrawlSettings.Cooldown);
        }

        [ClientRpc]
        void ReleaseClientRpc()
        {
            Play("crawl_release", 1.1f, Random.Range(0.95f, 1.1f), true);
            var v = victim;
            // Only the victim's own client moves them, back to where the grab began.
            if (v != null && IsLocal(v)) Horror.SafeRelease(v, grabStart);
            FreeVictimLocal();
            rig.SetVisible(false);
        }

        protected override void OnVictimFreed(PlayerControllerB p)
        {
            // Movement input is handed back to the local player once they are freed.
            if (IsLocal(p)) p.disableMoveInput = false;
        }

        // ------------------------------------------------------------------ DAMAGE / DEATH

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead) return;
            // The sound plays on any peer that runs this, but only the owner changes HP and
            // decides on release.
            Play("crawl_release", 0.8f, 1.3f, true);
            if (!IsOwner) return;
            // force is subtracted directly, so one force-3 hit kills a hand with the default 3 HP.
            enemyHP -= force;
            // Any hit while gripping frees the victim and restarts the full cooldown, even if the
            // hand survives.
            if (currentBehaviourStateIndex == 3) { ReleaseClientRpc(); ResetHand(CrawlSettings.Cooldown); }
            if (enemyHP <= 0) KillEnemyOnOwnerClient();
        }

        public override void KillEnemy(bool destroy = false)
        {
            // The victim's client puts them back at grabStart before the base kill runs.
            if (victim != null && IsLocal(victim)) Horror.SafeRelease(victim, grabStart);
            base.KillEnemy(destroy);
            Play("crawl_release", 1.2f, 0.7f, true);
            rig.SetVisible(false);
            if (scan) scan.subText = "Dead.";
        }

        // ------------------------------------------------------------------ PER-FRAME (everyone)

        protected override void MobUpdate(float dt)
        {
            if (isEnemyDead) return;
            int s = currentBehaviourStateIndex;
            if (s != lastState) { lastState = s; }

            // wall scratching while reaching
            if (s == 1)
            {
                // Scratch sounds play at random gaps of 1.6 to 3.2 s, and only while reaching.
                scratchCd -= dt;
                if (scratchCd <= 0f) { scratchCd = Random.Range(1.6f, 3.2f); Play("crawl_scratch" + Random.Range(0, 3), 1f, Random.Range(0.85f, 1.1f)); }
            }

            // arm extension + bones
            float targetExt = s == 2 || s == 3 ? reachLen : (s == 1 ? 0.35f : 0f);
            // Target extension is the full reachLen while striking or gripping, a 0.35 m peek
            // while reaching, and 0 when hidden; toward defaults to straight ahead.
            Vector3 toward = Vector3.forward * reachLen;
            // While gripping, the held victim is tracked; while striking, before anyone is held,
            // the target id is used instead.
            var v = victim ?? (s == 2 ? Horror.ById(targetId) : null);
            if (v != null && s >= 2)
            {
                var d = v.transform.position + Vector3.up * 0.15f;
                toward = transform.InverseTransformPoint(d);
                var flat = new Vector3(toward.x, 0f, toward.z);
                // Extension follows the horizontal distance to a point 0.15 m above the player's
                // feet, kept between 0.3 and reachLen; a player 1.5 m away gives 1.5.
                targetExt = Mathf.Clamp(flat.magnitude, 0.3f, reachLen);
            }
            // Easing runs at 14 m/s on a strike, so the default 2.4 m reach takes about 0.17 s;
            // otherwise it runs at 3 m/s.
            ext = Mathf.MoveTowards(ext, targetExt, dt * (s == 2 ? 14f : 3f));
            // extending along the found direction: parent rotation only (yaw toward the target), part offsets give length
            float yaw = Mathf.Clamp(Mathf.Atan2(toward.x, Mathf.Max(0.05f, toward.z)) * Mathf.Rad2Deg, -70f, 70f);
            // Local z is floored at 0.05 and the angle clamped to ±70°; a target at local (1,0,1)
            // gives 45°, and one straight to the side gives about 87°, which is clamped to 70.
            rig.model.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // The model is pushed back along its own yaw by reachLen minus ext, so at ext 0 the
            // whole arm sits inside the wall and at full extension it rests at the origin.
            rig.model.localPosition = rig.model.localRotation * new Vector3(0f, 0f, ext - reachLen);

            swayT += dt;
            // Fingers clench at 65° in the grip, twitch quickly between 0° and 50° while reaching,
            // and sway gently otherwise; adding i to the phase puts each finger out of step.
            float curl = s == 3 ? 65f : (s == 1 ? 25f + Mathf.Sin(swayT * 9f) * 25f : 10f + Mathf.Sin(swayT * 3f) * 6f);
            for (int i = 0; i < iFing.Length; i++) rig.Pose(iFing[i], new Vector3(curl + Mathf.Sin(swayT * 7f + i) * (s == 1 ? 15f : 3f), 0f, 0f));
            rig.Pose(iThumb, new Vector3(0f, s == 3 ? 55f : 15f, 0f));
            rig.Pose(iArm, new Vector3(Mathf.Sin(swayT * 1.3f) * 2f, 0f, 0f));
            rig.Pose(iFore, new Vector3(Mathf.Sin(swayT * 1.7f) * 3f, 0f, 0f));
            rig.Pose(iHand, new Vector3(s == 1 ? -15f : -5f, 0f, 0f));

            // The hitbox and scan node follow the grip every frame, so hits and scans land on the
            // visible hand.
            if (hitbox && grip) hitbox.position = grip.position;
            if (scanT && grip) scanT.position = grip.position + Vector3.up * 0.3f;

            // gripping (victim's client): victim is dragged toward the wall, damage ticks, struggle
            if (s == 3 && victim != null && IsLocal(victim))
            {
                holdT += dt;
                float f = Mathf.Clamp01(holdT / CrawlSettings.DragSeconds);
                // Smoothstep eases the drag; with DragSeconds 2, holdT 0.5 gives f 0.25, which
                // becomes 0.156, and holdT 1 gives 0.5.
                f = f * f * (3f - 2f * f);
                PutLocal(victim, Vector3.Lerp(grabStart, dragEnd, f));
                // Damage builds up and is applied in whole chunks of at least 5; at 10 per second
                // that is 5 HP about every 0.5 s, with the fraction carried over, and a rate of 0
                // never hurts.
                dmgAcc += CrawlSettings.DamagePerSecond * dt;
                if (dmgAcc >= 5f)
                {
                    int amt = (int)dmgAcc; dmgAcc -= amt;
                    HurtLocal(victim, amt, true, CauseOfDeath.Crushing);
                }
                if (CrawlSettings.StrugglePresses > 0)
                {
                    bool pressed = false;
                    try
                    {
                        // The game's Jump binding is used when it can be found, with the keyboard
                        // space key as the fallback; any exception leaves pressed false.
                        var act = IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.playerInput != null ? IngamePlayerSettings.Instance.playerInput.actions.FindAction("Jump", false) : null;
                        pressed = act != null ? act.WasPressedThisFrame() : Keyboard.current != null && Keyboard.current.spaceKey.wasPressedThisFrame;
                    }
                    catch { }
                    if (pressed)
                    {
                        presses++;
                        Shake(transform.position, 0f, 5f);
                        // Equality sends the server request once, on exactly the configured press;
                        // later presses send nothing more.
                        if (presses == CrawlSettings.StrugglePresses) StruggleFreeServerRpc();
                    }
                }
            }
        }
    }
}
