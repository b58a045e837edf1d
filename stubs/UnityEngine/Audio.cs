// Stand-in for the Unity engine (assembly UnityEngine): audio clips that keep their samples and
// audio sources that record what they play. No sound device: nothing is heard.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// The stream argument is ignored, so the clip always holds all lengthSamples × channels
        /// floats in memory. In Unity, a clip created with stream true is filled on demand instead.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] values, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, values, 0, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        /// <summary>Not Unity's API: every clip this source was asked to play, with its volume and pitch.</summary>
        public readonly List<(AudioClip clip, float volume, float pitch)> played = new List<(AudioClip, float, float)>();
        private float startedAt = -1f;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }

        public bool isPlaying => startedAt >= 0f && clip != null && (loop || time < clip.length);

        public float time
        {
            get
            {
                if (startedAt < 0f || clip == null || clip.length <= 0f) return 0f;
                float t = (Time.unscaledTime - startedAt) * Mathf.Abs(pitch);
                return loop ? Mathf.Repeat(t, clip.length) : Mathf.Min(t, clip.length);
            }
            set => startedAt = Time.unscaledTime - value / Mathf.Max(0.0001f, Mathf.Abs(pitch));
        }

        public void Play()
        {
            startedAt = Time.unscaledTime;
            played.Add((clip, volume, pitch));
        }

        public void Stop() => startedAt = -1f;

    }
}
