/*
 * Runs a survivor's Pain Battery, damage aura, Jumpstart healing and timed revive on the server,
 * and mirrors charge and revive cooldown into buff counts so the HUD can read them. Skill states
 * call Discharge, ToggleAura and Jumpstart, and health spent through SpendHealth feeds AddCharge.
 * FixedUpdate applies recovery healing and 0.25-second aura ticks and refreshes the cooldown
 * count. An incoming-damage receiver turns a would-be lethal hit into ReanimateState, which later
 * calls FinishReanimation. Most entry points call EnsureInitialized first, so components, run
 * memory and the receiver are bound lazily whatever order Unity and the skill states call in.
 */
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace Wish.Quarezo
{
    // One instance per player. Server code owns Charge and cooldown state so there is no host-only path.
    public sealed class QuarezoController : MonoBehaviour
    {
        private CharacterBody body;
        private HealthComponent health;
        private IncomingReceiver receiver;
        private QuarezoRunMemory memory;
        /// <summary>
        /// Server-side fraction of a full battery, kept in 0..1; outside the server only the
        /// 20-step Charge buff count is available.
        /// </summary>
        private float charge;
        /// <summary>
        /// Seconds since the aura was last switched on; over 8 seconds it ramps aura damage from
        /// AuraMin to AuraMax.
        /// </summary>
        private float auraAge;
        /// <summary>
        /// Countdown to the next 0.25-second aura tick; it is reset to 0 on enable, so the first
        /// tick lands on the next fixed step.
        /// </summary>
        private float tick;
        /// <summary>
        /// Seconds of Jumpstart healing still to apply; FixedUpdate heals only while this is
        /// positive.
        /// </summary>
        private float recoveryLeft;
        /// <summary>
        /// Countdown to the next refresh of the ReviveCooldown buff count, which runs every 0.5
        /// seconds.
        /// </summary>
        private float hudTick;
        /// <summary>
        /// Earliest Time.time at which Update may try to create the aura effect again after a
        /// failed attempt.
        /// </summary>
        private float effectRetryAt;
        private GameObject ring;
        /// <summary>
        /// Number of enemies hit on the last aura tick, shown only in the debug HUD.
        /// </summary>
        private int auraTargets;
        private string lastAction = "Ready";
        public QuarezoVisual Visual { get; private set; }
        /// <summary>
        /// Read from the Reanimating buff rather than a field, so the check works wherever the buff
        /// is visible, not only on the server.
        /// </summary>
        public bool IsReanimating => body && body.HasBuff(QuarezoPlugin.Reanimating);

        private void Start() => EnsureInitialized();

        /// <summary>
        /// Safe to call every frame: each step is skipped once its reference is set, and nothing
        /// runs until both the body and its HealthComponent exist.
        /// </summary>
        private void EnsureInitialized()
        {
            if (!body) body = GetComponent<CharacterBody>();
            if (!health) health = GetComponent<HealthComponent>();
            if (!body || !health) return;

            if (!Visual)
            {
                ModelLocator locator = GetComponent<ModelLocator>();
                // The model is searched with inactive children included, so a visual on a disabled
                // child is still found and bound.
                if (locator && locator.modelTransform)
                    Visual = locator.modelTransform.GetComponentInChildren<QuarezoVisual>(true);
                if (Visual)
                    Visual.Bind(body);

                if (Visual)
                {
                    QuarezoNativeAttachments attachments = Visual.GetComponent<QuarezoNativeAttachments>();
                    if (!attachments) attachments = Visual.gameObject.AddComponent<QuarezoNativeAttachments>();
                    attachments.Bind(Visual);

                    if (QuarezoNativeEffects.ExtendedReady)
                    {
                        QuarezoNativeAmbient ambient = Visual.GetComponent<QuarezoNativeAmbient>();
                        if (!ambient) ambient = Visual.gameObject.AddComponent<QuarezoNativeAmbient>();
                        ambient.Initialize(Visual, body);
                    }
                }
            }

            // Run memory and the damage receiver exist only on the server, because only the server
            // decides revives; the receiver == null guard registers it once per controller.
            if (NetworkServer.active)
            {
                if (!memory && body.master)
                {
                    memory = body.master.GetComponent<QuarezoRunMemory>();
                    if (!memory) memory = body.master.gameObject.AddComponent<QuarezoRunMemory>();
                }
                if (receiver == null)
                {
                    receiver = new IncomingReceiver(this);
                    health.AddOnIncomingDamageServerReceiver(receiver);
                }
            }
        }

        /// <summary>
        /// Unregistering the receiver stops the HealthComponent from forwarding damage to this
        /// controller once it is gone.
        /// </summary>
        private void OnDestroy()
        {
            if (health && receiver != null) health.RemoveOnIncomingDamageServerReceiver(receiver);
            if (ring) Destroy(ring);
        }

        // RoR2 replicates this count through the body's public status-effect sync path.
        internal float ChargeFraction => NetworkServer.active
            ? charge
            : body ? body.GetBuffCount(QuarezoPlugin.Charge) / 20f : 0f;

        /// <summary>
        /// Converts damage taken into charge: a battery fills after fullHealth × BatteryThreshold
        /// damage. With 200 full health and threshold 0.5, 40 damage adds 0.4. Calls off the
        /// server, during reanimation or with damage ≤ 0 change nothing.
        /// </summary>
        public void AddCharge(float damage)
        {
            EnsureInitialized();
            if (!NetworkServer.active || !body || !health || IsReanimating || damage <= 0f) return;
            // The divisor is at least 1, so a zero threshold or zero health cannot divide by zero;
            // the result is clamped so surplus damage is lost.
            charge = Mathf.Clamp01(charge + damage / Mathf.Max(1, health.fullHealth * QuarezoPlugin.BatteryThreshold.Value));
            // The buff count is charge in twentieths. The small epsilon keeps values such as 0.35
            // × 20, which can come out just under 7 in floating point, from flooring to 6.
            body.SetBuffCount(QuarezoPlugin.Charge.buffIndex, Mathf.FloorToInt(charge * 20f + 0.0001f));
        }

        /// <summary>
        /// Needs a full battery; 0.999 allows for rounding in accumulated charge. Charge is cleared
        /// before targets are found, so the cast consumes the battery even when nothing is in the
        /// cone.
        /// </summary>
        public void Discharge()
        {
            EnsureInitialized();
            if (!NetworkServer.active || !body || !health || IsReanimating) return;
            if (charge < 0.999f) { lastAction = "Battery requires 100% charge"; return; }
            charge = 0f;
            body.SetBuffCount(QuarezoPlugin.Charge.buffIndex, 0);

            Vector3 aim = body.inputBank ? body.inputBank.aimDirection.normalized : transform.forward;
            // The cone is a dot-product test against the cosine of half the clamped angle: a 90°
            // setting gives cos 45° ≈ 0.707, so only enemies within 45° of the aim pass.
            float minimumDot = Mathf.Cos(Mathf.Clamp(QuarezoPlugin.BatteryConeAngle.Value, 10f, 160f) * 0.5f * Mathf.Deg2Rad);
            // Targets come from enemies within 28 m that have line of sight, then the cone filter;
            // ToArray fixes the list before any damage is dealt.
            CharacterBody[] hits = Enemies(28f)
                .Where(t => Vector3.Dot(aim, (t.corePosition - body.corePosition).normalized) >= minimumDot)
                .ToArray();
            foreach (CharacterBody target in hits)
            {
                DamageInfo info = new()
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    damage = body.damage * QuarezoPlugin.BatteryDamage.Value,
                    crit = body.RollCrit(),
                    procCoefficient = 1f,
                    damageType = DamageType.Generic,
                    position = target.corePosition
                };
                target.healthComponent.TakeDamage(info);
                // Reports each hit to the global on-hit handlers alongside the direct TakeDamage
                // call, with proc coefficient 1.
                GlobalEventManager.instance.OnHitEnemy(info, target.gameObject);
                GlobalEventManager.instance.OnHitAll(info, target.gameObject);
                target.AddTimedBuff(RoR2Content.Buffs.Slow50, 2f);
                QuarezoAudio.Play(target.gameObject, "frank_pain_battery_hit_", 0.45f);
            }
            lastAction = "Battery hit " + hits.Length + " target(s)";
            // Heals once per target, up to three, each time 15% of the current missing health.
            // Missing health is re-read each pass, so 100 missing gives 15, then 12.75, then about
            // 10.84 if each heal lands in full.
            for (int i = 0; i < Mathf.Min(hits.Length, 3); i++)
                health.Heal((health.fullHealth - health.health) * 0.15f, default);
        }

        /// <summary>
        /// On enable, auraAge and tick are reset so damage restarts at AuraMin and the first tick
        /// comes on the next fixed step. The status text reads the buff again after the change.
        /// </summary>
        public void ToggleAura()
        {
            EnsureInitialized();
            if (!NetworkServer.active || !body || !health || IsReanimating) return;
            if (body.HasBuff(QuarezoPlugin.Aura)) body.RemoveBuff(QuarezoPlugin.Aura);
            else { body.AddBuff(QuarezoPlugin.Aura); auraAge = 0; tick = 0; }
            lastAction = body.HasBuff(QuarezoPlugin.Aura) ? "Aura enabled" : "Aura disabled";
        }

        /// <summary>
        /// Costs 15% of current health, which also charges the battery, and restarts the 4.5-second
        /// recovery. Old Recovery timers are cleared first, so recasting restarts the buff instead
        /// of stacking it.
        /// </summary>
        public void Jumpstart()
        {
            EnsureInitialized();
            if (!NetworkServer.active || !body || !health || IsReanimating) return;
            lastAction = "Jumpstart activated";
            SpendHealth(health.health * 0.15f);
            recoveryLeft = 4.5f;
            body.ClearTimedBuffs(QuarezoPlugin.Recovery.buffIndex);
            body.AddTimedBuff(QuarezoPlugin.Recovery, 4.5f);
        }

        /// <summary>
        /// Spends health without going below 1 HP: with 50 health and a cost of 60, 49 is spent. At
        /// 1 HP or with a negative cost nothing is spent. Health is set directly, so armor and the
        /// damage pipeline do not apply.
        /// </summary>
        private void SpendHealth(float amount)
        {
            float spent = Mathf.Min(Mathf.Max(0f, health.health - 1f), Mathf.Max(0f, amount));
            health.Networkhealth = health.health - spent;
            AddCharge(spent);
        }

        /// <summary>
        /// Lazy query over all bodies: alive, not this body, with a hurtbox, on another non-neutral
        /// team, within radius (compared squared), and not blocked by world geometry between core
        /// positions.
        /// </summary>
        public System.Collections.Generic.IEnumerable<CharacterBody> Enemies(float radius)
        {
            TeamIndex team = body.teamComponent.teamIndex;
            Vector3 position = body.corePosition;
            return CharacterBody.readOnlyInstancesList.Where(other =>
                other && other != body && other.healthComponent && other.healthComponent.alive &&
                other.mainHurtBox && other.teamComponent && other.teamComponent.teamIndex != team &&
                other.teamComponent.teamIndex != TeamIndex.Neutral &&
                (other.corePosition - position).sqrMagnitude <= radius * radius &&
                !Physics.Linecast(position, other.corePosition, LayerIndex.world.mask));
        }

        private void FixedUpdate()
        {
            EnsureInitialized();
            // All timers run only on the server and only while alive, so they pause while dead.
            if (!body || !health || !NetworkServer.active || !health.alive) return;
            float dt = Time.fixedDeltaTime;
            if (recoveryLeft > 0f)
            {
                // Heals 35% of full health spread over 4.5 seconds. Capping the step at
                // recoveryLeft keeps the last step from overshooting: with 450 full health and
                // 0.02-second steps, each step heals 0.7.
                health.Heal(health.fullHealth * 0.35f / 4.5f * Mathf.Min(dt, recoveryLeft), default);
                recoveryLeft -= dt;
            }
            if (body.HasBuff(QuarezoPlugin.Aura) && !IsReanimating)
            {
                auraAge += dt;
                tick -= dt;
                if (tick <= 0f)
                {
                    // Adding 0.25 instead of setting the timer carries leftover time forward, so
                    // ticks keep an average 0.25-second rate.
                    tick += 0.25f;
                    // AuraDrain is a fraction of full health per second, taken in quarter-second
                    // pieces: 0.04 of 300 health costs 3 per tick, 12 per second, and this also
                    // charges the battery.
                    SpendHealth(health.fullHealth * Mathf.Clamp(QuarezoPlugin.AuraDrain.Value, 0f, 1f) * 0.25f);
                    // per is a damage coefficient per second, linear in aura age up to 8 seconds:
                    // at 4 seconds it sits halfway between AuraMin and AuraMax. Each tick deals a
                    // quarter of it.
                    float per = Mathf.Lerp(QuarezoPlugin.AuraMin.Value, QuarezoPlugin.AuraMax.Value, Mathf.Clamp01(auraAge / 8f));
                    CharacterBody[] ring = Enemies(Mathf.Max(1f, QuarezoPlugin.AuraRadius.Value)).ToArray();
                    auraTargets = ring.Length;
                    foreach (CharacterBody target in ring)
                    {
                        DamageInfo info = new()
                        {
                            attacker = gameObject,
                            inflictor = gameObject,
                            damage = body.damage * per * 0.25f,
                            position = target.corePosition,
                            procCoefficient = 0.15f,
                            crit = false,
                            damageType = DamageType.Generic
                        };
                        target.healthComponent.TakeDamage(info);
                        GlobalEventManager.instance.OnHitEnemy(info, target.gameObject);
                        GlobalEventManager.instance.OnHitAll(info, target.gameObject);
                        // The 0.35-second slow outlasts the 0.25-second tick interval, so it stays
                        // on enemies while they remain in range.
                        target.AddTimedBuff(RoR2Content.Buffs.Slow50, 0.35f);
                    }
                }
            }
            hudTick -= dt;
            if (hudTick <= 0f)
            {
                hudTick = 0.5f;
                // Remaining cooldown is rounded up to whole seconds: 12.3 left shows 13. With no
                // run memory, or once ready, the count is 0.
                int seconds = memory ? Mathf.CeilToInt(Mathf.Max(0f, memory.reviveReadyAt - QuarezoPlugin.Now)) : 0;
                body.SetBuffCount(QuarezoPlugin.ReviveCooldown.buffIndex, seconds);
            }
        }

        /// <summary>
        /// Runs on every instance. Any HUD skill icon showing this body's secondary skill gets a
        /// QuarezoBatteryIcon once, and the aura effect is kept in step with the Aura buff.
        /// </summary>
        private void Update()
        {
            EnsureInitialized();
            if (!body) return;

            foreach (HUD hud in HUD.readOnlyInstanceList)
            {
                foreach (SkillIcon icon in hud.skillIcons)
                {
                    if (icon && icon.targetSkill == body.skillLocator.secondary &&
                        !icon.GetComponent<QuarezoBatteryIcon>())
                        icon.gameObject.AddComponent<QuarezoBatteryIcon>();
                }
            }

            bool wantsRing = body.HasBuff(QuarezoPlugin.Aura) && !IsReanimating;
            if (wantsRing && !ring && Time.time >= effectRetryAt)
            {
                // Retry every two seconds while creating the aura effect fails.
                effectRetryAt = Time.time + 2f;
                try { CreateRing(); }
                catch (System.Exception ex)
                {
                    lastAction = "Aura VFX error: " + ex.Message;
                    Debug.LogError("Quarezo aura VFX: " + ex);
                }
            }
            else if (!wantsRing && ring)
            {
                // An effect with QuarezoNativeActor is told to stop and release itself; otherwise
                // the object is destroyed directly.
                QuarezoNativeActor actor = ring.GetComponent<QuarezoNativeActor>();
                if (actor)
                {
                    actor.Stop();
                    ring = null;
                }
                else Destroy(ring);
            }

            // The effect object is moved to the body's core each frame instead of being parented
            // to it.
            if (ring) ring.transform.position = body.corePosition;
        }

        private void CreateRing()
        {
            ring = QuarezoVfx.CreateAura(body, Mathf.Max(1f, QuarezoPlugin.AuraRadius.Value));
        }

        private void OnGUI()
        {
            // Drawn only for the player in control of this body, during a run, while alive.
            if (!body || !body.hasEffectiveAuthority || !Run.instance || !health || !health.alive) return;
            // Networked buff counts drive this HUD on every client.
            int percent = body.GetBuffCount(QuarezoPlugin.Charge) * 5;
            int cooldown = body.GetBuffCount(QuarezoPlugin.ReviveCooldown);
            if (!QuarezoPlugin.DebugHud.Value) return;
            GUI.Box(new Rect(Screen.width / 2f - 330f, Screen.height - 235, 660, 100),
                "QUAREZO v0.2.10 | " + lastAction + "\n" +
                "PAIN BATTERY " + percent + "%  |  AURA " + (body.HasBuff(QuarezoPlugin.Aura) ? "ON" : "OFF") + "\n" +
                "REANIMATION " + (IsReanimating ? "REANIMATING" : cooldown > 0 ? cooldown + "s" : "READY") + "\n" +
                "ANIM: " + (Visual ? Visual.Status : "model not bound") + " | Aura targets: " + auraTargets +
                " | FX: " + QuarezoVfx.ShaderStatus + "\n" +
                "AUDIO: " + QuarezoAudio.Status);
        }

        /// <summary>
        /// Server-side revive gate, checked in order: hits already rejected are ignored; every hit
        /// during reanimation is rejected; god mode, invincibility or an active cooldown let damage
        /// through unchanged.
        /// </summary>
        private void Incoming(DamageInfo info)
        {
            if (!NetworkServer.active || !memory || !health.alive || info.rejected) return;
            if (IsReanimating)
            {
                // Reject every later hit during reanimation.
                info.rejected = true;
                return;
            }
            if (health.godMode || body.HasBuff(RoR2Content.Buffs.HiddenInvincibility) ||
                body.HasBuff(RoR2Content.Buffs.Immune)) return;
            if (QuarezoPlugin.Now < memory.reviveReadyAt) return;
            float raw = info.damage;
            // Applies armor unless the hit bypasses it: armor 50 scales by 100/150 ≈ 0.67, and
            // armor −50 by 2 − 100/150 ≈ 1.33. A 300 hit against 50 armor becomes 200.
            if ((info.damageType.damageType & DamageType.BypassArmor) == 0)
            {
                float armor = body.armor;
                raw *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            // Revive triggers only when the armor-adjusted hit would empty combined health, which
            // includes barrier.
            if ((info.damageType.damageType & DamageType.NonLethal) != 0 || raw < health.combinedHealth) return;
            // Rejecting the hit keeps the body alive. The cooldown starts now, at least 1 second,
            // and the indefinite HiddenInvincibility covers the whole reanimation.
            info.rejected = true;
            memory.reviveReadyAt = QuarezoPlugin.Now + Mathf.Max(1f, QuarezoPlugin.ReviveSeconds.Value);
            body.AddBuff(QuarezoPlugin.Reanimating);
            body.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            if (body.HasBuff(QuarezoPlugin.Aura)) body.RemoveBuff(QuarezoPlugin.Aura);
            // Death priority lets the revive state interrupt whatever the "Body" machine is
            // running.
            EntityStateMachine machine = GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == "Body");
            if (machine) machine.SetInterruptState(new ReanimateState(), InterruptPriority.Death);
        }

        /// <summary>
        /// Restores half of full health (at least 1), empties shield and swaps the indefinite
        /// invincibility for a 1-second timed one. It then fires an 18 m blast at 12× damage with
        /// no falloff and a 1-second stun that never hits this body.
        /// </summary>
        public void FinishReanimation()
        {
            if (!NetworkServer.active) return;
            health.Networkhealth = Mathf.Max(1f, health.fullHealth * 0.5f);
            health.Networkshield = 0f;
            if (body.HasBuff(QuarezoPlugin.Reanimating)) body.RemoveBuff(QuarezoPlugin.Reanimating);
            if (body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) body.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
            body.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 1f);
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = body.teamComponent.teamIndex,
                position = body.corePosition,
                radius = 18f,
                baseDamage = body.damage * 12f,
                baseForce = 1000f,
                crit = body.RollCrit(),
                procCoefficient = 1f,
                falloffModel = BlastAttack.FalloffModel.None,
                damageType = DamageType.Stun1s,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
        }
        /// <summary>
        /// Adapter registered with the HealthComponent that forwards incoming damage to the
        /// controller while it still exists.
        /// </summary>
        private sealed class IncomingReceiver : IOnIncomingDamageServerReceiver
        {
            private readonly QuarezoController owner;
            public IncomingReceiver(QuarezoController owner) => this.owner = owner;
            public void OnIncomingDamageServer(DamageInfo damageInfo)
            {
                if (owner) owner.Incoming(damageInfo);
            }
        }
    }
}
