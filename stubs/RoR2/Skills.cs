// Stand-in for Risk of Rain 2's skills and state machines (not the game's code): skill slots with stock and
// recharge, skill definitions and families, and the entity state machine with interrupt priorities.
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType mainStateType;
        public EntityState state { get; private set; }
        EntityState nextState;

        void Start() { if (state == null && nextState == null) SetState(mainStateType.Instantiate()); }

        /// <summary>
        /// Nothing calls the state's Update in this stub, whereas the game's machine also drives
        /// its state from its own Update.
        /// </summary>
        void FixedUpdate()
        {
            if (nextState != null) { EntityState next = nextState; nextState = null; SetState(next); }
            if (state == null) return;
            state.fixedAge += Time.fixedDeltaTime;
            state.FixedUpdate();
        }

        void SetState(EntityState newState)
        {
            state?.OnExit();
            state = newState;
            if (newState == null) return;
            newState.outer = this;
            newState.OnEnter();
        }

        public void SetNextState(EntityState newNextState) => nextState = newNextState;
        public void SetNextStateToMain() => SetNextState(mainStateType.Instantiate());
        internal bool HasPendingState() => nextState != null;
        internal bool CanInterruptState(InterruptPriority priority) => (nextState ?? state) == null || priority >= (nextState ?? state).GetMinimumInterruptPriority();

        public void SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (CanInterruptState(interruptPriority)) SetNextState(newNextState);
        }
    }

    // A skill slot: its definition comes from the family's first variant, with a full stock when assigned.
    public class GenericSkill : MonoBehaviour
    {
        public string skillName;
        [SerializeField] SkillFamily _skillFamily;
        SkillDef assigned;

        void Awake() => _ = skillDef;
        public SkillDef skillDef
        {
            get
            {
                if (!assigned && _skillFamily && _skillFamily.variants != null && _skillFamily.variants.Length > 0)
                {
                    // The first variant is always taken here, whereas the game starts from the
                    // family's default variant index.
                    assigned = _skillFamily.variants[0].skillDef;
                    if (assigned && assigned.fullRestockOnAssign) stock = maxStock;
                }
                return assigned;
            }
        }
        public int stock { get; private set; }
        public int maxStock => skillDef ? skillDef.baseMaxStock : 1;
        public float rechargeStopwatch { get; private set; }
        public float baseRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;
        public float cooldownScale { get; set; } = 1f;
        public float flatCooldownReduction { get; set; }
        internal float finalRechargeInterval => Mathf.Min(baseRechargeInterval, Mathf.Max(.5f, baseRechargeInterval * cooldownScale - flatCooldownReduction));
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine
        {
            get
            {
                if (skillDef) foreach (var machine in GetComponents<EntityStateMachine>()) if (machine.customName == skillDef.activationStateMachineName) return machine;
                return null;
            }
        }

        void FixedUpdate()
        {
            if (!skillDef || stock >= maxStock) return;
            rechargeStopwatch += Time.fixedDeltaTime * skillDef.GetRechargeRate(this);
            if (rechargeStopwatch < finalRechargeInterval) return;
            rechargeStopwatch -= finalRechargeInterval;
            stock = skillDef.dontAllowPastMaxStocks ? Mathf.Min(maxStock, stock + skillDef.rechargeStock) : stock + skillDef.rechargeStock;
            if (stock >= maxStock) rechargeStopwatch = 0f;
        }

        public bool ExecuteIfReady()
        {
            SkillDef def = skillDef;
            // cancelSprintingOnActivation is not applied in this stub, whereas the game's skill
            // definition stops sprinting when the skill executes.
            if (!def || !def.CanExecute(this)) return false;
            stock -= def.stockToConsume;
            if (def.resetCooldownTimerOnUse) rechargeStopwatch = 0f;
            stateMachine.SetInterruptState(def.activationState.Instantiate(), def.interruptPriority);
            return true;
        }
    }

    public class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; this.parent = parent; }
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool cancelSprintingOnActivation, dontAllowPastMaxStocks, fullRestockOnAssign = true, isCombatSkill, mustKeyPress, resetCooldownTimerOnUse;

        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            EntityStateMachine machine = skillSlot.stateMachine;
            return IsReady(skillSlot) && machine && !machine.HasPendingState() && machine.CanInterruptState(interruptPriority);
        }
        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;
        public virtual float GetRechargeRate(GenericSkill skillSlot) => 1f;
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = new Variant[0];
    }
}
