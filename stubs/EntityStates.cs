// Stand-in for Risk of Rain 2's entity states (not the game's code): states run by an EntityStateMachine,
// the character's main state reading the input bank, and the interrupt priorities.
using System;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    public struct SerializableEntityStateType
    {
        public Type stateType;
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
        internal EntityState Instantiate() => stateType == null ? null : (EntityState)Activator.CreateInstance(stateType);
    }

    // A plain EntityState does nothing: it is the idle state.
    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge { get; protected internal set; }
        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        protected CharacterMotor characterMotor => outer.GetComponent<CharacterMotor>();
        protected InputBankTest inputBank => outer.GetComponent<InputBankTest>();
        protected bool isAuthority => !characterBody || characterBody.hasEffectiveAuthority;
        protected float damageStat => characterBody ? characterBody.damage : 0f;
        protected float attackSpeedStat => characterBody ? characterBody.attackSpeed : 1f;
        protected T GetComponent<T>() => outer.GetComponent<T>();

        public virtual void OnEnter() { }
        public virtual void FixedUpdate() { }
        public virtual void OnExit() { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    public class BaseState : EntityState
    {
        protected Ray GetAimRay() => inputBank ? new Ray(inputBank.aimOrigin, inputBank.aimDirection) : new Ray(transform.position, transform.forward);
        protected bool RollCrit() => characterBody && characterBody.RollCrit();
    }

    public class BaseSkillState : BaseState { }

    // Faces the aim, moves by the move input and executes the skills whose buttons are held (or freshly
    // pressed, for skills that must be pressed each time).
    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            CharacterBody body = characterBody;
            InputBankTest bank = inputBank;
            if (!isAuthority || !body || !bank) return;
            Vector3 move = bank.moveVector * body.moveSpeed;
            bool moving = bank.moveVector.sqrMagnitude > .01f;
            if (bank.sprint.down || !moving) body.isSprinting = bank.sprint.down && moving;
            transform.position += move * Time.fixedDeltaTime;
            if (characterMotor) characterMotor.velocity = move;
            if (bank.aimDirection.x != 0f || bank.aimDirection.z != 0f)
                transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(bank.aimDirection.x, bank.aimDirection.z) * Mathf.Rad2Deg, 0f);
            SkillLocator skills = body.skillLocator;
            if (!skills) return;
            Use(skills.primary, bank.skill1);
            Use(skills.secondary, bank.skill2);
            Use(skills.utility, bank.skill3);
            Use(skills.special, bank.skill4);
        }

        static void Use(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (skill && skill.skillDef && button.down && (!skill.skillDef.mustKeyPress || button.justPressed)) skill.ExecuteIfReady();
        }
    }

    // Set on a body's Body machine by a stunning hit; returns to the main state when it ends.
    public class StunState : BaseState
    {
        internal float duration = 1f;
        public override void FixedUpdate()
        {
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Stun;
    }
}
