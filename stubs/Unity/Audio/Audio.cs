// Stand-in for the Unity engine: audio clips and sources (playback is tracked against Time, nothing is heard), since the engine cannot run here.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        private float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] source, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (source == null || start < 0 || start >= data.Length) return false;
            Array.Copy(source, 0, data, start, Math.Min(source.Length, data.Length - start));
            return true;
        }

        public bool GetData(float[] dest, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (dest == null || start < 0 || start >= data.Length) return false;
            Array.Copy(data, start, dest, 0, Math.Min(dest.Length, data.Length - start));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public bool mute;
        public float spatialBlend;
        public float dopplerLevel = 1f;
        public float spread;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public int priority = 128;
        public AudioMixerGroup outputAudioMixerGroup;

        [NonSerialized] public List<(AudioClip clip, float volume)> played = new List<(AudioClip clip, float volume)>();
        public static readonly List<(AudioClip clip, Vector3 position, float volume)> playedAtPoint = new List<(AudioClip clip, Vector3 position, float volume)>();

        [NonSerialized] private bool playing, paused;
        [NonSerialized] private float startTime, pausedAt;

        // Seconds into the clip: time since Play scaled by pitch; a looping clip wraps.
        public float time
        {
            get
            {
                if (!playing || clip == null || clip.length <= 0f) return 0f;
                // Negative pitch counts forward at its absolute rate here, while Unity plays a
                // clip with negative pitch backwards.
                float t = paused ? pausedAt : (Time.time - startTime) * Math.Abs(pitch);
                return loop ? t % clip.length : t < clip.length ? t : 0f;
            }
            set { pausedAt = value; startTime = Time.time - value / Math.Max(Math.Abs(pitch), 1e-6f); }
        }

        public bool isPlaying => playing && !paused && clip != null && enabled && gameObject != null && gameObject.activeInHierarchy
            && (loop || (Time.time - startTime) * Math.Abs(pitch) < clip.length);

        public void Play()
        {
            playing = true;
            paused = false;
            startTime = Time.time;
        }

        public void Stop() { playing = false; paused = false; }

        public void Pause()
        {
            if (!playing || paused) return;
            pausedAt = (Time.time - startTime) * Math.Abs(pitch);
            paused = true;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            played.Add((clip, volumeScale));
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);
        /// <summary>
        /// This stub only records the call in playedAtPoint, while Unity creates a temporary game
        /// object with an AudioSource at the position and destroys it once the clip ends.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip != null) playedAtPoint.Add((clip, position, volume));
        }

        private void OnEnable() { if (playOnAwake && clip != null) Play(); }
        private void OnDisable() => Stop();
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
