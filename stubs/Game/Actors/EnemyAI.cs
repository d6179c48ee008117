// Stand-in for the game's enemy base (EnemyAI, its hitbox relay, EnemyType), since the game cannot run here.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public partial class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public AudioSource creatureSFX;
    public AudioSource creatureVoice;
    public Animator creatureAnimator;
    public NavMeshAgent agent;
    public Transform eye;
    public float AIIntervalTime = 0.2f;
    public float updatePositionThreshold = 1f;
    public float syncMovementSpeed = 0.22f;
    public int enemyHP = 3;
    public bool isOutside;
    public bool isEnemyDead;
    public bool isInsidePlayerShip;
    public bool inSpecialAnimation;
    public PlayerControllerB inSpecialAnimationWithPlayer;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination = true;
    public Vector3 destination;
    public int currentBehaviourStateIndex;
    public EnemyBehaviourState[] enemyBehaviourStates;
    public GameObject[] allAINodes;
    public Vector3 serverPosition;
    public float targetYRotation;
    public MeshRenderer[] meshRenderers;
    public int thisEnemyIndex;
    public float stunNormalizedTimer;
    public AISearchRoutine currentSearch;
    [NonSerialized] float aiTimer;
    [NonSerialized] NavMeshPath path;
    static int enemiesSpawned;

    static int SightMask => StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : 1 | 1 << 8 | 1 << 11;

    public virtual void Start()
    {
        agent = GetComponentInChildren<NavMeshAgent>();
        allAINodes = GameObject.FindGameObjectsWithTag(isOutside ? "OutsideAINode" : "AINode");
        serverPosition = destination = transform.position;
        meshRenderers = GetComponentsInChildren<MeshRenderer>(true);
        thisEnemyIndex = enemiesSpawned++;
        if (RoundManager.Instance != null && !RoundManager.Instance.SpawnedEnemies.Contains(this)) RoundManager.Instance.SpawnedEnemies.Add(this);
    }

    public virtual void Update()
    {
        if (stunNormalizedTimer > 0f)
            stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime / Mathf.Max(0.01f, enemyType != null ? enemyType.stunTimeMultiplier : 1f));
        var sor = StartOfRound.Instance;
        isInsidePlayerShip = sor != null && sor.shipBounds != null && sor.shipBounds.bounds.Contains(transform.position);
        // Clients that do not own the enemy stop here in this stub, so their copy never moves; in
        // the game they move it toward serverPosition and targetYRotation.
        if (isEnemyDead || !IsOwner) return;
        if (Vector3.Distance(serverPosition, transform.position) > updatePositionThreshold) serverPosition = transform.position;
        if (movingTowardsTargetPlayer && targetPlayer != null)
        {
            destination = targetPlayer.transform.position;
            if (NavMesh.SamplePosition(destination, out var hit, 3f, agent != null ? agent.areaMask : NavMesh.AllAreas)) destination = hit.position;
            moveTowardsDestination = true;
        }
        aiTimer += Time.deltaTime;
        if (aiTimer >= AIIntervalTime && !inSpecialAnimation)
        {
            aiTimer = 0f;
            DoAIInterval();
        }
    }

    public virtual void DoAIInterval()
    {
        if (moveTowardsDestination && AgentReady) agent.SetDestination(destination);
    }

    bool AgentReady => agent != null && agent.enabled && agent.isOnNavMesh;

    bool PathTo(Vector3 position)
    {
        path ??= new NavMeshPath();
        bool ok = AgentReady ? agent.CalculatePath(position, path)
            : NavMesh.CalculatePath(transform.position, position, agent != null ? agent.areaMask : NavMesh.AllAreas, path);
        return ok && path.status == NavMeshPathStatus.PathComplete;
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (NavMesh.SamplePosition(position, out var hit, 1.75f, agent != null ? agent.areaMask : NavMesh.AllAreas)) position = hit.position;
        if (checkForPath && !PathTo(position)) return false;
        moveTowardsDestination = true;
        movingTowardsTargetPlayer = false;
        destination = position;
        return true;
    }

    public void SwitchToBehaviourState(int stateIndex)
    {
        // This stub only changes the local index; the game also sends the new state to the other
        // clients over the network.
        currentBehaviourStateIndex = stateIndex;
    }

    // The offset-th farthest node from pos that can be reached (and, if asked, that no player sees);
    // capDistance >= 0 leaves out nodes farther than that from pos.
    public Transform ChooseFarthestNodeFromPosition(Vector3 pos, bool avoidLineOfSight = false, int offset = 0, bool doAsync = false, int maxAsyncIterations = 50, float capDistance = -1f)
    {
        // doAsync and maxAsyncIterations are ignored in this stub, which checks every node in one
        // call, whereas the game can spread those checks over several calls.
        Transform found = null;
        if (allAINodes == null) return null;
        foreach (var node in allAINodes.Where(n => n != null).OrderByDescending(n => Vector3.Distance(n.transform.position, pos)))
        {
            Vector3 p = node.transform.position;
            if (capDistance >= 0f && Vector3.Distance(p, pos) > capDistance) continue;
            if (!PathTo(p)) continue;
            if (avoidLineOfSight && StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts.Any(pl => pl != null && pl.isPlayerControlled && !pl.isPlayerDead
                && !Physics.Linecast((pl.gameplayCamera != null ? pl.gameplayCamera.transform : pl.transform).position, p + Vector3.up, SightMask, QueryTriggerInteraction.Ignore))) continue;
            found = node.transform;
            if (offset-- <= 0) break;
        }
        return found;
    }

    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60, float proximityAwareness = -1f, Transform overrideEye = null)
    {
        Transform e = overrideEye != null ? overrideEye : eye != null ? eye : transform;
        float d = Vector3.Distance(e.position, objectPosition);
        if (d >= range || Physics.Linecast(e.position, objectPosition, SightMask, QueryTriggerInteraction.Ignore)) return false;
        return Vector3.Angle(e.forward, objectPosition - e.position) <= width || d < proximityAwareness;
    }

    // ignoreEnemyAnimation: a player held by an enemy still counts as a target.
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool ignoreEnemyAnimation = false)
    {
        if (playerScript == null || !playerScript.isPlayerControlled || playerScript.isPlayerDead) return false;
        if (!ignoreEnemyAnimation && playerScript.inAnimationWithEnemy != null) return false;
        if (!overrideInsideFactoryCheck && playerScript.isInsideFactory == isOutside) return false;
        if (cannotBeInShip && playerScript.isInHangarShipRoom) return false;
        var sor = StartOfRound.Instance;
        return !(isOutside && sor != null && sor.hangarDoorsClosed && playerScript.isInHangarShipRoom != isInsidePlayerShip);
    }

    // The local player whose collider touched this enemy, when the touch may count.
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || inKillAnimation || stunNormalizedTimer > 0f || other == null) return null;
        var p = other.GetComponentInParent<PlayerControllerB>();
        var gnm = GameNetworkManager.Instance;
        if (p == null || gnm == null || p != gnm.localPlayerController) return null;
        if (p.inAnimationWithEnemy != null && p.inAnimationWithEnemy != this) return null;
        return PlayerIsTargetable(p, false, overrideIsInsideFactoryCheck, true) ? p : null;
    }

    public virtual void OnCollideWithPlayer(Collider other) { }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        // This stub only logs the hit; the game's base method also plays the enemy's hit sound
        // when playHitSFX is set.
        Console.WriteLine($"[Game] {EnemyName} hit (force {force}) by {(playerWhoHit != null ? playerWhoHit.playerUsername : "something")}");
    }

    string EnemyName => enemyType != null ? enemyType.enemyName : name;

    public virtual void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead && !destroy) return;
        isEnemyDead = true;
        movingTowardsTargetPlayer = moveTowardsDestination = false;
        targetPlayer = null;
        if (agent != null)
        {
            if (AgentReady) agent.ResetPath();
            agent.enabled = false;
        }
        Console.WriteLine($"[Game] {EnemyName} killed");
        if (!destroy || (enemyType != null && !enemyType.canBeDestroyed)) return;
        if (IsServer && NetworkObject != null && NetworkObject.IsSpawned) NetworkObject.Despawn();
        else Destroy(gameObject);
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (!IsOwner || isEnemyDead || (enemyType != null && !enemyType.canDie)) return;
        KillEnemy(overrideDestroy || (enemyType != null && enemyType.destroyOnDeath));
    }

    // Shown on layer Enemies (19), hidden on EnemiesNotRendered (23); renderers tagged "DoNotSet" keep theirs.
    public virtual void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false, bool tamperWithMeshes = false)
    {
        if (meshRenderers == null) return;
        foreach (var r in meshRenderers)
            if (r != null && (overrideDoNotSet || !r.CompareTag("DoNotSet"))) r.gameObject.layer = enable ? 19 : 23;
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null) return;
        search.inProgress = false;
        if (clear) search.unsearchedNodes = allAINodes != null ? allAINodes.ToList() : new List<GameObject>();
        if (currentSearch == search) currentSearch = null;
    }

    public override void OnDestroy()
    {
        if (RoundManager.Instance != null) RoundManager.Instance.SpawnedEnemies.Remove(this);
        base.OnDestroy();
    }
}

