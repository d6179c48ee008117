/*
 * Assembles each mob as a network prefab with its enemy type, bestiary node and keyword. Build
 * creates the root, parks it under a hidden inactive holder and adds the visible rig, hitbox, scan
 * node, audio, navigation and physics. It attaches the AI component of type T last, so every
 * reference it receives already exists. MakeScan and MakeTrigger create collider children that
 * Build or other code can reuse. FixIcon borrows a hover sprite from any already loaded
 * InteractTrigger and caches it in a static field.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace MobPack.Core
{
    /// <summary>Builds mobs from a spec: a network prefab with rig, hitbox, scan node, audio, agent and AI,
    /// plus its enemy type and bestiary entries.</summary>
    internal static class MobFactory
    {
        /// <summary>
        /// Created lazily by Holder and kept for the rest of the session; every prefab built while
        /// active hangs under it.
        /// </summary>
        private static GameObject holder;

        /// <summary>
        /// The spec s supplies every per-mob value. The caller gets back the AI component on the
        /// new root, plus the enemy type, terminal node and keyword as out values. Nothing here
        /// registers them beyond what CreateNetworkPrefab itself does.
        /// </summary>
        internal static T Build<T>(MobSpec s, out EnemyType type, out TerminalNode node, out TerminalKeyword kw) where T : MobAI
        {
            // The same "MobPack_" + id prefix also names the enemy type, node and keyword, which
            // keeps those names distinct only while ids are.
            var root = NetworkPrefabs.CreateNetworkPrefab("MobPack_" + s.id);
            // Each call adds another 3D AudioSource to root with no doppler and linear rolloff
            // from 3 units. For example, Src(40) fades to silence at 40 units.
            AudioSource Src(float max)
            {
                var a = root.AddComponent<AudioSource>();
                a.playOnAwake = false; a.spatialBlend = 1f; a.dopplerLevel = 0f; a.rolloffMode = AudioRolloffMode.Linear; a.minDistance = 3f; a.maxDistance = max;
                return a;
            }
            // The holder is inactive, so a root moved under it becomes inactive in the hierarchy
            // as well. With false as the second argument, the root keeps its local transform.
            if (root.activeInHierarchy) root.transform.SetParent(Holder.transform, false);
            // NameToLayer runs on every EnemiesLayer read, so the value is read once and reused
            // for root, rig and hitbox.
            int enemies = EnemiesLayer;
            root.layer = enemies;

            type = ScriptableObject.CreateInstance<EnemyType>();
            type.name = "MobPack_" + s.id;
            type.enemyName = s.enemyName;
            type.enemyPrefab = root;
            // Both curves hold the constant value 1 over the 0..1 range.
            type.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            type.numberSpawnedFalloff = AnimationCurve.Constant(0f, 1f, 1f);
            type.useNumberSpawnedFalloff = false;
            type.spawnInGroupsOf = 1;
            type.PowerLevel = s.power;
            type.MaxCount = s.maxCount;
            type.isOutsideEnemy = s.outside;
            type.isDaytimeEnemy = false;
            type.canDie = true;
            type.canBeStunned = true;
            type.canBeDestroyed = true;
            type.destroyOnDeath = false;
            type.stunTimeMultiplier = 1f;
            type.doorSpeedMultiplier = 1f;
            type.stunGameDifficultyMultiplier = 0f;
            type.canSeeThroughFog = true;
            type.loudnessMultiplier = 1f;
            type.timeToPlayAudio = 0.5f;
            type.pushPlayerForce = 0f;
            type.pushPlayerDistance = 0f;
            type.normalizedTimeInDayToLeave = 1f;

            var rig = MobModels.Build(s.model, root.transform, enemies);

            // Trigger box on the enemies layer. Its EnemyAICollisionDetect gets its mainScript
            // only after the AI component exists, further down.
            var hb = new GameObject("Hitbox");
            hb.transform.SetParent(root.transform, false);
            hb.layer = enemies;
            var bc = hb.AddComponent<BoxCollider>();
            bc.isTrigger = true;
            bc.center = s.hitCenter;
            bc.size = s.hitSize;
            var detect = hb.AddComponent<EnemyAICollisionDetect>();

            // Outside mobs can be scanned from 80 units away, inside mobs from 35.
            var scan = MakeScan(root.transform, s.scanPos, s.scanHeader, s.scanSub, s.outside ? 80 : 35);

            // Both sources sit on root; the first becomes creatureSFX and the second
            // creatureVoice.
            var creature = Src(s.audioMax);
            var voice = Src(s.voiceMax);

            var agent = root.AddComponent<NavMeshAgent>();
            agent.radius = s.agentRadius;
            agent.height = s.agentHeight;
            agent.speed = s.speed;
            agent.angularSpeed = s.angular;
            agent.acceleration = s.accel;
            agent.stoppingDistance = 0.4f;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
            agent.autoBraking = true;

            var animator = root.AddComponent<Animator>();   // dormant
            animator.enabled = false;
            // Kinematic and gravity-free, so physics never moves the body and only the agent does.
            var rb = root.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;

            var ai = root.AddComponent<T>();
            ai.enemyType = type;
            ai.creatureSFX = creature;
            ai.creatureVoice = voice;
            ai.creatureAnimator = animator;
            ai.AIIntervalTime = s.aiInterval;
            ai.updatePositionThreshold = 0.25f;
            ai.syncMovementSpeed = 0.18f;
            ai.enemyHP = s.hp;
            ai.isOutside = s.outside;
            ai.rig = rig;
            ai.scan = scan;
            // If the rig has no "Eye" anchor, the root transform serves as the eye.
            Transform eye = rig.Anchor("Eye");
            ai.eye = eye != null ? eye : root.transform;
            // Three behaviour state slots, indices 0 to 2.
            ai.enemyBehaviourStates = new[] { new EnemyBehaviourState { name = "A" }, new EnemyBehaviourState { name = "B" }, new EnemyBehaviourState { name = "C" } };
            // This closes the link from hitbox to AI; before this line, mainScript holds nothing
            // set by Build.
            detect.mainScript = ai;

            node = ScriptableObject.CreateInstance<TerminalNode>();
            node.name = "MobPack_" + s.id + "TN";
            node.creatureName = s.enemyName;
            node.clearPreviousText = true;
            node.maxCharactersToType = 35;
            // The bestiary text is followed by two newlines; the node clears the previous terminal
            // text before showing it.
            node.displayText = s.bestiary + "\n\n";
            kw = ScriptableObject.CreateInstance<TerminalKeyword>();
            kw.name = "MobPack_" + s.id + "TK";
            kw.word = s.keyword;
            return ai;
        }

        /// <summary>
        /// Places a unit-sized trigger cube at pos under parent on the ScanNode layer. It can be
        /// scanned from 1 unit up to maxRange and needs line of sight.
        /// </summary>
        internal static ScanNodeProperties MakeScan(Transform parent, Vector3 pos, string header, string sub, int maxRange)
        {
            var go = new GameObject("ScanNode");
            go.transform.SetParent(parent, false);
            go.layer = LayerMask.NameToLayer("ScanNode");
            go.transform.localPosition = pos;
            var c = go.AddComponent<BoxCollider>();
            c.isTrigger = true;
            c.size = Vector3.one;
            var sp = go.AddComponent<ScanNodeProperties>();
            sp.headerText = header;
            sp.subText = sub;
            sp.nodeType = 1;
            sp.minRange = 1;
            sp.maxRange = maxRange;
            sp.requiresLineOfSight = true;
            sp.creatureScanID = -1;
            return sp;
        }

        /// <summary>
        /// Created on first read: the holder is inactive, survives scene loads, and is hidden and
        /// never saved. A holder destroyed later is rebuilt on the next read.
        /// </summary>
        internal static GameObject Holder
        {
            get
            {
                if (holder == null)
                {
                    holder = new GameObject("MobPack_Prefabs");
                    holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                    holder.hideFlags = HideFlags.HideAndDontSave;
                }
                return holder;
            }
        }

        /// <summary>
        /// Adds a press-to-use trigger on the InteractableObject layer with the InteractTrigger
        /// tag, open to one- and two-handed items, with a 1 second cooldown.
        /// </summary>
        internal static InteractTrigger MakeTrigger(Transform parent, string name, Vector3 center, Vector3 size, string tip)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.layer = LayerMask.NameToLayer("InteractableObject");
            go.tag = "InteractTrigger";
            var c = go.AddComponent<BoxCollider>();
            c.isTrigger = true;
            c.center = center;
            c.size = size;
            var t = go.AddComponent<InteractTrigger>();
            t.hoverTip = tip;
            t.disabledHoverTip = "";
            t.interactable = true;
            t.oneHandedItemAllowed = true;
            t.twoHandedItemAllowed = true;
            t.holdInteraction = false;
            t.timeToHold = 0.5f;
            t.timeToHoldSpeedMultiplier = 1f;
            t.interactCooldown = true;
            t.cooldownTime = 1f;
            t.disableTriggerMesh = true;
            // Any field whose type derives from UnityEventBase and is still null gets a new
            // instance from its parameterless constructor, so later listener code finds an object.
            // If construction throws, that field simply stays null.
            foreach (var f in typeof(InteractTrigger).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (typeof(UnityEventBase).IsAssignableFrom(f.FieldType) && f.GetValue(t) == null)
                    try { f.SetValue(t, Activator.CreateInstance(f.FieldType)); } catch { }
            return t;
        }

        private static Sprite hand;
        /// <summary>
        /// A trigger that already has an icon is left alone. Otherwise the first hover icon found
        /// on any loaded InteractTrigger is cached in hand. If none is found, hand stays null, both
        /// icons are set to null, and the next call searches again.
        /// </summary>
        internal static void FixIcon(InteractTrigger it)
        {
            if (it == null || it.hoverIcon != null) return;
            if (hand == null)
                foreach (var t in Resources.FindObjectsOfTypeAll<InteractTrigger>())
                    if (t != null && t.hoverIcon != null) { hand = t.hoverIcon; break; }
            it.hoverIcon = hand;
            it.disabledHoverIcon = hand;
        }

        /// <summary>
        /// NameToLayer gives -1 when no layer has that name.
        /// </summary>
        internal static int EnemiesLayer => LayerMask.NameToLayer("Enemies");
    }
}
