/*
 * Tuning values for the Hush mob, covering its alone radius, view cone, cooldown, damage and
 * health.
 */
namespace MobPack.Mobs
{
    internal static class HushSettings
    {
        internal static float AloneRadius = 12f, Step = 7f, UnseenDelay = 0.8f;
        internal static float ViewAngle = 70f, ViewRange = 90f;
        internal static float Cooldown = 6f;
        internal static int Damage = 100, HP = 12;
    }
}
