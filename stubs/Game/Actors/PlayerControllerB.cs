// Stand-in for the game's player controller (health, death, items, camera, name tag), since the game cannot run here.
using System;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;

public enum CauseOfDeath { Unknown, Bludgeoning, Strangulation, Mauling, Crushing, Drowning }

namespace GameNetcodeStuff
{
    public partial class PlayerControllerB : NetworkBehaviour
    {
        public int health = 100;
        public bool isPlayerDead;
        public bool isPlayerControlled;
        public string playerUsername = "Player";
        public ulong playerClientId;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public EnemyAI inAnimationWithEnemy;
        public bool inSpecialInteractAnimation;
        public bool disableMoveInput;
        public CauseOfDeath causeOfDeath;
        public Camera gameplayCamera;
        public CharacterController thisController;
        public Transform localItemHolder;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isHoldingObject;
        public GrabbableObject pocketedFlashlight;
        public Vector3 externalForceAutoFade;
        public int currentSuitID;
        public SkinnedMeshRenderer thisPlayerModel;
        public Canvas usernameCanvas;
        public TextMeshProUGUI usernameBillboardText;
        public AudioSource itemAudio;
        public PlayerControllerB spectatedPlayerScript;

        static AudioMixerGroup sfxGroup;
        static TMP_FontAsset nameFont;

        string Who => $"Player {playerClientId} ({playerUsername})";

        // Stand-in only: builds a whole player (index 0 is the local player) and spawns it on the network.
        public static PlayerControllerB Create(int index, string username)
        {
            var go = new GameObject("Player" + index) { tag = "Player", layer = 3 };
            var no = go.AddComponent<NetworkObject>();
            var cc = go.AddComponent<CharacterController>();
            cc.center = new Vector3(0f, 1f, 0f);
            cc.radius = 0.4f;
            cc.height = 2f;
            var p = go.AddComponent<PlayerControllerB>();
            p.thisController = cc;
            p.playerClientId = (ulong)index;
            p.playerUsername = username;
            p.isPlayerControlled = true;

            var cam = new GameObject("GameplayCamera") { layer = 3 };
            cam.transform.SetParent(go.transform, false);
            cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            p.gameplayCamera = cam.AddComponent<Camera>();
            p.gameplayCamera.enabled = index == 0;
            if (index == 0) cam.tag = "MainCamera";
            p.localItemHolder = new GameObject("ItemHolder").transform;
            p.localItemHolder.SetParent(cam.transform, false);
            p.localItemHolder.localPosition = new Vector3(0.25f, -0.4f, 0.45f);

            p.itemAudio = go.AddComponent<AudioSource>();
            p.itemAudio.playOnAwake = false;
            p.itemAudio.outputAudioMixerGroup = sfxGroup != null ? sfxGroup : (sfxGroup = new AudioMixerGroup { name = "SFX" });

            var model = new GameObject("PlayerModel") { layer = 3 };
            model.transform.SetParent(go.transform, false);
            p.thisPlayerModel = model.AddComponent<SkinnedMeshRenderer>();
            var suits = StartOfRound.Instance != null && StartOfRound.Instance.unlockablesList != null ? StartOfRound.Instance.unlockablesList.unlockables : null;
            if (suits != null && p.currentSuitID < suits.Count) p.thisPlayerModel.sharedMaterial = suits[p.currentSuitID].suitMaterial;

            var canvas = new GameObject("PlayerUsernameCanvas") { layer = 5 };
            canvas.transform.SetParent(go.transform, false);
            canvas.transform.localPosition = new Vector3(0f, 2.3f, 0f);
            canvas.transform.localScale = Vector3.one * 0.01f;
            p.usernameCanvas = canvas.AddComponent<Canvas>();
            canvas.AddComponent<CanvasGroup>();
            var text = new GameObject("UsernameText") { layer = 5 };
            text.transform.SetParent(canvas.transform, false);
            p.usernameBillboardText = text.AddComponent<TextMeshProUGUI>();
            p.usernameBillboardText.text = username;
            p.usernameBillboardText.font = nameFont != null ? nameFont : (nameFont = ScriptableObject.CreateInstance<TMP_FontAsset>());

            no.Spawn();
            if (index == 0 && GameNetworkManager.Instance != null) GameNetworkManager.Instance.localPlayerController = p;
            return p;
        }

        bool IsLocalPlayer => GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this;

