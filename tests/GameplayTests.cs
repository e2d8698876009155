// Jobs 5–11 (issue 4) through the host: keys, frames, hits. Quarezo: 200 health, 20 armor (a hit of
// X deals X/1.2), damage 12; a monster: 100 health, no armor.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using StandIn;
using UnityEngine;
using Wish.Quarezo;
using Xunit;

public class GameplayTests
{
    /// <summary>
    /// Every helper goes through this one shared host, so state carries from one command to the
    /// next.
    /// </summary>
    static Host H => World.Host;
    /// <summary>
    /// Lines run in order, so waits and presses add up. A line that Execute rejects fails the test
    /// with that line as the message.
    /// </summary>
    static void Do(params string[] lines) { foreach (string line in lines) Assert.True(H.Execute(line), line); }
    /// <summary>
    /// Created is cleared after the body is made, so Made only sees objects spawned by the test's
    /// own actions.
    /// </summary>
    static CharacterBody Fresh() { CharacterBody body = World.Fresh(); Engine.Created.Clear(); return body; }
    static float Hp(CharacterBody body) => body.healthComponent.health;
    static int Stacks(CharacterBody body, BuffDef buff) => body.GetBuffCount(buff);
    /// <summary>
    /// Matches the full object name: the "Quarezo original " prefix followed by the given effect
    /// path or name.
    /// </summary>
    static void Made(string name) => Assert.Contains(Engine.Created, g => g.name == "Quarezo original " + name);
    /// <summary>
    /// Read from the master rather than the body, so it still answers after a stage replaces the
    /// body.
    /// </summary>
    static QuarezoRunMemory Memory => H.Master.GetComponent<QuarezoRunMemory>();

    [Fact]
    public void HoldingPrimaryFiresAboutFiveShotsASecondFor90PercentWithEffects()
    {
        CharacterBody q = Fresh();
        CharacterBody monster = World.Enemy(0, 6);
        Do("press primary 1");
        // The magazine holds 24, so the shots fired are 24 minus what is left.
        int shots = 24 - q.skillLocator.primary.stock;
        Assert.InRange(shots, 4, 6);
        // Each shot deals damage 12 at 90%, which is 10.8, to an unarmored monster. For example, 5
        // shots leave 100 − 54 = 46.
        Assert.Equal(100f - shots * 10.8f, Hp(monster), 2);
        Made("particles/weapon_fx/frank/frank_muzzle_flash.vpcf");
        Made("particles/weapon_fx/frank/frank_tracer.vpcf");
        Made("particles/weapon_fx/frank/frank_tracer_impact.vpcf");
    }

    [Fact]
    public void MagazineRefillsOnlyOnceEmptyThenAllTwentyFourAfter2_4Seconds()
    {
        GenericSkill pistol = Fresh().skillLocator.primary;
        // Half a second of firing and then 5 s of waiting, with the magazine never empty.
        Do("press primary 0.5", "wait 5");
        Assert.InRange(pistol.stock, 20, 23);
        // A zero stopwatch after 5 s shows that no refill has started while shots remain.
        Assert.Equal(0f, pistol.rechargeStopwatch);
        // The loop is capped at 600 presses so a stuck magazine fails the test instead of hanging
        // it.
        for (int i = 0; i < 600 && pistol.stock > 0; i++) Do("press primary");
        Assert.Equal(0, pistol.stock);
        // At 2.35 s the magazine is still empty, and by 2.45 s all 24 are back at once, so the
        // refill is a single step between the two waits.
        Do("wait 2.35");
        Assert.Equal(0, pistol.stock);
        Do("wait 0.1");
        Assert.Equal(24, pistol.stock);
    }

