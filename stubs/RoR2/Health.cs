// Stand-in for Risk of Rain 2's health and damage (not the game's code): incoming-damage receivers, armor,
// barrier/shield/health, death, stuns, healing and the damage-dealt event.
using System;
using System.Collections.Generic;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint { Generic = 0, NonLethal = 1, BypassArmor = 2, Stun1s = 32 }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo { damageType = damageType };
    }

    public struct ProcChainMask { }

    public class DamageInfo
    {
        public float damage, procCoefficient;
        public bool crit, rejected;
        public GameObject attacker, inflictor;
        public Vector3 position, force;
        public DamageTypeCombo damageType;
        public ProcChainMask procChainMask;
    }

    public class DamageReport
    {
        public CharacterBody victimBody;
        public float damageDealt;
        public DamageInfo damageInfo;
    }

    public interface IOnIncomingDamageServerReceiver
    {
        void OnIncomingDamageServer(DamageInfo damageInfo);
    }

    public class HealthComponent : MonoBehaviour
    {
        public bool godMode;
        public float health { get; private set; }
        public float shield { get; private set; }
        public float barrier { get; internal set; }
        public float Networkhealth { set => health = value; }
        public float Networkshield { set => shield = value; }
        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 0f;
        public float combinedHealth => health + shield + barrier;

        CharacterBody body => GetComponent<CharacterBody>();
        readonly List<IOnIncomingDamageServerReceiver> receivers = new List<IOnIncomingDamageServerReceiver>();
        bool died;
        float deadFor;

        void Start()
        {
            if (body) body.RecalculateStats();
            health = fullHealth;
        }

        // A dead body is removed two seconds after it died.
        void FixedUpdate()
        {
            if (died && (deadFor += Time.fixedDeltaTime) >= 2f) Destroy(gameObject);
        }

        public void AddOnIncomingDamageServerReceiver(IOnIncomingDamageServerReceiver receiver) => receivers.Add(receiver);
        public void RemoveOnIncomingDamageServerReceiver(IOnIncomingDamageServerReceiver receiver) => receivers.Remove(receiver);

        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!alive || godMode) return;
            foreach (var receiver in receivers.ToArray())
            {
                if (damageInfo.rejected) break;
                receiver.OnIncomingDamageServer(damageInfo);
            }
            if (body && (body.HasBuff(RoR2Content.Buffs.HiddenInvincibility) || body.HasBuff(RoR2Content.Buffs.Immune))) damageInfo.rejected = true;
            if (damageInfo.rejected) return;

            DamageType type = damageInfo.damageType.damageType;
            // damageInfo.crit is ignored in this stub, whereas the game's TakeDamage raises the
            // damage of critical hits.
            float damage = damageInfo.damage;
            if ((type & DamageType.BypassArmor) == 0 && body)
                damage *= body.armor >= 0f ? 100f / (100f + body.armor) : 2f - 100f / (100f - body.armor);
            float left = damage;
            float fromBarrier = Mathf.Min(barrier, left); barrier -= fromBarrier; left -= fromBarrier;
            float fromShield = Mathf.Min(shield, left); shield -= fromShield; left -= fromShield;
            health -= (type & DamageType.NonLethal) != 0 ? Mathf.Min(left, Mathf.Max(0f, health - 1f)) : Mathf.Min(left, health);

            if (!alive) Die();
            else if ((type & DamageType.Stun1s) != 0) Stun(1f);
            GlobalEventManager.ServerDamageDealt(new DamageReport { victimBody = body, damageDealt = damage, damageInfo = damageInfo });
        }

        /// <summary>
        /// procChainMask and nonRegen are ignored in this stub, and no items scale the amount as
        /// they do in the game.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float healed = Mathf.Min(amount, Mathf.Max(0f, fullHealth - health));
            health += healed;
            return healed;
        }

        void Stun(float seconds)
        {
            foreach (var machine in GetComponents<EntityStateMachine>())
                if (machine.customName == "Body") machine.SetInterruptState(new StunState { duration = seconds }, InterruptPriority.Stun);
        }

        // Every state machine stops in an idle state, so a dead body no longer acts.
        void Die()
        {
            health = 0f;
            died = true;
            foreach (var machine in GetComponents<EntityStateMachine>()) machine.SetInterruptState(new EntityState(), InterruptPriority.Death);
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;
        public static event Action<DamageReport> onServerDamageDealt;

        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
        /// <summary>
        /// Both hooks are empty here, so hits trigger no item effects, unlike the game, where these
        /// methods run on-hit item effects.
        /// </summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
    }
}
