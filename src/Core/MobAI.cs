/*
 * Base class for the pack's enemies: it registers each instance with MobCleanup on Start, then
 * runs a per-frame loop that hands the frame time to the subclass's MobUpdate. Once a second that
 * loop removes the mob when the round no longer allows it, and every half second it keeps the mesh
 * visible to the local viewer. Subclasses hook in through OnMobStart, MobUpdate and OnVictimFreed,
 * and share helpers for sound, camera shake, moving the local player and capped damage. A grabbed
 * player is held in victim by LockVictim and released by FreeVictimLocal, which removal,
 * destruction and death all call first so the player is not left locked.
 */
using System.Collections;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.AI;
using GameNetcodeStuff;

namespace MobPack.Core
{
    public abstract class MobAI : EnemyAI
    {
        /// <summary>
        /// Optional; when set, its materials are applied in Start before the base initialization,
        /// and a failure there is only logged.
        /// </summary>
        public MobRig rig;
        public ScanNodeProperties scan;
        /// <summary>
        /// Time.time at Start; ShouldExist measures the 15-second grace period from it.
        /// </summary>
        protected float spawnedAt;
        /// <summary>
        /// Set once removal begins; it stops Update from running any further logic and makes
        /// RemoveSelf act only once.
        /// </summary>
        protected bool removing;
        /// <summary>
        /// Countdown timers: roundCheck reruns ShouldExist every second, meshCheck reruns the
        /// visibility check every half second.
        /// </summary>
        float roundCheck;
        float meshCheck;
        protected bool hiddenByLogic;
        /// <summary>
        /// Player held by LockVictim; FreeVictimLocal clears it.
        /// </summary>
        protected PlayerControllerB victim;

        /// <summary>
        /// Per-frame subclass logic, called after base.Update and the visibility check, and skipped
        /// once removal has begun.
        /// </summary>
        protected abstract void MobUpdate(float dt);

        public override void Start()
        {
            // Registration comes before base.Start, so cleanup can find the mob even if a later
            // step throws.
            MobCleanup.Normalize(gameObject);
            MobCleanup.Mobs.Add(this);
            spawnedAt = Time.time;
            try { if (rig != null) rig.ApplyMaterials(); } catch (System.Exception e) { Plugin.Log.LogError("MobPack materials: " + e); }
            base.Start();
            try
            {
                // Routes every child AudioSource, inactive ones included, through the mixer group
                // the local player's item audio uses; any failure leaves the sources as they were.
                var lp = LocalPlayer;
                var group = lp != null && lp.itemAudio != null ? lp.itemAudio.outputAudioMixerGroup : null;
                if (group != null)
                    foreach (var src in GetComponentsInChildren<AudioSource>(true)) src.outputAudioMixerGroup = group;
            }
            catch { }
            // Runs after base.Start, so subclasses see the game's enemy setup already done.
            OnMobStart();
            Plugin.Log.LogInfo($"[MobPack] {enemyType.enemyName} spawned at {transform.position} ({(IsServer ? "host" : "client")}).");
            // Logs a renderer, layer and shader report four seconds after spawn.
            StartCoroutine(Diagnose());
        }

        protected virtual void OnMobStart() { }

        /// Manual movement only: the agent never moves or turns the mob
        protected void DetachAgent()
        {
            // Clearing these flags stops the base enemy code from steering toward a destination or
            // target player; zero speeds and no avoidance leave the agent inert.
            moveTowardsDestination = false;
            movingTowardsTargetPlayer = false;
            if (agent == null) return;
            agent.updatePosition = false;
            agent.updateRotation = false;
            agent.speed = 0f;
            agent.angularSpeed = 0f;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
            // ResetPath is only attempted on an enabled agent placed on a NavMesh, and any
            // exception is ignored.
            try { if (agent.enabled && agent.isOnNavMesh) agent.ResetPath(); } catch { }
        }

        internal static PlayerControllerB LocalPlayer => GameNetworkManager.Instance != null
            ? GameNetworkManager.Instance.localPlayerController : null;

        protected static bool IsLocal(PlayerControllerB p) => p != null && p == LocalPlayer;
        protected static PlayerControllerB PlayerById(int id)
        {
            // Ids outside allPlayerScripts give null instead of an index error.
            if (id < 0 || StartOfRound.Instance == null || id >= StartOfRound.Instance.allPlayerScripts.Length)
                return null;
            return StartOfRound.Instance.allPlayerScripts[id];
        }
        protected static bool Alive(PlayerControllerB p)
            => p != null && p.isPlayerControlled && !p.isPlayerDead;

