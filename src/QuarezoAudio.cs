/*
 * Reads mono 16-bit 44.1 kHz WAV files into float arrays keyed by file name, and mixes active
 * voices into a stereo stream played through an NAudio WaveOutEvent. Play picks a random clip
 * whose name starts with a prefix, attaches a voice component under the owner object and hands it
 * to the mixer. Each voice's Update computes left and right gains on the main thread, while the
 * mixer reads samples, Cursor and Stopped on the audio thread. QuarezoAudioDriver turns a
 * character's buff and pistol-stock changes into looped and one-shot sounds. QuarezoMenuVoice
 * plays one select cue in the lobby. Play returns null until Load has started an output device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using RoR2;
using RoR2.ConVar;
using UnityEngine;
using UnityEngine.Networking;

namespace Wish.Quarezo{
 static class QuarezoAudio{
  static readonly Dictionary<string,float[]> clips=new Dictionary<string, float[]>();
  static readonly QuarezoPcmMixer mixer=new QuarezoPcmMixer();
  static WaveOutEvent output;
  internal static string Status="not loaded";
  /// <summary>
  /// Output is set to null before stopping, so Play refuses new voices at once; repeated calls do
  /// nothing, and errors are only logged.
  /// </summary>
  internal static void Shutdown(){var existing=output;output=null;if(existing==null)return;try{existing.Stop();existing.Dispose();}catch(Exception e){Debug.LogWarning("Quarezo audio shutdown: "+e.Message);}}
  internal static void Load(string directory){
   if(!Directory.Exists(directory)){Status="audio folder missing";return;}
   foreach(var file in Directory.GetFiles(directory,"*.wav")){
    try{using(var r=new BinaryReader(File.OpenRead(file))){if(new string(r.ReadChars(4))!="RIFF")throw new InvalidDataException("Not RIFF");r.ReadInt32();if(new string(r.ReadChars(4))!="WAVE")throw new InvalidDataException("Not WAVE");int channels=0,rate=0,bits=0,format=0;byte[] data=null;
              // Walks the chunks, skipping a pad byte after odd sizes: a 17-byte chunk moves the
              // position on by 18. Only the fmt fields and the data bytes are kept, and a chunk
              // that runs past the end of the file rejects it.
              while(r.BaseStream.Position+8<=r.BaseStream.Length){string id=new string(r.ReadChars(4));uint size=r.ReadUInt32();long next=r.BaseStream.Position+size+(size&1);if(next>r.BaseStream.Length)throw new InvalidDataException("Truncated WAV");if(id=="fmt "){format=r.ReadUInt16();channels=r.ReadUInt16();rate=r.ReadInt32();r.ReadInt32();r.ReadUInt16();bits=r.ReadUInt16();}else if(id=="data")data=r.ReadBytes(checked((int)size));r.BaseStream.Position=next;}
              if(format!=1||bits!=16||channels!=1||rate!=44100||data==null)throw new InvalidDataException("Expected PCM16 WAV");
              // Joins little-endian byte pairs into shorts scaled into [-1, 1). A file that fails
              // any check is logged and skipped without stopping the others.
              var pcm=new float[data.Length/2];for(int i=0;i<pcm.Length;i++)pcm[i]=((short)(data[i*2]|data[i*2+1]<<8))/32768f;clips[Path.GetFileNameWithoutExtension(file)]=pcm;}
    }catch(Exception e){Debug.LogWarning("Quarezo audio: "+Path.GetFileName(file)+": "+e.Message);}
   }
   Debug.Log("Quarezo: loaded "+clips.Count+" original audio clips.");Status=clips.Count+" clips loaded";
   // Batch-mode processes and non-Windows hosts get no output device.
   if(clips.Count==0||Application.isBatchMode||Environment.OSVersion.Platform!=PlatformID.Win32NT)return;
   try{
    output=new WaveOutEvent{DesiredLatency=80,NumberOfBuffers=3};
    // The mixer's float stereo samples are converted to 16-bit for the device.
    output.Init(new SampleToWaveProvider16(mixer));
    // Shutdown is hooked to quitting only after the device has started playing.
    output.Play();Status=clips.Count+" clips ready";Application.quitting+=Shutdown;
   }catch(Exception e){Shutdown();Status="device error: "+e.Message;Debug.LogWarning("Quarezo original audio unavailable: "+e.Message);}
  }
  /// <summary>
  /// Returns null when the owner is gone, no device is running or no clip name starts with the
  /// prefix, so callers must accept null. Matching is ordinal and case-sensitive, so
  /// "frank_select_" picks among every clip named with that start.
  /// </summary>
  internal static QuarezoAudioVoice Play(GameObject owner,string prefix,float volume=.65f,bool loop=false){
   if(!owner||output==null)return null;
   var candidates=clips.Where(kv=>kv.Key.StartsWith(prefix,StringComparison.Ordinal)).Select(kv=>kv.Value).ToArray();if(candidates.Length==0)return null;
   // The voice lives on its own child object, so stopping it never destroys the owner, and its
   // position follows the owner for panning.
   var child=new GameObject("Quarezo original audio "+prefix);child.transform.SetParent(owner.transform,false);var voice=child.AddComponent<QuarezoAudioVoice>();
   voice.Samples=candidates[UnityEngine.Random.Range(0,candidates.Length)];voice.BaseVolume=volume;voice.Loop=loop;mixer.Add(voice);return voice;
  }
  /// <summary>
  /// Stopped is set before Destroy so the mixer drops the voice on its next Read, and the caller's
  /// field is nulled in every case.
  /// </summary>
  internal static void Stop(ref QuarezoAudioVoice source){if(source){source.Stopped=true;UnityEngine.Object.Destroy(source.gameObject);}source=null;}
 }
 sealed class QuarezoPcmMixer:ISampleProvider{
  /// <summary>
  /// The lock guards the list because Add runs on the main thread and Read runs on the audio
  /// thread.
  /// </summary>
  readonly List<QuarezoAudioVoice> voices=new List<QuarezoAudioVoice>();readonly object gate=new object();
  public WaveFormat WaveFormat{get;}=WaveFormat.CreateIeeeFloatWaveFormat(44100,2);
  internal void Add(QuarezoAudioVoice voice){lock(gate)voices.Add(voice);}
  /// <summary>
  /// Voices are walked backwards so stopped ones can be removed by index. Samples are written as
  /// interleaved left/right pairs, a looping voice wraps its Cursor to 0, and an ended voice is
  /// marked Stopped and removed on a later Read. The mix is clamped to [-1, 1], and count is always
  /// returned, so the stream never ends.
  /// </summary>
  public int Read(float[] buffer,int offset,int count){Array.Clear(buffer,offset,count);lock(gate)for(int i=voices.Count-1;i>=0;i--){var v=voices[i];if(v.Stopped){voices.RemoveAt(i);continue;}float l=v.Left,r=v.Right;for(int n=0;n+1<count;n+=2){if(v.Cursor>=v.Samples.Length){if(v.Loop)v.Cursor=0;else{v.Stopped=true;break;}}float sample=v.Samples[v.Cursor++];buffer[offset+n]+=sample*l;buffer[offset+n+1]+=sample*r;}}for(int i=offset;i<offset+count;i++)buffer[i]=Math.Max(-1,Math.Min(1,buffer[i]));return count;}
 }
 /// <summary>One voice read by the PCM mixer on the audio output thread.</summary>
 public sealed class QuarezoAudioVoice:MonoBehaviour{
  internal float[] Samples;internal int Cursor;internal float BaseVolume;internal bool Loop;internal volatile bool Stopped;
  /// <summary>
  /// nextVolumeCheck and gain are static, so every voice shares one volume refresh.
  /// </summary>
  internal volatile float Left,Right;internal bool Spatial=true;static float nextVolumeCheck,gain=1;
  static readonly string[] VolumeSettings={"volume_master","volume_sfx"};
  void Update(){
   if(Stopped){Destroy(gameObject);return;}
   // Every .2 s of unscaled time, gain becomes the plugin volume times each console volume as a
   // fraction. Master 50 and sfx 80 give .4×AudioVolume.
   if(Time.unscaledTime>=nextVolumeCheck){nextVolumeCheck=Time.unscaledTime+.2f;gain=QuarezoPlugin.AudioVolume.Value;var root=RoR2.Console.instance;if(root)foreach(var k in VolumeSettings){BaseConVar v=root.FindConVar(k);if(v!=null&&float.TryParse(v.GetString(),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out float percent))gain*=Mathf.Clamp01(percent/100);}}
   var camera=Camera.main;float level=Mathf.Clamp(gain,0,2)*BaseVolume,pan=0;
   // Attenuation is full within 4 units and silent beyond 45: at 24.5 units, (45-24.5)/41 = .5.
   // Pan is scaled by .75, so a voice never plays entirely on one side.
   if(camera&&Spatial){var delta=transform.position-camera.transform.position;level*=Mathf.Clamp01((45-delta.magnitude)/41);pan=Vector3.Dot(camera.transform.right,delta.normalized)*.75f;}
   // Silent while the window is unfocused, and for spatial voices when there is no camera.
   if(!Application.isFocused||!camera&&Spatial)level=0;
   // Equal-power pan: at pan 0 each side gets about .707×level; at .75, left is .354 and right is
   // .935.
   Left=level*Mathf.Sqrt((1-pan)*.5f);Right=level*Mathf.Sqrt((1+pan)*.5f);
  }
  /// <summary>
  /// Ensures the mixer drops the voice even when the object is destroyed by something other than
  /// Stop.
  /// </summary>
  void OnDestroy(){Stopped=true;}
 }
 /// <summary>Plays character audio when buff and reload states change.</summary>
 public sealed class QuarezoAudioDriver:MonoBehaviour{
  /// <summary>
  /// The had/was flags detect rising and falling edges between frames. lastSpeechAt starts at -100
  /// so the first line is never throttled.
  /// </summary>
  CharacterBody body;QuarezoAudioVoice aura,recovery,speech;bool hadAura,hadRecovery,wasEmpty;float previousReloadProgress=-1;float lastSpeechAt=-100;int lastSpeechPower=-1;
  void Start(){body=GetComponent<CharacterBody>();speech=QuarezoAudio.Play(gameObject,"frank_select_",.6f);}
  /// <summary>
  /// Repeating the same power within .2 s is ignored; otherwise any current speech is cut before
  /// the new line. Volume is .85 times AbilityVoiceVolume clamped to 0..2.
  /// </summary>
  internal void SayAbility(int power){if(power==lastSpeechPower&&Time.unscaledTime-lastSpeechAt<.2f)return;lastSpeechAt=Time.unscaledTime;lastSpeechPower=power;QuarezoAudio.Stop(ref speech);speech=QuarezoAudio.Play(gameObject,"frank_use_power"+power+"_",.85f*Mathf.Clamp(QuarezoPlugin.AbilityVoiceVolume.Value,0,2));}
  void Update(){
   if(!body)return;bool alive=body.healthComponent&&body.healthComponent.alive;
   // The aura counts only while alive and not Reanimating.
   bool aura=alive&&body.HasBuff(QuarezoPlugin.Aura)&&!body.HasBuff(QuarezoPlugin.Reanimating);
   if(aura&&!hadAura){SayAbility(3);QuarezoAudio.Play(gameObject,"frank_pain_aura_cast_");this.aura=QuarezoAudio.Play(gameObject,"frank_pain_aura_lp_",.28f,true);}
   // The deactivate cue is skipped when the aura ended through death.
   if(!aura&&hadAura){QuarezoAudio.Stop(ref this.aura);if(alive)QuarezoAudio.Play(gameObject,"frank_pain_aura_deactivate_");}hadAura=aura;
   bool recovery=alive&&body.HasBuff(QuarezoPlugin.Recovery);
   if(recovery&&!hadRecovery)this.recovery=QuarezoAudio.Play(gameObject,"frank_jumpstart_buff_active_",.25f,true);
   if(!recovery&&hadRecovery){QuarezoAudio.Stop(ref this.recovery);if(alive)QuarezoAudio.Play(gameObject,"frank_jumpstart_buff_expire_");}hadRecovery=recovery;
   var primary=body.skillLocator?body.skillLocator.primary:null;
   // Empty means the primary is the skill named WishQuarezoPISTOL and has zero stock.
   bool empty=alive&&primary&&primary.skillDef&&primary.skillDef.skillName=="WishQuarezoPISTOL"&&primary.stock==0;
   // Progress resets to -1 so the first range queried starts below zero.
   if(empty&&!wasEmpty){previousReloadProgress=-1;QuarezoAudio.Play(gameObject,"frank_wpn_reload_start_");}
   if(empty){
    // Period is base interval × cooldownScale minus flat reduction, floored at .1. For example, 2
    // s × .5 gives 1 s, so a stopwatch of .25 gives progress .25.
    float period=Mathf.Max(.1f,primary.baseRechargeInterval*primary.cooldownScale-primary.flatCooldownReduction),progress=Mathf.Clamp01(primary.rechargeStopwatch/period);
    // Only events lying between the previous and current progress are played, so each fires once
    // per reload.
    foreach(var sound in QuarezoNativeAnimation.TaggedSounds("reload_idle",previousReloadProgress,progress)){var prefix=QuarezoNativeAnimation.SoundPrefix(sound);if(prefix!=null)QuarezoAudio.Play(gameObject,prefix);}
    if(QuarezoNativeEffects.ExtendedReady)foreach(var effect in QuarezoNativeAnimation.ParticleEvents("reload_idle",previousReloadProgress,progress))QuarezoVfx.Safely(()=>QuarezoNativeActor.CreateEvent(body,effect));
    previousReloadProgress=progress;
   }
   // When stock refills, the remaining range up to 1 is played, so late reload events still fire
   // even if progress never reached 1.
   if(!empty&&wasEmpty&&alive&&primary&&primary.stock>=primary.maxStock){
    if(QuarezoNativeEffects.ExtendedReady)foreach(var effect in QuarezoNativeAnimation.ParticleEvents("reload_idle",previousReloadProgress,1))QuarezoVfx.Safely(()=>QuarezoNativeActor.CreateEvent(body,effect));
    foreach(var sound in QuarezoNativeAnimation.TaggedSounds("reload_idle",previousReloadProgress,1)){var prefix=QuarezoNativeAnimation.SoundPrefix(sound);if(prefix!=null)QuarezoAudio.Play(gameObject,prefix);}
   }
   wasEmpty=empty;
  }
  /// <summary>
  /// Stops all three voices and clears the edge flags, so re-enabling starts from a clean state.
  /// </summary>
  void OnDisable(){QuarezoAudio.Stop(ref aura);QuarezoAudio.Stop(ref recovery);QuarezoAudio.Stop(ref speech);hadRecovery=hadAura=wasEmpty=false;}
 }
 /// <summary>One guaranteed lobby statement using the original character-select cue.</summary>
 public sealed class QuarezoMenuVoice:MonoBehaviour{
  QuarezoAudioVoice speech;bool played;
  /// <summary>
  /// Each enable allows one more cue.
  /// </summary>
  void OnEnable(){played=false;}
  void Update(){
   // Runs only in the scene named "lobby". Played is set before Play, so a null result is not
   // retried.
   if(played||gameObject.scene.name!="lobby")return;played=true;
   // Non-spatial, so camera distance and panning do not change this cue.
   speech=QuarezoAudio.Play(gameObject,"frank_select_",.8f);if(speech)speech.Spatial=false;
  }
  void OnDisable(){QuarezoAudio.Stop(ref speech);}
 }
}
