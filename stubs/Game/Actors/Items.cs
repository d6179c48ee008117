// Stand-in for the game's items (grabbable props, flashlight, battery, walkie-talkie), since the game cannot run here.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public partial class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap;
    public int minValue;
    public int maxValue;
    public bool twoHanded;
    public GameObject spawnPrefab;
    public Vector3 restingRotation;
    public bool requiresBattery;
    public float batteryUsage = 100f;
}

[Serializable]
public partial class Battery
{
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float newCharge)
    {
        empty = isEmpty;
        charge = newCharge;
    }
}

public partial class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool isHeld;
    public bool isPocketed;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public bool isInFactory;
    public bool isInShipRoom;
    public bool isBeingUsed;
    public Battery insertedBattery;
    public float fallTime;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        var node = GetComponentInChildren<ScanNodeProperties>(true);
        if (node == null) return;
        node.scrapValue = setValueTo;
        node.subText = $"Value: ${setValueTo}";
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (var r in GetComponentsInChildren<MeshRenderer>(true)) r.enabled = enable;
    }

    // Falls to the floor below while not held; a battery item that is on drains over batteryUsage seconds.
    public virtual void Update()
    {
        if (!isHeld && fallTime < 1f)
        {
            if (fallTime <= 0f)
            {
                startFallingPosition = transform.position;
                int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : 1 | 1 << 8 | 1 << 11;
                targetFloorPosition = Physics.Raycast(transform.position, Vector3.down, out RaycastHit hit, 80f, mask, QueryTriggerInteraction.Ignore) ? hit.point : transform.position;
            }
            fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 2f);
            // The drop here is a straight line that ends after half a second, since fallTime
            // climbs by 2 per second up to 1; the game's GrabbableObject instead eases the fall
            // along a curve.
            transform.position = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        }
        if (isBeingUsed && itemProperties != null && itemProperties.requiresBattery && insertedBattery != null && itemProperties.batteryUsage > 0f)
        {
            insertedBattery.charge = Mathf.Max(0f, insertedBattery.charge - Time.deltaTime / itemProperties.batteryUsage);
            if (insertedBattery.charge <= 0f && !insertedBattery.empty)
            {
                insertedBattery.empty = true;
                UseUpBatteries();
            }
        }
    }

    public virtual void UseUpBatteries()
    {
        isBeingUsed = false;
    }

    // Held items ride in their holder's hand.
    public virtual void LateUpdate()
    {
        if (parentObject == null) return;
        // The item sits exactly on the holder's transform with no offset; the game's
        // GrabbableObject also applies the position and rotation offsets set on its Item, which
        // this stub's Item lacks.
        transform.position = parentObject.position;
        transform.rotation = parentObject.rotation;
    }

    // Stand-in only: a spawned item the host can hand to a player (the game ships these as prefabs).
    protected static T Make<T>(string itemName, Vector3 position, float batteryUsage) where T : GrabbableObject
    {
        var go = new GameObject(itemName) { layer = 6 };
        go.transform.position = position;
        go.AddComponent<NetworkObject>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.15f, 0.15f, 0.3f);
        go.AddComponent<MeshRenderer>();
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = itemName;
        item.requiresBattery = true;
        item.batteryUsage = batteryUsage;
        var g = go.AddComponent<T>();
        g.itemProperties = item;
        g.insertedBattery = new Battery(false, 1f);
        return g;
    }
}

public partial class FlashlightItem : GrabbableObject
{
    public static int globalFlashlightInterferenceLevel;
    public int flashlightInterferenceLevel;
    public Light flashlightBulb;
    public Light flashlightBulbGlow;
    public AudioSource flashlightAudio;
    public AudioClip flashlightFlicker;
    static AudioClip flickerClip;

    // Level 1 flickers, level 2 or more keeps the light out (on this torch or everywhere).
    public override void Update()
    {
        base.Update();
        int level = Mathf.Max(flashlightInterferenceLevel, globalFlashlightInterferenceLevel);
        bool lit = isBeingUsed && level < 2 && (level == 0 || Mathf.Sin(Time.time * 37f) > -0.2f);
        if (flashlightBulb != null) flashlightBulb.enabled = lit;
        if (flashlightBulbGlow != null) flashlightBulbGlow.enabled = lit;
    }

    public void SwitchFlashlight(bool on)
    {
        isBeingUsed = on && (insertedBattery == null || !insertedBattery.empty);
        bool lit = isBeingUsed && Mathf.Max(flashlightInterferenceLevel, globalFlashlightInterferenceLevel) < 2;
        if (flashlightBulb != null) flashlightBulb.enabled = lit;
        if (flashlightBulbGlow != null) flashlightBulbGlow.enabled = lit;
    }

    public override void UseUpBatteries()
    {
        base.UseUpBatteries();
        SwitchFlashlight(false);
    }

    // Stand-in only: a spawned flashlight with a full battery (off until switched on).
    public static FlashlightItem Create(Vector3 position)
    {
        var f = Make<FlashlightItem>("Flashlight", position, 140f);
        var bulb = new GameObject("Bulb");
        bulb.transform.SetParent(f.transform, false);
        f.flashlightBulb = bulb.AddComponent<Light>();
        f.flashlightBulb.range = 25f;
        f.flashlightAudio = f.gameObject.AddComponent<AudioSource>();
        f.flashlightAudio.playOnAwake = false;
        if (flickerClip == null) flickerClip = AudioClip.Create("FlashlightFlicker", 4410, 1, 44100, false);
        f.flashlightFlicker = flickerClip;
        f.SwitchFlashlight(false);
        f.NetworkObject.Spawn();
        return f;
    }
}

public partial class WalkieTalkie : GrabbableObject
{
    public static List<WalkieTalkie> allWalkieTalkies = new List<WalkieTalkie>();
    public AudioSource thisAudio;

    void Awake()
    {
        if (!allWalkieTalkies.Contains(this)) allWalkieTalkies.Add(this);
    }

    public override void OnDestroy()
    {
        allWalkieTalkies.Remove(this);
        base.OnDestroy();
    }

    // A sound made within 30 m of a powered walkie in someone's hands is heard on every other powered walkie.
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        if (audioSource == null || clip == null) return;
        allWalkieTalkies.RemoveAll(w => w == null);
        var near = allWalkieTalkies.Where(w => w.isBeingUsed && w.playerHeldBy != null
            && Vector3.Distance(w.transform.position, audioSource.transform.position) < 30f).ToList();
        if (near.Count == 0) return;
        foreach (var w in allWalkieTalkies)
            if (w.isBeingUsed && !near.Contains(w) && w.thisAudio != null) w.thisAudio.PlayOneShot(clip, vol);
    }

    // Stand-in only: a spawned walkie-talkie with a full battery, switched off.
    public static WalkieTalkie Create(Vector3 position)
    {
        var w = Make<WalkieTalkie>("Walkie-talkie", position, 820f);
        w.thisAudio = w.gameObject.AddComponent<AudioSource>();
        w.thisAudio.playOnAwake = false;
        w.NetworkObject.Spawn();
        return w;
    }
}