[Serializable]
public partial class AISearchRoutine
{
    public bool inProgress;
    public List<GameObject> unsearchedNodes = new List<GameObject>();
}

[Serializable]
public partial class EnemyBehaviourState
{
    public string name;
}

// Relays a player touching the enemy's trigger hitbox to the enemy.
public partial class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    void OnTriggerStay(Collider other)
    {
        if (mainScript == null || other == null) return;
        // This stub also accepts any collider under a PlayerControllerB; the game passes only
        // colliders tagged Player on to OnCollideWithPlayer.
        if (other.CompareTag("Player") || other.GetComponentInParent<PlayerControllerB>() != null) mainScript.OnCollideWithPlayer(other);
    }
}

public partial class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public AnimationCurve probabilityCurve;
    public AnimationCurve numberSpawnedFalloff;
    public bool useNumberSpawnedFalloff;
    public int spawnInGroupsOf = 1;
    public float PowerLevel = 1f;
    public int MaxCount = 1;
    public int numberSpawned;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
    public bool canDie = true;
    public bool canBeStunned = true;
    public bool canBeDestroyed;
    public bool destroyOnDeath;
    public float stunTimeMultiplier = 1f;
    public float doorSpeedMultiplier = 1f;
    public float stunGameDifficultyMultiplier;
    public bool canSeeThroughFog;
    public float loudnessMultiplier = 1f;
    public float timeToPlayAudio = 0.5f;
    public float pushPlayerForce;
    public float pushPlayerDistance;
    public float normalizedTimeInDayToLeave = 1f;
}
