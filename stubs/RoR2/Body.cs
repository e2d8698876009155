// Stand-in for Risk of Rain 2's character bodies (not the game's code): stats, buffs and timed buffs, the
// body's parts (motor, input bank, team, model, hurtboxes), masters and the game's layers.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral, Player, Monster }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public class CharacterBody : MonoBehaviour
    {
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();

        public string baseNameToken, subtitleNameToken;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public float baseMaxHealth, levelMaxHealth, baseRegen, levelRegen, baseArmor, levelArmor, baseDamage, levelDamage;
        public float baseMoveSpeed, baseAttackSpeed = 1f, baseCrit = 1f;
        public int baseJumpCount = 1;
        public HurtBox mainHurtBox;

        public CharacterMaster master { get; internal set; }
        /// <summary>
        /// Settable and true by default here; in the game it follows network authority.
        /// </summary>
        public bool hasEffectiveAuthority { get; set; } = true;
        public float maxHealth { get; private set; }
        public float damage { get; private set; }
        public float armor { get; private set; }
        public float attackSpeed { get; private set; }
        public float moveSpeed { get; private set; }

        bool sprinting;
        public bool isSprinting { get => sprinting; set { if (sprinting != value) { sprinting = value; RecalculateStats(); } } }

        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public Vector3 footPosition => transform.position;
        public Vector3 corePosition => transform.position + Vector3.up;

        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
        void Start() => RecalculateStats();

        public void RecalculateStats()
        {
            // Every body stays at level 1, so the per-level stats add nothing.
            maxHealth = baseMaxHealth;
            damage = baseDamage;
            armor = baseArmor;
            attackSpeed = baseAttackSpeed;
            var args = new R2API.RecalculateStatsAPI.StatHookEventArgs();
            R2API.RecalculateStatsAPI.Raise(this, args);
            float slow = (HasBuff(RoR2Content.Buffs.Slow50) ? .5f : 0f) + (HasBuff(RoR2Content.Buffs.Slow80) ? .8f : 0f);
            moveSpeed = Mathf.Max(0f, baseMoveSpeed * (1f + args.moveSpeedMultAdd) * (sprinting ? 1.45f : 1f) / (1f + slow));
        }

        /// <summary>
        /// Rolls against baseCrit alone. The game rolls against the recalculated crit stat, with
        /// the master's luck.
        /// </summary>
        public bool RollCrit() => UnityEngine.Random.Range(0f, 100f) < baseCrit;
        /// <summary>
        /// Does nothing here; in the game it keeps the body turned toward its aim for the given
        /// time.
        /// </summary>
        public void SetAimTimer(float duration) { }

        // Buff stacks by BuffIndex, and the timed stacks with their time left.
        readonly Dictionary<BuffIndex, int> buffs = new Dictionary<BuffIndex, int>();
        readonly List<(BuffIndex buff, float left)> timed = new List<(BuffIndex, float)>();

        internal int GetBuffCount(BuffIndex buffType) => buffs.TryGetValue(buffType, out int count) ? count : 0;
        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;
        public void AddBuff(BuffDef buffDef) { if (buffDef) SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef.buffIndex) + 1); }
        public void RemoveBuff(BuffDef buffDef) { if (buffDef) SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef.buffIndex) - 1); }

        public void SetBuffCount(BuffIndex buffType, int newCount)
        {
            BuffDef def = StandIn.Game.Buff(buffType);
            if (!def) return;
            newCount = Mathf.Max(0, def.canStack ? newCount : Mathf.Min(newCount, 1));
            if (newCount == GetBuffCount(buffType)) return;
            buffs[buffType] = newCount;
            RecalculateStats();
        }

        // A stacking buff gets one more timed stack; a non-stacking one that is already timed only has its time extended.
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef) return;
            int i = timed.FindIndex(t => t.buff == buffDef.buffIndex);
            if (!buffDef.canStack && i >= 0) { timed[i] = (buffDef.buffIndex, Mathf.Max(timed[i].left, duration)); return; }
            timed.Add((buffDef.buffIndex, duration));
            AddBuff(buffDef);
        }

        public void ClearTimedBuffs(BuffIndex buffType)
        {
            int removed = timed.RemoveAll(t => t.buff == buffType);
            SetBuffCount(buffType, GetBuffCount(buffType) - removed);
        }

        void FixedUpdate()
        {
            for (int i = timed.Count - 1; i >= 0; i--)
            {
                var t = timed[i];
                t.left -= Time.fixedDeltaTime;
                if (t.left > 0f) { timed[i] = t; continue; }
                timed.RemoveAt(i);
                SetBuffCount(t.buff, GetBuffCount(t.buff) - 1);
            }
        }
    }

    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        /// <summary>
        /// Grounded here means a ray starting 0.1 above the feet meets the world layer within 0.3.
        /// The game takes this from its kinematic controller's ground probing.
        /// </summary>
        public bool isGrounded => Physics.Raycast(transform.position + Vector3.up * .1f, Vector3.down, out _, .3f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down, wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) { wasDown = down; down = newState; }
        }

        public Vector3 aimDirection = Vector3.forward, moveVector;
        public ButtonState skill1, skill2, skill3, skill4, sprint;
        public Vector3 aimOrigin { get { var body = GetComponent<CharacterBody>(); return body ? body.corePosition : transform.position; } }
    }

    public class SkillLocator : MonoBehaviour
    {
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public ItemDisplayRuleSet itemDisplayRuleSet;
    }

    public class ChildLocator : MonoBehaviour
    {
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        [SerializeField] NameTransformPair[] transformPairs = new NameTransformPair[0];
    }

    public class ModelSkinController : MonoBehaviour { }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        public struct KeyAssetRuleGroup { }

        public KeyAssetRuleGroup[] keyAssetRuleGroups = new KeyAssetRuleGroup[0];
        public void GenerateRuntimeValues() { }
    }

    // Holds the body prefab and spawns the body; it stays across stages while bodies are replaced.
    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Player;
        CharacterBody body;
        internal Vector3 spawnPosition;

        public CharacterBody GetBody() => body;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            spawnPosition = position;
            // Only instantiates and places the body. The game's SpawnBody also spawns it on the
            // network and sets up its level and inventory from the master.
            GameObject go = Object.Instantiate(bodyPrefab);
            go.transform.position = position;
            go.transform.rotation = rotation;
            body = go.GetComponent<CharacterBody>();
            body.master = this;
            body.teamComponent.teamIndex = teamIndex;
            return body;
        }
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex defaultLayer = new LayerIndex { intVal = 0 }, world = new LayerIndex { intVal = 8 }, entityPrecise = new LayerIndex { intVal = 9 };

        public static class CommonMasks
        {
            public static readonly LayerMask bullet = world.mask | entityPrecise.mask;
        }
    }
}
