/*
 * Spawns effect actors for the character's abilities, and each helper returns early unless
 * QuarezoNativeEffects.ExtendedReady. The battery cast follows the left forearm socket when one
 * exists. The reanimation helper applies a visual debuff and, on the server only, a timed slow to
 * the enemies from controller.Enemies(18). The world-impact helper defers its effect through a
 * QuarezoNativeDelayedEffect. The discharge helper marks only enemies inside the aim cone.
 */
using RoR2;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Object=UnityEngine.Object;
namespace Wish.Quarezo {
 internal static class QuarezoNativeAbilityEffects {
  internal static void CastBattery(CharacterBody body){if(!QuarezoNativeEffects.ExtendedReady||!body)return;var visual=body.GetComponent<QuarezoController>()?.Visual;var attachments=visual?visual.GetComponent<QuarezoNativeAttachments>():null;Transform socket=attachments?attachments.Find("forearm_bolt_l_fx"):null;
   // Configure re-reads the socket position, so the cast effects follow the forearm rather than
   // staying where they spawned.
   foreach(string asset in new[]{"frank_shock_cast","frank_shock_cast_build"}) {var actor=QuarezoNativeActor.Create(body,asset,.35f,false,socket?socket.position:body.corePosition,body.inputBank?body.inputBank.aimDirection:body.transform.forward);actor.Configure=a=>{if(socket)a.Position(socket.position);};}}
  internal static void ReanimationSlow(CharacterBody body){if(!QuarezoNativeEffects.ExtendedReady||!body)return;var controller=body.GetComponent<QuarezoController>();if(!controller)return;
   foreach(var target in controller.Enemies(18)) {QuarezoNativeActor.Create(target,"frank_revive_death_debuff",3,true);if(NetworkServer.active)target.AddTimedBuff(RoR2Content.Buffs.Slow80,3);}}
  /// <summary>
  /// Body is checked when the timer fires, not when it is scheduled, because it may be gone by
  /// then.
  /// </summary>
  internal static void WorldImpact(CharacterBody body,Vector3 position,Vector3 normal,float delay){if(!QuarezoNativeEffects.ExtendedReady)return;var timer=new GameObject("Quarezo native impact timer").AddComponent<QuarezoNativeDelayedEffect>();timer.Delay=delay;timer.Effect=()=>{if(body)QuarezoNativeActor.Create(body,"frank_shock_projectile_impact",0,false,position,normal);};}
  /// <summary>
  /// The cone angle is clamped to 10..160 and halved before taking the cosine. For 60°, the
  /// threshold is cos 30°, about .866, and an enemy's direction must have a dot product of at least
  /// that with the aim.
  /// </summary>
  internal static void DischargeTargets(CharacterBody body){if(!QuarezoNativeEffects.ExtendedReady||!body)return;var controller=body.GetComponent<QuarezoController>();if(!controller)return;Vector3 direction=body.inputBank?body.inputBank.aimDirection.normalized:body.transform.forward;float threshold=Mathf.Cos(Mathf.Clamp(QuarezoPlugin.BatteryConeAngle.Value,10,160)*.5f*Mathf.Deg2Rad);
   foreach(var target in controller.Enemies(28).Where(candidate=>Vector3.Dot(direction,(candidate.corePosition-body.corePosition).normalized)>=threshold)) {
    QuarezoNativeActor.Create(target,"frank_shock_projectile_impact",0,false,target.corePosition,-direction);
    QuarezoNativeActor.Create(target,"frank_shock_debuff",2,true);}
  }
 }
}
