/*
 * Plays short mono sound clips stored as embedded WAV resources. Play ignores empty keys, gets a
 * clip from Load, creates one shared AudioSource on first use and plays the clip through it. Load
 * reads the resource bytes, turns them into float samples with Decode, and caches each clip that
 * loads. The first exception in Play sets broken, and no sound plays after that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace TallaDor
{
    // Tiny WAV player: embedded normalized-PCM clips played through a persistent
    // AudioSource.
    internal static class HexSfx
    {
        private const float Volume = 0.65f;
        private static readonly Dictionary<string, AudioClip> Cache =
            new Dictionary<string, AudioClip>();
        private static AudioSource source;
        private static bool broken;

        internal static void Play(string key)
        {
            // Once broken is set it is never cleared.
            if (broken || string.IsNullOrEmpty(key)) return;
            try
            {
                AudioClip clip = Load(key);
                // A missing or undecodable clip skips only this call and does not set broken,
                // because Load catches its own errors.
                if (clip == null) return;
                if (source == null)
                {
                    GameObject go = new GameObject("TallaDorSfx");
                    // Keeps the player object alive across scene loads, so source is built only
                    // once.
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    source = go.AddComponent<AudioSource>();
                    source.playOnAwake = false;
                    source.spatialBlend = 0f;
                    source.loop = false;
                    source.volume = Volume;
                    // Lets sounds play even while the AudioListener is paused.
                    source.ignoreListenerPause = true;
                }
                // PlayOneShot lets rapid sounds overlap instead of cutting each other off.
                source.PlayOneShot(clip, Volume);
            }
            catch (Exception ex)
            {
                broken = true;
                Plugin.Log.LogWarning("sfx disabled: " + ex.Message);
            }
        }

        private static AudioClip Load(string key)
        {
            AudioClip cached;
            // Only clips that load are cached, so a key that fails is read and decoded again on
            // every call.
            if (Cache.TryGetValue(key, out cached)) return cached;
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream stream = asm.GetManifestResourceStream("TallaDor.sfx." + key + ".wav"))
                {
                    if (stream == null) return null;
                    byte[] bytes = new byte[stream.Length];
                    int at = 0;
                    // Read may return fewer bytes than asked, so this loops until the buffer is
                    // full or the stream ends.
                    while (at < bytes.Length)
                    {
                        int n = stream.Read(bytes, at, bytes.Length - at);
                        if (n <= 0) break;
                        at += n;
                    }
                    int hz;
                    float[] data = Decode(bytes, out hz);
                    if (data == null || data.Length == 0) return null;
                    // One channel with the decoded sample rate, fully loaded (not streamed).
                    AudioClip clip = AudioClip.Create("vh_" + key, data.Length, 1, hz, false);
                    clip.SetData(data, 0);
                    Cache[key] = clip;
                    return clip;
                }
            }
            catch (Exception) { return null; }
        }

        // Minimal RIFF/WAV decoder: 16-bit PCM, any rate, channels mixed down to mono.
        private static float[] Decode(byte[] wav, out int hz)
        {
            // This rate is kept when no fmt chunk comes before the data chunk.
            hz = 44100;
            if (wav == null || wav.Length < 44) return null;
            if (!(wav[0] == 0x52 && wav[1] == 0x49 && wav[2] == 0x46 && wav[3] == 0x46)) return null;
            int pos = 12, channels = 1, bits = 16, dataAt = -1, dataLen = 0;
            while (pos + 8 <= wav.Length)
            {
                string id = ((char)wav[pos]).ToString() + (char)wav[pos + 1] + (char)wav[pos + 2] + (char)wav[pos + 3];
                int size = BitConverter.ToInt32(wav, pos + 4);
                if (id == "fmt ")
                {
                    // channels is read from byte 2 of the fmt chunk body and serves as the channel
                    // count for frame stride and mixing.
                    channels = BitConverter.ToInt16(wav, pos + 8 + 2);
                    hz = BitConverter.ToInt32(wav, pos + 8 + 4);
                    bits = BitConverter.ToInt16(wav, pos + 8 + 14);
                }
                else if (id == "data")
                {
                    dataAt = pos + 8;
                    dataLen = Math.Min(size, wav.Length - dataAt);
                    break;
                }
                // Chunks are padded to an even length, so a 17-byte chunk advances pos by 8+17+1 =
                // 26.
                pos += 8 + size + (size & 1);
            }
            if (dataAt < 0 || bits != 16) return null;
            // Each frame holds 2 bytes per channel, so 1000 data bytes in two channels give 250
            // frames.
            int frames = dataLen / (2 * channels);
            float[] output = new float[frames];
            for (int i = 0; i < frames; i++)
            {
                int at = dataAt + i * 2 * channels;
                // Dividing by 32768 maps the range -32768..32767 onto -1..just under 1.
                float v = BitConverter.ToInt16(wav, at) / 32768f;
                if (channels > 1)
                {
                    for (int c = 1; c < channels; c++) v += BitConverter.ToInt16(wav, at + c * 2) / 32768f;
                    // Averaging the channels keeps the mixed value within the same range.
                    v /= channels;
                }
                output[i] = v;
            }
            return output;
        }
    }
}
