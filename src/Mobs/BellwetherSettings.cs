/*
 * Mutable static tuning values for the Bellwether mob. The fields are neither const nor readonly,
 * so any code in the assembly can overwrite these defaults at runtime. Nothing here checks their
 * ranges.
 */
namespace MobPack.Mobs;

/// <summary>The Bellwether's settings.</summary>
internal static class BellwetherSettings
{
    internal static float Scale = 1.6f;
    internal static float ShipKeepAway = 28f;
    internal static float RingMin = 25f;
    internal static float RingMax = 45f;
    internal static float PullRadius = 90f;
    internal static float LureSeconds = 12f;
    internal static float ContactCooldown = 2f;
    internal static float Speed = 1.6f;
    internal static int ContactDamage = 10;
    internal static int HP = 20;
    internal static bool OverrideChasing = false;
    internal static bool LureEnemies = true;
}
