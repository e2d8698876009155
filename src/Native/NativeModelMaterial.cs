/*
 * Builds a Unity material for a particle model from a Data description whose shader must be
 * pbr.vfx. The constructor copies textures, blend and depth state, per-layer UV transforms and
 * self-illumination settings into the material once. Draw is then called per particle: it points
 * the simulation context at that particle, computes a tinted color, applies any dynamic material
 * variables listed by the renderer, and submits the mesh through a reused MaterialPropertyBlock.
 * The material belongs to the instance and is destroyed by Dispose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Wish.Quarezo.Native
{
    public sealed class NativeModelMaterial : IDisposable
    {
        private readonly Material material;
        private readonly Data source;
        private readonly Data parameters;
        private readonly Data renderer;
        /// <summary>
        /// Shared by every Draw call and cleared at its start, so values set for one particle do
        /// not carry over to the next.
        /// </summary>
        private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        public NativeModelMaterial(Data source,Data renderer,Shader shader,NativeTextureCatalog textures)
        {
            // Only pbr.vfx is accepted; any other shader value throws before any Unity object is
            // created.
            if(source.S("shader","")!="pbr.vfx")throw new NotSupportedException("Original particle model material shader "+source.S("shader",""));
            if(!shader||!shader.isSupported)throw new InvalidOperationException("Compile NativeModel shader with Unity before use");
            this.source=source;this.renderer=renderer;parameters=source["parameters"];
            material=new Material(shader){name="Original particle model material"};
            Texture(material,textures,"_ColorTex","g_tColor",false);
            Texture(material,textures,"_AltTransTex","g_tAltTranslucency",true);
            Texture(material,textures,"_IllumTex","g_tSelfIllumMask",true);
            Texture(material,textures,"_NormalTex","g_tNormalRoughness",true);
            Texture(material,textures,"_TintMask","g_tTintMask",true);
            Texture(material,textures,"_MetalTex","g_tMetalness",true);
            Texture(material,textures,"_AOTex","g_tAmbientOcclusion",true);
            // Unity CullMode values: 0 turns culling off so back faces render, 2 culls back faces.
            material.SetFloat("_Cull",parameters.I("F_RENDER_BACKFACES",0)==1?0:2);
            bool translucent=parameters.I("F_TRANSLUCENT",0)==1;
            material.SetFloat("_ZWrite",parameters.I("F_DISABLE_DEPTH_WRITE",0)==1?0:1);
            // Translucent materials use BlendMode SrcAlpha (5) and OneMinusSrcAlpha (10) for alpha
            // blending; opaque ones use One (1) and Zero (0), which replace the target. They pair
            // with the Transparent (3000) or Geometry (2000) queue below.
            material.SetFloat("_SrcBlend",translucent?5:1);material.SetFloat("_DstBlend",translucent?10:0);
            material.renderQueue=translucent?3000:2000;
            Vector4[] transforms=new Vector4[5],scroll=new Vector4[5];
            string[] names={"Albedo","Translucent0","Translucent1","Normal","SelfIllum"};
            // Each of the five layers builds its key names from a stem and a suffix. Normal reads
            // texcoord keys under Normal but scroll keys under NormalAndRoughness. Layers 1 and 2
            // share the Translucent stem with suffixes 0_1 and 1_1, so layer 2 reads
            // g_vTranslucentTexcoordScale1_1 and g_vTranslucentScrollSpeed1_1.
            for(int i=0;i<5;i++){ string n=names[i],s="1";string sp=n=="Normal"?"NormalAndRoughness":n;if(i==1||i==2){n="Translucent";s=(i-1)+"_1";sp="Translucent";}
                Vector4 scale=Vector(parameters["g_v"+n+"TexcoordScale"+s],new Vector4(1,1,0,0)),offset=Vector(parameters["g_v"+n+"TexcoordOffset"+s],Vector4.zero),sp4=Vector(parameters["g_v"+sp+"ScrollSpeed"+s],Vector4.zero);
                float rotation=parameters.F("g_fl"+n+"TexcoordRotation"+s,0),quantize=parameters.F("g_fl"+sp+"ScrollQuantize"+s,0);
                // Scale xy and offset xy go into one vector; scroll speed xy, rotation and
                // quantize step go into the other, at the same index as the names array.
                transforms[i]=new Vector4(scale.x,scale.y,offset.x,offset.y);scroll[i]=new Vector4(sp4.x,sp4.y,rotation,quantize);
            }
            material.SetVectorArray("_UVScaleOffset",transforms);material.SetVectorArray("_UVScrollRotation",scroll);
            material.SetFloat("_AdvancedTranslucency",parameters.F("F_ADVANCED_TRANSLUCENCY",0));
            material.SetFloat("_TransBlend",parameters.F("g_nTranslucencyBlendMode1",0));
            material.SetFloat("_Opacity",parameters.F("g_flOpacityScale1",1));
            material.SetFloat("_AnglePower",parameters.F("g_flAlphaAnglePower1",0));material.SetFloat("_IllumEnabled",parameters.F("F_SELF_ILLUM",0));
            material.SetFloat("_IllumAlbedo",parameters.F("g_flSelfIllumAlbedoFactor1",1));material.SetFloat("_UseFresnel",parameters.F("F_SELF_ILLUM_FRESNEL",0));
            material.SetFloat("_FresnelExponent",parameters.F("g_flSelfIllumFresnelMaskExponent",5));material.SetVector("_FresnelTint",Vector(parameters["g_vSelfIllumFresnelMaskTint1"],Vector4.one));
            material.SetFloat("_TintMaskEnabled",parameters.F("g_bMaskColorTint1",1));material.SetVector("_AlbedoAdjust",Vector(parameters["g_vAlbedoContrastSaturationBrightness1"],new Vector4(1,1,1,0)));
        }
        /// <summary>
        /// Leaves the slot unset when the path is empty. The flag handed to the catalog is the
        /// inverse of linear, so of the seven textures only the color one passes true.
        /// </summary>
        private void Texture(Material target,NativeTextureCatalog textures,string property,string key,bool linear){string path=parameters.S(key,"");if(path.Length>0)target.SetTexture(property,textures.Get(path,!linear));}
        /// <summary>
        /// Needs at least three entries, else returns the fallback. A fourth entry fills w,
        /// otherwise w is 1, so [0.5,0.2,0.1] gives (0.5,0.2,0.1,1).
        /// </summary>
        private static Vector4 Vector(Data d,Vector4 fallback){return d.Count<3?fallback:new Vector4((float)d[0].Number(0),(float)d[1].Number(0),(float)d[2].Number(0),d.Count>3?(float)d[3].Number(0):1);}
        /// <summary>
        /// Converts rgb from gamma to linear space and leaves alpha unchanged.
        /// </summary>
        private static Vector4 Linear(Vector4 v){return new Vector4(Mathf.GammaToLinearSpace(v.x),Mathf.GammaToLinearSpace(v.y),Mathf.GammaToLinearSpace(v.z),v.w);}
        public void Draw(Mesh mesh,Matrix4x4 matrix,Simulation sim,Particle particle,Camera camera)
        {
            // The context must point at this particle before the color scale input below is
            // evaluated, because that input is evaluated against sim.Context.
            properties.Clear();sim.Context.Particle=particle;
            // Alpha is always the product of particle slots 7 and 16; rgb stays white when the
            // renderer suppresses tint.
            Vector4 tint=renderer.B("m_bSuppressTint",false)?new Vector4(1,1,1,particle.S[7]*particle.S[16]):new Vector4(particle.V[6].X,particle.V[6].Y,particle.V[6].Z,particle.S[7]*particle.S[16]);
            V3 scale=sim.Inputs.Vector(renderer["m_vecColorScale"],sim.Context,new V3(1,1,1)),bc=NativeColorBlend.Apply(renderer.S("m_nColorBlendType","PARTICLE_COLOR_BLEND_MULTIPLY"),particle.V[6],scale,true,true);
            if(!renderer.B("m_bSuppressTint",false)){tint.x=bc.X;tint.y=bc.Y;tint.z=bc.Z;}
            // Particles from resources whose path contains this fragment draw at 55% of their
            // alpha.
            if(sim.Resource.Contains("/frank_painaura_"))tint.w*=.55f;
            // Static tints are set first so the dynamic loop below can overwrite them for this
            // draw only.
            properties.SetVector("_ParticleColor",Linear(tint));properties.SetFloat("_TimeAge",Time.time);properties.SetVector("_ColorTint",Linear(Vector(parameters["g_vColorTint1"],Vector4.one)));
            properties.SetVector("_IllumTint",Linear(Vector(parameters["g_vSelfIllumTint1"],Vector4.one)));
            properties.SetFloat("_IllumScale",parameters.F("g_flSelfIllumScale1",1));
            // Each dynamic entry names a variable, which is matched by its $-prefixed text against
            // the renderer's m_MaterialVars rows; the first matching row is used.
            foreach(KeyValuePair<string,Data> item in source["dynamic"].Fields)
            {
                string variable="$"+item.Value.Text("");Data variableData=Data.Empty;
                foreach(Data row in renderer["m_MaterialVars"].Items)if(row.S("m_strVariable","")==variable){variableData=row;break;}
                // Entries with no matching renderer variable are skipped, so the static value set
                // above stays.
                if(variableData.Value==null)continue;int field=NativeMaterialVariables.Field(variableData);
                string unity=item.Key=="g_flSelfIllumScale1"?"_IllumScale":item.Key=="g_vSelfIllumTint1"?"_IllumTint":item.Key=="g_vColorTint1"?"_ColorTint":null;
                // Only three parameters have Unity equivalents. A color texture bound to $COLOR is
                // ignored, and any other dynamic parameter throws, which aborts this draw.
                if(unity==null){ if(item.Key=="g_tColor"&&variable=="$COLOR")continue; throw new NotSupportedException("Unmapped original dynamic material parameter "+item.Key);}
                if(unity=="_IllumScale")properties.SetFloat(unity,NativeMaterialVariables.Scalar(variableData,particle));else{V3 v=NativeMaterialVariables.Vector(variableData,particle);properties.SetVector(unity,Linear(new Vector4(v.X,v.Y,v.Z,1)));}
            }
            // Drawn for the given camera only, on layer 0, with no shadow casting or receiving,
            // and lit with blended light probes.
            Graphics.DrawMesh(mesh,matrix,material,0,camera,0,properties,UnityEngine.Rendering.ShadowCastingMode.Off,false,null,UnityEngine.Rendering.LightProbeUsage.BlendProbes);
        }
        /// <summary>
        /// Destroy defers destruction to the end of the frame; the Unity bool check skips a
        /// material that is already destroyed.
        /// </summary>
        public void Dispose(){if(material)UnityEngine.Object.Destroy(material);}
    }
}
