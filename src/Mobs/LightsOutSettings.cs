namespace MobPack.Mobs
{
    // Values the prefab cannot carry: the stalk that ends the hunt, and the scare.
    internal static class LightsOutSettings
    {
        /// <summary>
        /// Static fields, so anything that assigns one changes the value for every LightsOut at
        /// once.
        /// </summary>
        internal static float Speed = 5.5f;
        internal static float ProwlSpeed = 2.6f;
        internal static float WeakSpeed = 2.2f;
        internal static float HearingRange = 30f;
        internal static int Damage = 100;
        internal static int WeakDamage = 20;
        internal static int HP = 8;
        internal static bool CutPower = true;
        internal static bool RetreatWhenPowered = true;
    }
}
