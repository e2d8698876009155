/*
 * Builds a material for projected decals from a Data description whose shader must be
 * projected_decals.vfx, and draws a box mesh for each particle. The constructor copies textures
 * and the fade, edge, cutoff, projection and flip settings. Draw sets the particle on the
 * simulation context, computes a linear-space tint, optionally overrides self-illumination from a
 * $SELFILLUM variable, and passes the box and camera matrices to the shader. Dispose destroys the
 * owned material.
 */
using System;
using UnityEngine;

namespace Wish.Quarezo.Native
{
    public sealed class NativeProjectedMaterial : IDisposable
    {
        private readonly Material material;private readonly Data parameters,source,renderer;private readonly MaterialPropertyBlock properties=new MaterialPropertyBlock();
        public NativeProjectedMaterial(Data source,Data renderer,Shader shader,NativeTextureCatalog textures)
        {
            if(source.S("shader","")!="projected_decals.vfx")throw new NotSupportedException("Original projected material shader "+source.S("shader",""));
            if(!shader||!shader.isSupported)throw new InvalidOperationException("Compile NativeProjected shader with Unity before use");
            this.source=source;this.renderer=renderer;parameters=source["parameters"];material=new Material(shader){name="Original projected material"};
            string[] keys={"g_tColor","g_tSelfIllum","g_tNormalRoughness"},props={"_ColorTex","_IllumTex","_NormalTex"};
            // Only the color texture is fetched with the catalog flag set; an empty path leaves
            // the slot unset.
            for(int i=0;i<keys.Length;i++) {string path=parameters.S(keys[i],"");if(path.Length>0)material.SetTexture(props[i],textures.Get(path,keys[i]=="g_tColor"));}
            material.SetFloat("_Opacity",parameters.F("g_flOpacityScale",1));material.SetFloat("_SlopeFade",parameters.F("g_flSlopeFade",0));material.SetFloat("_SlopeSharpness",parameters.F("g_flSlopeFadeSharpness",1));
            material.SetFloat("_EdgeWidth",parameters.F("g_flEdgeWidth",0));material.SetFloat("_Cutoff",parameters.F("g_bCutoff",0));material.SetFloat("_CutoffWidth",parameters.F("g_flCutoffWidth",.1f));
            material.SetFloat("_Triplanar",parameters.F("F_BIPLANAR_PROJECTION",0));material.SetFloat("_FlipU",renderer.B("m_bFlipHorizontal",false)?1:0);
        }
        public void Draw(Mesh box,Matrix4x4 matrix,Simulation sim,Particle p,Camera camera)
        {
            // The depth flag is OR-ed in so any other depth texture modes already set on the
            // camera are kept.
            properties.Clear();camera.depthTextureMode|=DepthTextureMode.Depth;sim.Context.Particle=p;
            V3 bc=NativeColorBlend.Apply(renderer.S("m_nColorBlendType","PARTICLE_COLOR_BLEND_MULTIPLY"),p.V[6],sim.Inputs.Vector(renderer["m_vecColorScale"],sim.Context,new V3(1,1,1)),false,true),tint=parameters.Has("g_vColorTint")?V3.From(parameters["g_vColorTint"]):new V3(1,1,1);
            // Each rgb channel is the blended particle color times the material tint, both
            // converted to linear first, so 0.5 and 1 give about 0.214. Alpha is slots 7 and 16
            // multiplied together, scaled to 35% for resources whose path contains this fragment.
            properties.SetVector("_Tint",new Vector4(Mathf.GammaToLinearSpace(bc.X)*Mathf.GammaToLinearSpace(tint.X),Mathf.GammaToLinearSpace(bc.Y)*Mathf.GammaToLinearSpace(tint.Y),Mathf.GammaToLinearSpace(bc.Z)*Mathf.GammaToLinearSpace(tint.Z),p.S[7]*p.S[16]*(sim.Resource.Contains("/frank_painaura_")?.35f:1)));
            properties.SetFloat("_IllumScale",parameters.F("g_flSelfIllumScale",1));
            // Applies only when the material lists g_flSelfIllumScale as dynamic; if several rows
            // match, the last one wins.
            foreach(Data v in renderer["m_MaterialVars"].Items)if(v.S("m_strVariable","")=="$SELFILLUM"&&source["dynamic"].Has("g_flSelfIllumScale"))properties.SetFloat("_IllumScale",NativeMaterialVariables.Scalar(v,p));
            // The inverse box matrix maps world positions into the box's local space.
            properties.SetMatrix("_WorldToDecal",matrix.inverse);
            // Passing true selects the render-texture projection convention before the full
            // view-projection is inverted.
            properties.SetMatrix("_InverseViewProjection",(GL.GetGPUProjectionMatrix(camera.projectionMatrix,true)*camera.worldToCameraMatrix).inverse);
            // The box's local Z axis in world space, normalized so that the box's scale does not
            // change it.
            properties.SetVector("_AxisZ",((Vector3)matrix.GetColumn(2)).normalized);
            Graphics.DrawMesh(box,matrix,material,0,camera,0,properties,UnityEngine.Rendering.ShadowCastingMode.Off,false,null,UnityEngine.Rendering.LightProbeUsage.Off);
        }
        public void Dispose(){if(material)UnityEngine.Object.Destroy(material);}
    }
}
