/*
 * Holds static default tuning values for the mimic locker mob. The fields are mutable, so other
 * code can overwrite them, and nothing here checks their ranges.
 */
namespace MobPack.Mobs
{
    /// <summary>
    /// Mimic locker settings.
    /// </summary>
    internal static class MimicLockerSettings
    {
        internal static int Damage = 10;
        internal static int Chomps = 3;
        internal static int HP = 5;
        internal static float StealChance = 0.6f;
        internal static float WalkPastChance = 0.35f;
        internal static float WalkPastRange = 1.8f;
        internal static float AloneRadius = 10f;
        internal static float Cooldown = 25f;
        internal static bool CanKill = true;
        internal static bool Tells = true;
    }
}
