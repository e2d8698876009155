// Stand-in for Risk of Rain 2's run, HUD, character-select icon and console (not the game's code): the run
// clock, skill icons that follow their skills, and the console variables for volume.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2
{
    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public float fixedTime { get; private set; }

        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
        void FixedUpdate() => fixedTime += Time.fixedDeltaTime;
    }

    public class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }
        /// <summary>
        /// Only these two variables exist, each fixed at 100, and any other name gives null, unlike
        /// the game's full console.
        /// </summary>
        readonly Dictionary<string, ConVar.BaseConVar> vars = new Dictionary<string, ConVar.BaseConVar>
        {
            ["volume_master"] = new ConVar.BaseConVar { value = "100" },
            ["volume_sfx"] = new ConVar.BaseConVar { value = "100" },
        };

        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
        public ConVar.BaseConVar FindConVar(string name) => vars.TryGetValue(name, out var conVar) ? conVar : null;
    }
}

namespace RoR2.ConVar
{
    public class BaseConVar
    {
        internal string value;
        public virtual string GetString() => value;
    }
}

namespace RoR2.UI
{
    // Points its skill icons at the skills of its master's current body.
    public class HUD : MonoBehaviour
    {
        static readonly List<HUD> instances = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instances.AsReadOnly();
        public SkillIcon[] skillIcons = new SkillIcon[0];
        internal CharacterMaster targetMaster;

        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);

        internal void Update()
        {
            CharacterBody body = targetMaster ? targetMaster.GetBody() : null;
            SkillLocator skills = body ? body.skillLocator : null;
            GenericSkill[] slots = skills ? new[] { skills.primary, skills.secondary, skills.utility, skills.special } : new GenericSkill[4];
            for (int i = 0; i < skillIcons.Length && i < slots.Length; i++) if (skillIcons[i]) skillIcons[i].targetSkill = slots[i];
        }
    }

    public class SkillIcon : MonoBehaviour
    {
        public GenericSkill targetSkill;
        public Image iconImage;

        void Update()
        {
            if (!targetSkill || !iconImage) return;
            iconImage.sprite = targetSkill.skillDef ? targetSkill.skillDef.icon : null;
            // The icon always stays white and shows no cooldown or stock, unlike the game's skill
            // icon.
            iconImage.color = Color.white;
        }
    }

    public class SurvivorIconController : MonoBehaviour
    {
        public RawImage survivorIcon;
        public SurvivorDef survivorDef;
    }
}

// The mod imports these namespaces without using a type from them.
namespace RoR2.Projectile { internal static class Marker { } }
namespace RoR2.Networking { internal static class Marker { } }