        internal static float ClockHour()
        {
            var t = TimeOfDay.Instance;
            if (t == null) return 0f;
            // Maps the day fraction onto hours starting at 6: normalizedTimeOfDay 0.5 with 18
            // hours gives 6 + 9 = 15. The fraction is clamped to 0 to 1 and the hour count is at
            // least 1.
            return 6f + Mathf.Clamp01(t.normalizedTimeOfDay) * Mathf.Max(1, t.numberOfHours);
        }

        protected bool ShouldExist()
        {
            var s = StartOfRound.Instance; var r = RoundManager.Instance;
            // False removes the mob: no round manager, no level, or a level that spawns no
            // enemies.
            if (s == null || r == null || r.currentLevel == null || !r.currentLevel.spawnEnemiesAndScrap) return false;
            // grace period after landing for the ship interior to load
            return !s.inShipPhase || (Time.time - spawnedAt) <= 15f;
        }

        protected void RemoveSelf()
        {
            if (removing) return;
            // Only the server may despawn a networked mob; an unspawned local copy is destroyed
            // directly. The victim is freed first in both cases.
            bool networked = NetworkObject != null && NetworkObject.IsSpawned;
            if (IsServer && networked) { removing = true; FreeVictimLocal(); NetworkObject.Despawn(); }
            else if (!networked) { removing = true; FreeVictimLocal(); Destroy(gameObject); }
            // spawned client: wait for the server despawn
        }

        /// <summary>Emergency: everything off and silent until the server's despawn arrives.</summary>
        internal void HideLocal()
        {
            foreach (var rend in GetComponentsInChildren<Renderer>(true)) rend.enabled = false;
            foreach (var col in GetComponentsInChildren<Collider>(true)) col.enabled = false;
            if (creatureSFX) creatureSFX.Stop();
            if (creatureVoice) creatureVoice.Stop();
        }

        /// <summary>False while the viewer sits in the closed ship and the mob is outside it.</summary>
        bool ViewerCanSee()
        {
            var me = LocalPlayer;
            if (me == null) return true;
            // A dead player is judged by the player they spectate.
            var p = (me.isPlayerDead && me.spectatedPlayerScript != null) ? me.spectatedPlayerScript : me;
            var s = StartOfRound.Instance;
            return !(s != null && s.hangarDoorsClosed && p.isInHangarShipRoom && !isInsidePlayerShip);
        }

        public override void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false, bool tamperWithMeshes = false)
            => base.EnableEnemyMesh(enable || ViewerCanSee(), overrideDoNotSet, tamperWithMeshes);

        void KeepVisible(float dt)
        {
            meshCheck -= dt;
            if (meshCheck > 0f) return;
            meshCheck = 0.5f;
            bool vis = ViewerCanSee();
            // Each visibility state has its own layer on the first mesh renderer; the base call
            // runs only when that layer does not match, so the mesh is not reset every half
            // second.
            int want = vis ? 19 : 23;
            if (meshRenderers != null && meshRenderers.Length > 0 && meshRenderers[0] != null
                && meshRenderers[0].gameObject.layer != want)
                base.EnableEnemyMesh(vis, true, false);
        }

        public override void Update()
        {
            roundCheck -= Time.deltaTime;
            if (roundCheck <= 0f) { roundCheck = 1f; if (!ShouldExist()) RemoveSelf(); }
            // A removed mob returns before base.Update, so no behaviour runs while the despawn is
            // pending.
            if (removing) return;
            base.Update();
            KeepVisible(Time.deltaTime);
            MobUpdate(Time.deltaTime);
        }

        #region shared helpers
        protected void Play(string clip, float vol = 1f, float pitch = 1f, bool voice = false, float noiseRange = 0f)
        {
            // Unknown clip names or a missing source play nothing.
            var ac = MobAudio.Get(clip);
            var src = voice ? creatureVoice : creatureSFX;
            if (ac == null || src == null) return;
            // The pitch stays set on the shared source after this sound.
            src.pitch = pitch;
            // Local playback is scaled by Plugin.MasterVolume, while the walkie-talkie relay uses
            // 0.8 of vol without it.
            src.PlayOneShot(ac, vol * Plugin.MasterVolume);
            // relayed through any walkie-talkie aboard the ship
            try { WalkieTalkie.TransmitOneShotAudio(src, ac, vol * 0.8f); } catch { }
            // Only the server raises the in-game noise, and only when a range is given.
            if (noiseRange > 0f && IsServer && RoundManager.Instance != null)
                RoundManager.Instance.PlayAudibleNoise(src.transform.position, noiseRange, 0.6f);
        }

