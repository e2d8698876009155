// Stand-in for R2API (not its code): language tokens, prefab clones, the stat-recalculation hook and the
// network compatibility attribute.
using System;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value) => StandIn.Game.Language[key] = value;
    }

    public static class PrefabAPI
    {
        // The clone is a prefab asset: it gets no messages and is not part of any scene.
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork = true)
        {
            GameObject clone = StandIn.Engine.InstantiateAsset(g);
            clone.name = nameToSet;
            return clone;
        }
    }

    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs
        {
            public float moveSpeedMultAdd;
        }

        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;
        internal static void Raise(CharacterBody sender, StatHookEventArgs args) => GetStatCoefficients?.Invoke(sender, args);
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion) { }
    }
}
