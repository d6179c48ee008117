/*
 * Decodes the bundled sound bank into Unity AudioClips on first use and serves them by name. Load
 * reads clip metadata from audio.json, then turns each byte of audio.bin into a float sample
 * through a 256-entry table.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MobPack.Core
{
    internal static class MobAudio
    {
        [System.Serializable] public class Bank { public int rate; public string codec; public Clip[] clips; }
        [System.Serializable] public class Clip { public string name; public int offset, samples; }

        static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        internal static void Load()
        {
            // Later calls return as soon as any clip is cached.
            if (clips.Count > 0) return;
            var bank = JsonUtility.FromJson<Bank>(System.Text.Encoding.UTF8.GetString(MobModels.Res("audio.json")));
            byte[] pcm = MobModels.Res("audio.bin");
            // mu-law decode table
            var lut = new float[256];
            for (int i = 0; i < 256; i++)
            {
                // Index 0 maps to -1 and 255 to 1, with middle values near 0 and steps growing
                // exponentially toward both ends.
                float v = i / 255f * 2f - 1f;
                lut[i] = Mathf.Sign(v) * ((Mathf.Pow(256f, Mathf.Abs(v)) - 1f) / 255f);
            }
            foreach (var c in bank.clips)
            {
                var samples = new float[c.samples];
                // Each clip reads its samples count of bytes from its offset; every clip is mono,
                // non-streamed and uses the bank's sample rate.
                for (int i = 0; i < c.samples; i++) samples[i] = lut[pcm[c.offset + i]];
                var ac = AudioClip.Create("MobPack_" + c.name, c.samples, 1, bank.rate, false);
                ac.SetData(samples, 0);
                clips[c.name] = ac;
            }
            Plugin.Log.LogInfo($"MobPack audio: {clips.Count} clips.");
        }

        /// <summary>
        /// Loads lazily; an unknown name returns null.
        /// </summary>
        internal static AudioClip Get(string name) { Load(); return clips.TryGetValue(name, out var c) ? c : null; }
    }
}
