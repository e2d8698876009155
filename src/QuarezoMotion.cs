/*
 * Reads a binary motion file into a shared bone name list and a clip table keyed by name. Load
 * checks the header tag, the counts, the clip sizes and a set of required clip names. Ready
 * reports whether bones and clips are loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Wish.Quarezo
{
    internal sealed class QuarezoMotionClip
    {
        public string Name;
        public float Duration;
        public int Frames;
        /// <summary>
        /// Flat array holding ten floats per bone per frame.
        /// </summary>
        public float[] Values;
    }

    internal static class QuarezoMotionLibrary
    {
        internal static string[] Bones;
        internal static readonly Dictionary<string, QuarezoMotionClip> Clips = new Dictionary<string, QuarezoMotionClip>();

        internal static bool Ready => Bones != null && Clips.Count > 0;

        internal static void Load(string filename)
        {
            // Layout: an 8-byte ASCII tag, an int32 bone count, length-prefixed bone names, an
            // int32 clip count, then for each clip its name, float duration, int32 frame count and
            // raw floats.
            using (BinaryReader reader = new BinaryReader(File.OpenRead(filename)))
            {
                string magic = Encoding.ASCII.GetString(reader.ReadBytes(8));
                if (magic != "VICMOT01") throw new InvalidDataException("Invalid Quarezo motion file.");
                int boneCount = reader.ReadInt32();
                if (boneCount < 1 || boneCount > 2048) throw new InvalidDataException("Invalid bone count.");
                // Bones and clips are read aside and replace the shared state only once the whole
                // file is valid, so a failed load leaves the previous load in place.
                string[] bones = new string[boneCount];
                for (int i = 0; i < boneCount; i++) bones[i] = reader.ReadString();
                int clipCount = reader.ReadInt32();
                if (clipCount < 1 || clipCount > 512) throw new InvalidDataException("Invalid clip count.");
                Dictionary<string, QuarezoMotionClip> clips = new Dictionary<string, QuarezoMotionClip>();
                for (int c = 0; c < clipCount; c++)
                {
                    QuarezoMotionClip clip = new QuarezoMotionClip
                    {
                        Name = reader.ReadString(), Duration = reader.ReadSingle(), Frames = reader.ReadInt32()
                    };
                    // A clip needs at least two frames; the caps bound the allocation. For
                    // example, 60 frames of 50 bones needs 30000 floats, or 120000 bytes.
                    if (clip.Duration < 0f || clip.Frames < 2 || clip.Frames > 10000) throw new InvalidDataException("Invalid motion clip.");
                    clip.Values = new float[clip.Frames * boneCount * 10];
                    byte[] bytes = reader.ReadBytes(clip.Values.Length * sizeof(float));
                    // ReadBytes returns fewer bytes at the end of the stream instead of throwing,
                    // so a short read is checked here.
                    if (bytes.Length != clip.Values.Length * sizeof(float)) throw new EndOfStreamException();
                    // Copies the raw bytes into the float array, so the floats use the machine's
                    // byte order.
                    Buffer.BlockCopy(bytes, 0, clip.Values, 0, bytes.Length);
                    // A duplicate clip name makes Add throw, which aborts the load.
                    clips.Add(clip.Name, clip);
                }
                string[] required = { "reload_idle", "reload_run", "ability_jumpstart_no_path", "weapon_stand_idle", "weapon_run_n", "out_of_combat_run_n" };
                foreach (string name in required)
                    if (!clips.ContainsKey(name)) throw new InvalidDataException("Quarezo requires the updated quarezo_motion.bin; replace the complete mod package.");
                Bones = bones;
                // Clips is readonly, so it is cleared and refilled in place.
                Clips.Clear();
                foreach (KeyValuePair<string, QuarezoMotionClip> pair in clips) Clips.Add(pair.Key, pair.Value);
            }
        }
    }
}
