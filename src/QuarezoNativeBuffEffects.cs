/*
 * Keeps effect actors attached to a character body and its nearby enemies: one ready effect while
 * the body is alive, not reanimating and holding enough Charge stacks, and one debuff effect per
 * enemy in aura range. Update switches the ready effect every frame, but rescans aura targets only
 * every 0.1 seconds. OnDestroy destroys whatever actors remain.
 */
namespace Wish.Quarezo;

using RoR2;
using System.Collections.Generic;
using UnityEngine;

public sealed class QuarezoNativeBuffEffects : MonoBehaviour
{
    private CharacterBody body;
    private QuarezoNativeActor charged;
    private float scanAt;
    private readonly Dictionary<CharacterBody, QuarezoNativeActor> auraTargets = new Dictionary<CharacterBody, QuarezoNativeActor>();
    private void Start() => body = GetComponent<CharacterBody>();
    private void Update()
    {
        if (!QuarezoNativeEffects.ExtendedReady || !body) return;
        // At 20 or more Charge stacks the effect starts; dropping to 19 stops it.
        bool ready = body.healthComponent && body.healthComponent.alive && !body.HasBuff(QuarezoPlugin.Reanimating) && body.GetBuffCount(QuarezoPlugin.Charge) >= 20;
        if (ready && !charged) charged = QuarezoNativeActor.Create(body, "frank_shock_target_ready_buff");
        else if (!ready && charged) { charged.Stop(); charged = null; }
        if (Time.time < scanAt) return;
        scanAt = Time.time + 0.1f;
        HashSet<CharacterBody> live = new HashSet<CharacterBody>();
        if (body.healthComponent && body.healthComponent.alive && body.HasBuff(QuarezoPlugin.Aura) && !body.HasBuff(QuarezoPlugin.Reanimating))
        {
            QuarezoController owner = body.GetComponent<QuarezoController>();
            // The radius is clamped so a zero or negative setting still scans one unit.
            if (owner) foreach (CharacterBody target in owner.Enemies(Mathf.Max(1f, QuarezoPlugin.AuraRadius.Value)))
            {
                live.Add(target);
                // A new actor is created if the target has no entry or its actor was destroyed.
                if (!auraTargets.TryGetValue(target, out QuarezoNativeActor actor) || !actor) auraTargets[target] = QuarezoNativeActor.Create(target, "frank_painaura_aura_debuff");
            }
        }
        // Stale keys are gathered first because the dictionary cannot change while it is being
        // enumerated.
        List<CharacterBody> stale = new List<CharacterBody>();
        foreach (KeyValuePair<CharacterBody, QuarezoNativeActor> entry in auraTargets) if (!entry.Key || !live.Contains(entry.Key)) { if (entry.Value) entry.Value.Stop(); stale.Add(entry.Key); }
        foreach (CharacterBody target in stale) auraTargets.Remove(target);
    }
    private void OnDestroy()
    {
        if (charged) Destroy(charged.gameObject);
        foreach (QuarezoNativeActor actor in auraTargets.Values) if (actor) Destroy(actor.gameObject);
        auraTargets.Clear();
    }
}
