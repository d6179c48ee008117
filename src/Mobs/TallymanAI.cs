/*
 * Defines an indoor enemy that attaches to one player inside the facility, follows behind them and
 * now and then reads out the value of the scrap they carry. Late in the day it turns hostile when
 * ship plus carried scrap falls short of what is still owed on the quota, and it also turns
 * hostile for a while after being hit. Register reads and clamps config into TallymanSettings,
 * which the AI reads while running, and queues the enemy for per-moon spawning. On the owner,
 * DoAIInterval re-takes the verdict, picks and follows a target and triggers counts, and
 * ClientRpcs carry speech, verdicts and target changes to every client. A coroutine plays speech
 * as a sequence of clip keys, and MobUpdate poses the primitive rig every frame from movement, tap
 * and swing timers and a blended hostility weight.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using LethalLib.Modules;
using MobPack.Core;
using Unity.Netcode;
using UnityEngine;

namespace MobPack.Mobs
{
    /// <summary>Config plus tunables the shared code/replication reads. Everything
    /// is clamped at registration; config sanitises nothing by itself.</summary>
    internal static class TallymanSettings
    {
        /// <summary>In-game clock hour (24h) from which he checks the quota and may attack.</summary>
        public static float HostileHour = 16f;
        /// <summary>Count scrap players are carrying toward the quota, not just the ship.</summary>
        public static bool IncludeCarried = true;
        /// <summary>
        /// Health removed per hit in OnCollideWithPlayer; Register floors it at 0, so a negative
        /// config value becomes a hit that does no damage.
        /// </summary>
        public static int Damage = 20;
        /// <summary>Seconds between his hits.</summary>
        public static float AttackCooldown = 1.2f;
        /// <summary>Calm following.</summary>
        public static float FollowSpeed = 3.2f;
        /// <summary>Walking speed while hostile. Player walk is ~4.6 m/s.</summary>
        public static float ChaseSpeed = 5.6f;
        /// <summary>How close he follows.</summary>
        public static float FollowDistance = 3.2f;
        /// <summary>Seconds between counts.</summary>
        public static float CountInterval = 9f;
        /// <summary>Shovel hits to kill. He is otherwise unremarkable.</summary>
        public static int HP = 8;
        /// <summary>Seconds he stays hostile after being hit (also re-checks the quota).</summary>
        public static float AngrySeconds = 15f;
        /// <summary>
        /// Multiplier for clips whose key starts with "tv_" in SpeakRoutine, clamped to 0..2; other
        /// clips play at a fixed 0.7.
        /// </summary>
        public static float VoiceVolume = 1f;
    }

    /// <summary>The Tallyman: a thin clerk with a clipboard. Attaches to one employee,
    /// follows a few steps behind, and counts the value of their scrap aloud, ticking it
    /// off on the clipboard. Late in the day, if what the crew has collected doesn't cover
    /// what's still owed on the quota, he schedules an "audit" and tries to collect that
    /// instead.
    /// <br/>
    /// There is no mesh: the rig's primitive parts are posed from here.
    /// </summary>
    public class TallymanAI : MobAI
    {
        /// <summary>
        /// The behaviour states DoAIInterval switches between.
        /// </summary>
        const int calmState = 0, hostileState = 1;

        #region Config

        /// <summary>
        /// Reads every Tallyman key, clamps it into TallymanSettings and builds and registers the
        /// enemy. The settings are static, so the last values read here apply to every Tallyman
        /// spawned afterwards.
        /// </summary>
        internal static void Register(ConfigFile cfg)
        {
            bool en = cfg.Bind("Tallyman", "Enabled", true,
                "Add the Tallyman (indoor): a clerk who follows you, counts your scrap aloud, " +
                "and attacks late in the day if the crew is under quota.").Value;
            // When disabled, it returns before any other key is bound, so nothing is registered
            // and no spawn entry is added.
            if (!en) return;

            int rarity   = cfg.Bind("Tallyman", "Rarity", 25,
                "Indoor spawn weight on each allowed moon. Higher = more common. 0 = never spawns.").Value;
            string moons = cfg.Bind("Tallyman", "Moons", "All",
                "Moons it spawns on: All, or comma-separated planet-name fragments. Prefix ! to exclude. Always indoors.").Value;
            // Floored at 1, so a config value of 0 or less still allows one Tallyman alive at a
            // time.
            int maxCount = Mathf.Max(1, cfg.Bind("Tallyman", "MaxCount", 1,
                "Most Tallymen alive at once.").Value);

            // ParseHour accepts several formats; an unparsable string falls back to 16, which is 4
            // PM.
            TallymanSettings.HostileHour = ParseHour(cfg.Bind("Tallyman", "HostileTime", "16:00",
                "In-game time (24h HH:MM, 16:00 = 4 PM) from which he checks the quota and attacks if the crew is short.").Value, 16f);
            TallymanSettings.IncludeCarried = cfg.Bind("Tallyman", "IncludeCarriedScrap", true,
                "Count scrap players are carrying (not just scrap in the ship) as collected.").Value;
            TallymanSettings.Damage         = Mathf.Max(0, cfg.Bind("Tallyman", "Damage", 20,
                "Damage per hit while hostile. Player health is 100.").Value);
            TallymanSettings.AttackCooldown = Mathf.Clamp(cfg.Bind("Tallyman", "AttackCooldown", 1.2f,
                "Seconds between his hits.").Value, 0.3f, 10f);
            TallymanSettings.FollowSpeed    = Mathf.Clamp(cfg.Bind("Tallyman", "FollowSpeed", 3.2f,
                "Walking speed while following and counting (player walk is ~4.6).").Value, 0.5f, 12f);
            TallymanSettings.ChaseSpeed     = Mathf.Clamp(cfg.Bind("Tallyman", "ChaseSpeed", 5.6f,
                "Speed while hostile.").Value, 0.5f, 15f);
            TallymanSettings.FollowDistance = Mathf.Clamp(cfg.Bind("Tallyman", "FollowDistance", 3.2f,
                "How close he follows (metres).").Value, 1.5f, 15f);
            TallymanSettings.CountInterval  = Mathf.Clamp(cfg.Bind("Tallyman", "CountInterval", 9f,
                "Seconds between counts.").Value, 3f, 120f);
            TallymanSettings.HP             = Mathf.Max(1, cfg.Bind("Tallyman", "HP", 8,
                "Shovel hits to kill him.").Value);
            TallymanSettings.AngrySeconds   = Mathf.Clamp(cfg.Bind("Tallyman", "HitAngerSeconds", 15f,
                "Seconds he stays hostile after being hit, whatever the quota. 0 = hits never anger him.").Value, 0f, 600f);
            TallymanSettings.VoiceVolume    = Mathf.Clamp(cfg.Bind("Tallyman", "VoiceVolume", 1f,
                "Volume of his counting voice.").Value, 0f, 2f);

            // Build returns the enemy type, bestiary node and keyword through its out parameters,
            // and the registration call below needs all three.
            MobFactory.Build<TallymanAI>(new MobSpec
            {
                id             = "Tallyman",
                enemyName      = "Tallyman",
                model          = "Tallyman",
                keyword        = "tallyman",
                outside        = false,
                hp             = TallymanSettings.HP,
                maxCount       = maxCount,
                power          = 2f,
                agentRadius    = 0.4f,
                agentHeight    = 2.3f,
                speed          = TallymanSettings.FollowSpeed,
                angular        = 400f,
                accel          = 14f,
                hitCenter      = new Vector3(0, 1.2f, 0),
                hitSize        = new Vector3(0.7f, 2.3f, 0.7f),
                scanPos        = new Vector3(0, 1.9f, 0),
                scanHeader     = "Tallyman",
                scanSub        = "Counting...",
                audioMax       = 30f,
                voiceMax       = 26f,
                bestiary       = "TALLYMAN\n\nSigurd's danger level: 40% (60% if you're short)\n\nScientific name: Computator sequax\n\nA very tall, very thin clerk in a vest and green eyeshade. It attaches itself to one employee, follows a few steps behind, and counts the value of everything they carry, out loud, ticking it off on its clipboard.\n\nIt is harmless as long as the numbers add up. Late in the day it checks the crew's books: if the scrap you've collected doesn't cover what's still owed on the quota, it stops counting and starts collecting. Bring scrap back to the ship and it calms down. Hitting it is considered a serious accounting irregularity.",
            }, out EnemyType enemy, out var node, out var keyword);

            // Registered without level weights; MobSpawns applies the per-moon weighting.
            Enemies.RegisterEnemy(enemy, rarity, Levels.LevelTypes.None,
                Enemies.SpawnType.Default, node, keyword);

            // The spawn entry gets the rarity floored at 0, while RegisterEnemy above receives the
            // raw config value.
            MobSpawns.Entries.Add(new MobSpawns.Entry
            {
                type    = enemy,
                rarity  = Mathf.Max(0, rarity),
                moons   = moons,
                outside = false,
            });

            Plugin.Log.LogInfo($"Tallyman registered (weight {rarity}, moons '{moons}', hostile from {TallymanSettings.HostileHour:F2}h if under quota, dmg {TallymanSettings.Damage}).");
        }

        /// <summary>"16:00", "4pm", "4 PM" or a bare "16" -> 16.</summary>
        internal static float ParseHour(string s, float fallback)
        {
            // Empty or blank input returns the fallback. For example, "4:30 pm" is trimmed and
            // lower-cased, loses its "pm", splits into 4 and 30, gives 4.5 and then 16.5.
            if (string.IsNullOrWhiteSpace(s)) return fallback;
            s = s.Trim().ToLowerInvariant();
            bool pm = s.EndsWith("pm");
            bool am = s.EndsWith("am");
            // The suffix is removed before parsing, so "4 pm" and "4pm" both reduce to "4".
            if (pm || am) s = s.Substring(0, s.Length - 2).Trim();

            float h;
            // "HH:MM" is parsed as whole numbers, with minutes turned into a fraction of an hour,
            // so "16:45" gives 16.75. Any other form, such as "16" or "16.5", is parsed as an
            // invariant-culture float.
            var parts = s.Split(':');
            if (parts.Length == 2 && int.TryParse(parts[0], out int hh) && int.TryParse(parts[1], out int mm))
                h = hh + mm / 60f;
            else if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out h))
                return fallback;

            // "4pm" is 16:00; "12 am" is 0:00.
            if (pm && h < 12f) h += 12f;
            // "12 pm" stays at 12 because the pm rule only adds to hours below 12; "12 am" becomes
            // 0.
            if (am && h >= 12f) h -= 12f;
            // The result is clamped to 0..24, so "30" becomes 24.
            return Mathf.Clamp(h, 0f, 24f);
        }
        #endregion

        #region Rig
        /// <summary>
        /// Rig part indices stay at -1 until OnMobStart looks each one up by name.
        /// </summary>
        int iHips = -1, iTorso = -1, iHead = -1;
        int iArmL = -1, iArmR = -1, iArmLLow = -1, iArmRLow = -1;
        int iLegL = -1, iLegR = -1, iLegLLow = -1, iLegRLow = -1;
        int iClip = -1;

        /// <summary>
        /// walkPhase drives the stride sine; walkAmt is a 0..1 weight that fades the walk cycle in
        /// when he moves and out when he stands.
        /// </summary>
        float walkPhase, walkAmt;
        float hostileW;     // 0 calm .. 1 hostile
        /// <summary>
        /// tapT and swingT are animation clocks: -1 means idle, and setting either to 0 starts a
        /// pulse that MobUpdate advances and then resets to -1.
        /// </summary>
        float tapT = -1f;
        float swingT = -1f;
        /// <summary>
        /// Sign of the last stride, so that MobUpdate plays one step sound each time the stride
        /// changes sign.
        /// </summary>
        float stepSide;
        /// <summary>
        /// Starts at 4, so the first count can come about four seconds after he begins following,
        /// instead of waiting a full CountInterval.
        /// </summary>
        float countTimer = 4f;
        float attackCd;
        /// <summary>
        /// Starts 10 seconds in the past so that the first AI interval takes a verdict at once,
        /// without waiting the five-second gap.
        /// </summary>
        float lastEval = -10f;
        /// <summary>
        /// Time left before the next hostile taunt; it counts down by AIIntervalTime while he is
        /// hostile.
        /// </summary>
        float verdictTimer;
        float angryUntil = -1f;   // hit by the crew: hostile until this time, whatever the quota
        float nodeTimer;
        Vector3 lastPos;
        /// <summary>
        /// Client id of the player whose camera the head turns toward, or -1 for none. It is set on
        /// every client by TargetClientRpc and CountClientRpc.
        /// </summary>
        int lookAt = -1;
        /// <summary>
        /// lastUnder is the previous verdict's quota result; evalDone becomes true after the first
        /// verdict and gates the satisfied announcement and the early warning in counts.
        /// </summary>
        bool lastUnder;
        bool evalDone;
        Coroutine speaking;

        // Figures from the last quota evaluation, for the log.
        int lastShip, lastCarried, lastOwed;
        #endregion

        /// <summary>
        /// Runs at start on every instance. It resolves the rig parts by name, sets health from
        /// config and seeds lastPos so that the first MobUpdate frame measures no jump in speed.
        /// </summary>
        protected override void OnMobStart()
        {
            iHips = rig.PartIndex("Hips");
            iTorso = rig.PartIndex("Torso");
            iHead = rig.PartIndex("Head");
            iArmL = rig.PartIndex("ArmL"); iArmR = rig.PartIndex("ArmR");
            iArmLLow = rig.PartIndex("ArmLLower"); iArmRLow = rig.PartIndex("ArmRLower");
            iLegL = rig.PartIndex("LegL"); iLegR = rig.PartIndex("LegR");
            iLegLLow = rig.PartIndex("LegLLower"); iLegRLow = rig.PartIndex("LegRLower");
            iClip = rig.PartIndex("Clipboard");
            enemyHP = TallymanSettings.HP;
            lastPos = transform.position;
            if (agent) agent.speed = TallymanSettings.FollowSpeed;
        }

        #region Brain (owner only)

        /// <summary>
        /// Sum of the scrap values in the player's slots, leaving out null slots, items without
        /// properties, non-scrap items and items flagged isInShipRoom. A null player or slot array
        /// gives 0.
        /// </summary>
        static int CarriedValue(PlayerControllerB p)
        {
            if (p == null || p.ItemSlots == null) return 0;
            return p.ItemSlots.Where(i => i != null && i.itemProperties != null
                                          && i.itemProperties.isScrap && !i.isInShipRoom).Sum(i => i.scrapValue);
        }

        /// <summary>
        /// Counts scrap items in the slots whatever their isInShipRoom flag. The caller caps the
        /// result at 4, and each counted item becomes one clipboard tick.
        /// </summary>
        static int CarriedCount(PlayerControllerB p)
        {
            if (p == null || p.ItemSlots == null) return 0;
            return p.ItemSlots.Count(i => i != null && i.itemProperties != null && i.itemProperties.isScrap);
        }

        /// <summary>
        /// Returns true when collected scrap can't cover what is still owed, and stores the three
        /// figures for the log. For example, a quota of 300 with 100 fulfilled gives 200 owed, and
        /// ship 120 plus carried 50 is 170, so he is under. When the quota is met, owed is 0 and
        /// the result is false.
        /// </summary>
        bool EvaluateUnder()
        {
            var sor = StartOfRound.Instance;
            var tod = TimeOfDay.Instance;
            if (sor == null || tod == null) return false;

            int ship = 0;
            // If the ship total throws, ship counts as 0, which makes a short verdict more likely,
            // not less.
            try { ship = sor.GetValueOfAllScrap(true, false); } catch { /* nothing loaded */ }
            int carried = TallymanSettings.IncludeCarried
                ? sor.allPlayerScripts.Where(Alive).Sum(CarriedValue) : 0;

            int owed = Mathf.Max(0, tod.profitQuota - tod.quotaFulfilled);
            lastShip = ship; lastCarried = carried; lastOwed = owed;
            return ship + carried < owed;
        }

        /// <summary>
        /// Owner-side brain, run once per AI interval. It re-takes the verdict on its own
        /// five-second clock, then keeps or replaces the target, and then either wanders between
        /// nodes, chases while hostile, or follows, stops and counts while calm.
        /// </summary>
        public override void DoAIInterval()
        {
            base.DoAIInterval();
            // Nothing runs once he is dead, being removed, or every player is dead.
            if (isEnemyDead || removing || StartOfRound.Instance.allPlayersDead) return;
            // While stunned he is held in place by a speed of 0, and the verdict and targeting
            // wait until the stun ends.
            if (stunNormalizedTimer > 0f) { if (agent) agent.speed = 0f; return; }

            // The verdict is the whole point, so it is re-taken on its own schedule
            // rather than with the target. Passive until the late hour; hostile from then
            // while the quota is short; and hostile immediately if you hit him.
            if (Time.time - lastEval > 5f)
            {
                lastEval = Time.time;
                // Before the hostile hour the quota is never checked, so under stays false and
                // only a hit can make him hostile.
                bool late   = ClockHour() >= TallymanSettings.HostileHour;
                bool under  = late && EvaluateUnder();
                bool angry  = Time.time < angryUntil;
                bool hostile = under || angry;
                int want = hostile ? hostileState : calmState;
                // RPCs and logging happen only when the state actually changes, so a steady
                // verdict stays silent.
                if (want != currentBehaviourStateIndex)
                {
                    SwitchToBehaviourState(want);
                    VerdictClientRpc(hostile, under);
                    // The first taunt waits as the later ones do, so it does not cut the verdict short.
                    if (hostile) verdictTimer = UnityEngine.Random.Range(6f, 11f);
                    Plugin.Log.LogInfo($"[MobPack] Tallyman {(hostile ? "HOSTILE" : "passive")}: ship {lastShip} + carried {lastCarried} vs owed {lastOwed} (late={late}, angry={angry}).");
                }
                else if (late && evalDone && under != lastUnder && !angry && !hostile)
                    VerdictClientRpc(false, false);
                lastUnder = under;
                evalDone = true;
            }

            // Follow whoever he is already attached to while they are alive inside;
            // otherwise pick someone. Attachment is sticky on purpose.
            PlayerControllerB t = targetPlayer;
            // The current target is kept while alive, inside and targetable. Only then does
            // PickTarget run, so he does not jump to whoever is nearest.
            if (!Alive(t) || !t.isInsideFactory || !PlayerIsTargetable(t, false, false, true))
                t = PickTarget();
            if (t != targetPlayer)
            {
                targetPlayer = t;
                // Clients receive the new target's id, or -1 when there is none, for the head to
                // look at.
                TargetClientRpc(t != null ? (int)t.playerClientId : -1);
            }

            if (t == null)
            {
                // No one to attach to: drift between the nodes.
                movingTowardsTargetPlayer = false;
                if (agent) agent.speed = TallymanSettings.FollowSpeed * 0.6f;
                nodeTimer -= AIIntervalTime;
                // A new random node is chosen when the 20-second timer runs out or the current one
                // is nearly reached. With an empty node list he keeps his current path.
                if (nodeTimer <= 0f || (agent && !agent.pathPending && agent.remainingDistance < 1f))
                {
                    if (allAINodes != null && allAINodes.Length > 0)
                    {
                        nodeTimer = 20f;
                        SetDestinationToPosition(allAINodes[UnityEngine.Random.Range(0, allAINodes.Length)].transform.position);
                    }
                }
                return;
            }

            float dist = Vector3.Distance(transform.position, t.transform.position);

            // While hostile he only chases at ChaseSpeed and taunts every 6 to 11 seconds; the
            // following, stopping and counting below are skipped.
            if (currentBehaviourStateIndex == hostileState)
            {
                movingTowardsTargetPlayer = true;
                if (agent) agent.speed = TallymanSettings.ChaseSpeed;
                verdictTimer -= AIIntervalTime;
                if (verdictTimer <= 0f)
                {
                    verdictTimer = UnityEngine.Random.Range(6f, 11f);
                    // He has stopped counting, so he reports instead.
                    SayClientRpc(UnityEngine.Random.value < 0.5f ? "tv_shriek" : "tv_deficit");
                }
                return;
            }

            movingTowardsTargetPlayer = false;
            // The extra 0.5 m gives a dead band between stopping and walking again. With the
            // default 3.2 he walks once the player is beyond 3.7 m away, toward a spot 2.56 m
            // behind them.
            if (dist > TallymanSettings.FollowDistance + 0.5f)
            {
                // Stand a few steps behind them rather than on their heels.
                Vector3 spot = t.transform.position - t.transform.forward * (TallymanSettings.FollowDistance * 0.8f);
                // If the spot behind the player can't be reached, he heads for the player's own
                // position instead.
                if (!SetDestinationToPosition(spot, true)) SetDestinationToPosition(t.transform.position);
                // Beyond 12 m he walks 1.4 times faster, so 4.48 m/s at the default FollowSpeed.
                if (agent) agent.speed = dist > 12f ? TallymanSettings.FollowSpeed * 1.4f : TallymanSettings.FollowSpeed;
            }
            else if (agent && agent.isOnNavMesh)
            {
                // A speed of 0 also tells MobUpdate that he is standing still, so it turns him to
                // face the target.
                agent.speed = 0f;
                agent.ResetPath();
                moveTowardsDestination = false;
            }

            // Count aloud on a timer, when close and in sight.
            countTimer -= AIIntervalTime;
            // He counts only within 9 m and with line of sight to the target's camera. Otherwise
            // the timer stays at or below 0 and he counts as soon as both hold again.
            if (countTimer <= 0f && dist < 9f &&
                CheckLineOfSightForPosition(t.gameplayCamera.transform.position, 120f, 12))
            {
                // The next count comes 0.85 to 1.2 times CountInterval later, 7.65 to 10.8 seconds
                // at the default of 9.
                countTimer = TallymanSettings.CountInterval * UnityEngine.Random.Range(0.85f, 1.2f);
                // The warning starts one hour before the hostile hour, and only after the first
                // verdict has been taken.
                bool late = ClockHour() >= TallymanSettings.HostileHour - 1f && evalDone;
                CountClientRpc((int)t.playerClientId, CarriedValue(t), Mathf.Min(CarriedCount(t), 4),
                               late && EvaluateUnder());
            }
        }

        /// <summary>
        /// Scores every living, targetable player inside the facility as distance minus 0.02 per
        /// unit of carried scrap, and the lowest score wins. For example, a player 10 m away
        /// carrying nothing scores 10, while one 14 m away carrying 250 scores 9 and is chosen.
        /// Returns null when nobody qualifies.
        /// </summary>
        PlayerControllerB PickTarget()
        {
            PlayerControllerB best = null;
            float bestScore = float.MaxValue;
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
            {
                if (!Alive(p) || !p.isInsideFactory || !PlayerIsTargetable(p, false, false, true)) continue;
                // Nearest first, but a pocket full of scrap is a promotion: he wants it counted.
                float score = Vector3.Distance(p.transform.position, transform.position) - CarriedValue(p) * 0.02f;
                if (score < bestScore) { bestScore = score; best = p; }
            }
            return best;
        }

        [ClientRpc]
        void TargetClientRpc(int id)
        {
            lookAt = id;
        }

        /// <summary>
        /// Runs on every client. It builds the spoken sequence of a page sound, one tick per item
        /// (at most 4), the value in words and then an optional remark, updates the scan text and
        /// speaks it, replacing any speech already playing.
        /// </summary>
        [ClientRpc]
        void CountClientRpc(int playerId, int value, int items, bool warnShort)
        {
            lookAt = playerId;

            // A page turn, a tick per item, then the sum read out.
            var seq = new List<string> { "tally_page" };
            for (int i = 0; i < items; i++) seq.Add("tally_tick");
            seq.AddRange(NumberWords(value));
            // A short warning always adds a deficit line; otherwise a non-zero count has a 15%
            // chance of an extra remark.
            if (warnShort) seq.Add(UnityEngine.Random.value < 0.5f ? "tv_underquota" : "tv_deficit");
            else if (value > 0 && UnityEngine.Random.value < 0.15f) seq.Add("tv_carry");

            if (scan) scan.subText = value > 0 ? $"Counting: {value}" : "Counting: nothing";
            Speak(seq);
        }

        [ClientRpc]
        void SayClientRpc(string clip)
        {
            Speak(new List<string> { clip });
            // Each taunt also starts an arm-swing pulse in MobUpdate.
            swingT = 0f;
        }

        /// <summary>
        /// Announces a state change on every client with speech, scan text and the eye swap.
        /// Hostility announced through a hit passes under as false, so it speaks the "tv_audit"
        /// key, not "tv_short".
        /// </summary>
        [ClientRpc]
        void VerdictClientRpc(bool hostile, bool under)
        {
            if (hostile)
            {
                Speak(new List<string> { "tv_shriek", under ? "tv_short" : "tv_audit" });
                if (scan) scan.subText = "AUDIT";
            }
            else
            {
                Speak(new List<string> { "tally_tick", "tv_satisfactory" });
                if (scan) scan.subText = "Satisfied.";
            }
            rig.Swap("pupil_dim", "pupil_red", hostile);
        }

        /// <summary>123 is "one hundred and twenty-three". Zero is "nothing".</summary>
        internal static List<string> NumberWords(int v)
        {
            var w = new List<string>();
            if (v <= 0) { w.Add("tv_nothing"); return w; }
            if (v >= 1000000) v = 999999;

            if (v >= 1000)
            {
                // The thousands part is read out by the same routine, so 45000 reads as forty,
                // five, thousand.
                w.AddRange(NumberWords(v / 1000));
                w.Add("tv_thousand");
                v %= 1000;
                if (v == 0) return w;
                // "and" after "thousand" only when no hundreds follow, so 1050 is one thousand and
                // fifty.
                if (v < 100) w.Add("tv_and");
            }

            string[] teens = { "zero","one","two","three","four","five","six","seven","eight","nine",
                               "ten","eleven","twelve","thirteen","fourteen","fifteen","sixteen",
                               "seventeen","eighteen","nineteen" };
            string[] tens  = { "", "", "twenty","thirty","forty","fifty","sixty","seventy","eighty","ninety" };
            if (v >= 100)
            {
                w.Add("tv_" + teens[v / 100]);
                w.Add("tv_hundred");
                v %= 100;
                if (v > 0) w.Add("tv_and");
            }
            if (v >= 20)
            {
                w.Add("tv_" + tens[v / 10]);
                if (v % 10 > 0) w.Add("tv_" + teens[v % 10]);
            }
            else if (v > 0) w.Add("tv_" + teens[v]);
            return w;
        }
        #endregion

        #region Speech

        /// <summary>
        /// Stops the running sequence before starting a new one, so only one sequence plays at a
        /// time and a new one cuts the old short.
        /// </summary>
        void Speak(List<string> seq)
        {
            if (speaking != null) StopCoroutine(speaking);
            speaking = StartCoroutine(SpeakRoutine(seq));
        }

        /// <summary>
        /// Plays each key in order. Keys with no clip, or no voice source, are skipped without a
        /// wait. Clips whose key starts with "tv_" overlap the next one by 0.2 seconds, but wait at
        /// least 0.18 seconds; other sounds wait a fixed 0.45 seconds for the page and 0.28 seconds
        /// otherwise. Each tick starts the finger-tap pulse.
        /// </summary>
        IEnumerator SpeakRoutine(List<string> seq)
        {
            foreach (string key in seq)
            {
                var clip = MobAudio.Get(key);
                if (clip == null || creatureVoice == null) continue;
                bool spoken = key.StartsWith("tv_");
                if (key == "tally_tick") tapT = 0f;
                creatureVoice.pitch = spoken ? UnityEngine.Random.Range(0.97f, 1.03f) : UnityEngine.Random.Range(0.9f, 1.1f);
                creatureVoice.PlayOneShot(clip, (spoken ? TallymanSettings.VoiceVolume : 0.7f) * Plugin.MasterVolume);
                // Errors from the walkie-talkie broadcast are swallowed, so they can't stop the
                // sequence.
                try { WalkieTalkie.TransmitOneShotAudio(creatureVoice, clip, 0.7f); }
                catch { }
                yield return new WaitForSeconds(spoken ? Mathf.Max(0.18f, clip.length - 0.2f) : (key == "tally_page" ? 0.45f : 0.28f));
            }
            speaking = null;
        }
        #endregion

        #region Attack, hit, die

        public override void OnCollideWithPlayer(Collider other)
        {
            base.OnCollideWithPlayer(other);
            // Hits only while hostile and after the cooldown that MobUpdate counts down each
            // frame.
            if (currentBehaviourStateIndex != hostileState || attackCd > 0f) return;
            var p = MeetsStandardPlayerCollisionConditions(other);
            if (p == null) return;

            attackCd = TallymanSettings.AttackCooldown;
            p.DamagePlayer(TallymanSettings.Damage, true, true, CauseOfDeath.Bludgeoning, 0,
                           false, (p.transform.position - transform.position).normalized * 8f);
            SwingServerRpc();
        }

        /// <summary>
        /// Any client may call it; the server relays it to all clients so each one plays the swing
        /// animation and sound.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        void SwingServerRpc()
        {
            SwingClientRpc();
        }

        [ClientRpc]
        void SwingClientRpc()
        {
            swingT = 0f;
            Play("tally_hit", 1f, UnityEngine.Random.Range(0.9f, 1.1f));
        }

        /// <summary>
        /// Sound and the flinch play on every client, but only the owner removes health and decides
        /// on anger. Force is subtracted directly, so at the default HP of 8, eight hits of force 1
        /// kill him.
        /// </summary>
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead) return;
            Play("tally_hit", 1f, 0.8f);
            swingT = 0f;
            if (!IsOwner) return;
            enemyHP -= force;
            if (enemyHP <= 0) { KillEnemyOnOwnerClient(); return; }

            // He chases the one who hit him until AngrySeconds run out, and re-evaluates then.
            if (TallymanSettings.AngrySeconds > 0f)
            {
                angryUntil = Time.time + TallymanSettings.AngrySeconds;
                // The attacker becomes the target on the owner and as the look target on every
                // client.
                if (playerWhoHit != null) { targetPlayer = playerWhoHit; TargetClientRpc((int)playerWhoHit.playerClientId); }
                if (currentBehaviourStateIndex != hostileState)
                {
                    SwitchToBehaviourState(hostileState);
                    VerdictClientRpc(true, false);
                    verdictTimer = UnityEngine.Random.Range(6f, 11f);
                    // Resetting lastEval holds off the next verdict for five seconds; after
                    // angryUntil passes, a verdict falls back to the quota alone.
                    lastEval = Time.time;
                }
            }
        }

        /// <summary>
        /// On top of the base death, this stops any speech, turns the eyes back from red and
        /// changes the scan text.
        /// </summary>
        public override void KillEnemy(bool destroy = false)
        {
            base.KillEnemy(destroy);
            if (speaking != null) { StopCoroutine(speaking); speaking = null; }
            Play("tally_page", 1f, 0.6f);
            rig.Swap("pupil_dim", "pupil_red", false);
            if (scan) scan.subText = "Closed account.";
        }
        #endregion

        #region Pose

        float dieT;

        /// <summary>
        /// Runs every frame on every instance. It ticks the attack cooldown, plays the fall when
        /// dead, and otherwise poses the walk cycle, tap and swing pulses, hostile hunch, head aim
        /// and facing.
        /// </summary>
        protected override void MobUpdate(float dt)
        {
            if (attackCd > 0f) attackCd -= dt;

            if (isEnemyDead)
            {
                // The fall takes about 0.71 seconds (1/1.4), and squaring it as tip makes it start
                // slow and speed up.
                dieT = Mathf.MoveTowards(dieT, 1f, dt * 1.4f);
                float tip = dieT * dieT;
                rig.Pose(iHips, new Vector3(0, 0, 0), new Vector3(0, -0.85f * tip, 0));
                rig.Pose(iTorso, new Vector3(70 * tip, 0, 10 * tip));
                rig.Pose(iHead, new Vector3(30 * tip, 0, 20 * tip));
                rig.Pose(iLegL, new Vector3(-80 * tip, 0, -10 * tip));
                rig.Pose(iLegR, new Vector3(-70 * tip, 0, 12 * tip));
                rig.Pose(iLegLLow, new Vector3(100 * tip, 0, 0));
                rig.Pose(iLegRLow, new Vector3(95 * tip, 0, 0));
                rig.Pose(iArmL, new Vector3(20 * tip, 0, -30 * tip));
                rig.Pose(iArmLLow, new Vector3(60 * tip, 0, 0));
                rig.Pose(iArmR, new Vector3(15 * tip, 0, 35 * tip));
                return;
            }

            Vector3 vel = transform.position - lastPos;
            lastPos = transform.position;
            // Speed comes from how far the transform moved this frame, on the ground plane only,
            // so the walk cycle follows any motion of the body rather than reading the agent.
            float speed = dt > 0f ? new Vector3(vel.x, 0, vel.z).magnitude / dt : 0f;
            walkAmt = Mathf.MoveTowards(walkAmt, speed > 0.25f ? 1f : 0f, dt * 4f);
            // The phase advances in proportion to speed, capped at 7 m/s. The stride sine changes
            // sign once per unit of phase, so at 3.2 m/s that is about 2.9 steps a second.
            walkPhase += dt * Mathf.Clamp(speed, 0f, 7f) * 0.9f;
            float stride = Mathf.Sin(walkPhase * Mathf.PI) * walkAmt;
            float bob = Mathf.Cos(walkPhase * Mathf.PI) * walkAmt;

            // stepSide starts at 0, so the first step plays as soon as walking passes 0.3 and the
            // stride is non-zero.
            if (walkAmt > 0.3f && Mathf.Sign(stride) != stepSide)
            {
                stepSide = Mathf.Sign(stride);
                Play("tally_step", 0.45f, UnityEngine.Random.Range(0.9f, 1.1f));
            }

            // Reaches full hostility or calm in 0.4 seconds, so poses blend between states instead
            // of snapping.
            hostileW = Mathf.MoveTowards(hostileW, currentBehaviourStateIndex == hostileState ? 1f : 0f, dt * 2.5f);

            // Counting: the clipboard goes up and the index finger taps one block-mark at
            // a time. This is what "and ticks it off on his clipboard" means.
            float tap = 0f;
            if (tapT >= 0f)
            {
                tapT += dt;
                // Each tap is a single 0.22-second half sine pulse that returns to idle; the swing
                // below uses 0.35 seconds.
                tap = Mathf.Sin(Mathf.Clamp01(tapT / 0.22f) * Mathf.PI);
                if (tapT > 0.22f) tapT = -1f;
            }
            float swing = 0f;
            if (swingT >= 0f)
            {
                swingT += dt;
                swing = Mathf.Sin(Mathf.Clamp01(swingT / 0.35f) * Mathf.PI);
                if (swingT > 0.35f) swingT = -1f;
            }
            float tremble = hostileW * Mathf.Sin(Time.time * 37f) * 4f;

            rig.Pose(iHips, new Vector3(0, stride * 6f, 0), new Vector3(0, Mathf.Abs(bob) * 0.04f, 0));
            rig.Pose(iTorso, new Vector3(16f * hostileW + 3f * walkAmt + Mathf.Sin(Time.time * 1.6f) * 1.5f * (1f - walkAmt),
                                         -stride * 5f, 0));
            rig.Pose(iLegL, new Vector3(-30f * stride, 0, 0));
            rig.Pose(iLegR, new Vector3(30f * stride, 0, 0));
            rig.Pose(iLegLLow, new Vector3(Mathf.Max(0, stride) * 40f + 5f * walkAmt, 0, 0));
            rig.Pose(iLegRLow, new Vector3(Mathf.Max(0, -stride) * 40f + 5f * walkAmt, 0, 0));
            rig.Pose(iArmL, Vector3.Lerp(new Vector3(4f * stride, 0, 0), new Vector3(-70, 0, -25), hostileW));
            // While hostile the right arm is held raised and the swing adds to it; while calm the
            // swing is a smaller separate jerk, which fades out as hostileW rises.
            rig.Pose(iArmR, Vector3.Lerp(new Vector3(-6f * stride, 0, 0), new Vector3(-95 - 60 * swing, 0, 20), hostileW)
                             + new Vector3(-50f * swing * (1f - hostileW), 0, 0));
            rig.Pose(iArmRLow, new Vector3(-14f * tap + 25 * hostileW, 0, 0));
            rig.Pose(iArmLLow, new Vector3(-4f * tap, 0, 0));

            Vector3 head = new Vector3(8, 0, -6);
            var look = PlayerById(lookAt);
            // Turn the head toward whoever he is looking at, within a limited band.
            if (look != null && iHead >= 0)
            {
                Vector3 to = look.gameplayCamera.transform.position - rig.parts[iHead].position;
                Vector3 loc = transform.InverseTransformDirection(to);
                // Yaw is clamped to 70 degrees either side, and pitch to -30..35, so the head
                // never turns past his body.
                float yaw = Mathf.Clamp(Mathf.Atan2(loc.x, loc.z) * Mathf.Rad2Deg, -70f, 70f);
                float pitch = Mathf.Clamp(-Mathf.Atan2(loc.y, new Vector2(loc.x, loc.z).magnitude) * Mathf.Rad2Deg, -30f, 35f);
                head = new Vector3(pitch + 10f, yaw, -8f + tremble);
            }
            // Hostility tilts the head only halfway toward the hunched pose, keeping the yaw he
            // was looking with.
            if (hostileW > 0.01f) head = Vector3.Lerp(head, new Vector3(-20f + tremble, head.y, 18f), hostileW * 0.5f);
            rig.Pose(iHead, head);

            // While attached and standing still, face the person he is counting (owner only).
            if (targetPlayer != null && IsOwner && currentBehaviourStateIndex == calmState &&
                agent != null && agent.speed < 0.1f)
            {
                Vector3 face = targetPlayer.transform.position - transform.position;
                face.y = 0f;
                // The 0.05 threshold, about 0.22 m, keeps LookRotation away from a near-zero
                // vector when he stands on top of the target.
                if (face.sqrMagnitude > 0.05f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation,
                                                                  Quaternion.LookRotation(face), 200f * dt);
            }
        }
        #endregion
    }
}
