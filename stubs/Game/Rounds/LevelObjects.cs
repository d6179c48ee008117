// Stand-in for the game's facility props (breaker box, entrances, doors, vents), since the game cannot run here.
using UnityEngine;

public partial class BreakerBox : MonoBehaviour
{
    public const int Switches = 5;
    public bool isPowerOn = true;
    public int leversSwitchedOff;

    // The host throws every switch up (on) or down (off); the facility power follows.
    public void SwitchBreaker(bool on)
    {
        leversSwitchedOff = on ? 0 : Switches;
        isPowerOn = on;
        if (RoundManager.Instance != null) RoundManager.Instance.SwitchPower(on);
    }
}

public partial class EntranceTeleport : MonoBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
}

public partial class DoorLock : MonoBehaviour
{
    public bool isLocked;
    public bool isDoorOpened;
    public Collider doorCollider;
}

public partial class EnemyVent : MonoBehaviour
{
    public Transform floorNode;
}
