// The one game world the tests share: the plugin starts once per test run (its loaders keep
// static state), through the example's host, with a stored config written first.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using Wish.Quarezo;
using Wish.Quarezo.Native;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class World
{
    public static Host Host
    {
        get
        {
            if (Host.Instance != null) return Host.Instance;
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/" + QuarezoPlugin.Guid + ".cfg",
                "[Visuals]\nBatteryFanHorizontalAngle = 50\n[Balance]\nReanimationCooldown = 240\n[Audio]\nAbilityVoiceVolume = 0.5\n");
            return Host.Start(TextWriter.Null);
        }
    }

    /// <summary>A new stage: a fresh body at full health, no monsters, input released, revive ready.</summary>
    public static CharacterBody Fresh()
    {
        Host h = Host;
        foreach (string line in new[] { "aim 0 0 1", "move 0 0", "sprint off", "stage" }) h.Execute(line);
        h.Master.GetComponent<QuarezoRunMemory>().reviveReadyAt = 0f;
        return h.Body;
    }

    public static CharacterBody Enemy(float x, float z)
    {
        Host.Execute("enemy " + x.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + z.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return Host.Monsters[Host.Monsters.Count - 1];
    }

    /// <summary>A native definition from key/value pairs; arrays become lists, numbers doubles.</summary>
    public static Data Map(params object[] kv)
    {
        var map = new Dictionary<string, Data>();
        for (int i = 0; i < kv.Length; i += 2) map.Add((string)kv[i], D(kv[i + 1]));
        return new Data(map);
    }

    static Data D(object v) => v switch
    {
        Data d => d,
        string s => new Data(s),
        bool b => new Data(b),
        object[] list => new Data(list.Select(D).ToList()),
        _ => new Data(Convert.ToDouble(v)),
    };
}
