/*
 * Holds one loaded animation metadata set and answers lookups from it: per-bone mask weights, and
 * the tagged sound names and particle events that fall inside a clip's time window. It also maps
 * reload tags to fixed sound prefixes. Load must run first; until then the mask and event queries
 * return zero or nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Wish.Quarezo.Native;

namespace Wish.Quarezo
{
    static class QuarezoNativeAnimation
    {
        static Data data;
        static readonly Dictionary<string, int> boneIndices = new Dictionary<string, int>();

        internal static void Load(string path)
        {
            data = Data.Load(path);
            boneIndices.Clear();
            // Each bone name maps to its array position, which indexes every mask. A duplicate
            // bone name makes Add throw.
            for (var i = 0; i < data["bones"].Count; i++) boneIndices.Add(data["bones"][i].Text(), i);
            // Each required mask must hold exactly one value per bone.
            foreach (var mask in new[] { "Cast_UpperBody", "FullBody", "Reload_Idle", "Reload_Haspath" })
                if (data["masks"][mask].Count != boneIndices.Count)
                    throw new InvalidDataException("Native animation mask missing: " + mask);
            foreach (var clip in new[] { "ability_jumpstart_no_path", "ability_jumpstart_pop", "ability_pain_battery", "ability_reanimation", "reload_idle", "reload_run" })
                if (!data["clips"].Has(clip)) throw new InvalidDataException("Native animation metadata missing: " + clip);
        }

        internal static float Mask(string name, string bone)
        {
            // An unknown bone or an unloaded set both give a weight of 0.
            if (data == null || !boneIndices.TryGetValue(bone, out var index)) return 0;
            return (float)data["masks"][name][index].Number();
        }

        internal static IEnumerable<string> TaggedSounds(string clip, float previous, float progress)
        {
            // Events qualify when previous < time ≤ progress, so the consecutive windows (0, 0.2]
            // and (0.2, 0.4] report an event at 0.2 only once. A backwards window, such as after a
            // loop wraps, yields nothing. Filtering runs lazily when the result is enumerated.
            if (data == null || progress < previous) yield break;
            foreach (var effect in data["clips"][clip]["events"].Items)
            {
                var time = effect["m_flStartTime"].F("m_flValue");
                if (time > previous && time <= progress && effect.S("_class") == "CNmLegacyEvent"
                    && effect.S("m_animEventClassName") == "AE_TAGGED_SOUND")
                    yield return effect["m_KV"].S("name");
            }
        }

        internal static IEnumerable<Data> ParticleEvents(string clip, float previous, float progress)
        {
            // Uses the same window rules as TaggedSounds and keeps particle events that name a
            // system.
            if (data == null || progress < previous) yield break;
            foreach (var effect in data["clips"][clip]["events"].Items)
            {
                var time = effect["m_flStartTime"].F("m_flValue");
                if (time > previous && time <= progress
                    && effect.S("_class") == "CNmParticleEvent"
                    && effect.S("m_hParticleSystem").Length > 0)
                    yield return effect;
            }
        }

        /// <summary>
        /// Unlisted tags return null.
        /// </summary>
        internal static string SoundPrefix(string tag)
        {
            switch (tag)
            {
                case "reload_mid_01": return "frank_wpn_reload_mid1_";
                case "reload_mid_02": return "frank_wpn_reload_mid2_";
                case "reload_end": return "frank_wpn_reload_end_";
                default: return null;
            }
        }
    }
}
