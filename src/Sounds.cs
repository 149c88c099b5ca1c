/*
 * Loads WAV files from a Huntsman/Sounds folder under MelonLoader's UserData directory into Unity
 * AudioClips and hands out a random clip per sound name. Load decodes each file with LoadWav's own
 * RIFF parser and groups the clips in one shared dictionary keyed by a name taken from the file
 * name. Pick only reads that dictionary, so Load must run first, and calling Load again destroys
 * and rebuilds every list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader.Utils;
using UnityEngine;

namespace Huntsman
{
    public static class Sounds
    {
        /// <summary>
        /// Used here only for the README text; Load stores clips under any derived name, so
        /// roar.wav lands under roar though no key names it.
        /// </summary>
        public static readonly string[] Keys =
            { "step", "chitter", "hiss", "talk", "pounce", "kill", "thud", "pain", "death", "stinger" };

        static readonly Dictionary<string, List<AudioClip>> clips = new Dictionary<string, List<AudioClip>>();

        public static string Folder
        {
            get { return Path.Combine(MelonEnvironment.UserDataDirectory, "Huntsman", "Sounds"); }
        }

        public static void Load()
        {
            // Clearing first means a reload drops clips whose files have been removed. The old clips
            // are kept from unloading, so each is destroyed first.
            foreach (List<AudioClip> old in clips.Values)
                foreach (AudioClip c in old) UnityEngine.Object.Destroy(c);
            clips.Clear();
            try
            {
                Directory.CreateDirectory(Folder);
                string readme = Path.Combine(Folder, "README.txt");
                if (!File.Exists(readme))
                    File.WriteAllText(readme,
                        "Put .wav files here (16-bit PCM, 24-bit PCM or 32-bit float).\n" +
                        "The file name picks the sound: hiss1.wav, hiss2.wav, step.wav ... A random file per key is played.\n\n" +
                        "Keys: " + string.Join(", ", Keys) + "\n");

                int n = 0;
                foreach (string f in Directory.GetFiles(Folder, "*.wav"))
                {
                    // Hiss_02.wav and hiss1.wav both become hiss and join one list of variants.
                    string name = Path.GetFileNameWithoutExtension(f).ToLowerInvariant().TrimEnd('0','1','2','3','4','5','6','7','8','9','_','-',' ');
                    AudioClip c = LoadWav(f);
                    if (c == null) continue;
                    List<AudioClip> l;
                    if (!clips.TryGetValue(name, out l)) clips[name] = l = new List<AudioClip>();
                    l.Add(c);
                    n++;
                }
                Main.Log($"loaded {n} sounds from {Folder}");
            }
            catch (Exception e) { Main.Error("sound load failed: " + e.Message); }
        }

        public static AudioClip Pick(string key)
        {
            List<AudioClip> l;
            // Returns null for a name with no loaded clips, so callers must handle a missing
            // sound.
            if (!clips.TryGetValue(key, out l) || l.Count == 0) return null;
            return l[UnityEngine.Random.Range(0, l.Count)];
        }

        static AudioClip LoadWav(string path)
        {
            try
            {
                byte[] b = File.ReadAllBytes(path);
                if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') return null;

                // Scanning starts at byte 12, past the RIFF tag, the RIFF size and the form type.
                int p = 12, channels = 0, rate = 0, bits = 0, dataOfs = -1, dataLen = 0, fmt = 0;
                while (p + 8 <= b.Length)
                {
                    string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                    int sz = BitConverter.ToInt32(b, p + 4);
                    if (id == "fmt ")
                    {
                        fmt = BitConverter.ToUInt16(b, p + 8);
                        channels = BitConverter.ToUInt16(b, p + 10);
                        rate = BitConverter.ToInt32(b, p + 12);
                        bits = BitConverter.ToUInt16(b, p + 22);
                        // For the extensible format the actual format code is the first two bytes
                        // of the sub-format GUID, 24 bytes into the chunk body and so 32 bytes
                        // from p.
                        if (fmt == 0xFFFE && sz >= 26) fmt = BitConverter.ToUInt16(b, p + 32);
                    }
                    else if (id == "data")
                    {
                        dataOfs = p + 8;
                        dataLen = Math.Min(sz, b.Length - dataOfs);
                        // The scan stops at data, so a fmt chunk placed after it is never read,
                        // channels stays 0 and the file is rejected.
                        break;
                    }
                    // A chunk of odd size is followed by one pad byte, which sz & 1 adds.
                    p += 8 + sz + (sz & 1);
                }
                if (dataOfs < 0 || channels == 0 || rate == 0) return null;

                int bps = bits / 8;
                // Counts samples over all channels: 400 bytes of 16-bit stereo give 200 samples,
                // which become 100 frames in AudioClip.Create.
                int samples = dataLen / bps;
                var data = new float[samples];
                for (int i = 0; i < samples; i++)
                {
                    int o = dataOfs + i * bps;
                    if (fmt == 3 && bits == 32) data[i] = BitConverter.ToSingle(b, o);
                    else if (bits == 24) data[i] = ((b[o] | (b[o + 1] << 8) | (((sbyte)b[o + 2]) << 16))) / 8388608f;
                    else if (bits == 16) data[i] = BitConverter.ToInt16(b, o) / 32768f;
                    else if (bits == 8) data[i] = (b[o] - 128) / 128f;
                }

                var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), samples / channels, channels, rate, false);
                clip.SetData(data, 0);
                clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return clip;
            }
            catch (Exception e) { Main.Error("bad wav " + path + ": " + e.Message); return null; }
        }
    }
}
