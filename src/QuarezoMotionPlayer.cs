/*
 * Poses a character model's skeleton by hand each frame from baked clips, in place of its
 * Animator. Initialize maps the library's bone names onto the model's transforms, records the bone
 * hierarchy, bakes hand-to-weapon offsets from the reload clips and turns the Animator off. Play
 * starts the shot or action layers. LateUpdate reads the owner's motor and primary skill, builds
 * each bone's pose in layers (idle, directional run and sprint or airborne, then reload, action
 * and shot) and smooths toward it. It then pulls the weapon back onto the right hand while
 * sprinting or reloading. LateUpdate does nothing until Initialize has run.
 */
using RoR2;
using RoR2.Networking;
using System; using System.Collections.Generic; using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Wish.Quarezo;
namespace Wish.Quarezo {
 public sealed class QuarezoMotionPlayer:MonoBehaviour {
  /// <summary>
  /// All per-bone arrays are indexed like QuarezoMotionLibrary.Bones; a slot is null when the model
  /// lacks that bone name.
  /// </summary>
  Transform[]bones;bool[]upper;bool[]weaponMotion;Vector3[]lastPositions;Vector3[]lastScales;Quaternion[]lastRotations;CharacterBody body;string locomotion,action;
  /// <summary>
  /// gait is the shared run and sprint phase in 0..1. shotAt starts far in the past so nothing
  /// counts as firing at spawn. actionLast holds the previous action progress sent to the
  /// particle-event query and is reset to -1 by each Play.
  /// </summary>
  float gait,idleTime,airAge,moveBlend,directionAngle,sprintBlend,actionAt,actionLast=-1,actionUntil,shotAt=-100,shotUntil,reloadBlend,reloadProgress;bool reloading;int handIndex,gunIndex;int[]parents;Vector3[][]gripPositions;Quaternion[][]gripRotations;bool wasGrounded=true;
  static readonly string[]Runs={"weapon_run_n","weapon_run_ne","weapon_run_e","weapon_run_se","weapon_run_s","weapon_run_sw","weapon_run_w","weapon_run_nw"};
  /// <summary>
  /// Sprints keeps the same eight compass order as Runs, so one direction index picks matching run
  /// and sprint clips.
  /// </summary>
  static readonly string[]Sprints=Runs.Select(n=>n.Replace("weapon_run_","out_of_combat_run_")).ToArray();
  /// <summary>
  /// The count is the number of library bone names that were found on the model.
  /// </summary>
  public string Status=>(body?"bound ":"no owner ")+(locomotion??"initializing")+(reloadBlend>.1f?" reload":"")+" "+(bones==null?0:bones.Count(t=>t)).ToString()+"/159";
  internal void SetOwner(CharacterBody owner){body=owner;}
  /// <summary>
  /// The lookup includes inactive children, and when several transforms share a name only the first
  /// one found is used.
  /// </summary>
  internal void Initialize(Transform root,CharacterBody owner,Animator animator){body=owner;var map=root.GetComponentsInChildren<Transform>(true).GroupBy(t=>t.name).ToDictionary(g=>g.Key,g=>g.First());
   // A bone counts as upper when it, or any ancestor below root, is spine_1 or weaponPivot; only
   // upper bones take the shot recoil layer.
   bones=QuarezoMotionLibrary.Bones.Select(n=>map.TryGetValue(n,out var t)?t:null).ToArray();upper=bones.Select(t=>t&&IsUpper(t,root)).ToArray();
   weaponMotion=bones.Select(t=>t&&(t.name=="weaponPivot"||t.name=="weapon"||t.name=="clip")).ToArray();
   lastPositions=bones.Select(t=>t?t.localPosition:Vector3.zero).ToArray();lastRotations=bones.Select(t=>t?t.localRotation:Quaternion.identity).ToArray();lastScales=bones.Select(t=>t?t.localScale:Vector3.one).ToArray();
   // parents holds each bone's parent as an index into bones, or -1 when the parent is not a
   // mapped bone, which ends the recursion in SourceWorld. The Animator is disabled so it cannot
   // overwrite the pose written in LateUpdate.
   parents=bones.Select(t=>t?Array.IndexOf(bones,t.parent):-1).ToArray();handIndex=Array.IndexOf(QuarezoMotionLibrary.Bones,"hand_R");gunIndex=Array.IndexOf(QuarezoMotionLibrary.Bones,"weapon");BakeGrip();if(animator)animator.enabled=false;}
  /// <summary>
  /// For every frame of reload_idle (slot 0) and reload_run (slot 1), this stores the weapon's pose
  /// relative to the hand. The sample point is f/(Frames-1), so with 11 frames frame 5 samples
  /// progress .5 and lands exactly on a key.
  /// </summary>
  void BakeGrip(){if(handIndex<0||gunIndex<0)return;gripPositions=new Vector3[2][];gripRotations=new Quaternion[2][];
   for(int clipIndex=0;clipIndex<2;clipIndex++){QuarezoMotionClip c=Clip(clipIndex==0?"reload_idle":"reload_run");gripPositions[clipIndex]=new Vector3[c.Frames];gripRotations[clipIndex]=new Quaternion[c.Frames];
    for(int f=0;f<c.Frames;f++){float progress=f/(float)(c.Frames-1);Matrix4x4 hand=SourceWorld(c,handIndex,progress),gun=SourceWorld(c,gunIndex,progress);Matrix4x4 grip=hand.inverse*gun;
     gripPositions[clipIndex][f]=grip.MultiplyPoint3x4(Vector3.zero);gripRotations[clipIndex][f]=grip.rotation;}}}
  /// <summary>
  /// Composes local TRS matrices up the mapped parent chain from clip data. The result is relative
  /// to the topmost mapped bone, so in hand.inverse*gun the shared chain cancels out.
  /// </summary>
  Matrix4x4 SourceWorld(QuarezoMotionClip clip,int bone,float progress){ReadPose(clip,bone,progress,out Vector3 p,out Quaternion q,out Vector3 s);Matrix4x4 local=Matrix4x4.TRS(p,q,s);return parents[bone]<0?local:SourceWorld(clip,parents[bone],progress)*local;}
  void ApplyReloadGrip(){if(gripPositions==null||reloadBlend<.001f||!bones[handIndex]||!bones[gunIndex])return;
   // Samples the baked grip at reloadProgress between neighbouring frames. With 11 frames,
   // progress .55 gives raw 5.5, frame 5 and frac .5. Progress 1 gives raw 10, which is clamped to
   // frame 9 with frac 1, so the last frame is reached.
   Vector3 pos=Vector3.zero;Quaternion rot=Quaternion.identity;for(int c=0;c<2;c++){float raw=reloadProgress*(gripPositions[c].Length-1);int frame=Mathf.Min((int)raw,gripPositions[c].Length-2);float frac=raw-frame;Vector3 p=Vector3.Lerp(gripPositions[c][frame],gripPositions[c][frame+1],frac);Quaternion q=Quaternion.Slerp(gripRotations[c][frame],gripRotations[c][frame+1],frac);
    // Slot 0 (idle) is blended toward slot 1 (run) by moveBlend.
    if(c==0){pos=p;rot=q;}else{pos=Vector3.Lerp(pos,p,moveBlend);rot=Quaternion.Slerp(rot,q,moveBlend);}}
   // The weapon's world pose is pulled toward the hand-relative target by reloadBlend, so it
   // slides on and off the hand as the reload fades in and out.
   Transform hand=bones[handIndex],gun=bones[gunIndex];gun.position=Vector3.Lerp(gun.position,hand.TransformPoint(pos),reloadBlend);gun.rotation=Quaternion.Slerp(gun.rotation,hand.rotation*rot,reloadBlend);}
  /// <summary>
  /// Works like the reload grip, but the offsets are computed live from the two neighbouring sprint
  /// clips at the gait phase and mixed by the direction fraction.
  /// </summary>
  void ApplySprintGrip(QuarezoMotionClip outgoing,QuarezoMotionClip incoming,float phase,float directional,float weight){if(weight<.001f||handIndex<0||gunIndex<0||!bones[handIndex]||!bones[gunIndex])return;
   Matrix4x4 a=SourceWorld(outgoing,handIndex,phase).inverse*SourceWorld(outgoing,gunIndex,phase),b=SourceWorld(incoming,handIndex,phase).inverse*SourceWorld(incoming,gunIndex,phase);
   Vector3 p=Vector3.Lerp(a.MultiplyPoint3x4(Vector3.zero),b.MultiplyPoint3x4(Vector3.zero),directional);Quaternion q=Quaternion.Slerp(a.rotation,b.rotation,directional);
   Transform h=bones[handIndex],g=bones[gunIndex];g.position=Vector3.Lerp(g.position,h.TransformPoint(p),weight);g.rotation=Quaternion.Slerp(g.rotation,h.rotation*q,weight);}
  static bool IsUpper(Transform bone,Transform root){for(Transform t=bone;t&&t!=root;t=t.parent)if(t.name=="spine_1"||t.name=="weaponPivot")return true;return false;}
  /// <summary>
  /// Unknown clip names are ignored. A name starting with "shoot" restarts the shot layer and
  /// clears the reload blend and progress. Any other name becomes the action only when duration is
  /// positive, and the clip's own length wins over duration when it is nonzero.
  /// </summary>
  internal void Play(string name,float duration){if(!QuarezoMotionLibrary.Clips.TryGetValue(name,out var clip))return;if(name.StartsWith("shoot")){shotAt=Time.time;shotUntil=Time.time+clip.Duration;reloadBlend=0;reloadProgress=0;}
   else if(duration>0){action=name;actionAt=Time.time;actionLast=-1;actionUntil=Time.time+(clip.Duration>0?clip.Duration:duration);}}
  /// <summary>
  /// Gives a frame-rate independent smoothing factor. For example, seconds .1 at deltaTime .016
  /// gives 1-e^-0.16, about .148 of the remaining gap per frame.
  /// </summary>
  static float Damp(float seconds)=>1-Mathf.Exp(-Time.deltaTime/seconds);
  static QuarezoMotionClip Clip(string name)=>QuarezoMotionLibrary.Clips[name];
  void LateUpdate(){if(bones==null||!QuarezoMotionLibrary.Ready)return;
   float speed=0;bool grounded=true;
   // Only horizontal speed is used. The facing angle updates only above .1 speed, so a standing
   // character keeps its last direction. Atan2(x,z) gives 0 for forward and 90 for right.
   if(body&&body.characterMotor){Vector3 velocity=body.characterMotor.velocity;velocity.y=0;speed=velocity.magnitude;grounded=body.characterMotor.isGrounded;if(speed>.1f){Vector3 local=transform.InverseTransformDirection(velocity);directionAngle=Mathf.LerpAngle(directionAngle,Mathf.Atan2(local.x,local.z)*Mathf.Rad2Deg,Damp(.08f));}}
   // airAge grows only after two airborne frames in a row. targetMove is speed over 65% of
   // moveSpeed: with moveSpeed 7 the divisor is 4.55, so speed 4.55 or more gives 1. With no body
   // the divisor is 7.
   airAge=grounded||wasGrounded?0:airAge+Time.deltaTime;wasGrounded=grounded;idleTime+=Time.deltaTime;float targetMove=Mathf.Clamp01(speed/Mathf.Max(1,body?body.moveSpeed*.65f:7));moveBlend=Mathf.Lerp(moveBlend,targetMove,Damp(.1f));bool sprinting=body&&body.isSprinting&&grounded&&speed>.2f;sprintBlend=Mathf.Lerp(sprintBlend,sprinting?1:0,Damp(.14f));
   float pace=Mathf.Clamp(speed/7,.2f,3f);
   // The square root damps sprint cadence. For example, speed 14 gives pace 2, which becomes about
   // 1.41 while sprinting.
   if(sprinting) pace=Mathf.Sqrt(pace);
   gait=Mathf.Repeat(gait+Time.deltaTime*pace/Clip("weapon_run_n").Duration,1);
   // Splits the angle into eight 45° sectors. An angle of 100 gives 2.22, so sector 2 (e), next
   // sector 3 (se), frac .22.
   float angle=Mathf.Repeat(directionAngle,360)/45;int angleI=Mathf.FloorToInt(angle)%8,angleNext=(angleI+1)%8;float frac=angle-Mathf.Floor(angle);
   // The jump_ground clip plays for the first .25 s in the air, then in_air_loop_apex loops.
   // locomotion only feeds Status.
   QuarezoMotionClip run=Clip(Runs[angleI]),runNext=Clip(Runs[angleNext]),sprint=Clip(Sprints[angleI]),sprintNext=Clip(Sprints[angleNext]),idle=Clip("weapon_stand_idle"),fall=Clip(airAge<.25f?"jump_ground":"in_air_loop_apex");locomotion=grounded?moveBlend>.15f?Runs[angleI]:"weapon_stand_idle":fall.Name;if(sprinting)locomotion=Sprints[angleI];
   bool actionActive=action!=null&&Time.time<actionUntil;
   // Body actions use the FullBody mask and also suppress the shot layer.
   bool bodyAction=actionActive&&(action=="ability_reanimation"||action.StartsWith("ability_jumpstart"));
   QuarezoMotionClip act=actionActive?Clip(action):null;float actionProgress=actionActive?Mathf.Clamp01((Time.time-actionAt)/(actionUntil-actionAt)):0;
   // Passes the previous and current action progress to the particle-event query, then stores the
   // current progress for the next frame.
   if(action!=null&&actionUntil>actionAt&&QuarezoNativeEffects.ExtendedReady){float p=Mathf.Clamp01((Time.time-actionAt)/(actionUntil-actionAt));foreach(var effect in QuarezoNativeAnimation.ParticleEvents(action,actionLast,p))QuarezoVfx.Safely(()=>QuarezoNativeActor.CreateEvent(body,effect));actionLast=p;}
   // Ramps in over .12 s and out over the last .14 s. For a 1 s action, weight is .5 at .06 s.
   float actionWeight=actionActive?Mathf.Clamp01(Mathf.Min((Time.time-actionAt)/.12f,(actionUntil-Time.time)/.14f)):0;
   GenericSkill primary=body&&body.skillLocator?body.skillLocator.primary:null;
   bool usesPistol=primary&&primary.skillDef&&primary.skillDef.skillName=="WishQuarezoPISTOL";
   // The reloading flag latches on once stock reaches 0 and stays on until stock is full again. It
   // only applies while the pistol skill is equipped.
   if(!usesPistol||primary.stock>=primary.maxStock)reloading=false;
   else if(primary.stock==0)reloading=true;
   reloadBlend=Mathf.Lerp(reloadBlend,usesPistol&&reloading&&!actionActive?1:0,Damp(.09f));
   // Progress is the recharge stopwatch over the effective interval, floored at .1. With base 1.5,
   // scale 1, flat 0 and stopwatch .75, progress is .5.
   if(usesPistol&&reloading){float recovery=Mathf.Max(.1f,primary.baseRechargeInterval*primary.cooldownScale-primary.flatCooldownReduction);reloadProgress=Mathf.Clamp01(primary.rechargeStopwatch/recovery);}
   else if(usesPistol&&primary.stock>=primary.maxStock)reloadProgress=1;
   QuarezoMotionClip reloadIdle=Clip("reload_idle"),reloadRun=Clip("reload_run");
   bool firing=!bodyAction&&Time.time<shotUntil;QuarezoMotionClip shotIdle=Clip("shoot_idle");
   // shotStrength follows a half sine: 0 at the start and end of the shot clip and 1 at its
   // midpoint.
   float shotProgress=firing?Mathf.Clamp01((Time.time-shotAt)/shotIdle.Duration):0,shotStrength=firing?Mathf.Sin(shotProgress*Mathf.PI):0;
   for (int i = 0; i < bones.Length; i++) {
    if(!bones[i])continue;
    ReadPose(idle,i,Mathf.Repeat(idleTime/idle.Duration,1),out Vector3 p,out Quaternion q,out Vector3 s);
    // On the ground, the two neighbouring run clips are mixed by frac and laid over idle by
    // moveBlend. Sprint clips go on top with weight sprintBlend*moveBlend, and spine_0 leans up to
    // 7° about the character's right axis. In the air, the fall clip replaces the pose outright.
    if(grounded){ReadPose(run,i,gait,out Vector3 p1,out Quaternion q1,out Vector3 s1);ReadPose(runNext,i,gait,out Vector3 p2,out Quaternion q2,out Vector3 s2);p=Vector3.Lerp(p,Vector3.Lerp(p1,p2,frac),moveBlend);q=Quaternion.Slerp(q,Quaternion.Slerp(q1,q2,frac),moveBlend);s=Vector3.Lerp(s,Vector3.Lerp(s1,s2,frac),moveBlend);if(sprintBlend>.001f){ReadPose(sprint,i,gait,out Vector3 ps,out Quaternion qs,out Vector3 ss);ReadPose(sprintNext,i,gait,out Vector3 ps2,out Quaternion qs2,out Vector3 ss2);float blend=sprintBlend*moveBlend;p=Vector3.Lerp(p,Vector3.Lerp(ps,ps2,frac),blend);q=Quaternion.Slerp(q,Quaternion.Slerp(qs,qs2,frac),blend);s=Vector3.Lerp(s,Vector3.Lerp(ss,ss2,frac),blend);if(bones[i].name=="spine_0"&&bones[i].parent)q=Quaternion.AngleAxis(7*sprintBlend,bones[i].parent.InverseTransformDirection(transform.right))*q;}}else ReadPose(fall,i,Mathf.Repeat(airAge/fall.Duration,1),out p,out q,out s);
    // Offset of bone i inside frame 0 of a clip's values, used below as the shot clip's rest
    // rotation.
    int nativeBone = i * 10;
    if (reloadBlend > .001f) {
     ReadPose(reloadIdle,i,reloadProgress,out Vector3 p2,out Quaternion q2,out Vector3 s2);ReadPose(reloadRun,i,reloadProgress,out Vector3 p3,out Quaternion q3,out Vector3 s3);
     // Per-bone reload mask, blended from the idle mask to the moving mask by moveBlend.
     float mask=Mathf.Lerp(QuarezoNativeAnimation.Mask("Reload_Idle",bones[i].name),QuarezoNativeAnimation.Mask("Reload_Haspath",bones[i].name),moveBlend);
     q=Quaternion.Slerp(q,Quaternion.Slerp(q2,q3,moveBlend),reloadBlend*mask);p=Vector3.Lerp(p,Vector3.Lerp(p2,p3,moveBlend),reloadBlend*mask);s=Vector3.Lerp(s,Vector3.Lerp(s2,s3,moveBlend),reloadBlend*mask);
    }
    if (act != null) {
     ReadPose(act,i,actionProgress,out Vector3 pa,out Quaternion qa,out Vector3 sa);
     float weight=actionWeight*QuarezoNativeAnimation.Mask(bodyAction?"FullBody":"Cast_UpperBody",bones[i].name);
     q=Quaternion.Slerp(q,qa,weight);p=Vector3.Lerp(p,pa,weight);s=Vector3.Lerp(s,sa,weight);
    }
    if (firing && upper[i]) {
     ReadPose(shotIdle, i, shotProgress, out Vector3 p4, out Quaternion shotRotation, out Vector3 s4);
     Quaternion rest=new Quaternion(shotIdle.Values[nativeBone+3],shotIdle.Values[nativeBone+4],shotIdle.Values[nativeBone+5],shotIdle.Values[nativeBone+6]);
     // Only the shot clip's rotation change from its first frame is added on top of the current
     // rotation, so recoil layers over any stance.
     q *= Quaternion.Slerp(Quaternion.identity, Quaternion.Inverse(rest) * shotRotation, shotStrength);
    }
    // Final smoothing with about a 35 ms time constant. The last* arrays start from the model's
    // own rest pose, so the first frames ease in from it.
    lastPositions[i]=Vector3.Lerp(lastPositions[i],p,Damp(.035f));lastRotations[i]=Quaternion.Slerp(lastRotations[i],q,Damp(.035f));lastScales[i]=Vector3.Lerp(lastScales[i],s,Damp(.035f));
    bones[i].localPosition=lastPositions[i];bones[i].localRotation=lastRotations[i];bones[i].localScale=lastScales[i];
   }
   // Grip fixes run after all local poses are written because they read world transforms. They are
   // skipped during actions.
   if(!actionActive){ApplySprintGrip(sprint,sprintNext,gait,frac,sprintBlend*moveBlend);ApplyReloadGrip();}
  }
  /// <summary>
  /// Values are laid out per frame, then per bone, as 10 floats: position, rotation xyzw and scale.
  /// a is the key at or below the sample and b is the same bone one frame later. With 30 frames,
  /// normalized .5 gives raw 14.5, frame 14 and frac .5. Clips need at least two frames.
  /// </summary>
  static void ReadPose(QuarezoMotionClip clip,int bone,float normalized,out Vector3 pos,out Quaternion rot,out Vector3 scale){float raw=Mathf.Clamp01(normalized)*(clip.Frames-1);int frame=Mathf.Min((int)raw,clip.Frames-2);float frac=raw-frame;int a=(frame*QuarezoMotionLibrary.Bones.Length+bone)*10,b=a+QuarezoMotionLibrary.Bones.Length*10;float[]v=clip.Values;pos=Vector3.Lerp(new Vector3(v[a],v[a+1],v[a+2]),new Vector3(v[b],v[b+1],v[b+2]),frac);
   rot=Quaternion.Slerp(new Quaternion(v[a+3],v[a+4],v[a+5],v[a+6]),new Quaternion(v[b+3],v[b+4],v[b+5],v[b+6]),frac);scale=Vector3.Lerp(new Vector3(v[a+7],v[a+8],v[a+9]),new Vector3(v[b+7],v[b+8],v[b+9]),frac);}
 }
}
