using BepInEx.Configuration;
using GameNetcodeStuff;
using LethalLib.Modules;
using MobPack.Core;
using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace MobPack.Mobs
{
    /// <summary>
    /// Default tuning values held as static fields, shared by every instance that reads them.
    /// </summary>
    internal static class TallymanSettings
    {
        internal static float HostileHour = 16f;
        internal static float FollowSpeed = 3.2f, ChaseSpeed = 5.6f;
        internal static float FollowDistance = 3.2f, CountInterval = 9f;
        internal static float AttackCooldown = 1.2f, AngrySeconds = 15f;
        internal static float VoiceVolume = 1.0f;
        internal static int Damage = 20, HP = 8;
        internal static bool IncludeCarried = true;
    }
}