        /// <summary>Camera shake on the local player.</summary>
        protected static void Shake(Vector3 at, float big, float small)
        {
            var p = LocalPlayer;
            if (p == null || HUDManager.Instance == null) return;
            float d = Vector3.Distance(p.transform.position, at);
            // The big radius is checked first: with big 5 and small 15, a player 10 units away
            // gets a small shake and one 20 away gets none.
            if (d < big) HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
            else if (d < small) HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
        }

        /// <summary>Ties the player to this mob's animation.</summary>
        protected void LockVictim(PlayerControllerB p)
        {
            victim = p;
            // Passing null just clears victim without touching any player.
            if (p == null) return;
            p.inAnimationWithEnemy = this;
            p.inSpecialInteractAnimation = true;
            inSpecialAnimationWithPlayer = p;
        }

        /// <summary>Always runs locally (host + client) so the game can't get stuck.</summary>
        internal void FreeVictimLocal()
        {
            if (victim == null) return;
            try
            {
                // Fields are cleared only where they still point at this mob; an exception in the
                // subclass hook is swallowed, so victim is still reset below.
                if (victim.inAnimationWithEnemy == this) victim.inAnimationWithEnemy = null;
                victim.inSpecialInteractAnimation = false;
                if (inSpecialAnimationWithPlayer == victim) inSpecialAnimationWithPlayer = null;
                OnVictimFreed(victim);
            }
            catch { }
            victim = null;
        }
        protected virtual void OnVictimFreed(PlayerControllerB p) { }

        /// <summary>Move the local player without the CharacterController fighting back.</summary>
        protected static void PutLocal(PlayerControllerB p, Vector3 pos)
        {
            p.transform.position = pos;
            // Without syncing transforms, physics queries would still see the old position.
            Physics.SyncTransforms();
        }

        /// <summary>Safe hit: never kills unless allowed; the mob picks his finisher.</summary>
        protected static void HurtLocal(PlayerControllerB p, int dmg, bool canKill, CauseOfDeath cause, Vector3 force = default)
        {
            // Damage is applied only on the hurt player's own client.
            if (!IsLocal(p) || p.isPlayerDead || dmg <= 0) return;
            // With canKill false the hit leaves at least 1 health: health 20 and dmg 30 becomes
            // 19; at health 1 it becomes 0 and nothing is dealt.
            if (!canKill && p.health - dmg <= 0) dmg = p.health - 1;
            if (dmg <= 0) return;
            p.DamagePlayer(dmg, true, true, cause, 0, false, force);
        }
        #endregion

        public override void OnDestroy()
        {
            // Release and unregister before base teardown.
            FreeVictimLocal();
            MobCleanup.Mobs.Remove(this);
            base.OnDestroy();
        }

        public override void KillEnemy(bool destroy = false)
        {
            // Frees the victim when the mob dies as well as when it is removed.
            FreeVictimLocal();
            base.KillEnemy(destroy);
        }

        IEnumerator Diagnose()
        {
            yield return new WaitForSeconds(4f);
            try
            {
                var rs = GetComponentsInChildren<Renderer>(true);
                // Reports the first non-null shared material and the distinct layer names; any
                // error becomes a warning.
                var mat = rs.Select(r => r.sharedMaterial).FirstOrDefault(m => m != null);
                string layers = string.Join(",", rs.Select(r => LayerMask.LayerToName(r.gameObject.layer)).Distinct());
                Plugin.Log.LogInfo(
                    $"[MobPack] {enemyType.enemyName} diag: renderers {rs.Length} (enabled {rs.Count(r => r.enabled)}, visible {rs.Count(r => r.isVisible)}), layers [{layers}], " +
                    $"mat '{mat?.name}' shader '{mat?.shader?.name}' supported={(mat != null && mat.shader != null && mat.shader.isSupported)}, pos {transform.position}, " +
                    $"state {currentBehaviourStateIndex}, hideFlags {gameObject.hideFlags}.");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[MobPack] diag failed: " + e.Message); }
        }
    }
}
