/*
 * Entity states for the survivor's skills. Each plays animation, sound and effects through the
 * visual, audio and effect helpers, hands gameplay to QuarezoController, and returns to the main
 * state on the authority after a fixed time. The pistol fires a hitscan bullet from the authority;
 * Pain Battery waits 0.35 seconds before discharging; Jumpstart and the aura toggle act on entry.
 * The controller starts ReanimateState through an interrupt; it holds the body still for 3 seconds
 * and then calls FinishReanimation. Controller methods return early off the server, so calls from
 * other instances only play presentation.
 */
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using R2API;

namespace Wish.Quarezo
{
    public sealed class PistolState : BaseSkillState
    {
        private float duration;
        public override void OnEnter()
        {
            base.OnEnter();
            // Fire time shrinks with attack speed, with attack speed floored at 0.1: about 0.196
            // seconds at 1, 0.098 at 2, which is about 5.1 shots per second at 1.
            duration = 0.19607843f / Mathf.Max(0.1f, attackSpeedStat);
            characterBody.SetAimTimer(1f);
            QuarezoVisual visual = GetComponent<QuarezoController>()?.Visual;
            if (visual) visual.Play("shoot_idle", duration);
            QuarezoVfx.Safely(() => QuarezoNativeGun.Fire(characterBody, GetAimRay()));
            // Only the authority fires. It finds the first surface along the aim ray within 120 m,
            // ignoring its own colliders, then shoots from the muzzle toward that point so the
            // offset muzzle still hits what the crosshair is on.
            if (isAuthority)
            {
                Ray aim = GetAimRay();
                Vector3 origin = visual && visual.Muzzle ? visual.Muzzle.position : aim.origin;
                Vector3 hit = aim.GetPoint(120f);
                HealthComponent own = GetComponent<HealthComponent>();
                // RaycastAll returns hits in no set order, so they are sorted by distance to take
                // the nearest one.
                foreach (RaycastHit candidate in Physics.RaycastAll(aim, 120f,
                    RoR2.LayerIndex.CommonMasks.bullet,
                    QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
                {
                    // Skip the shooter's own hurtboxes and colliders.
                    HurtBox hurtBox = candidate.collider.GetComponent<HurtBox>();
                    if (hurtBox && hurtBox.healthComponent == own) continue;
                    if (candidate.collider.GetComponentInParent<HealthComponent>() == own) continue;
                    hit = candidate.point;
                    break;
                }
                // With no hit, the aim point stays at 120 m along the ray.
                Vector3 direction = (hit - origin).normalized;
                // Deals 0.9× damage with up to 0.5° spread and default distance falloff.
                new BulletAttack
                {
                    owner = gameObject,
                    weapon = gameObject,
                    origin = origin,
                    aimVector = direction,
                    muzzleName = "QuarezoMuzzle",
                    bulletCount = 1,
                    damage = damageStat * 0.9f,
                    force = 100f,
                    isCrit = RollCrit(),
                    procCoefficient = 1f,
                    minSpread = 0f,
                    maxSpread = 0.5f,
                    maxDistance = 120f,
                    radius = 0.1f,
                    falloffModel = BulletAttack.FalloffModel.DefaultBullet,
                    tracerEffectPrefab = QuarezoNativeEffects.ExtendedReady ? null : QuarezoPlugin.Tracer,
                    hitEffectPrefab = QuarezoNativeEffects.ExtendedReady ? null : QuarezoPlugin.HitEffect,
                    smartCollision = true
                }.Fire();
            }
            // The firing sound plays on every instance, not only the authority.
            QuarezoAudio.Play(gameObject, "frank_weapon_fire_main_", 0.45f);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
    /// <summary>
    /// Built on GenericCharacterMain, so the body keeps moving while casting. The fired flag makes
    /// the discharge happen once, at 0.35 seconds; the state ends at 0.5, and an interrupt before
    /// 0.35 means no discharge.
    /// </summary>
    public sealed class PainBatteryState : GenericCharacterMain
    {
        private bool fired;
        public override void OnEnter()
        {
            base.OnEnter();
            characterBody.SetAimTimer(1f);
            GetComponent<QuarezoController>()?.Visual?.Play("ability_pain_battery", 0.5f);
            QuarezoAudio.Play(gameObject, "frank_pain_battery_cast_", 0.65f);
            GetComponent<QuarezoAudioDriver>()?.SayAbility(1);
            QuarezoVfx.Safely(() => QuarezoNativeAbilityEffects.CastBattery(characterBody));
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!fired && fixedAge >= 0.35f)
            {
                fired = true;
                GetComponent<QuarezoController>()?.Discharge();
                QuarezoVfx.Safely(() => QuarezoVfx.Battery(characterBody));
                QuarezoVfx.Safely(() => QuarezoNativeAbilityEffects.DischargeTargets(characterBody));
            }
            if (fixedAge >= 0.5f && isAuthority) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
    /// <summary>
    /// The health cost and recovery are applied on entry. The state ends after 0.4 seconds while
    /// the 1.4333-second animation keeps playing.
    /// </summary>
    public sealed class JumpstartState : GenericCharacterMain
    {
        public override void OnEnter()
        {
            base.OnEnter();
            QuarezoController controller = GetComponent<QuarezoController>();
            controller?.Jumpstart();
            controller?.Visual?.Play("ability_jumpstart_no_path", 1.4333f);
            QuarezoVfx.Safely(() => QuarezoVfx.Jumpstart(characterBody));
            QuarezoAudio.Play(gameObject, "frank_jumpstart_cast_", 0.65f);
            GetComponent<QuarezoAudioDriver>()?.SayAbility(2);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= 0.4f && isAuthority) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
    /// <summary>
    /// Flips the aura once on entry and ends after 0.1 seconds.
    /// </summary>
    public sealed class AuraToggleState : GenericCharacterMain
    {
        public override void OnEnter()
        {
            base.OnEnter();
            GetComponent<QuarezoController>()?.ToggleAura();
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= 0.1f && isAuthority) outer.SetNextStateToMain();
        }
    }
    /// <summary>
    /// Death interrupt priority means lower-priority skills cannot cut the revive short.
    /// </summary>
    public sealed class ReanimateState : BaseSkillState
    {
        private bool finished;
        public override void OnEnter()
        {
            base.OnEnter();
            QuarezoVfx.Safely(() => QuarezoVfx.Reanimate(characterBody));
            QuarezoVfx.Safely(() => QuarezoNativeAbilityEffects.ReanimationSlow(characterBody));
            QuarezoAudio.Play(gameObject, "frank_reanimation_start_", 0.65f);
            GetComponent<QuarezoAudioDriver>()?.SayAbility(4);
            // Only the server slows enemies within 18 m by 80% for the 3 seconds of reanimation.
            if (NetworkServer.active)
            {
                QuarezoController controller = GetComponent<QuarezoController>();
                foreach (CharacterBody target in controller.Enemies(18f).ToArray())
                    target.AddTimedBuff(RoR2Content.Buffs.Slow80, 3f);
            }
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Velocity is zeroed every fixed step, holding the body in place for the whole state.
            if (characterMotor) characterMotor.velocity = Vector3.zero;
            // The finished flag keeps the finish effects and FinishReanimation to a single run,
            // even if the state lingers past 3 seconds.
            if (fixedAge >= 3f && !finished)
            {
                finished = true;
                QuarezoVfx.Safely(() => QuarezoVfx.ReanimateFinish(characterBody));
                QuarezoAudio.Play(gameObject, "frank_reanimation_explosion_", 0.65f);
                if (NetworkServer.active) GetComponent<QuarezoController>()?.FinishReanimation();
                if (isAuthority) outer.SetNextStateToMain();
            }
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
