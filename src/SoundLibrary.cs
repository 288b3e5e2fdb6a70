/*
 * Loads a named embedded resource once, turns its bytes into a mono AudioClip at a fixed rate, and
 * caches the clip under the file name so later calls return the same clip. A missing resource logs
 * an error and returns null without caching, so the next call tries again.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace EltaLia
{
    // The embedded sounds, read as raw 16-bit little-endian mono PCM and converted to floats.
    internal static class SoundLibrary
    {
        private const int SampleRate = 44100;
        private static readonly Dictionary<string, AudioClip> cache = new Dictionary<string, AudioClip>();

        internal static AudioClip Get(string file)
        {
            if (cache.TryGetValue(file, out AudioClip cached)) return cached;

            string resource = "EltaLia.Assets." + file;
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
            if (stream == null)
            {
                Plugin.Log.LogError($"Embedded sound '{resource}' is missing.");
                return null;
            }

            byte[] data = new byte[stream.Length];
            int length = 0;
            while (length < data.Length)
            {
                // A read may return fewer bytes than asked for, so it loops; an early end keeps
                // only the bytes that arrived.
                int read = stream.Read(data, length, data.Length - length);
                if (read <= 0) break;
                length += read;
            }

            float[] samples = new float[length / 2];
            for (int i = 0; i < samples.Length; i++)
            {
                // Two bytes make one sample, low byte first: bytes 0x00 then 0x80 give -32768,
                // which scales to -1.0. An odd trailing byte is dropped.
                samples[i] = (short)(data[i * 2] | (data[i * 2 + 1] << 8)) / 32768f;
            }

            AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(file),
                samples.Length, 1, SampleRate, false);
            clip.SetData(samples, 0);

            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;

            cache[file] = clip;
            return clip;
        }
    }
}