    [Fact]
    public void DamageTakenChargesTheBatteryInStacksUpToTwentyWithTheReadyEffect()
    {
        CharacterBody q = Fresh();
        World.Enemy(0, 5);
        // A hit of 30 deals 25 after armor and gives 10 stacks, so a stack is 2.5 health and the
        // 20-stack battery holds 50.
        Do("hurt 30", "wait 0.1");
        Assert.Equal(10, Stacks(q, QuarezoPlugin.Charge));
        // At half charge the ready effect must not have spawned yet.
        Assert.DoesNotContain(Engine.Created, g => g.name.EndsWith("frank_shock_target_ready_buff"));
        // A hit of 36 deals 30, which is 12 more stacks; 22 is capped at 20.
        Do("hurt 36", "wait 0.1");
        Assert.Equal(20, Stacks(q, QuarezoPlugin.Charge));
        Made("frank_shock_target_ready_buff");
    }

    [Fact]
    public void FullBatteryDischargesIntoTheConeAt0_35SecondsHealsAndSlows()
    {
        CharacterBody q = Fresh();
        CharacterBody monster = World.Enemy(0, 10);
        // With an empty battery the press does nothing: the charge is not spent and the monster is
        // not hit.
        Do("press secondary", "wait 0.6");
        Assert.Equal(1, q.skillLocator.secondary.stock);
        Assert.Equal(100f, Hp(monster));
        // A hit of 60 deals 50 after armor, which fills the battery and leaves 150 health.
        Do("hurt 60", "press secondary", "wait 0.3");
        // At 0.3 s the discharge has not landed yet; by 0.4 s it has, fitting the 0.35 s in the
        // test name.
        Assert.Equal(100f, Hp(monster));
        Do("wait 0.1");
        // 72 is six times the damage of 12.
        Assert.Equal(100f - 72f, Hp(monster), 2);
        Assert.True(monster.HasBuff(RoR2Content.Buffs.Slow50));
        // The heal is 15% of the 50 taken: 150 + 7.5.
        Assert.Equal(150f + 50f * .15f, Hp(q), 2);
        Assert.Equal(0, Stacks(q, QuarezoPlugin.Charge));
        Made("frank_shock_cast");
        Made("frank_shock_debuff");
        // A hit of 6 deals 5 after armor, which is 2 stacks at 2.5 health each.
        Do("hurt 6");
        Assert.Equal(2, Stacks(q, QuarezoPlugin.Charge));
        Assert.Contains(Engine.Created, g => g.name == "Quarezo native frank_shock_projectile_trail");
        Do("wait 2");
        Assert.False(monster.HasBuff(RoR2Content.Buffs.Slow50));
    }

    [Fact]
    public void DischargeHitsOnlyTheEightyDegreeConeWithin28MetresInSightAndHealsAtMostThrice()
    {
        CharacterBody q = Fresh();
        // The wall sits on the world layer so it blocks line of sight to the enemy behind it at z
        // = 20.
        var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
        wall.transform.position = new Vector3(0f, 1f, 15f);
        wall.AddComponent<BoxCollider>().size = new Vector3(1f, 4f, .5f);
        try
        {
            // The last is at 35 degrees; misses: 42 degrees, 28.2 m away, behind the wall.
            CharacterBody[] hit = { World.Enemy(0, 5), World.Enemy(2, 8), World.Enemy(-2, 8), World.Enemy(7, 10) };
            // Positions as (x, z): (9, 10) is about 42° off-axis, (−3, 28) is about 28.2 m away,
            // and (0, 20) is behind the wall at z = 15.
            CharacterBody[] missed = { World.Enemy(9, 10), World.Enemy(-3, 28), World.Enemy(0, 20) };
            Do("hurt 60", "press secondary", "wait 0.5");
            // Each of the four cone targets takes 72, the same as the single target in the
            // previous test.
            Assert.All(hit, m => Assert.Equal(28f, Hp(m), 2));
            Assert.All(missed, m => Assert.Equal(100f, Hp(m)));
            // Four targets are hit but only three heals apply. Each heal cuts the missing 50 by
            // 15%, so 50 × 0.85³ ≈ 30.7 stays missing and health is about 169.3.
            Assert.Equal(200f - 50f * .85f * .85f * .85f, Hp(q), 2);
        }
        finally { UnityEngine.Object.DestroyImmediate(wall); }
    }

