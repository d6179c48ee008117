/*
 * Holds static tuning values for a grab-and-drag mob: grab range, drag and hold seconds, cooldown,
 * damage rate, struggle presses, HP and an under-doors flag.
 */
namespace MobPack.Mobs
{
    internal static class CrawlSettings
    {
        internal static float GrabRange = 2.6f;
        internal static float DragSeconds = 2f;
        internal static float MaxHold = 7f;
        internal static float Cooldown = 18f;
        internal static float DamagePerSecond = 10f;
        internal static int StrugglePresses = 14;
        internal static int HP = 3;
        internal static bool UnderDoors = true;
    }
}
