/*
 * Plays a rope-style particle trail by stepping a Simulation built from graph data at a fixed rate
 * and rebuilding one camera-facing strip mesh per renderer each frame. Begin or SetSourceGraph
 * stores the start point, direction and seed, then calls Initialize. Initialize builds the
 * simulation and its axis basis, and makes a material and a dynamic mesh for each rope renderer.
 * Update moves the simulation's anchor along the direction, then Draw turns the particle list into
 * triangles. The meshes, materials and renderers lists are filled together, so one index addresses
 * the same renderer pass in all three.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Wish.Quarezo.Native;

public sealed class NativeRopePlayer:MonoBehaviour{
 /// <summary>
 /// Fixed simulation step of 1/120 s, whatever the frame rate.
 /// </summary>
 const float Tick=.008333334f;
 public string DefinitionName="frank_shock_projectile_trail";
 /// <summary>
 /// SourceUnit is metres per source unit; ToSource divides by it and ToUnity multiplies by it.
 /// </summary>
 public float SourceUnit=.0254f,EmissionSeconds=.2f,TravelMetres=28;
 public int Seed=123;
 readonly List<Mesh> meshes=new List<Mesh>();
 readonly List<Material> materials=new List<Material>();
 readonly List<Data> renderers=new List<Data>();
 Simulation simulation;
 Vector3 origin,direction;
 /// <summary>
 /// Frame time not yet consumed by whole ticks; it carries over to the next Update.
 /// </summary>
 float accumulator;
 public bool Finished{get;private set;}
 public void Begin(string name,Vector3 start,Vector3 forward,int seed){DefinitionName=name;origin=start;direction=forward.normalized;Seed=seed;Initialize();}
 public void SetSourceGraph(Data graphs,string name,Vector3 start,Vector3 forward,int seed){DefinitionName=name;origin=start;direction=forward.normalized;Seed=seed;Initialize(graphs);}
 /// <summary>
 /// Runs at most once per player, because a second call throws once a simulation exists. With no
 /// graphs given, it reads them from the QuarezoNative/native-graphs resource.
 /// </summary>
 void Initialize(Data graphs=null){
  if(simulation!=null)throw new InvalidOperationException("Player already initialized");
  if(graphs==null){var t=Resources.Load<TextAsset>("QuarezoNative/native-graphs");if(!t)throw new FileNotFoundException("Original native graph data missing");using(var s=new MemoryStream(t.bytes))graphs=Data.Load(s);}
  string name="particles/abilities/frank/"+DefinitionName+".vpcf";
  simulation=new Simulation(name,graphs[name],Seed);
  // Builds a source-space basis: Left is source up (0,0,1) crossed with forward. If that result is
  // shorter than .01, (0,1,0) is crossed with forward instead. Up is then forward crossed with
  // Left.
  var d=ToSource(direction).Normalized;simulation.Context.Forward=d;simulation.Context.Left=V3.Cross(new V3(0,0,1),d).Normalized;if(simulation.Context.Left.Length<.01f)simulation.Context.Left=V3.Cross(new V3(0,1,0),d).Normalized;simulation.Context.Up=V3.Cross(d,simulation.Context.Left).Normalized;
  // Each renderer must be a single-texture, screen-aligned C_OP_RenderRopes, or initialization
  // throws and the lists may be left partly filled.
  foreach(var r in simulation.Definition["m_Renderers"].Items){
   if(r.S("_class","")!="C_OP_RenderRopes")throw new NotSupportedException(r.S("_class",""));
   if(r["m_vecTexturesInput"].Count!=1)throw new NotSupportedException("Multilayer spritecard needs the next shader adapter");
   var orient=r.S("m_nOrientationType","PARTICLE_ORIENTATION_SCREEN_ALIGNED");if(orient!="PARTICLE_ORIENTATION_SCREEN_ALIGNED")throw new NotSupportedException("Rope orientation: "+orient);
   var shader=NativeAssets.OutputShader?NativeAssets.OutputShader:Shader.Find("Wish/QuarezoNativeRope");if(!shader)throw new InvalidOperationException("Native rope shader is not compiled");
   var texInput=r["m_vecTexturesInput"][0];var textureName=texInput.S("m_hTexture","");var tex=NativeAssets.Texture("QuarezoNative/"+Path.GetFileNameWithoutExtension(textureName));if(!tex)throw new FileNotFoundException(textureName);
   // The blend values match Unity's BlendMode One (1) and OneMinusSrcAlpha (10); the source factor
   // is One for both supported modes.
   var m=new Material(shader){mainTexture=tex};var blend=r.S("m_nOutputBlendMode","PARTICLE_OUTPUT_BLEND_MODE_ALPHA");m.SetFloat("_SrcBlend",1);if(blend=="PARTICLE_OUTPUT_BLEND_MODE_ADD")m.SetFloat("_DstBlend",1);else if(blend=="PARTICLE_OUTPUT_BLEND_MODE_ALPHA")m.SetFloat("_DstBlend",10);else throw new NotSupportedException("Output blend "+blend);
   m.SetFloat("_RgbAlpha",texInput.S("m_nTextureChannels","")=="SPRITECARD_TEXTURE_CHANNEL_MIX_RGBA_RGBALPHA"?1:0);m.SetFloat("_Saturate",r.B("m_bSaturateColorPreAlphaBlend",true)?1:0);materials.Add(m);renderers.Add(r);var mesh=new Mesh{name=DefinitionName+" native rope"};mesh.MarkDynamic();meshes.Add(mesh);
  }
 }
 void Update(){
  if(simulation==null||Finished)return;
  // Any exception in stepping or drawing is logged, marks the player Finished and disables the
  // component.
  try{
   accumulator+=Time.deltaTime;
   // At 60 fps about .0167 s accrues per frame, which gives two ticks. The anchor uses age+Tick,
   // so it sits at the end of the step being run. At age .1 with EmissionSeconds .2, the fraction
   // is .5417, which puts the anchor about 15.2 m out. The anchor stops at TravelMetres once
   // emission time has passed.
   while(accumulator>=Tick){var age=simulation.Context.Age;simulation.Emitting=age<EmissionSeconds;simulation.Endcap=!simulation.Emitting;var anchor=origin+direction*(TravelMetres*Mathf.Clamp01((age+Tick)/EmissionSeconds));simulation.Step(Tick,ToSource(anchor));accumulator-=Tick;}
   // Finished only once emission has stopped and every particle has died.
   for(int i=0;i<meshes.Count;i++)Draw(i);Finished=!simulation.Emitting&&simulation.Particles.Count==0;
  }catch(Exception e){Debug.LogException(e);Finished=true;enabled=false;}
 }
 void Draw(int pass){
  // A strip needs two points, so with fewer the mesh is emptied.
  var particles=simulation.Particles;var mesh=meshes[pass];var r=renderers[pass];if(particles.Count<2){mesh.Clear();return;}
  // Particle is cleared so the renderer inputs below are evaluated with no particle set.
  var context=simulation.Context;context.Particle=null;var m=materials[pass];
  float diffuse=simulation.Inputs.Scalar(r["m_flDiffuseAmount"],context,1);if(diffuse!=0)throw new NotSupportedException("Lit rope: no scene-light adapter yet");
  m.SetFloat("_SelfIllum",simulation.Inputs.Scalar(r["m_flSelfIllumAmount"],context,0));m.SetFloat("_Overbright",simulation.Inputs.Scalar(r["m_flOverbrightFactor"],context,1));m.SetFloat("_AddSelf",simulation.Inputs.Scalar(r["m_flAddSelfAmount"],context,0));
  // The V tile size is floored at .001 so the division in the UV step never divides by zero.
  var color=simulation.Inputs.Vector(r["m_vecColorScale"],context,new V3(1,1,1));float radiusScale=simulation.Inputs.Scalar(r["m_flRadiusScale"],context,1),tileSize=Math.Max(.001f,simulation.Inputs.Scalar(r["m_flTextureVWorldSize"],context,200));
  var texControl=r["m_vecTexturesInput"][0]["m_TextureControls"];float uScale=simulation.Inputs.Scalar(texControl["m_flFinalTextureScaleU"],context,1),vScale=simulation.Inputs.Scalar(texControl["m_flFinalTextureScaleV"],context,1),uOffset=simulation.Inputs.Scalar(texControl["m_flFinalTextureOffsetU"],context,0),vOffset=simulation.Inputs.Scalar(texControl["m_flFinalTextureOffsetV"],context,0);if(texControl.Has("m_flFinalTextureUVRotation"))throw new NotSupportedException("UV rotation not implemented");
  // Each particle gives two vertices and each gap between particles gives six indices. With no
  // main camera the method returns and nothing is drawn this frame.
  var vertices=new Vector3[particles.Count*2];var uv=new Vector2[vertices.Length];var colors=new Color[vertices.Length];var triangles=new int[(particles.Count-1)*6];float distance=0;Vector3 last=default,side=Vector3.zero;var camera=Camera.main;if(!camera)return;
  for(int i=0;i<particles.Count;i++){
   // The tangent is taken between the previous and next particles; the index clamps make the first
   // and last particles use one neighbour only.
   var p=particles[i];var pos=ToUnity(p.V[0]);var tangent=(ToUnity(particles[Math.Min(particles.Count-1,i+1)].V[0])-ToUnity(particles[Math.Max(0,i-1)].V[0])).normalized;
   // The side vector is flipped whenever it points against the previous one, so the strip does not
   // twist. The first particle compares against zero and is never flipped.
   var view=(camera.transform.position-pos).normalized;var s=Vector3.Cross(tangent,view).normalized;if(Vector3.Dot(s,side)<0)s=-s;side=s;
   // Width is a half-width applied on each side, so the strip is twice p.S[3]×radiusScale wide.
   float width=p.S[3]*radiusScale*SourceUnit;vertices[i*2]=pos-s*width;vertices[i*2+1]=pos+s*width;
   // Distance is accumulated in source units. For example, 100 units along with tileSize 200 and
   // vScale 1 gives V = .5 + vOffset.
   if(i>0)distance+=(pos-last).magnitude/SourceUnit;last=pos;
   uv[i*2]=new Vector2(uOffset,(distance/tileSize*vScale)+vOffset);uv[i*2+1]=new Vector2(uScale+uOffset,(distance/tileSize*vScale)+vOffset);
   var c=V3.Mul(p.V[6],color);colors[i*2]=colors[i*2+1]=new Color(c.X,c.Y,c.Z,p.S[7]*p.S[16]);
   // Two triangles per segment: (vi, vi+2, vi+1) and (vi+1, vi+2, vi+3).
   if(i<particles.Count-1){int ti=i*6,vi=i*2;triangles[ti]=vi;triangles[ti+1]=vi+2;triangles[ti+2]=vi+1;triangles[ti+3]=vi+1;triangles[ti+4]=vi+2;triangles[ti+5]=vi+3;}
  }
  // The mesh is submitted every frame in world space, without casting or receiving shadows.
  mesh.Clear();mesh.vertices=vertices;mesh.uv=uv;mesh.colors=colors;mesh.triangles=triangles;mesh.RecalculateBounds();Graphics.DrawMesh(mesh,Matrix4x4.identity,m,0,null,0,null,UnityEngine.Rendering.ShadowCastingMode.Off,false);
 }
 /// <summary>
 /// The two conversions are exact inverses: source X is Unity z, source Y is minus Unity x, and
 /// source Z is Unity y.
 /// </summary>
 V3 ToSource(Vector3 v)=>new V3(v.z,-v.x,v.y)/SourceUnit;Vector3 ToUnity(V3 v)=>new Vector3(-v.Y,v.Z,v.X)*SourceUnit;
 /// <summary>
 /// Destroys only the meshes and materials this player created.
 /// </summary>
 void OnDestroy(){foreach(var m in meshes)if(m)Destroy(m);foreach(var m in materials)if(m)Destroy(m);}
}