    [Fact]
    public void JumpstartSpendsFifteenPercentHealsThirtyFiveOverFourAndAHalfSecondsAndSpeedsUp()
    {
        CharacterBody q = Fresh();
        // Starting at 100 health makes the 15% cost 15, which is 6 stacks at 2.5 each.
        q.healthComponent.Networkhealth = 100f;
        Do("press utility", "wait 0.1");
        Assert.True(q.HasBuff(QuarezoPlugin.Recovery));
        // Base speed 7 × 1.5 = 10.5.
        Assert.Equal(10.5f, q.moveSpeed, 3);
        Assert.Equal(6, Stacks(q, QuarezoPlugin.Charge));
        Made("frank_jumpstart_buff");
        Do("wait 4.6");
        // 100 − 15 spent + 70 healed, where 70 is 35% of the 200 maximum.
        Assert.Equal(100f - 15f + 70f, Hp(q), 1);
        Assert.False(q.HasBuff(QuarezoPlugin.Recovery));
        Assert.Equal(7f, q.moveSpeed, 3);
        // At 21.7 s after the press the skill is still on cooldown, and by 22.2 s it is back.
        Do("wait 17");
        Assert.Equal(0, q.skillLocator.utility.stock);
        Do("wait 0.5");
        Assert.Equal(1, q.skillLocator.utility.stock);
    }

    [Fact]
    public void AuraTogglesSpendingHealthAndHurtingAndSlowingMonstersWithinEightMetres()
    {
        CharacterBody q = Fresh();
        CharacterBody near = World.Enemy(0, 5), far = World.Enemy(0, 12);
        Do("press special", "wait 1");
        Assert.True(q.HasBuff(QuarezoPlugin.Aura));
        // The aura's health cost in its first second is between 3 and 3.75.
        Assert.InRange(200f - Hp(q), 3f - .01f, 3.75f + .01f);
        // The near monster takes four or five ticks of 3.6–3.8 in that second.
        Assert.InRange(100f - Hp(near), 4 * 3.6f, 5 * 3.8f);
        Assert.True(near.HasBuff(RoR2Content.Buffs.Slow50));
        // At 12 m the far monster is outside the 8 m radius.
        Assert.Equal(100f, Hp(far));
        // About 3 health spent gives one whole stack of 2.5.
        Assert.Equal(1, Stacks(q, QuarezoPlugin.Charge));
        Made("frank_painaura_aura");
        Made("frank_painaura_aura_debuff");
        Do("press special", "wait 0.2");
        Assert.False(q.HasBuff(QuarezoPlugin.Aura));
        float mine = Hp(q), theirs = Hp(near);
        Do("wait 1");
        // Once toggled off, neither the caster's nor the monster's health moves for a full second.
        Assert.Equal((mine, theirs), (Hp(q), Hp(near)));
    }

    [Fact]
    public void AuraDamageRampsFrom120To500PercentOverEightSecondsAndRestartsWhenToggled()
    {
        Fresh();
        CharacterBody monster = World.Enemy(0, 5);
        // The monster's health is set after this short wait.
        Do("wait 0.02");
        // A million health keeps the monster alive through the full 10 s ramp.
        monster.healthComponent.Networkhealth = 1e6f;
        var ticks = new List<float>();
        // Only ticks on this monster are recorded. The handler is removed in finally so it cannot
        // leak into other tests.
        Action<DamageReport> record = r => { if (r.victimBody == monster) ticks.Add(r.damageDealt); };
        GlobalEventManager.onServerDamageDealt += record;
        try
        {
            Do("press special", "wait 10");
            // Four ticks a second for 10 s.
            Assert.InRange(ticks.Count, 40, 41);
            // The first tick is 120% of 3, which is 3.6.
            Assert.InRange(ticks[0], 3.6f, 3.7f);
            // Tick 16 comes about 4 s in, halfway through the ramp: 120% + 380% × 0.5 = 310% of 3,
            // which is 9.3.
            Assert.InRange(ticks[16], 9.2f, 9.45f);
            // After 8 s the ramp holds at 500% of 3, which is 15.
            Assert.Equal(15f, ticks[ticks.Count - 1], 3);
            Do("press special", "wait 0.5");
            ticks.Clear();
            // Turning the aura off and on restarts the ramp, so the next tick is back near 3.6.
            Do("press special", "wait 0.1");
            Assert.InRange(Assert.Single(ticks), 3.6f, 3.7f);
        }
        finally { GlobalEventManager.onServerDamageDealt -= record; }
    }

