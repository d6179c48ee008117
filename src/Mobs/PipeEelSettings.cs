namespace MobPack.Mobs
{
    /// <summary>
    /// Pipe Eel tuning values, kept as mutable statics shared by every instance.
    /// </summary>
    internal static class PipeEelSettings
    {
        internal static float TriggerRange = 7f;
        internal static float StrikeChance = 0.35f;
        internal static float DragMin = 6f;
        internal static float DragMax = 10f;
        internal static float DragTime = 2.2f;
        internal static float Cooldown = 35f;
        internal static float Relocate = 45f;
        internal static int Damage = 10;
        internal static int HP = 3;
        internal static bool CanKill = false;
    }
}
