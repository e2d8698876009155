/*
 * Builds and draws the aura, battery and gun-shot particle effects for a character from
 * particle-graph data and shaders loaded out of a Unity asset bundle. QuarezoNativeEffects.Load
 * must run first. It fills the static graphs, shaders, textures and catalogs that the other
 * classes read, and only sets Ready once every check passes. The aura is drawn each frame as two
 * meshes. The first is a ground grid raycast onto the terrain and tinted by a simulated particle.
 * The second is a spline ribbon built from another simulation's particles. Battery and gun shots
 * spawn short-lived actors or rope players, and separate components destroy them when they finish.
 */
using BepInEx;
using R2API;
using RoR2;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Emit;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Wish.Quarezo
{
    /// <summary>
    /// Draws the aura with two meshes through Graphics.DrawMesh each frame rather than through
    /// renderers, and owns the meshes and materials it creates.
    /// </summary>
    public sealed class QuarezoNativeAura : MonoBehaviour
    {
        /// <summary>
        /// Scale between Unity world metres and the simulation's units; positions are divided by it
        /// going in and multiplied by it coming out.
        /// </summary>
        private const float Unit=0.0254f;
        private CharacterBody body;
        private Native.Simulation ground;
        private Native.Simulation ring;
        private Mesh floorMesh;
        private Mesh ringMesh;
        private Material floorMaterial;
        private Material ringMaterial;
        private Native.Data ropeRenderer;
        private float radius;
        private float accumulator;
        private float terrainAt;
        private bool initialized;
        private Vector3 lastTerrain;
        /// <summary>
        /// Per-vertex state for the 13 by 13 ground grid. Target arrays are set by raycasts, and
        /// the current arrays ease toward them every frame.
        /// </summary>
        private const int Grid=12;float[] surfaceAlpha;float[] targetAlpha;float[] heights;float[] targetHeights;Vector3[] floorVertices;Color[] floorColors;
        /// <summary>
        /// Must be called before Update does anything and needs the graphs loaded. Control point 2
        /// on both simulations carries the radius converted to simulation units. It throws
        /// NotSupportedException if the ring's first renderer has an enabled UV-distortion texture
        /// input whose distortion evaluates nonzero.
        /// </summary>
        public void Initialize(CharacterBody owner,float range){body=owner;radius=range;ground=new Native.Simulation("native aura projected mask",QuarezoNativeEffects.graphs["particles/abilities/frank/frank_painaura_aura.vpcf"],421);ring=new Native.Simulation("native aura boundary",QuarezoNativeEffects.graphs["particles/abilities/frank/frank_painaura_aura_aoe.vpcf"],422);ground.Context.ControlPoints[2]=ring.Context.ControlPoints[2]=new Native.V3(radius/Unit,8,0);ropeRenderer=ring.Definition["m_Renderers"][0];if(ropeRenderer["m_vecTexturesInput"].Items.Any(input=>input.B("m_bEnabled",true)&&input.S("m_nTextureType","")=="SPRITECARD_TEXTURE_UVDISTORTION"&&ring.Inputs.Scalar(input["m_TextureControls"]["m_flDistortion"],ring.Context,0)!=0))throw new NotSupportedException("Aura distortion shader stage required");floorMaterial=QuarezoNativeEffects.AuraMaterial(QuarezoNativeEffects.AuraGround);ringMaterial=QuarezoNativeEffects.AuraMaterial(QuarezoNativeEffects.AuraFlow);floorMesh=new Mesh{name="Quarezo native ground projection"};ringMesh=new Mesh{name="Quarezo native aura rope"};floorMesh.MarkDynamic();ringMesh.MarkDynamic();initialized=true;}
        private void Update()
        {
            // Draws nothing unless the owner has the aura buff and is not reanimating. The
            // simulations do not advance meanwhile, so they resume where they stopped.
            if(!initialized||!body)return;if(!body.HasBuff(QuarezoPlugin.Aura)||body.HasBuff(QuarezoPlugin.Reanimating))return;
            try
            {
                accumulator+=Time.deltaTime;Vector3 foot=body.footPosition;
                // Converts Unity (x,y,z) into the simulation's axes (z,-x,y) in its units; World
                // below applies the exact inverse.
                Native.V3 origin=new Native.V3(foot.z,-foot.x,foot.y)/Unit;
                // Fixed 1/120 s steps keep the simulations frame-rate independent, and the
                // remainder carries over. At 60 fps each frame runs two steps; at 90 fps frames
                // alternate between one and two.
                while(accumulator>=(1/120f)){ground.Step(1/120f,origin);ring.Step(1/120f,origin);accumulator-=1/120f;}
                if(ground.Particles.Count>0)
                {
                    // The terrain is re-raycast at most every 0.12 s, and only after the feet move
                    // more than 0.1 m, because the sqrMagnitude is compared with 0.01. The first
                    // call always runs so the arrays exist.
                    if(floorVertices==null||Time.time>=terrainAt&&(foot-lastTerrain).sqrMagnitude>0.01f){ProjectGround(foot);lastTerrain=foot;terrainAt=Time.time+0.12f;}
                    // Exponential easing that stays the same per second at any frame rate. At 1/60
                    // s, smooth is about 1-exp(-0.303), which is about 0.26 of the gap per frame.
                    Native.Particle p=ground.Particles[0];float smooth=1-Mathf.Exp(-Time.deltaTime/0.055f);
                    for(int i=0;i<floorVertices.Length;i++)
                    {
                        heights[i]=Mathf.Lerp(heights[i],targetHeights[i],smooth);surfaceAlpha[i]=Mathf.Lerp(surfaceAlpha[i],targetAlpha[i],smooth);floorVertices[i].y=heights[i];
                        // Colour and alpha come from the ground simulation's first particle only.
                        // Vertices where the raycast missed fade out through surfaceAlpha.
                        floorColors[i]=new Color(p.V[6].X,p.V[6].Y,p.V[6].Z,p.S[7]*p.S[16]*surfaceAlpha[i]);
                    }
                    floorMesh.vertices=floorVertices;floorMesh.colors=floorColors;floorMesh.RecalculateBounds();
                    // The grid's x and z are offsets from the feet while y already holds world
                    // heights, so the translation uses only the foot's x and z.
                    Graphics.DrawMesh(floorMesh,Matrix4x4.Translate(new Vector3(foot.x,0,foot.z)),floorMaterial,0,null,0,null,UnityEngine.Rendering.ShadowCastingMode.Off,false);
                }
                DrawRing();
            }
            catch(Exception e){Debug.LogWarning("Quarezo native aura: "+e);enabled=false;}
        }
        /// <summary>
        /// Builds the grid on first call: vertices span -radius to +radius, giving 169 vertices and
        /// 288 triangles. It then re-samples each vertex's terrain height below the feet.
        /// </summary>
        private void ProjectGround(Vector3 foot)
        {
            int n=Grid+1;int count=n*n; bool create=floorVertices==null;
            if(create)
            {
                floorVertices=new Vector3[count];floorColors=new Color[count];surfaceAlpha=new float[count];targetAlpha=new float[count];heights=new float[count];targetHeights=new float[count];
                Vector2[] uv=new Vector2[count];List<int> indices=new List<int>();
                for(int z=0;z<=Grid;z++)for(int x=0;x<=Grid;x++)
                {
                    int i=z*n+x;floorVertices[i]=new Vector3((x/(float)Grid*2-1)*radius,0,(z/(float)Grid*2-1)*radius);uv[i]=new Vector2(x/(float)Grid,z/(float)Grid);
                    if(x<Grid&&z<Grid)indices.AddRange(new[]{i,i+n,i+1,i+1,i+n,i+n+1});
                }
                floorMesh.vertices=floorVertices;floorMesh.uv=uv;floorMesh.SetTriangles(indices,0);
            }
            for(int i=0;i<count;i++)
            {
                Vector3 query=foot+new Vector3(floorVertices[i].x,0,floorVertices[i].z);
                // The ray starts 3.81 m above foot height and reaches 3.81 m below it. The hit is
                // lifted 0.025 m along the normal's vertical part so the projection sits just
                // above the surface.
                if(Physics.Raycast(query+Vector3.up*3.81f,Vector3.down,out RaycastHit hit,7.62f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)){targetHeights[i]=hit.point.y+hit.normal.y*0.025f;targetAlpha[i]=1;}
                else{targetAlpha[i]=0;if(create)targetHeights[i]=foot.y;}
                // On creation the grid starts at its targets instead of easing up from zero height
                // and alpha.
                if(create){heights[i]=targetHeights[i];surfaceAlpha[i]=targetAlpha[i];}
            }
        }
        /// <summary>
        /// Catmull-Rom spline between b and c, with a and d as the neighbouring control points; t=0
        /// gives b and t=1 gives c.
        /// </summary>
        private static Native.V3 Curve(Native.V3 a,Native.V3 b,Native.V3 c,Native.V3 d,float t)
        {return(b*2+(c-a)*t+(a*2-b*5+c*4-d)*(t*t)+(b*3-a-c*3+d)*(t*t*t))*.5f;}
        private static float Curve(float a,float b,float c,float d,float t)
        {return .5f*(2*b+(c-a)*t+(2*a-5*b+4*c-d)*t*t+(-a+3*b-3*c+d)*t*t*t);}
        private static Vector3 World(Native.V3 v){return new Vector3(-v.Y,v.Z,v.X)*Unit;}
        /// <summary>
        /// Builds a two-vertex-wide ribbon along the ring particles, with tess samples per segment
        /// interpolated by the spline.
        /// </summary>
        private void DrawRing()
        {
            List<Native.Particle> points=ring.Particles;if(points.Count<2)return;
            // With 5 particles and a tesselation of 4 there are 17 samples, the last landing
            // exactly on the final particle.
            int tess=ropeRenderer.I("m_nMinTesselation",1);int samples=(points.Count-1)*tess+1;
            Vector3[] vertices=new Vector3[samples*2];Vector2[] uv=new Vector2[samples*2];Color[] colors=new Color[samples*2];int[] indices=new int[(samples-1)*6];
            Native.Data rendering=ropeRenderer["m_vecTexturesInput"][0]["m_TextureControls"];Native.Inputs inputs=ring.Inputs;Native.InputContext ctx=ring.Context;
            float finalU=inputs.Scalar(rendering["m_flFinalTextureScaleU"],ctx,1);float finalV=inputs.Scalar(rendering["m_flFinalTextureScaleV"],ctx,1);
            float sourceV=inputs.Scalar(ropeRenderer["m_flTextureVWorldSize"],ctx,200);
            float scroll=0;Vector3 previous=Vector3.zero;Vector3 normalReference=Vector3.zero;
            for(int i=0;i<samples;i++)
            {
                // The segment index is clamped so the final sample uses the last segment with t=1.
                // For example, i=16 with 5 points and tess 4 gives s=3 and t=1.
                int s=Math.Min(i/tess,points.Count-2);float t=(i-s*tess)/(float)tess;
                // At the ends the missing neighbours repeat the end particle, so the curve still
                // passes through the first and last points.
                Native.Particle a=points[Math.Max(0,s-1)],b=points[s],c=points[s+1],d=points[Math.Min(points.Count-1,s+2)];
                Native.V3 position=Curve(a.V[0],b.V[0],c.V[0],d.V[0],t);
                Native.V3 forward=Curve(a.V[21],b.V[21],c.V[21],d.V[21],t).Normalized;
                float back=Math.Max(0,t-.001f),forward2=Math.Min(1,t+.001f);
                // Tangent by a small central difference, clamped to the segment's 0 to 1 range at
                // its ends.
                Native.V3 delta=Curve(a.V[0],b.V[0],c.V[0],d.V[0],forward2)-Curve(a.V[0],b.V[0],c.V[0],d.V[0],back);
                Vector3 side=World(Native.V3.Cross(delta,forward)).normalized;
                // Each side vector is flipped to agree with the previous one so the ribbon does
                // not twist when the cross product changes sign. The first sample compares with
                // zero and is kept as it is.
                if(Vector3.Dot(side,normalReference)<0)side=-side;normalReference=side;
                Vector3 pos=World(position);
                // Half-width of the ribbon, taken from the interpolated particle scalar 3 and
                // clamped at zero.
                float radius=Math.Max(0,Curve(a.S[3],b.S[3],c.S[3],d.S[3],t))*Unit;
                vertices[i*2]=pos-side*radius;vertices[i*2+1]=pos+side*radius;
                // The V coordinate grows with arc length in simulation units, divided by the
                // renderer's world size (200 if unset), so the texture does not stretch with the
                // ring's size.
                if(i>0)scroll+=(pos-previous).magnitude/Unit;previous=pos;
                uv[i*2]=new Vector2(0,scroll/sourceV*finalV);uv[i*2+1]=new Vector2(finalU,scroll/sourceV*finalV);
                Native.V3 rgb=Curve(a.V[6],b.V[6],c.V[6],d.V[6],t);float alpha=Curve(a.S[7]*a.S[16],b.S[7]*b.S[16],c.S[7]*c.S[16],d.S[7]*d.S[16],t);
                colors[i*2]=colors[i*2+1]=new Color(rgb.X,rgb.Y,rgb.Z,Mathf.Clamp01(alpha));
                if(i<samples-1){int j=i*6;int v=i*2;indices[j]=v;indices[j+1]=v+2;indices[j+2]=v+1;indices[j+3]=v+1;indices[j+4]=v+2;indices[j+5]=v+3;}
            }
            // Clear comes first because assigning a smaller vertex array while the old triangles
            // still index past it is rejected by Unity.
            ringMesh.Clear();ringMesh.vertices=vertices;ringMesh.uv=uv;ringMesh.colors=colors;ringMesh.triangles=indices;ringMesh.RecalculateBounds();
            // Vertices are already in world space, so the identity matrix is used.
            Graphics.DrawMesh(ringMesh,Matrix4x4.identity,ringMaterial,0,null,0,null,UnityEngine.Rendering.ShadowCastingMode.Off,false);
        }
        /// <summary>
        /// Only the meshes and materials made in Initialize are destroyed; the textures are shared
        /// statics.
        /// </summary>
        private void OnDestroy()
        {if(floorMesh)Destroy(floorMesh);if(ringMesh)Destroy(ringMesh);if(floorMaterial)Destroy(floorMaterial);if(ringMaterial)Destroy(ringMaterial);}
    }
    internal static class QuarezoNativeEffects
    {
        /// <summary>
        /// Asset state shared by every effect, filled once by Load.
        /// </summary>
        private static AssetBundle bundle;internal static Native.Data graphs;
        /// <summary>
        /// True only when all shaders, the texture catalog, the material and mesh data, and the
        /// snapshot and hitbox data loaded. ReanimationAttachments is not part of this check.
        /// </summary>
        internal static bool ExtendedReady=>SpritecardShader&&Native.NativeAssets.ModelShader&&Native.NativeAssets.ProjectedShader&&Textures!=null&&Native.NativeAssets.Materials!=null&&Native.NativeAssets.Meshes!=null&&Snapshots!=null&&Hitboxes!=null;
        internal static bool Ready{get;private set;}
        internal static Texture2D AuraGround,AuraFlow;
        internal static Shader SpritecardShader;
        internal static Native.NativeTextureCatalog Textures;internal static Native.Data ReanimationAttachments,Snapshots,Hitboxes;
        private static Texture2D boltTexture;
        /// <summary>
        /// Loads the bundle and data files from the given directory in order and throws at the
        /// first missing or unsupported piece. Ready and Status change only at the end, so any
        /// failure leaves Ready false.
        /// </summary>
        internal static void Load(string directory)
        {
            string path=Path.Combine(directory,"victornativefx");
            if(!File.Exists(path))throw new FileNotFoundException("Native effect bundle missing. This test requires victornativefx from the supplied Unity build kit.",path);
            bundle=AssetBundle.LoadFromFile(path);if(bundle==null)throw new InvalidDataException("Unity could not load victornativefx");
            Shader line=bundle.LoadAsset<Shader>("assets/nativeport/nativerope.shader");
            if(line==null||!line.isSupported)throw new InvalidOperationException("Native effect shader is unavailable on the active graphics API");
            boltTexture=bundle.LoadAsset<Texture2D>("assets/resources/victornative/bendibeam_mono.png");if(!boltTexture)throw new InvalidDataException("Original bendibeam_mono texture missing from effect bundle");
            graphs=Native.Data.Load(Path.Combine(directory,"native-graphs.bytes"));
            string attachments=Path.Combine(directory,"native-reanimation-attachments.bytes");
            // These files are optional at this step, but ExtendedReady then requires the hitbox,
            // snapshot, material and mesh data anyway. Only the reanimation attachments can really
            // be absent.
            if(File.Exists(attachments))ReanimationAttachments=Native.Data.Load(attachments);
            string hitboxes=Path.Combine(directory,"native-hitboxes.bytes");
            if(File.Exists(hitboxes))Hitboxes=Native.Data.Load(hitboxes);
            string snapshots=Path.Combine(directory,"native-snapshots.bytes");
            if(File.Exists(snapshots))Snapshots=Native.Data.Load(snapshots);
            Native.NativeAssets.ProjectedShader=bundle.LoadAsset<Shader>("assets/nativeport/nativeprojected.shader");
            Native.NativeAssets.ModelShader=bundle.LoadAsset<Shader>("assets/nativeport/nativemodel.shader");
            string materials=Path.Combine(directory,"native-materials.bytes");
            if(File.Exists(materials))Native.NativeAssets.Materials=Native.Data.Load(materials);
            string particleMeshes=Path.Combine(directory,"native-particle-meshes.bytes");
            if(File.Exists(particleMeshes))Native.NativeAssets.Meshes=new Native.NativeMeshCatalog(Native.Data.Load(particleMeshes));
            Native.NativeAssets.OutputShader=line;SpritecardShader=bundle.LoadAsset<Shader>("assets/nativeport/nativespritecard.shader");
            string textureDirectory=Path.Combine(directory,"native-textures");
            if(SpritecardShader&&File.Exists(Path.Combine(textureDirectory,"native-textures.bytes")))Textures=new Native.NativeTextureCatalog(textureDirectory);
            if(!ExtendedReady)throw new InvalidDataException("Quarezo 0.2.3 requires the complete shader bundle and native asset files produced by the supplied Unity build kit.");
            // A temporary material exposes the spritecard shader's _NativeRevision default.
            // Bundles without it, or with a value below 202, are rejected.
            Material revisionMaterial=new Material(SpritecardShader);
            bool revisionReady=revisionMaterial.HasProperty("_NativeRevision")&&revisionMaterial.GetFloat("_NativeRevision")>=202f;
            UnityEngine.Object.Destroy(revisionMaterial);
            if(!revisionReady)throw new InvalidDataException("The Quarezo 0.2.3 runtime requires the updated effect bundle. Rebuild with Quarezo > Build Complete Test Mod in the patched Unity project.");
            foreach(Shader required in new[]{SpritecardShader,Native.NativeAssets.ModelShader,Native.NativeAssets.ProjectedShader})if(!required.isSupported)throw new InvalidOperationException("Original effect shader is unsupported on the active graphics API: "+required.name);
            // The bundle's bolt texture is served for that one key; every other key resolves to
            // null.
            Native.NativeAssets.TextureResolver=key=>key=="QuarezoNative/bendibeam_mono"?boltTexture:null;
            AuraGround=LoadTexture(Path.Combine(directory,"native-aura/ground_alpha.png"),TextureWrapMode.Repeat);
            AuraFlow=LoadTexture(Path.Combine(directory,"native-aura/beam_liquid_viscous.png"),TextureWrapMode.Repeat);
            Status="163 original graphs / complete native shader bundle";Ready=true;
        }
        /// <summary>
        /// The 2x2 texture is only a starting size that LoadImage replaces. A file that fails to
        /// decode throws with its path.
        /// </summary>
        private static Texture2D LoadTexture(string path,TextureWrapMode wrap)
        {
            Texture2D texture=new Texture2D(2,2,TextureFormat.RGBA32,false);if(!ImageConversion.LoadImage(texture,File.ReadAllBytes(path)))throw new InvalidDataException(path);
            texture.wrapMode=wrap;return texture;
        }
        /// <summary>
        /// Builds a material on the rope output shader. Each call returns a new material, which the
        /// caller must destroy.
        /// </summary>
        internal static Material AuraMaterial(Texture2D texture)
        {
            Material material=new Material(Native.NativeAssets.OutputShader);material.mainTexture=texture;
            material.SetFloat("_SrcBlend",1);material.SetFloat("_DstBlend",10);material.SetFloat("_SelfIllum",1);material.SetFloat("_Overbright",1);
            material.SetFloat("_AddSelf",0);material.SetFloat("_Saturate",0);return material;
        }
        /// <summary>
        /// With the full asset set it spawns an actor for the aura graph. Otherwise it falls back
        /// to the mesh-drawn QuarezoNativeAura on a new object, which the caller owns.
        /// </summary>
        internal static GameObject Aura(CharacterBody body,float radius)
        {
            if(ExtendedReady)
            {
                QuarezoNativeActor actor=QuarezoNativeActor.Create(body,"frank_painaura_aura",0,true,null,null);
                actor.AuraRange(radius);
                return actor.gameObject;
            }
            GameObject g=new GameObject("Quarezo original aura ground and boundary");g.transform.position=body.corePosition;
            g.AddComponent<QuarezoNativeAura>().Initialize(body,radius);
            return g;
        }
        /// <summary>
        /// Fires seven bolts in a horizontal fan from the left hand, or from the body core if no
        /// hand_L transform is found. Each bolt gets a muzzle flash, a wall impact on a hit, and a
        /// trail plus a rope player.
        /// </summary>
        internal static void Battery(CharacterBody body)
        {
            if(!Ready||!body)return;
            QuarezoVisual visual=body.GetComponent<QuarezoController>()?.Visual;
            Transform hand=visual?visual.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name=="hand_L"):null;
            Vector3 from=hand?hand.position:body.corePosition;
            Vector3 direction=body.inputBank?body.inputBank.aimDirection.normalized:body.transform.forward;
            // The side axis is perpendicular to the aim. If the aim is nearly vertical the cross
            // with up is degenerate, so the projected body right and then world forward are tried.
            Vector3 side=Vector3.Cross(direction,Vector3.up).normalized;if(side.sqrMagnitude<.01f)side=Vector3.ProjectOnPlane(body.transform.right,direction).normalized;
            if(side.sqrMagnitude<.01f)side=Vector3.Cross(direction,Vector3.forward).normalized;
            Vector3 vertical=Vector3.Cross(side,direction).normalized;
            // With a 60 degree setting, halfFan is 30 degrees and jitter is 1.5 degrees, giving
            // bolts near -30, -20, and so on up to +30 degrees, with a random roll of up to 2.5
            // degrees.
            float halfFan=Mathf.Clamp(QuarezoPlugin.BatteryVisualFanAngle.Value,10,100)*.5f*Mathf.Deg2Rad,jitter=Mathf.Min(1.5f*Mathf.Deg2Rad,halfFan*.1f);
            int seedBase=UnityEngine.Random.Range(1,1073741823);
            for(int i=0;i<7;i++)
            {
                float angle=Mathf.Clamp(Mathf.Lerp(-halfFan,halfFan,i/6f)+UnityEngine.Random.Range(-jitter,jitter),-halfFan,halfFan),roll=UnityEngine.Random.Range(-2.5f,2.5f)*Mathf.Deg2Rad;
                Vector3 axis=(direction*Mathf.Cos(angle)+side*Mathf.Sin(angle))*Mathf.Cos(roll)+vertical*Mathf.Sin(roll);
                if(ExtendedReady)QuarezoNativeActor.Create(body,"frank_shock_muzzle_flash",0,false,from,axis);
                float travel=28,emission=0.2f;
                if(Physics.Raycast(from,axis,out RaycastHit hit,travel,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))
                {travel=hit.distance;emission=Mathf.Max(.001f,.2f*travel/28);if(ExtendedReady)QuarezoNativeAbilityEffects.WorldImpact(body,hit.point,hit.normal,emission);}
                foreach(string name in new[]{"frank_shock_projectile_trail","frank_shock_projectile_rope"})
                {
                    GameObject go=new GameObject("Quarezo native "+name);go.transform.position=from;NativeRopePlayer player=go.AddComponent<NativeRopePlayer>();
                    // Both players of one bolt share a seed, and bolts are spaced 11 apart from
                    // one random base.
                    player.TravelMetres=travel;player.EmissionSeconds=emission;player.SetSourceGraph(graphs,name,from,axis,seedBase+i*11);
                    go.AddComponent<QuarezoNativeEffectLifetime>().Player=player;
                }
            }
        }
        internal static string Status="native shader bundle required";
    }
    /// <summary>
    /// Destroys its object once its rope player is gone or reports Finished, or after 5 seconds at
    /// the latest.
    /// </summary>
    public sealed class QuarezoNativeEffectLifetime : MonoBehaviour
    {
        public NativeRopePlayer Player;float age;
        private void Update(){age+=Time.deltaTime;if(!(Player&&!Player.Finished)||age>5)Destroy(gameObject);}
    }
    internal static class QuarezoNativeGun
    {
        /// <summary>
        /// Finds the first hit along the aim within 120 m, triggers included, skipping the
        /// shooter's own colliders. It then plays a muzzle flash, a tracer travelling from the
        /// muzzle to that point, and an impact only if something was hit.
        /// </summary>
        internal static void Fire(CharacterBody body,Ray aim)
        {
            if(!QuarezoNativeEffects.ExtendedReady||!body)return;
            QuarezoVisual visual=body.GetComponent<QuarezoController>()?.Visual;
            Transform muzzle=visual?visual.Muzzle:null;
            Vector3 start=muzzle?muzzle.position:aim.origin,target=aim.GetPoint(120);
            Vector3 normal=-aim.direction;bool hitSomething=false;
            foreach(RaycastHit hit in Physics.RaycastAll(aim,120,LayerIndex.CommonMasks.bullet,QueryTriggerInteraction.Collide).OrderBy(h=>h.distance))
            {
                if(hit.collider.GetComponentInParent<HealthComponent>()==body.healthComponent)continue;
                HurtBox box=hit.collider.GetComponent<HurtBox>();if(box&&box.healthComponent==body.healthComponent)continue;
                target=hit.point;normal=hit.normal;hitSomething=true;break;
            }
            // Recomputed from the muzzle because the muzzle and the aim origin can differ.
            Vector3 direction=(target-start).normalized;
            QuarezoNativeActor muzzleActor=QuarezoNativeActor.Create(body,"particles/weapon_fx/frank/frank_muzzle_flash.vpcf",0,false,start,direction);
            // Keeps the flash's control point 0 on the muzzle transform while the muzzle exists.
            muzzleActor.Configure=a=>{if(muzzle)a.Attach(0,muzzle);};
            float began=Time.time,distance=Vector3.Distance(start,target);bool arrived=false;
            QuarezoNativeActor tracer=QuarezoNativeActor.Create(body,"particles/weapon_fx/frank/frank_tracer.vpcf",0,false,start,direction);
            tracer.Point(1,start,direction);
            tracer.Configure=a=>{
                // The tracer advances at a fixed 203.2 per second of world distance. For example,
                // 50.8 m takes 0.25 s, and zero distance arrives at once.
                float progress=distance<=.0001f?1:Mathf.Clamp01((Time.time-began)*203.2f/distance);
                a.Position(Vector3.Lerp(start,target,progress));
                // The arrived flag makes the stop and the impact happen only once, even if the
                // callback keeps running after arrival.
                if(progress<1||arrived)return;arrived=true;a.Stop();
                if(hitSomething)QuarezoNativeActor.Create(body,"particles/weapon_fx/frank/frank_tracer_impact.vpcf",0,false,target,normal);
            };
        }
    }
}
