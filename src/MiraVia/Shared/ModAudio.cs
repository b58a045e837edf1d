using System;
using System.IO;
using UnityEngine;

namespace MiraVia.Shared
{
    /// <summary>The mod's sounds: wav files beside the plug-in, clips made from samples, and one-shot playback.</summary>
    internal static class ModAudio
    {
        private const int Rate = 44100;

        /// <summary>The wav beside the plug-in, or null (with a note in the log) when it is not there.</summary>
        public static AudioClip LoadWav(string file)
        {
            AudioClip clip = LoadWavIfExists(file);
            if (clip == null) Plugin.Log.LogDebug("Ses dosyasi yok: " + file);
            return clip;
        }

        /// <summary>The wav beside the plug-in, or null when it is not there.</summary>
        public static AudioClip LoadWavIfExists(string file)
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(ModAudio).Assembly.Location), file);
            if (!File.Exists(path)) return null;
            try { return ReadWav(Path.GetFileNameWithoutExtension(file), File.ReadAllBytes(path)); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Ses dosyasi okunamadi: " + file + ": " + e.Message);
                return null;
            }
        }

        /// <summary>Reads 16-bit PCM or 32-bit float RIFF wave data.</summary>
        private static AudioClip ReadWav(string name, byte[] data)
        {
            if (data.Length < 12 || BitConverter.ToInt32(data, 0) != 0x46464952 || BitConverter.ToInt32(data, 8) != 0x45564157)
                throw new InvalidDataException("RIFF/WAVE degil");
            int channels = 0, rate = 0, bits = 0, format = 0, pos = 12;
            while (pos + 8 <= data.Length)
            {
                int id = BitConverter.ToInt32(data, pos), size = BitConverter.ToInt32(data, pos + 4);
                pos += 8;
                if (id == 0x20746D66) // "fmt "
                {
                    format = BitConverter.ToInt16(data, pos);
                    channels = BitConverter.ToInt16(data, pos + 2);
                    rate = BitConverter.ToInt32(data, pos + 4);
                    bits = BitConverter.ToInt16(data, pos + 14);
                }
                else if (id == 0x61746164) // "data"
                {
                    if (channels <= 0 || !(format == 1 && bits == 16 || format == 3 && bits == 32)) throw new InvalidDataException("desteklenmeyen bicim");
                    int step = bits / 8, count = Math.Min(size, data.Length - pos) / step;
                    var samples = new float[count];
                    for (int i = 0; i < count; i++)
                    {
                        int at = pos + i * step;
                        samples[i] = format == 3 ? BitConverter.ToSingle(data, at) : BitConverter.ToInt16(data, at) / 32768f;
                    }
                    AudioClip clip = AudioClip.Create(name, count / channels, channels, rate, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
                pos += size + (size & 1);
            }
            throw new InvalidDataException("data parcasi yok");
        }

        /// <summary>A mono 44.1 kHz clip of these samples.</summary>
        public static AudioClip FromSamples(string name, float[] samples)
        {
            AudioClip clip = AudioClip.Create(name, samples.Length, 1, Rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>Plays the clip once on a source of its own, scaled by the game's volume.</summary>
        public static void Play(AudioClip clip, float volume, float pitch)
        {
            if (clip == null) return;
            var go = new GameObject("MitarelMod_Sound");
            AudioSource source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.clip = clip;
            source.pitch = pitch;
            source.volume = Mathf.Clamp01(volume * GameVolume());
            source.Play();
            // The object outlives the clip a little, whatever the pitch does to its length.
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, Mathf.Abs(pitch)) + 0.1f);
        }

        /// <summary>The game's master volume.</summary>
        public static float GameVolume() => AudioListener.volume;
    }
}