        // The local player's own client moves it by the fading outside push (knockback); walls stop it.
        void Update()
        {
            if (!IsLocalPlayer || externalForceAutoFade == Vector3.zero) return;
            if (isPlayerDead || externalForceAutoFade.sqrMagnitude < 0.01f) { externalForceAutoFade = Vector3.zero; return; }
            Vector3 step = new Vector3(externalForceAutoFade.x, 0f, externalForceAutoFade.z) * Time.deltaTime;
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : 1 | 1 << 8 | 1 << 11;
            float r = thisController != null ? thisController.radius : 0.4f;
            if (step != Vector3.zero && !Physics.Raycast(transform.position + Vector3.up, step.normalized, step.magnitude + r, mask, QueryTriggerInteraction.Ignore))
            {
                if (thisController != null) thisController.Move(step);
                else transform.position += step;
            }
            externalForceAutoFade = Vector3.Lerp(externalForceAutoFade, Vector3.zero, 5f * Time.deltaTime);
        }

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            // In this stub, hasDamageSFX, callRPC and fallDamage are ignored: no hurt sound plays
            // and no RPC carries the damage to other clients. The game does both when those flags
            // are true.
            if (!IsOwner || isPlayerDead || !isPlayerControlled) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            Console.WriteLine($"[Game] {Who} took {damageNumber} damage ({causeOfDeath}), health {health}");
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default, bool setOverrideDropItems = false)
        {
            if (!IsOwner || isPlayerDead || !isPlayerControlled) return;
            // In this stub, spawnBody only changes the log line, and bodyVelocity, deathAnimation,
            // positionOffset and setOverrideDropItems are ignored, so no body is spawned and no
            // RPC reports the death. In the game, a true spawnBody leaves a dead body and the
            // death is synced through the server.
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            externalForceAutoFade = Vector3.zero;
            inSpecialInteractAnimation = false;
            for (int i = 0; i < ItemSlots.Length; i++) Release(i, localItemHolder != null ? localItemHolder.position : transform.position + Vector3.up);
            pocketedFlashlight = null;
            Console.WriteLine($"[Game] {Who} killed ({causeOfDeath}){(spawnBody ? "" : ", no body left")}");
        }

        // Stand-in only: the player picks the item up into a free slot and holds it; a held item goes to the
        // pocket (a lit torch keeps shining as the pocketed flashlight).
        public bool PickUp(GrabbableObject item)
        {
            int slot = Array.IndexOf(ItemSlots, null);
            if (item == null || item.isHeld || isPlayerDead || slot < 0) return false;
            var prev = currentlyHeldObjectServer;
            if (prev != null)
            {
                prev.isPocketed = true;
                prev.EnableItemMeshes(false);
                if (prev is FlashlightItem f && f.isBeingUsed) pocketedFlashlight = f;
            }
            ItemSlots[slot] = item;
            currentItemSlot = slot;
            currentlyHeldObjectServer = item;
            isHoldingObject = true;
            if (pocketedFlashlight == item) pocketedFlashlight = null;
            item.playerHeldBy = this;
            item.isHeld = true;
            item.isPocketed = false;
            item.parentObject = localItemHolder;
            item.fallTime = 1f;
            item.EnableItemMeshes(true);
            return true;
        }

        // Drops the held item where the player stands (it falls to the floor), or places it on a parent.
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            var item = currentlyHeldObjectServer;
            if (item == null) return;
            Release(Array.IndexOf(ItemSlots, item), transform.position + Vector3.up);
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
            if (!placeObject) return;
            item.fallTime = 1f;
            if (parentObjectTo != null)
            {
                item.transform.SetParent(parentObjectTo.transform, true);
                item.transform.localPosition = placePosition;
                if (matchRotationOfParent) item.transform.rotation = parentObjectTo.transform.rotation;
            }
            else item.transform.position = placePosition;
        }

        void Release(int slot, Vector3 at)
        {
            if (slot < 0 || slot >= ItemSlots.Length || ItemSlots[slot] == null) return;
            var item = ItemSlots[slot];
            ItemSlots[slot] = null;
            if (item == currentlyHeldObjectServer) { currentlyHeldObjectServer = null; isHoldingObject = false; }
            if (item == pocketedFlashlight) pocketedFlashlight = null;
            item.playerHeldBy = null;
            item.isHeld = item.isPocketed = false;
            item.parentObject = null;
            item.isInFactory = isInsideFactory;
            item.isInShipRoom = isInHangarShipRoom;
            item.EnableItemMeshes(true);
            item.transform.position = at;
            item.fallTime = 0f;
        }
    }
}
