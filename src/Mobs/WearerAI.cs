using System;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using LethalLib.Modules;
using MobPack.Core;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MobPack.Mobs
{
    internal static class WearerSettings
    {
        internal static float LurkSpeed = 3.6f;
        internal static float WalkSpeed = 3.8f;
        internal static float ChaseSpeed = 6.5f;
        internal static float AttackRange = 4f;
        internal static float LoneRadius = 10f;
        internal static int Damage = 100;
        internal static int HP = 5;
        internal static bool CopySuit = true;
        internal static bool NameTag = true;
        internal static bool Voice = true;
    }

    // "The Wearer". Before its first kill it wanders and hunts players it can see
    // who have no teammate nearby. A kill makes it wear the victim: it swaps to a
    // suited body, copies their suit material, takes their name for the scan node
    // and a floating name tag, and calls out generic crew lines.
    //
    // While wearing the suit it drifts towards or around the nearest player
    // without chasing. A player inside the attack range breaks the act: the head
    // twists round 180 degrees and it attacks. If it loses its target it goes
    // back to wearing (or hunting, if it never got a kill).
    public class WearerAI : MobAI
    {
        static readonly string[] PartNames = { "Hips", "Torso", "Head", "ArmL", "ArmR", "ArmLLower", "ArmRLower", "LegL", "LegR", "LegLLower", "LegRLower" };
        static readonly string[] Lines = { "wear_hey", "wear_over", "wear_guys", "wear_help", "wear_found", "wear_wait" };

        /// <summary>The suited figure keeps the same part layout as the bare one so its poses line up.</summary>
        public MobRig suitRig;
        /// <summary>Part indices in the bare rig and in the suited rig, in PartNames order</summary>
        int[] bareParts, suitParts;
        /// <summary>
        /// -1 means no kill yet. Every "has it worn someone" test in this class is wornId &gt;= 0,
        /// and a kill sets it on every client.
        /// </summary>
        int wornId = -1;
        string wornName;

        GameObject tag;
        CanvasGroup tagGroup;
        /// <summary>Plain world-space text, used when the username prefab could not be cloned.</summary>
        TextMeshPro tagText;

        float walkPhase;
        /// <summary>0 standing, 1 shuffling. Smoothed both ways so it does not snap.</summary>
        float walkAmt;
        /// <summary>Current head yaw. Tweened to 180 and back rather than snapped, since a head does not snap in real life either.</summary>
        float twist;
        float lineCd = 10f, growlCd = 6f, contactCd = 0;
        float wanderT, chaseLost, closeInT;
        /// <summary>Which foot last struck the ground, for the step sound.</summary>
        float stepSide;
        float deadT;
        Vector3 lastPos;
        /// <summary>Behaviour state seen on the last frame.</summary>
        int lastState = -1;

        internal static void Register(ConfigFile cfg)
        {
            // When disabled, it returns before any prefab is built or registered.
            if (!cfg.Bind("Wearer", "Enabled", true, "Add the Wearer: kills someone, then walks around wearing their suit and name. Under 4 m its head twists round.").Value) return;
            int rarity = cfg.Bind("Wearer", "Rarity", 20, "Spawn weight on each allowed moon. 0 = never spawns.").Value;
            string moons = cfg.Bind("Wearer", "Moons", "All", "Moons it spawns on: All, or comma-separated planet-name fragments. Prefix ! to exclude. Never the Company.").Value;
            // Only "outside" and "both" are checked, so any other value acts as Inside.
            string where = cfg.Bind("Wearer", "SpawnLocation", "Inside", "Inside, Outside or Both.").Value.Trim().ToLowerInvariant();
            int maxCount = Mathf.Max(1, cfg.Bind("Wearer", "MaxCount", 1, "Most Wearers alive at once.").Value);
            WearerSettings.Damage = Mathf.Max(1, cfg.Bind("Wearer", "Damage", 100, "Damage per attack. 100 = kill (only a kill lets it wear the victim).").Value);
            WearerSettings.AttackRange = Mathf.Clamp(cfg.Bind("Wearer", "AttackRange", 4.0f, "When it is wearing someone, a player closer than this triggers the head twist and attack.").Value, 1.5f, 15f);
            // Before its first kill it only goes for players with no teammate this close.
            WearerSettings.LoneRadius = Mathf.Clamp(cfg.Bind("Wearer", "LoneRadius", 10.0f, "Before its first kill it only hunts players with no teammate within this many metres.").Value, 0f, 50f);
            WearerSettings.ChaseSpeed = Mathf.Clamp(cfg.Bind("Wearer", "ChaseSpeed", 6.5f, "Speed when attacking (player walk ~4.6, sprint faster).").Value, 1f, 20f);
            WearerSettings.WalkSpeed = Mathf.Clamp(cfg.Bind("Wearer", "WalkSpeed", 3.8f, "Speed while imitating a crewmate.").Value, 0.5f, 15f);
            WearerSettings.CopySuit = cfg.Bind("Wearer", "CopySuit", true, "Copy the victim's suit material. false (or if copying fails) = plain orange suit.").Value;
            WearerSettings.NameTag = cfg.Bind("Wearer", "ShowNameTag", true, "Show the victim's username above it.").Value;
            WearerSettings.Voice = cfg.Bind("Wearer", "ImitateVoice", true, "Play generic employee lines ('hey?', 'over here', 'guys?').").Value;
            // Five shovel hits by default.
            WearerSettings.HP = Mathf.Max(1, cfg.Bind("Wearer", "HP", 5, "Shovel hits to kill it.").Value);

            bool outside = where == "outside";
            bool both = where == "both";

            var mob = MobFactory.Build<WearerAI>(new MobSpec
            {
                id = "Wearer",
                enemyName = "Wearer",
                model = "Wearer",
                keyword = "wearer",
                outside = outside,
                hp = WearerSettings.HP,
                maxCount = maxCount,
                power = 2,
                agentRadius = 0.40f,
                agentHeight = 2.2f,
                speed = WearerSettings.LurkSpeed,
                angular = 300f,
                accel = 14f,
                hitCenter = new Vector3(0f, 1.0f, 0),
                hitSize = new Vector3(0.8f, 2.1f, 0.8f),
                scanPos = new Vector3(0, 1.8f, 0),
                scanHeader = "???",
                scanSub = "",
                audioMax = 28f,
                voiceMax = 35f,
                bestiary = "THE WEARER\n\nSigurd's danger level: 90%\n\nScientific name: Unknown\n\nBefore it has eaten, it is a raw, hunched thing that keeps to the shadows and waits for someone to wander off.\n\nAfter it has eaten, it looks like the person it ate. Same suit. Same name over its head. It walks like them, it calls out like them. It does not answer questions properly.\n\nIf a crewmate you saw die walks back to you, do not let it get within four metres. Watch the head."
            }, out var e, out var node, out var key);

            // The suited body is a second rig under the same root, hidden until it
            // wears someone.
            var suitObj = new GameObject("SuitForm");
            suitObj.transform.SetParent(mob.transform, false);
            suitObj.layer = MobFactory.EnemiesLayer;
            mob.suitRig = MobModels.Build("WearerSuit", suitObj.transform, MobFactory.EnemiesLayer);

            // "both" still registers as an inside type; the entry's both flag carries the rest.
            e.isOutsideEnemy = outside;
            // LevelTypes.None matches no level. Per-moon weights come from the MobSpawns entry
            // added below.
            Enemies.RegisterEnemy(
                e, rarity, Levels.LevelTypes.None,
                outside ? Enemies.SpawnType.Outside : Enemies.SpawnType.Default,
                node, key);

            MobSpawns.Entries.Add(new MobSpawns.Entry
            {
                type = e, rarity = Mathf.Max(0, rarity), moons = moons,
                outside = outside, both = both
            });
            Plugin.Log.LogInfo($"Wearer registered (weight {rarity}, moons '{moons}', location {(both ? "both" : outside ? "outside" : "inside")}).");
        }

        protected override void OnMobStart()
        {
            bareParts = PartNames.Select(n => rig.PartIndex(n)).ToArray();
            // Without a suit rig, suitParts is the bare indices. MobUpdate also treats it as unsuited
            // then, so r and k always come from the same rig.
            suitParts = suitRig != null ? PartNames.Select(n => suitRig.PartIndex(n)).ToArray() : bareParts;

            // Both rigs are built and parked, the bare one shown.
            try
            {
                if (suitRig != null) { suitRig.ApplyMaterials(); suitRig.SetVisible(false); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[MobPack] Wearer suit rig: " + e.Message); }

            enemyHP = WearerSettings.HP;
            lastPos = transform.position;
            // Inside or outside is taken from where it actually spawned, so an
            // outside spawn walks the outside nodes.
            bool isInside = Horror.InInterior(transform.position);
            // Taken from the spawn position rather than from the registered type, so a "both"
            // spawn outdoors uses outside nodes.
            isOutside = !isInside;
            // If the tag lookup throws, allAINodes keeps its old value; Wander returns early on
            // null or empty.
            try { allAINodes = GameObject.FindGameObjectsWithTag(isOutside ? "OutsideAINode" : "AINode"); } catch { }
        }

        float Dist(PlayerControllerB p) => Vector3.Distance(p.transform.position, transform.position);

        /// <summary>
        /// Hunting only starts on a lone player within 18 m that it has line of sight
        /// to. A chase ends after 5 s without its target alive, in the same area and
        /// within 30 m.
        /// </summary>
        public override void DoAIInterval()
        {
            base.DoAIInterval();
            if (isEnemyDead || removing || StartOfRound.Instance.allPlayersDead) return;
            if (agent == null) return;
            float dt = AIIntervalTime;

            // While stunned nothing else runs, so no state changes and chaseLost does not grow.
            if (stunNormalizedTimer > 0f) { agent.speed = 0f; return; }

            int state = currentBehaviourStateIndex;

            if (state == 2)
            {
                // Attack. If it has lost its mark for a while, go back to hunting/wearing.
                var tb = targetPlayer;
                // dt is the AI interval, so chaseLost counts seconds. Losing sight is not a
                // condition; only death, changing area or going past 30 m is.
                if (tb == null || !Horror.Alive(tb) || !Horror.SameArea(tb.transform.position, transform.position) || Dist(tb) > 30f) chaseLost += dt;
                else chaseLost = 0;

                if (chaseLost > 5f)
                {
                    chaseLost = 0; movingTowardsTargetPlayer = false; targetPlayer = null;
                    // Back to wearing if it has ever killed, else back to hunting. The head
                    // untwists by itself in MobUpdate once the state leaves 2.
                    SwitchToBehaviourState(wornId >= 0 ? 1 : 0);
                    UntwistClientRpc();
                    return;
                }

                agent.speed = WearerSettings.ChaseSpeed;
                movingTowardsTargetPlayer = true;
                return;
            }

            if (state == 0)
            {
                // Hunt. Prefer someone who is alone; if it can see one, go for them.
                var lone = Horror.Nearest(transform.position, 18f,
                    p => Horror.Alone(p, WearerSettings.LoneRadius));
                // Only something it can actually see: a line of sight from its head
                // to the player's camera.
                if (lone != null && !Physics.Linecast(transform.position + Vector3.up * 1.4f,
                        lone.gameplayCamera.transform.position, Horror.SightMask, QueryTriggerInteraction.Ignore))
                {
                    targetPlayer = lone;
                    SwitchToBehaviourState(2);
                    // false means the bare body: growl instead of the twist and scream, and
                    // MobUpdate only turns the head when suited.
                    TwistClientRpc(false);
                    return;
                }

                agent.speed = WearerSettings.LurkSpeed;
                movingTowardsTargetPlayer = false;
                wanderT -= dt;
                // remainingDistance is only read while the agent is on the NavMesh. A new spot is
                // picked when the timer runs out or it is within 1 m of the last one.
                if (wanderT <= 0f || (agent.isOnNavMesh && !agent.pathPending && agent.remainingDistance < 1f))
                {
                    wanderT = UnityEngine.Random.Range(10f, 20f);
                    Wander(25f, 45f);
                }
                return;
            }

            // Wearing a suit: a look-alike. It does not chase; it walks towards or
            // around the nearest player and calls out. Attack only when a player is
            // inside the attack range.
            {
                // No filter here: any living player within 60 m counts, alone or not.
                var near = Horror.Nearest(transform.position, 60f, null);
                if (near != null && Dist(near) < WearerSettings.AttackRange)
                {
                    targetPlayer = near;
                    SwitchToBehaviourState(2);
                    TwistClientRpc(true);
                    return;
                }

                agent.speed = WearerSettings.WalkSpeed;
                movingTowardsTargetPlayer = false;

                // Both timers run even when no one is near, so after leaving a player it may
                // wander at once.
                closeInT -= dt;
                wanderT -= dt;
                // Near a player it sometimes heads straight for them and sometimes
                // for a spot a few metres off to one side.
                bool nearSomeone = near != null && Dist(near) < 40f;
                if (nearSomeone)
                {
                    if (closeInT <= 0f)
                    {
                        closeInT = UnityEngine.Random.Range(6f, 14f);
                        // This return also skips the line countdown for this tick.
                        if (UnityEngine.Random.value < 0.45f) { SetDestinationToPosition(near.transform.position, true); return; }
                        else
                        {
                            // A point 6 to 9 m from the player at a random bearing. If no NavMesh
                            // lies within 4 m of it, no new destination is set until closeInT runs
                            // out again.
                            Vector3 side = near.transform.position + Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) * Vector3.forward * UnityEngine.Random.Range(6f, 9f);
                            if (NavMesh.SamplePosition(side, out var sh, 4f, NavMesh.AllAreas)) SetDestinationToPosition(sh.position, true);
                        }
                    }
                }
                else if (wanderT <= 0f)
                {
                    wanderT = UnityEngine.Random.Range(12f, 22f);
                    Wander(15f, 40f);
                }

                lineCd -= dt;
                // Lines only play in state 1, with a player within 30 m. The first can come 10 s
                // after spawn, then every 9 to 20 s.
                if (WearerSettings.Voice && lineCd <= 0f && near != null && Dist(near) < 30f)
                {
                    lineCd = UnityEngine.Random.Range(9f, 20f);
                    LineClientRpc(UnityEngine.Random.Range(0, Lines.Length));
                }
            }
        }

        void Wander(float min, float max)
        {
            if (allAINodes == null || allAINodes.Length == 0) return;
            // Only nodes strictly between min and max. Destroyed nodes fail the Unity null check.
            var candidates = allAINodes.Where(n => { if (n == null) return false; float d = Vector3.Distance(n.transform.position, transform.position); return d > min && d < max; }).ToList();
            var pick = candidates.Count > 0 ? candidates[UnityEngine.Random.Range(0, candidates.Count)] : allAINodes[UnityEngine.Random.Range(0, allAINodes.Length)];
            // The fallback picks from the whole array, which can hold destroyed nodes, hence this
            // check.
            if (pick != null) SetDestinationToPosition(pick.transform.position, true);
        }

        // --- shared RPCs (host relays to all on wear/twist/line) ---

        [ClientRpc]
        void TwistClientRpc(bool worn)
        {
            if (worn)
            {
                Play("wear_twist", 1.2f); Play("wear_scream", 1.2f, UnityEngine.Random.Range(0.95f, 1.05f), true);
            }
            else Play("wear_growl", 1.0f, UnityEngine.Random.Range(0.85f, 1.0f), true);
            Shake(transform.position, 4f, 10f);
        }
        [ClientRpc]
        void UntwistClientRpc()
        {
            Play("wear_twist", 0.7f, 0.85f);
        }
        [ClientRpc]
        void LineClientRpc(int i)
        {
            // The index comes over the network, so it is clamped before indexing.
            Play(Lines[Mathf.Clamp(i, 0, Lines.Length - 1)], 1.0f, UnityEngine.Random.Range(0.96f, 1.04f), true);
        }

        // A hit that does not kill only plays the bite sound for everyone.
        [ServerRpc(RequireOwnership = false)]
        void BiteServerRpc() { BiteClientRpc(); }
        [ClientRpc]
        void BiteClientRpc()
        {
            Play("wear_skin", 0.9f, 1.2f);
        }

        public override void OnCollideWithPlayer(Collider other)
        {
            base.OnCollideWithPlayer(other);
            // Touching only harms in state 2, so a suited one in state 1 can brush past players.
            // contactCd spaces hits at least 1 s apart and is counted down in MobUpdate.
            if (isEnemyDead || contactCd > 0f || currentBehaviourStateIndex != 2) return;
            var p = MeetsStandardPlayerCollisionConditions(other);
            if (p == null) return;
            contactCd = 1f;
            // One-shot is the default; otherwise a hit kills only when it would
            // take the player to zero.
            bool oneShot = WearerSettings.Damage >= 100 || p.health - WearerSettings.Damage <= 0;
            if (oneShot)
            {
                // The suit the victim is wearing right now is what it copies.
                int suitId = p.currentSuitID;
                int victimId = Horror.IdOf(p);
                p.KillPlayer(Vector3.zero, false, CauseOfDeath.Mauling);
                // suitId and victimId were read before KillPlayer, so the copy uses what the player
                // wore at the moment of death.
                WearServerRpc(victimId, suitId);
            }
            else
            {
                p.DamagePlayer(WearerSettings.Damage, true, true, CauseOfDeath.Mauling, 0, false, (p.transform.position - transform.position).normalized * 4f);
                BiteServerRpc();
            }
        }

        [ServerRpc(RequireOwnership = false)]
        void WearServerRpc(int playerId, int suitId)
        {
            // It may have died between the kill and this call.
            if (isEnemyDead) return;
            movingTowardsTargetPlayer = false; targetPlayer = null;
            SwitchToBehaviourState(1);
            // ResetPath is only valid on an agent placed on the NavMesh.
            if (agent && agent.isOnNavMesh) agent.ResetPath();
            WearClientRpc(playerId, suitId);
        }

        [ClientRpc]
        void WearClientRpc(int playerId, int suitId)
        {
            Play("wear_skin", 1.2f); Play("wear_twist", 0.8f, 1.1f);
            wornId = playerId;
            var victim = Horror.ById(playerId);
            wornName = victim != null ? victim.playerUsername : null;

            // Swap the shipped body for the suited rig, and recolour it with the victim's suit.
            if (suitRig == null) return;
            // With no suit rig, wornId is still set, but the bare body stays and the scan node and
            // name tag are left unchanged.
            rig.SetVisible(false);
            suitRig.SetVisible(true);

            Material mat = null;
            if (WearerSettings.CopySuit)
            {
                try
                {
                    var suits = StartOfRound.Instance.unlockablesList.unlockables;
                    // The suit id is bounds-checked. If it is out of range or has no material, the
                    // victim's own model material is used.
                    if (suitId >= 0 && suitId < suits.Count) mat = suits[suitId].suitMaterial;
                    if (mat == null && victim != null && victim.thisPlayerModel != null) mat = victim.thisPlayerModel.sharedMaterial;
                }
                catch { mat = null; }
            }
            // A null material here means the rig's default suit, both when copying is off and when
            // it found nothing.
            try { suitRig.Override("suit", mat); }
            catch (Exception e) { Plugin.Log.LogWarning("[MobPack] Wearer suit copy failed, using default: " + e.Message); try { suitRig.Override("suit", null); } catch { } }

            // Scanner shows the wearer's name as the heading.
            if (scan)
            {
                scan.headerText = string.IsNullOrEmpty(wornName) ? "Employee" : wornName;
                scan.subText = "";
                scan.nodeType = 0;
            }
            MakeTag(victim);
        }

        void MakeTag(PlayerControllerB p)
        {
            // A second kill replaces the old tag rather than stacking a new one.
            if (tag != null) { UnityEngine.Object.Destroy(tag); tag = null; tagGroup = null; tagText = null; }
            // No tag when the setting is off, the victim was not found, or their name is empty.
            if (!WearerSettings.NameTag || p == null || string.IsNullOrEmpty(wornName)) return;

            // Parented to the suit's "Tag" anchor, so it moves with the body.
            Transform anchor = suitRig.Anchor("Tag");
            if (anchor == null) anchor = transform;

            // Prefer cloning the victim's real employee username prefab: same font,
            // outline and colour as every other player's. Fall back to a basic text.
            try
            {
                if (p.usernameCanvas != null)
                {
                    tag = UnityEngine.Object.Instantiate(p.usernameCanvas.gameObject, anchor, false);
                    tag.transform.localPosition = Vector3.zero;
                    // The clone's local scale is the original's world scale, so it matches the
                    // original's size only when the anchor's own world scale is 1.
                    tag.transform.localScale = p.usernameCanvas.transform.lossyScale;
                    foreach (var t in tag.GetComponentsInChildren<TextMeshProUGUI>(true)) t.text = wornName;

                    // The clone can come over with its canvas and text disabled, so
                    // force the whole hierarchy on.
                    foreach (var cv in tag.GetComponentsInChildren<Canvas>(true)) cv.enabled = true;
                    foreach (var tmp in tag.GetComponentsInChildren<TextMeshProUGUI>(true))
                    { tmp.enabled = true; tmp.gameObject.SetActive(true); }
                    // The fade in MobUpdate works on this group when there is one.
                    tagGroup = tag.GetComponentInChildren<CanvasGroup>(true);
                    tag.SetActive(true);
                    // The return skips the plain-text fallback below.
                    return;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[MobPack] Wearer name tag clone failed: " + e.Message); if (tag) UnityEngine.Object.Destroy(tag); tag = null; }

            try
            {
                tag = new GameObject("WearerTag");
                tag.transform.SetParent(anchor, false);
                tagText = tag.AddComponent<TextMeshPro>();
                // Borrows the player's billboard font when there is one; otherwise TextMeshPro's
                // default font is kept.
                if (p.usernameBillboardText != null && p.usernameBillboardText.font != null)
                    tagText.font = p.usernameBillboardText.font;
                tagText.text = wornName;
                tagText.fontSize = 2f;
                tagText.alignment = TextAlignmentOptions.Center;
                tagText.color = Color.white;
                tagText.rectTransform.sizeDelta = new Vector2(3f, 0.6f);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[MobPack] Wearer name tag unavailable: " + e.Message); if (tag) UnityEngine.Object.Destroy(tag); tag = null; tagText = null; }
        }

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // The hit sound plays on every client; HP and state are only changed by the owner.
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead) return;
            Play("wear_growl", 1.0f, 1.3f, true);
            if (!IsOwner) return;
            // force is subtracted as-is, so a hit of force 2 counts as two of the HP setting's
            // shovel hits.
            enemyHP -= force;
            if (enemyHP <= 0) KillEnemyOnOwnerClient();
            else if (currentBehaviourStateIndex != 2 && playerWhoHit != null)
            {
                targetPlayer = playerWhoHit;
                SwitchToBehaviourState(2);
                TwistClientRpc(wornId >= 0);
            }
        }

        public override void KillEnemy(bool destroy = false)
        {
            base.KillEnemy(destroy);
            Play("wear_scream", 1.0f, 0.7f, true);
            if (tag) tag.SetActive(false);
            // Once dead, the scan node shows its real name.
            if (scan) { scan.headerText = "Wearer"; scan.subText = "Dead."; scan.nodeType = 1; }
        }

        public override void OnDestroy()
        {
            if (tag) UnityEngine.Object.Destroy(tag);
            base.OnDestroy();
        }

        protected override void MobUpdate(float dt)
        {
            if (contactCd > 0) contactCd -= dt;
            bool suited = wornId >= 0 && suitRig != null;
            MobRig r = suited ? suitRig : rig;
            int[] k = suited ? suitParts : bareParts;

            if (isEnemyDead)
            {
                // deadT reaches 1 in about 0.83 s (1 / 1.2). The hips then pitch 85 degrees and
                // sink 0.75 m.
                deadT = Mathf.MoveTowards(deadT, 1f, dt * 1.2f);
                r.Pose(k[0], new Vector3(85f * deadT, 0, 0), new Vector3(0, -0.75f * deadT, 0));
                return;
            }

            int state = currentBehaviourStateIndex;
            lastState = state;

            // --- movement: speed-based shuffle ---
            Vector3 mv = transform.position - lastPos; lastPos = transform.position;
            // Horizontal speed only, so falling or stairs do not drive the walk. The dt guard
            // avoids dividing by zero on a paused frame.
            float speed = dt > 0 ? new Vector3(mv.x, 0, mv.z).magnitude / dt : 0f;
            // Walking counts above 0.15 m/s. walkAmt ramps fully on or off in about 0.33 s.
            walkAmt = Mathf.MoveTowards(walkAmt, speed > 0.15f ? 1f : 0f, dt * 3f);
            // Phase 2 is one full stride. Suited at the default 3.8 m/s, that is 2.85 phase per
            // second, about 0.7 s a stride. The 9 m/s clamp caps the cadence.
            walkPhase += dt * Mathf.Clamp(speed, 0f, 9f) * (suited ? 0.75f : 0.95f);
            float sw = Mathf.Sin(walkPhase * Mathf.PI) * walkAmt;
            float sw2 = Mathf.Cos(walkPhase * Mathf.PI) * walkAmt;

            // One footstep each time the step swings over, rather than a looping sound
            // which would be wrong while it stands still.
            if (walkAmt > 0.4f && Mathf.Sign(sw) != stepSide)
            {
                // stepSide starts at 0, which Mathf.Sign never returns, so the first step past
                // walkAmt 0.4 always sounds. After that, two steps per stride.
                stepSide = Mathf.Sign(sw);
                Play("wear_step", suited ? 0.8f : 0.55f, suited ? UnityEngine.Random.Range(0.95f, 1.05f) : 0.7f);
            }

            // The head turns round to 180 while it attacks in the suit, and back
            // again otherwise; the idle sway is added on top.
            twist = Mathf.MoveTowards(twist, state == 2 && suited ? 180f : 0f, dt * 420f);

            // lean switches straight between 0 and 1, so the attack posture snaps rather than
            // blends.
            float lean = state == 2 ? 1f : 0f; // attack lean

            // Breathing sway plus the weight shift, so the body is not rigid.
            r.Pose(k[1], new Vector3((suited ? 4f : 6f) * walkAmt + (suited ? 18f : 10f) * lean, 0, 0));
            // Bare: the head pitches down 10 degrees in an attack and rolls constantly. Suited:
            // the yaw sway fades out as lean reaches 1, and the twist is added to yaw.
            r.Pose(k[2], new Vector3(suited ? 0 : -10f * lean, twist + (suited ? Mathf.Sin(Time.time * 0.4f) * 12f * (1f - lean) : Mathf.Sin(Time.time * 1.7f) * 8f), suited ? 0 : Mathf.Sin(Time.time * 0.9f) * 14f));

            float arm = -75f * lean; // raised into a grab
            r.Pose(k[3], new Vector3(arm - 28f * sw, 0, -6f));
            r.Pose(k[4], new Vector3(arm + 28f * sw, 0, 6f));
            // Each forearm bends only on its own half of the stride.
            r.Pose(k[5], new Vector3(-15f - 20 * Mathf.Max(0, sw2), 0, 0));   // L forearm
            r.Pose(k[6], new Vector3(-15f - 20 * Mathf.Max(0, -sw2), 0, 0));  // R forearm
            r.Pose(k[7], new Vector3(30f * sw, 0, 0));
            r.Pose(k[8], new Vector3(-30f * sw, 0, 0));
            // Shins bend only while their foot swings forward.
            r.Pose(k[9], new Vector3(Mathf.Max(0, sw2) * 35f, 0, 0));
            r.Pose(k[10], new Vector3(Mathf.Max(0, -sw2) * 35f, 0, 0));

            // The hips bob up to 0.05 m, twice per stride.
            r.Pose(k[0], Vector3.zero, new Vector3(0, Mathf.Abs(sw2) * 0.05f, 0));

            // wander sounds (only when bare and not attacking)
            if (!suited && state != 2)
            {
                // The growl timer only runs while bare and not attacking, one growl every 10 to 20
                // s.
                growlCd -= dt;
                if (growlCd <= 0f)
                {
                    growlCd = UnityEngine.Random.Range(10f, 20f);
                    Play("wear_growl", 0.6f, UnityEngine.Random.Range(0.8f, 1.0f), true);
                }
            }

            // name tag: billboard toward camera when wearing
            if (tag != null)
            {
                Transform cam = null;
                if (LocalPlayer != null && LocalPlayer.gameplayCamera != null)
                    cam = LocalPlayer.gameplayCamera.transform;
                else if (Camera.main != null)
                    cam = Camera.main.transform;
                if (cam != null)
                {
                    // Forward points away from the camera, the usual facing for world-space text
                    // to read the right way round.
                    tag.transform.rotation = Quaternion.LookRotation(tag.transform.position - cam.position);
                    // Shown while the local player can see it, hidden while it attacks.
                    bool seen = state != 2 && LocalPlayer != null && Horror.Sees(LocalPlayer, tag.transform.position, 18f, 25f);
                    // Alpha lives on the root's CanvasGroup when we cloned the username
                    // prefab; fall back to the text alpha for the plain TMP path.
                    float cur = tagGroup != null ? tagGroup.alpha : (tagText != null ? tagText.alpha : 1f);
                    float want = seen ? 1f : 0f;
                    // Fades fully in or out in about 0.33 s. Alpha counts as 1 when there is
                    // neither a group nor plain text.
                    float a = Mathf.MoveTowards(cur, want, dt * 3f);
                    if (tagGroup != null) tagGroup.alpha = a;
                    if (tagText != null) tagText.alpha = a;
                }
            }
        }
    }
}
