// Stand-in for the game's managers and small data types (HUD, session, settings, interact triggers, scan nodes, terminal, suits), since the game cannot run here.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

public enum ScreenShakeType { Big, Small }

public partial class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public AudioSource UIAudio;
    public Animator playerScreenShakeAnimator;
    [NonSerialized] readonly HashSet<string> savedTips = new HashSet<string>();

    void Awake()
    {
        Instance = this;
        if (playerScreenShakeAnimator == null) playerScreenShakeAnimator = gameObject.AddComponent<Animator>();
    }

    public void ShakeCamera(ScreenShakeType shakeType)
    {
        playerScreenShakeAnimator.SetTrigger(shakeType == ScreenShakeType.Big ? "bigShake" : "shortShake");
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        // This stub keeps useSave keys only in memory, so a tip shows again after a restart; the
        // game stores them with its saved settings.
        if (useSave && !savedTips.Add(prefsKey)) return;
        Console.WriteLine($"[Game] HUD {(isWarning ? "warning" : "tip")}: {headerText} - {bodyText}");
    }
}

public partial class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    void Awake()
    {
        Instance = this;
    }

    // Leaves the session: the moon goes, then the host shuts down (despawning every network object).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect()
    {
        // This stub ends the session here; the game's disconnect also takes the player back to the
        // main menu scene.
        if (StartOfRound.Instance != null) StartOfRound.Instance.OnLocalDisconnect();
        if (NetworkManager.Singleton != null) NetworkManager.Singleton.Shutdown();
        Console.WriteLine("[Game] disconnected");
    }
}

public partial class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;
    public PlayerInput playerInput;

    void Awake()
    {
        Instance = this;
        if (playerInput != null) return;
        playerInput = gameObject.AddComponent<PlayerInput>();
        playerInput.actions = ScriptableObject.CreateInstance<InputActionAsset>();
        playerInput.actions.name = "PlayerActions";
    }
}

[Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB> { }

public partial class InteractTrigger : MonoBehaviour
{
    public string hoverTip;
    public string disabledHoverTip;
    public Sprite hoverIcon;
    public Sprite disabledHoverIcon;
    public bool interactable = true;
    public bool oneHandedItemAllowed = true;
    public bool twoHandedItemAllowed;
    public bool holdInteraction;
    public float timeToHold = 0.5f;
    public float timeToHoldSpeedMultiplier = 1f;
    public bool interactCooldown = true;
    public float cooldownTime = 1f;
    public bool disableTriggerMesh = true;
    public InteractEvent onInteractEarly;
    public InteractEvent onInteract;
    [NonSerialized] float cooldownUntil;

    // The player on that transform interacts: while interactable and off cooldown, and the held item allows it.
    public void Interact(Transform playerTransform)
    {
        var p = playerTransform != null ? playerTransform.GetComponentInParent<PlayerControllerB>() : null;
        if (p == null || !interactable || (interactCooldown && Time.time < cooldownUntil)) return;
        var held = p.currentlyHeldObjectServer;
        if (held != null && (held.itemProperties != null && held.itemProperties.twoHanded ? !twoHandedItemAllowed : !oneHandedItemAllowed)) return;
        if (interactCooldown) cooldownUntil = Time.time + cooldownTime;
        onInteractEarly?.Invoke(p);
        onInteract?.Invoke(p);
    }
}

public partial class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int nodeType;
    public int minRange;
    public int maxRange;
    public bool requiresLineOfSight;
    public int creatureScanID = -1;
    public int scrapValue;
}

public partial class TerminalNode : ScriptableObject
{
    public string displayText;
    public string creatureName;
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
}

public partial class TerminalKeyword : ScriptableObject
{
    public string word;
}

[Serializable]
public partial class UnlockableItem
{
    public string unlockableName;
    public Material suitMaterial;
}

public partial class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}