    [Fact]
    public void HealthCostsStopAtOneHealthAndChargeOnlyWhatWasSpent()
    {
        CharacterBody q = Fresh();
        QuarezoController controller = q.GetComponent<QuarezoController>();
        // With 1.2 health only 0.2 can be spent before the one-health floor.
        q.healthComponent.Networkhealth = 1.2f;
        Do("press special", "wait 2");
        Assert.Equal(1f, Hp(q), 4);
        Assert.True(q.healthComponent.alive);
        // The charge counts only the 0.2 actually spent: 0.2 / 50 = 0.004 of the battery.
        Assert.Equal(.2f / 50f, controller.ChargeFraction, 4);
        Do("press special", "wait 0.5");
        // At exactly 1 health, Jumpstart still grants Recovery, but it spends nothing and adds no
        // charge.
        q.healthComponent.Networkhealth = 1f;
        Do("press utility", "wait 0.1");
        Assert.True(q.HasBuff(QuarezoPlugin.Recovery));
        Assert.Equal(.2f / 50f, controller.ChargeFraction, 4);
    }

    [Fact]
    public void LethalHitReanimatesForThreeSecondsThenHalfHealthAndAStunningBlast()
    {
        CharacterBody q = Fresh();
        CharacterBody near = World.Enemy(0, 10), far = World.Enemy(0, 25);
        Do("press special", "wait 0.5");
        // The near monster gets 1000 health so it survives the blast and its damage can be read.
        near.healthComponent.Networkhealth = 1000f;
        float before = Hp(q);
        // The lethal hit is absorbed: health stays as it was and reanimation starts instead.
        Do("hurt 1000");
        Assert.Equal(before, Hp(q));
        Assert.True(q.HasBuff(QuarezoPlugin.Reanimating));
        Assert.False(q.HasBuff(QuarezoPlugin.Aura));
        Assert.True(q.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
        // While reanimating, movement, Jumpstart and a second lethal hit all have no effect.
        Do("move 0 1", "press utility", "wait 1", "hurt 1000");
        Assert.Equal(Vector3.zero, q.transform.position);
        Assert.Equal(0f, q.moveSpeed);
        Assert.Equal(1, q.skillLocator.utility.stock);
        Assert.Equal(before, Hp(q));
        Assert.IsType<ReanimateState>(q.GetComponents<EntityStateMachine>().First(m => m.customName == "Body").state);
        // The revive cooldown shows as stacks; after about a second of its 90 s, 89–90 remain.
        Assert.InRange(Stacks(q, QuarezoPlugin.ReviveCooldown), 89, 90);
        Made("frank_revive_death");
        // About 3.1 s after the lethal hit, reanimation has ended.
        Do("move 0 0", "wait 2.1");
        Assert.False(q.HasBuff(QuarezoPlugin.Reanimating));
        // The caster comes back at half of 200.
        Assert.Equal(100f, Hp(q));
        // The blast deals 144, twelve times the damage of 12, and stuns the monster at 10 m but
        // not the one at 25 m.
        Assert.Equal(1000f - 144f, Hp(near), 2);
        Assert.IsType<EntityStates.StunState>(near.GetComponents<EntityStateMachine>().First(m => m.customName == "Body").state);
        Assert.Equal(100f, Hp(far));
        // Invincibility lasts about one more second after the revive.
        Assert.True(q.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
        Do("wait 1.1");
        Assert.False(q.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
    }

    [Fact]
    public void ReanimationOnlyOnAHitLethalAfterArmorAndBarrierAndNeverWhileInvincibleOrOnNonLethal()
    {
        CharacterBody q = Fresh();
        HealthComponent health = q.healthComponent;
        World.Enemy(0, 5);
        Do("wait 0.1");
        q.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
        // No reanimation happens while invincible; health stays at 200.
        Do("hurt 1000");
        q.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
        Assert.Equal(200f, Hp(q));
        // A NonLethal hit leaves 1 health and never triggers reanimation.
        health.TakeDamage(new DamageInfo { damage = 1000f, damageType = DamageType.NonLethal });
        Assert.Equal(1f, Hp(q));
        // 170 is 141.7 after armor: under 100 health + 50 barrier, over each alone.
        health.Networkhealth = 100f;
        health.barrier = 50f;
        Do("hurt 170");
        // 141.7 − 50 barrier = 91.7 taken from health, which leaves about 8.3.
        Assert.Equal(100f - (170f / 1.2f - 50f), Hp(q), 2);
        Assert.False(q.HasBuff(QuarezoPlugin.Reanimating));
        // A reviveReadyAt of zero shows the revive was never used.
        Assert.Equal(0f, Memory.reviveReadyAt);
        // 200 is 166.7 after armor: over 100 health + 50 barrier, so it reanimates.
        health.Networkhealth = 100f;
        health.barrier = 50f;
        Do("hurt 200");
        Assert.True(q.HasBuff(QuarezoPlugin.Reanimating));
        // The hit that triggers reanimation changes neither health nor barrier.
        Assert.Equal((100f, 50f), (Hp(q), health.barrier));
    }

    [Fact]
    public void CooldownStaysOnTheMasterAcrossAStageSoTheNextLethalHitKills()
    {
        Fresh();
        Do("hurt 1000", "wait 3.5");
        float readyAt = Memory.reviveReadyAt;
        // Ready time is the time of the hit, 3.5 s ago, plus 90.
        Assert.Equal(QuarezoPlugin.Now - 3.5f + 90f, readyAt, 1);
        // The stage makes a new body but keeps the master and its memory.
        Do("stage", "wait 0.1");
        CharacterBody next = H.Body;
        // The remaining cooldown carries over: about 86 of 90 s are left.
        Assert.InRange(Stacks(next, QuarezoPlugin.ReviveCooldown), 85, 87);
        Do("hurt 1000");
        // With the revive on cooldown, the lethal hit kills.
        Assert.False(next.healthComponent.alive);
        Assert.Equal(readyAt, Memory.reviveReadyAt);
    }

    [Fact]
    public void MoveSpeedHookAddsFiftyPercentForRecoveryAndRemovesAllWhileReanimatingOnQuarezoOnly()
    {
        CharacterBody q = Fresh();
        CharacterBody monster = World.Enemy(0, 5);
        Do("wait 0.1");
        q.AddBuff(QuarezoPlugin.Recovery);
        monster.AddBuff(QuarezoPlugin.Recovery);
        Assert.Equal(10.5f, q.moveSpeed, 3);
        // Recovery on a monster leaves its base 7, since the hook only acts on Quarezo bodies.
        Assert.Equal(7f, monster.moveSpeed, 3);
        q.RemoveBuff(QuarezoPlugin.Recovery);
        q.AddBuff(QuarezoPlugin.Reanimating);
        // Reanimating removes all movement speed.
        Assert.Equal(0f, q.moveSpeed);
        q.RemoveBuff(QuarezoPlugin.Reanimating);
        Assert.Equal(7f, q.moveSpeed, 3);
    }
}
