// Stand-in for the Unity engine: layers, Debug, attributes and JsonUtility, since the engine cannot run here.
using System;
using System.Text.Json;

namespace UnityEngine
{
    public struct LayerMask
    {
        // The game's layer table.
        static readonly string[] names = new string[32];

        static LayerMask()
        {
            var t = new (int, string)[]
            {
                (0, "Default"), (1, "TransparentFX"), (2, "Ignore Raycast"), (3, "Player"), (4, "Water"), (5, "UI"),
                (6, "Props"), (7, "HelmetVisor"), (8, "Room"), (9, "InteractableObject"), (11, "Colliders"),
                (13, "Triggers"), (14, "MapRadar"), (19, "Enemies"), (22, "ScanNode"), (23, "EnemiesNotRendered"),
                (25, "Terrain"), (26, "PlaceableShipObjects"), (27, "PlacementBlocker"), (28, "Railing"),
                (30, "DecalStickableSurface"),
            };
            foreach (var (i, n) in t) names[i] = n;
        }

        int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int v) => new LayerMask { m_Mask = v };
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";

        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) m |= 1 << l;
            }
            return m;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Info   : Unity Log] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning: Unity Log] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error  : Unity Log] " + message);
        public static void LogException(Exception exception) => LogError(exception);
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
        };

        /// <summary>
        /// Uses System.Text.Json, which fills public fields and public settable properties but not
        /// private [SerializeField] fields. Unity's JsonUtility fills public and [SerializeField]
        /// fields only, never properties.
        /// </summary>
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    /// <summary>
    /// Takes no load-type argument, unlike Unity's attribute, which also has a constructor taking a
    /// RuntimeInitializeLoadType.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
    }
}
