/*
 * Renders the particle simulations of a NativeGraph and those returned by its Descendants() into a
 * Unity camera. The constructor builds one Pass per enabled renderer definition of a supported
 * class and throws on any other class. Draw routes each started node's pass to sprite cards, point
 * lights, models, projected boxes, ropes or trails. Passes create and cache their materials,
 * meshes and lights on demand, keyed by particle id or material index, and drop entries whose
 * particles are gone; Dispose releases them. Source vectors reach Unity space through World and
 * Direction, and the simulation context's current particle is set before per-particle inputs are
 * evaluated and reset to null when a pass finishes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Wish.Quarezo.Native
{
    public sealed class NativeGraphRenderer : IDisposable
    {
        /// <summary>
        /// Per-renderer state: the node and renderer definition it draws, plus resources that are
        /// created on demand during Draw and released in Dispose.
        /// </summary>
        private sealed class Pass
        {
            public NativeGraph Node; public Data Definition;
            public NativeSpritecardMaterial Material;
            public NativeModelMaterial ModelMaterial;
            /// <summary>
            /// Ribbon meshes keyed by particle id. For ropes the key is the first particle of a
            /// run, and for trails it is each particle.
            /// </summary>
            public readonly Dictionary<int, Mesh> Ribbons = new Dictionary<int, Mesh>();
            /// <summary>
            /// Rope texture-scroll state carried between frames: FirstId is the head particle of
            /// the last drawn run (-1 before any run), FirstLength is that run's first segment
            /// length, and VOffset accumulates those lengths whenever the head changes.
            /// </summary>
            public float VOffset, FirstLength; public int FirstId=-1;
            /// <summary>
            /// Projected materials keyed by the clamped material-selection index, so each index
            /// builds its material only once.
            /// </summary>
            public readonly Dictionary<int, NativeProjectedMaterial> Projected = new Dictionary<int, NativeProjectedMaterial>();
            /// <summary>
            /// One point light per living particle id, added and pruned in Draw.
            /// </summary>
            public readonly Dictionary<int, Light> Lights = new Dictionary<int, Light>();
        }

        private readonly List<Pass> passes = new List<Pass>();
        private readonly Mesh quad;
        private readonly Transform owner;
        /// <summary>
        /// Source-to-world scale. World multiplies source positions by it and Source divides by it.
        /// </summary>
        private readonly float unit;
        /// <summary>
        /// Read once from the root simulation definition. It switches sprite cards from world-space
        /// sizing and fading to the viewport placement in Draw.
        /// </summary>
        private readonly bool screenSpace;
        /// <summary>
        /// When true, source coordinates are relative to the owner transform instead of world
        /// space.
        /// </summary>
        private readonly bool ownerSpace;
        private readonly Shader shader;
        private readonly NativeTextureCatalog textures;
        /// <summary>
        /// Called for the one model path that DrawModels hands off. It must be set before such a
        /// particle is drawn, or DrawModels throws.
        /// </summary>
        public Action<Simulation, Particle, Data> AnimatedModel;
        /// <summary>
        /// Unit cube used as the projection volume. ProjectionBox builds it on first use.
        /// </summary>
        private Mesh projectionBox;
        public NativeGraphRenderer(NativeGraph graph, Shader shader, NativeTextureCatalog textures, Transform owner, float unit, bool ownerSpace=false)
        {
            // screenSpace comes from the root graph's simulation only and applies to every pass,
            // including those of descendants.
            this.owner=owner; this.unit=unit; this.ownerSpace=ownerSpace; this.shader=shader; this.textures=textures; screenSpace=graph.Simulation.Definition.B("m_bScreenSpaceEffect");
            // Card spanning -1..1 in X and Y. The draw matrix scales it by half-width and
            // half-height, so the card's full size is twice the radius.
            quad=new Mesh{name="Original particle card"};
            quad.vertices=new Vector3[]{new Vector3(-1,1,0),new Vector3(-1,-1,0),new Vector3(1,-1,0),new Vector3(1,1,0)};
            // V runs from 0 at the top edge to 1 at the bottom edge.
            quad.uv=new Vector2[]{new Vector2(0,0),new Vector2(0,1),new Vector2(1,1),new Vector2(1,0)};
            quad.triangles=new[]{0,1,2,0,2,3}; quad.RecalculateBounds();
            try
            {
                // A renderer is skipped when it is disabled or when NativeEffectLayers reports the
                // node's resource as replaced. A skipped renderer gets no Pass at all.
                foreach(var g in graph.Descendants())foreach(var r in g.Simulation.Definition["m_Renderers"].Items)
                {
                    if(!Simulation.Enabled(r) || NativeEffectLayers.Replaced(g.Simulation.Resource))continue;
                    var pass=new Pass{Node=g,Definition=r};
                    switch(r.S("_class"))
                    {
                        case"C_OP_RenderSprites":
                        case"C_OP_RenderStandardLight":
                        case"C_OP_RenderModels":case"C_OP_RenderProjected":case"C_OP_RenderRopes":case"C_OP_RenderTrails":break;
                        // An unknown renderer class aborts construction. The catch below then
                        // disposes the quad and any passes already added before it rethrows.
                        default:throw new NotSupportedException(g.Simulation.Resource+": renderer "+r.S("_class"));
                    }
                    passes.Add(pass);
                }
            }
            catch{Dispose();throw;}
        }
        /// <summary>
        /// Converts a Unity point to source space: Unity (x,y,z) becomes (z,-x,y)/unit. It is the
        /// exact inverse of World; for example, Unity (-0.0508,0.0762,0.0254) with unit 0.0254
        /// gives V3(1,2,3).
        /// </summary>
        public V3 Source(Vector3 v)
        { if(ownerSpace)v=Quaternion.Inverse(owner.rotation)*(v-owner.position); return new V3(v.z,-v.x,v.y)/unit; }
        /// <summary>
        /// Same axis swap as Source but without translation or unit scaling, for directions.
        /// </summary>
        public V3 SourceDirection(Vector3 v)
        { if(ownerSpace)v=Quaternion.Inverse(owner.rotation)*v; return new V3(v.z,-v.x,v.y); }
        /// <summary>
        /// Source (X,Y,Z) becomes Unity (-Y,Z,X)*unit, so source +Z is Unity up and source +X is
        /// Unity forward. In owner space the result is then rotated and offset by the owner.
        /// </summary>
        public Vector3 World(V3 v)
        { var value=new Vector3(-v.Y,v.Z,v.X)*unit; return ownerSpace?owner.position+owner.rotation*value:value; }
        /// <summary>
        /// Direction counterpart of World: the axis swap and owner rotation, with no scale and no
        /// translation.
        /// </summary>
        private Vector3 Direction(V3 v)
        { var value=new Vector3(-v.Y,v.Z,v.X); return ownerSpace?owner.rotation*value:value; }
        public void Draw(Camera camera)
        {
            // Uses Unity's object truth test, so a destroyed camera is skipped as well as a null
            // one.
            if(!camera)return;
            foreach(var pass in passes)
            {
                if(!pass.Node.Started)continue;
                var sim=pass.Node.Simulation; var ctx=sim.Context; var inputs=sim.Inputs;
                // The class string was already validated in the constructor, so the final else can
                // only handle C_OP_RenderSprites.
                if(pass.Definition.S("_class")=="C_OP_RenderRopes"||pass.Definition.S("_class")=="C_OP_RenderTrails")DrawRibbon(pass,camera);
                else if(pass.Definition.S("_class")=="C_OP_RenderProjected")DrawProjected(pass,camera);
                else if(pass.Definition.S("_class")=="C_OP_RenderModels")DrawModels(pass,camera);
                else if(pass.Definition.S("_class")=="C_OP_RenderStandardLight")
                {
                    // Ids seen this frame. Lights whose particle is no longer present are
                    // destroyed after the loop.
                    var alive=new HashSet<int>();
                    foreach(var p in sim.Particles)
                    {
                        alive.Add(p.Id);
                        Light live;
                        if(!pass.Lights.TryGetValue(p.Id,out live))
                        {
                            // The light is parented to the owner with worldPositionStays false,
                            // but its world position is assigned each frame below, so the parent
                            // mainly ties its lifetime to the owner.
                            var go=new GameObject("Original particle light"); go.transform.SetParent(owner,false);
                            live=go.AddComponent<Light>(); live.type=LightType.Point; live.shadows=LightShadows.None;
                            pass.Lights.Add(p.Id,live);
                        }
                        ctx.Particle=p; live.transform.position=World(p.V[0]);
                        // Particle color V[6] is blended with the renderer's color scale (default
                        // white) using the configured blend type, which defaults to multiply.
                        var c=NativeColorBlend.Apply(pass.Definition.S("m_nColorBlendType","PARTICLE_COLOR_BLEND_MULTIPLY"),p.V[6],inputs.Vector(pass.Definition["m_vecColorScale"],ctx,new V3(1,1,1)),false,false);
                        live.color=new Color(c.X,c.Y,c.Z);
                        // Intensity is the product of two particle scalars and m_flIntensity
                        // (default 1). Any of them at zero gives a dark light.
                        live.intensity=p.S[7]*p.S[16]*inputs.Scalar(pass.Definition["m_flIntensity"],ctx,1);
                        // Range is radius S[3] times unit times m_flRadiusMultiplier (default 8),
                        // floored at 0.001. For example, S[3]=5 with unit 0.0254 gives 5*0.0254*8
                        // = 1.016.
                        live.range=Mathf.Max(0.001f,p.S[3]*unit*inputs.Scalar(pass.Definition["m_flRadiusMultiplier"],ctx,8));
                    }
                    var stale=new List<int>();
                    foreach(var item in pass.Lights)if(!alive.Contains(item.Key))stale.Add(item.Key);
                    foreach(var id in stale){if(pass.Lights[id])UnityEngine.Object.Destroy(pass.Lights[id].gameObject);pass.Lights.Remove(id);}
                    // Clears the particle so later input evaluations in this frame do not see the
                    // last light's particle.
                    ctx.Particle=null;
                }
                else
                {
                    // The sprite material is created only once a particle exists, so an idle
                    // emitter allocates nothing.
                    if(sim.Particles.Count>0&&pass.Material==null)pass.Material=new NativeSpritecardMaterial(pass.Definition,shader,textures,screenSpace);
                    for(int pi=0;pi<sim.Particles.Count;pi++)
                    {
                    var particle=sim.Particles[pi];
                    // Context particle and index are set before any Scalar or Vector evaluation,
                    // because inputs can read per-particle values.
                    ctx.Particle=particle; ctx.Index=pi;
                    // Default basis is the camera's right and up, which is what SCREEN_ALIGNED
                    // keeps.
                    var right=camera.transform.right; var up=camera.transform.up;
                    string orientation=pass.Definition.S("m_nOrientationType","PARTICLE_ORIENTATION_SCREEN_ALIGNED");
                    switch(orientation)
                    {
                        case"PARTICLE_ORIENTATION_SCREEN_ALIGNED":break;
                        // The card turns about the source Z axis to face the camera: right is the
                        // camera forward crossed with Z, and up is world up.
                        case"PARTICLE_ORIENTATION_SCREEN_Z_ALIGNED":right=Direction(V3.Cross(SourceDirection(camera.transform.forward).Normalized,new V3(0,0,1)));up=Vector3.up;break;
                        // The card lies flat in the Unity horizontal plane, with up pointing along
                        // Unity forward.
                        case"PARTICLE_ORIENTATION_WORLD_Z_ALIGNED":right=Vector3.right;up=Vector3.forward;break;
                        case"PARTICLE_ORIENTATION_ALIGN_TO_PARTICLE_NORMAL":
                        {
                            // Chooses a helper axis that is not nearly parallel to the normal
                            // V[21]. Unless the normal's Z is within 0.1 of zero, -Y is used
                            // instead of +Z, so the cross product below stays well defined.
                            V3 aim=Mathf.Abs(particle.V[21].Z)>.1f?new V3(0,-1,0):new V3(0,0,1);
                            V3 ribbon=V3.Cross(particle.V[21],aim).Normalized;
                            // up is perpendicular to both the normal and the helper axis, and
                            // right completes the basis, so the card plane contains the normal.
                            up=Direction(ribbon);right=Direction(V3.Cross(ribbon,particle.V[21]));break;
                        }
                        case"PARTICLE_ORIENTATION_SCREENALIGN_TO_PARTICLE_NORMAL":
                        {
                            // up is the normal crossed with the view direction, and right is the
                            // normal itself. When the normal is parallel to the view, the cross
                            // product vanishes and the camera axes are kept.
                            var ribbon=Direction(V3.Cross(particle.V[21],SourceDirection(camera.transform.forward).Normalized));if(ribbon.sqrMagnitude>1e-12f){up=ribbon.normalized;right=Direction(particle.V[21]).normalized;}break;
                        }
                        case"PARTICLE_ORIENTATION_FULL_3AXIS_ROTATION":
                            right=Direction(Simulation.RotateEuler(new V3(1,0,0),particle.S[20],particle.S[12],particle.S[4]));
                            up=Direction(Simulation.RotateEuler(new V3(0,1,0),particle.S[20],particle.S[12],particle.S[4]));break;
                        default:throw new NotSupportedException(orientation);
                    }
                    if(orientation!="PARTICLE_ORIENTATION_FULL_3AXIS_ROTATION")
                    {
                    // Roll S[4] is in radians and scaled by m_flRollScale. For a roll of pi/2,
                    // right becomes up and up becomes -right.
                    float roll=particle.S[4]*inputs.Scalar(pass.Definition["m_flRollScale"],ctx,1);
                    float sinRoll=Mathf.Sin(roll),cosRoll=Mathf.Cos(roll);
                    var oldRight=right;right=right*cosRoll+up*sinRoll;up=up*cosRoll-oldRight*sinRoll;
                    // A nonzero S[12] then turns right about up. AngleAxis expects degrees, so the
                    // radians are converted and negated.
                    if(particle.S[12]!=0)right=Quaternion.AngleAxis(-particle.S[12]*Mathf.Rad2Deg,up.normalized)*right;
                    }
                    float radius=particle.S[3]*inputs.Scalar(pass.Definition["m_flRadiusScale"],ctx,1)*unit;
                    // Zero or negative radius, or a degenerate basis from the orientation cases,
                    // skips this particle without drawing.
                    if(radius<=0||right.sqrMagnitude<1e-12f||up.sqrMagnitude<1e-12f)continue;
                    // The center offsets are fractions of the radius along the card's own right
                    // and up.
                    var center=World(particle.V[0])+right*(inputs.Scalar(pass.Definition["m_flCenterXOffset"],ctx,0)*radius)+up*(inputs.Scalar(pass.Definition["m_flCenterYOffset"],ctx,0)*radius);
                    float alpha=1;
                    if(!screenSpace)
                    {
                    float distance=Vector3.Distance(camera.transform.position,center);
                    float fadeStart=inputs.Scalar(pass.Definition["m_flStartFadeSize"],ctx,1e8f);
                    float fadeEnd=inputs.Scalar(pass.Definition["m_flEndFadeSize"],ctx,2e8f);
                    // World-space cards get a distance fade from NativeCardSizing, using very
                    // large default thresholds, and a size clamp between m_flMinSize and
                    // m_flMaxSize. A fully faded or zero-sized card is skipped.
                    alpha=NativeCardSizing.Fade(radius,distance,fadeStart,fadeEnd);
                    radius=NativeCardSizing.Radius(radius,distance,inputs.Scalar(pass.Definition["m_flMinSize"],ctx,0),inputs.Scalar(pass.Definition["m_flMaxSize"],ctx,5000));
                    if(alpha<=0||radius<=0)continue;
                    }
                    float halfWidth=radius,halfHeight=radius;
                    if(screenSpace)
                    {
                        // Screen-space positions are laid out in a 200-unit-wide 16:9 frame that
                        // is letterboxed into the view. For a 4:3 view the width shrinks to
                        // 200*0.75 = 150 while the height stays 200, and ndcX=0.75, ndcY=1.
                        float viewAspect=camera.aspect,sourceAspect=16/9f;
                        float sourceWidth=200*Math.Min(1,viewAspect/sourceAspect);
                        float sourceHeight=200*Math.Min(1,sourceAspect/viewAspect);
                        float ndcX=Math.Min(1,viewAspect/sourceAspect);
                        float ndcY=Math.Min(1,sourceAspect/viewAspect);
                        // Placed just beyond the near clip plane so the card is not clipped away.
                        float near=camera.nearClipPlane+.02f;
                        // Half the view height at that depth: the orthographic size, or tan(fov/2)
                        // times the depth for a perspective camera.
                        float projectionScale=camera.orthographic?
                            camera.orthographicSize:
                            Mathf.Tan(camera.fieldOfView*.5f*Mathf.Deg2Rad)*near;
                        // Particle X and Y are read as source-frame offsets from the viewport
                        // center, each measured against the letterboxed extent.
                        center=camera.ViewportToWorldPoint(new Vector3(
                            .5f-particle.V[0].X/sourceWidth,
                            .5f-particle.V[0].Y/sourceHeight,near));
                        // radius/unit returns to source units before scaling to the view. For
                        // example, radius 10 source units, fov 60 and near 0.32 give a
                        // projectionScale of about 0.1848 and a halfHeight of 10*2*0.1848/200 ≈
                        // 0.0185.
                        halfWidth=radius/unit*ndcX*2*projectionScale*viewAspect/sourceWidth;
                        halfHeight=radius/unit*ndcY*2*projectionScale/sourceHeight;
                    }
                    var matrix=Matrix4x4.identity;
                    matrix.SetColumn(0,new Vector4(right.x*halfWidth,right.y*halfWidth,right.z*halfWidth,0));
                    matrix.SetColumn(1,new Vector4(up.x*halfHeight,up.y*halfHeight,up.z*halfHeight,0));
                    // The third column is the card normal scaled by the radius, which keeps the
                    // matrix non-singular even though the quad is flat.
                    var normal=Vector3.Cross(right,up).normalized*radius;
                    matrix.SetColumn(2,new Vector4(normal.x,normal.y,normal.z,0));
                    matrix.SetColumn(3,new Vector4(center.x,center.y,center.z,1));
                    // The quad is drawn with this matrix and the computed alpha. The false flag
                    // differs from the ribbon draws, which pass true.
                    pass.Material.Draw(quad,matrix,sim,particle,camera,unit,false,alpha);
                    }
                    ctx.Particle=null;
                }
            }
        }
        public void Dispose()
        {
            foreach(var pass in passes)
            {
                // Releases every cached resource. Unity objects are tested first because they may
                // already have been destroyed, for example together with the owner.
                if(pass.Material!=null)pass.Material.Dispose();
                if(pass.ModelMaterial!=null)pass.ModelMaterial.Dispose();
                foreach(var mesh in pass.Ribbons.Values)if(mesh)UnityEngine.Object.Destroy(mesh);
                foreach(var material in pass.Projected.Values)material.Dispose();
                foreach(var light in pass.Lights.Values)if(light)UnityEngine.Object.Destroy(light.gameObject);
            }
            // Clearing the list makes a second Dispose call skip the passes.
            passes.Clear();
            if(quad)UnityEngine.Object.Destroy(quad);
            if(projectionBox)UnityEngine.Object.Destroy(projectionBox);
        }
        private void DrawModels(Pass pass,Camera camera)
        {
            var sim=pass.Node.Simulation; var ctx=sim.Context; var input=sim.Inputs;
            var definition=pass.Definition;
            foreach(var particle in sim.Particles)
            {
                // The model list must hold exactly one entry. Any other count throws rather than
                // picking a candidate.
                ctx.Particle=particle; var names=definition["m_ModelList"];
                string name=names[0].S("m_model");
                if(names.Count!=1)throw new NotSupportedException("Multiple original particle model candidates require probability selection");
                // This one model path is handed off to the AnimatedModel callback instead of being
                // drawn here.
                if(name=="models/abilities/frank_hover_death_anim_fx_model.vmdl")
                {
                    if(AnimatedModel==null)throw new InvalidOperationException("Original reassembly model driver is not bound");
                    AnimatedModel(sim,particle,definition);continue;
                }
                if(definition.B("m_bAnimated")||definition.B("m_bCenterOffset"))throw new NotSupportedException("Authored animated/centered particle mesh needs its original model driver");
                if(NativeAssets.Materials==null || NativeAssets.Meshes==null)throw new InvalidOperationException("Original particle model geometry and materials not loaded");
                // One material per pass, built from the override material, is shared by every
                // particle of that pass.
                if(pass.ModelMaterial==null)pass.ModelMaterial=new NativeModelMaterial(NativeAssets.Materials[definition.S("m_hOverrideMaterial")],definition,NativeAssets.ModelShader,textures);
                var local=input.Vector(definition["m_vecLocalRotation"],ctx,new V3());
                var scale=input.Vector(definition["m_vecComponentScale"],ctx,new V3(1,1,1));
                var offset=input.Vector(definition["m_vecLocalOffset"],ctx,new V3());
                // An optional control point multiplies the component scale per axis, and unless
                // m_bIgnoreRadius is set the radius S[3] does too. The radius is floored at float
                // epsilon so a zero radius cannot collapse the matrix.
                int scaleControl=definition.I("m_nModelScaleCP",-1);if(scaleControl>=0)scale=V3.Mul(scale,ctx.CP(scaleControl));
                if(!definition.B("m_bIgnoreRadius"))scale*=Math.Max(1.1920929e-07f,particle.S[3]);
                V3 direction=particle.V[21].Normalized;
                // Builds a side vector from the normalized normal, then removes its component
                // along the normal so that direction, side and up form an orthonormal frame.
                V3 side=new V3((1-direction.Z)*direction.Y*direction.Y+direction.Z,0,-direction.X).Normalized;
                side=(side-direction*V3.Dot(side,direction)).Normalized;
                V3 up=V3.Cross(direction,side);
                bool z=definition.B("m_bOrientZ");
                // A zero-length normal leaves results in unoriented particle space.
                bool ignore=definition.B("m_bIgnoreNormal") || direction.Length==0;
                // Maps a source-space vector through the model transform. With m_bLocalScale,
                // scale comes before both Euler rotations (local degrees, then particle angles);
                // otherwise it comes after them. Unless ignored, the result is expressed in the
                // normal frame: with OrientZ, x→up, y→-side and z→direction; otherwise
                // x→direction, y→side and z→up.
                Func<V3,V3> compose=value=>
                {
                    if(definition.B("m_bLocalScale"))value=V3.Mul(value,scale);
                    value=Simulation.RotateEuler(value,local.X*Mathf.Deg2Rad,local.Y*Mathf.Deg2Rad,local.Z*Mathf.Deg2Rad);
                    value=Simulation.RotateEuler(value,particle.S[20],particle.S[12],particle.S[4]*input.Scalar(definition["m_flRollScale"],ctx,1));
                    if(!definition.B("m_bLocalScale"))value=V3.Mul(value,scale);
                    if(!ignore)
                        value=z?up*value.X-side*value.Y+direction*value.Z:direction*value.X+side*value.Y+up*value.Z;
                    return value;
                };
                var matrix=Matrix4x4.identity;
                // Each of these source axes is Unity +X, +Y or +Z after Direction, for example
                // (0,-1,0) → (1,0,0). Each matrix column is therefore the image of a Unity mesh
                // axis after it passes through compose.
                var axes=new[]{new V3(0,-1,0),new V3(0,0,1),new V3(1,0,0)};
                // A unit of 0.0254 gives a mesh scale of 1, and other units scale mesh vertices
                // proportionally.
                float meshScale=unit/.0254f;
                for(int axis=0;axis<3;axis++)
                {
                    var column=Direction(compose(axes[axis]))*meshScale;
                    matrix.SetColumn(axis,new Vector4(column.x,column.y,column.z,0));
                }
                // The local offset passes through the same scale, rotation and frame before it is
                // added to the particle position.
                var position=World(particle.V[0]+compose(offset));
                matrix.SetColumn(3,new Vector4(position.x,position.y,position.z,1));
                // Every mesh returned for the model path is drawn with the same matrix and
                // material.
                foreach(var mesh in NativeAssets.Meshes.Get(name))pass.ModelMaterial.Draw(mesh,matrix,sim,particle,camera);
            }
            ctx.Particle=null;
        }
        private Mesh ProjectionBox()
        {
            // The cube is built once and reused across passes and frames.
            if(projectionBox)return projectionBox;
            projectionBox=new Mesh{name="Native scene-depth projection volume"};
            projectionBox.vertices=new[]{
                new Vector3(-.5f,-.5f,-.5f),new Vector3(.5f,-.5f,-.5f),new Vector3(.5f,.5f,-.5f),new Vector3(-.5f,.5f,-.5f),
                new Vector3(-.5f,-.5f,.5f),new Vector3(.5f,-.5f,.5f),new Vector3(.5f,.5f,.5f),new Vector3(-.5f,.5f,.5f)};
            projectionBox.triangles=new[]{0,2,1,0,3,2,4,5,6,4,6,7,0,1,5,0,5,4,3,7,6,3,6,2,0,4,7,0,7,3,1,2,6,1,6,5};
            var triangles=projectionBox.triangles;
            // Swaps the last two indices of each triangle to reverse every face's winding, for
            // example 0,2,1 becomes 0,1,2. Mesh.triangles returns a copy, which is why the array
            // is assigned back.
            for(int i=0;i<triangles.Length;i+=3){int swap=triangles[i+1];triangles[i+1]=triangles[i+2];triangles[i+2]=swap;}
            projectionBox.triangles=triangles;
            projectionBox.RecalculateBounds();return projectionBox;
        }
        private void DrawProjected(Pass pass,Camera camera)
        {
            var definition=pass.Definition;
            // Projection is on unless m_bProjectWorld is explicitly false.
            if(!definition.B("m_bProjectWorld",true))return;
            var sim=pass.Node.Simulation;var ctx=sim.Context;var inputs=sim.Inputs;
            foreach(var particle in sim.Particles)
            {
                ctx.Particle=particle;
                // The radius is doubled into a full width because the cube spans -0.5..0.5. For
                // example, S[3]=16 gives a box 32 source units wide.
                float radius=particle.S[3]*inputs.Scalar(definition["m_flRadiusScale"],ctx,1)*2;
                if(radius<=0)continue;
                int materialCount=definition["m_vecProjectedMaterials"].Count;
                if(materialCount==0)continue;
                // The selection scalar is truncated and clamped into the list. With 3 materials, a
                // value of 5.7 picks index 2 and -1 picks index 0.
                int materialIndex=Math.Max(0,Math.Min(materialCount-1,
                    (int)inputs.Scalar(definition["m_flMaterialSelection"],ctx,0)));
                NativeProjectedMaterial material;
                if(!pass.Projected.TryGetValue(materialIndex,out material))
                {
                    // Material assets must be loaded before the first projected particle of a new
                    // index is drawn.
                    if(NativeAssets.Materials==null)throw new InvalidOperationException("Original projected material definitions are not loaded");
                    var assetDefinition=NativeAssets.Materials[definition["m_vecProjectedMaterials"][materialIndex].S("m_hMaterial")];
                    material=new NativeProjectedMaterial(assetDefinition,definition,NativeAssets.ProjectedShader,textures);
                    pass.Projected.Add(materialIndex,material);
                }
                var normal=definition.B("m_bOrientToNormal")?
                    particle.V[21]:new V3(0,0,1);
                // When orienting to the normal, the reference is the helper axis crossed with the
                // raw normal; X is used as the helper when normal.Y exceeds 0.99, to avoid a
                // parallel cross. Without orientation, the reference is fixed at -X.
                var reference=definition.B("m_bOrientToNormal")
                    ?V3.Cross(normal.Y>.99f?new V3(1,0,0):new V3(0,1,0),normal)
                    :new V3(-1,0,0);
                normal=normal.Normalized;
                // A zero normal falls back to +Z after normalization.
                if(normal.Length<1e-7f)normal=new V3(0,0,1);
                var center=particle.V[0];var height=radius;
                if(definition.B("m_bEnableProjectedDepthControls",false))
                {
                    float minDepth=definition.F("m_flMinProjectionDepth",-128),maxDepth=
                        definition.F("m_flMaxProjectionDepth",128);
                    // Depth controls move the box to the middle of the depth range and make its
                    // height the range, floored at 1. For example, min 0 and max 64 shift it 32
                    // along the normal with height 64; the defaults -128 and 128 give no shift and
                    // height 256.
                    center+=normal*((minDepth+maxDepth)*.5f);
                    height=Math.Max(1,maxDepth-minDepth);
                }
                // Roll rotates the reference about the normal, and the result is projected back
                // into the plane perpendicular to the normal.
                var right=Simulation.RotateAxis(
                    reference,normal,-particle.S[4]
                        *inputs.Scalar(definition["m_flRollScale"],ctx,1));
                var side=right-normal*V3.Dot(right,normal);
                right=side.Normalized;
                if(right.Length<1e-7f)
                {
                    // If that projection vanishes, NativeGraph.Facing supplies a perpendicular
                    // axis from the normal instead.
                    side=default(V3);right=NativeGraph.Facing(side,normal).Left;
                }
                var y=V3.Cross(right,normal);
                var matrix=Matrix4x4.identity;
                // The box's local X and Y span the projection width, and local Z runs along the
                // normal for the depth.
                var axes=new[]{y*radius,right*radius,normal*height};
                for(int i=0;i<3;i++)
                {
                    // The axes are matrix columns, so they are directions in world units.
                    var column=Direction(axes[i])*unit;
                    matrix.SetColumn(i,new Vector4(column.x,column.y,column.z,0));
                }
                var position=World(center);
                matrix.SetColumn(3,new Vector4(position.x,position.y,position.z,1));
                material.Draw(ProjectionBox(),matrix,sim,particle,camera);
            }
            ctx.Particle=null;
        }
        /// <summary>
        /// Uniform Catmull-Rom interpolation between b and c, with a and d as neighbors. At t=0 it
        /// returns b and at t=1 it returns c.
        /// </summary>
        private static Vector3 Spline(Vector3 a,Vector3 b,Vector3 c,Vector3 d,float t)
        {
            return .5f*(2*b+(-a+c)*t+(2*a-5*b+4*c-d)*t*t+(-a+3*b-3*c+d)*t*t*t);
        }
        private static float Spline(float a,float b,float c,float d,float t)
        { return .5f*(2*b+(-a+c)*t+(2*a-5*b+4*c-d)*t*t+(-a+3*b-3*c+d)*t*t*t); }
        /// <summary>
        /// Derivative of Spline with respect to t. At t=0 it equals (c-a)/2.
        /// </summary>
        private static Vector3 SplineTangent(Vector3 a,Vector3 b,Vector3 c,Vector3 d,float t)
        {
            return .5f*(-a+c+2*(2*a-5*b+4*c-d)*t+3*(-a+3*b-3*c+d)*t*t);
        }
        private Vector3 RibbonAxis(Data definition,Particle particle,Vector3 position,Vector3 direction,Camera camera)
        {
            string orientation=definition.S("m_nOrientationType",
                "PARTICLE_ORIENTATION_SCREEN_ALIGNED");
            Vector3 target;
            if(orientation=="PARTICLE_ORIENTATION_ALIGN_TO_PARTICLE_NORMAL")
                target=Direction(particle.V[definition.I(
                    "m_nVectorFieldForOrientation",21)]);
            else if(orientation=="PARTICLE_ORIENTATION_WORLD_Z_ALIGNED")
                target=Vector3.up;
            else target=camera.transform.position-position;
            // The width axis is perpendicular to both the tangent and the target, so the ribbon
            // faces the camera, Unity up, or the chosen particle vector.
            var axis=-Vector3.Cross(direction,target).normalized;
            // When the tangent is parallel to the target, Unity up is tried, then Unity right, so
            // the axis is never zero.
            if(axis.sqrMagnitude<1e-12f)
                axis=-Vector3.Cross(direction,Vector3.up).normalized;
            if(axis.sqrMagnitude<1e-12f)axis=Vector3.right;
            return axis;
        }
        private void FadeRibbonSize(Data definition,Simulation sim,
            Camera camera,Vector3 position,ref float radius,ref Color color)
        {
            // Fading is off unless the definition enables it, and then radius and color are left
            // untouched.
            if(!definition.B("m_bEnableFadingAndClamping",false))return;
            float distance=Vector3.Distance(camera.transform.position,position);
            // Both thresholds grow with camera distance. For example, at distance 2 the defaults
            // become 2000 and 4000.
            float fadeStart=sim.Inputs.Scalar(
                definition["m_flStartFadeSize"],sim.Context,1000)*distance;
            float fadeEnd=sim.Inputs.Scalar(
                definition["m_flEndFadeSize"],sim.Context,2000)*distance;
            // Color, alpha included, ramps linearly from 1 at fadeStart to 0 at fadeEnd and is 0
            // beyond. Using the 2000/4000 thresholds, a radius of 3000 keeps half its color.
            if(radius>fadeStart)color*=radius>fadeEnd
                ? 0
                : 1-(radius-fadeStart)/
                    Math.Max(1e-10f,fadeEnd-fadeStart);
            // The size clamp comes after the fade, so the fade is based on the unclamped radius.
            radius=Math.Min(Math.Max(radius,
                definition.F("m_flMinSize",0)*distance),
                definition.F("m_flMaxSize",2000)*distance);
        }
        private void DrawRibbon(Pass pass,Camera camera)
        {
            var sim=pass.Node.Simulation;var ctx=sim.Context;var definition=pass.Definition;
            var alive=new HashSet<int>();
            // Cached meshes whose key id has no living particle are destroyed first, even on a
            // frame with no particles.
            foreach(var particle in sim.Particles)alive.Add(particle.Id);
            var stale=new List<int>();
            foreach(var item in pass.Ribbons.Keys)if(!alive.Contains(item))stale.Add(item);
            foreach(var item in stale){UnityEngine.Object.Destroy(pass.Ribbons[item]);pass.Ribbons.Remove(item);}
            if(sim.Particles.Count==0)return;
            // Ribbons always use the world-space material, whatever screenSpace is.
            if(pass.Material==null)pass.Material=new NativeSpritecardMaterial(definition,shader,textures,false);
            if(definition.S("_class")=="C_OP_RenderTrails")
            {
                DrawTrails(pass,camera);
                return;
            }
            var points=new List<Particle>(sim.Particles);
            if(definition.B("m_bReverseOrder"))points.Reverse();
            int split=definition.I("m_nSplitField",47);
            // Sorting groups particles by split value in order of first appearance and keeps them
            // in Id order within a group.
            if(definition.B("m_bSortBySegmentID"))
            {
                var keys=new List<float>();
                foreach(var p in points)
                {
                    if(!keys.Contains(p.S[split]))keys.Add(p.S[split]);
                }
                points.Sort((a,b)=>
                {
                    int result=keys.IndexOf(a.S[split]).CompareTo(keys.IndexOf(b.S[split]));
                    return result!=0?result:a.Id.CompareTo(b.Id);
                });
            }
            // Consecutive particles with an equal split value form one run. For values 0,0,1,1,1
            // the runs are [0,2) and [2,5); without sorting, separated equal values become
            // separate runs.
            for(int first=0;first<points.Count;)
            {
                int end=first+1;
                while(end<points.Count && points[end].S[split]==points[first].S[split])end++;
                DrawRopeRun(pass,camera,points,first,end);first=end;
            }
            ctx.Particle=null;
        }
        private void DrawRopeRun(Pass pass,Camera camera,
            List<Particle> points,int begin,int end)
        {
            // A run needs at least two points to form a segment. A closed loop adds a segment from
            // the last point back to the first.
            if(end-begin<2)return;
            var sim=pass.Node.Simulation;var ctx=sim.Context;var inputs=sim.Inputs;
            var definition=pass.Definition;ctx.Particle=null;
            bool closed=definition.B("m_bClosedLoop",false);
            int count=end-begin,segments=closed?count:count-1;
            var minCorner=World(points[begin].V[0]);
            var maxCorner=minCorner;
            for(int i=begin+1;i<end;i++)
            {
                var p=World(points[i].V[0]);
                minCorner=Vector3.Min(minCorner,p);
                maxCorner=Vector3.Max(maxCorner,p);
            }
            float worldDiameter=(maxCorner-minCorner).magnitude;
            float centerDistance=(camera.transform.position
                -(maxCorner+minCorner)*.5f).magnitude;
            // Estimates how large the run appears on screen from its bounding diameter, the
            // projection's vertical scale and the distance, clamped to 0..1. It is 1 when the
            // camera is within the diameter of the center.
            float nearest=worldDiameter>centerDistance?1:
                Mathf.Clamp01(worldDiameter*Mathf.Abs(
                    camera.projectionMatrix.m11)/
                    Math.Max(.0001f,centerDistance));
            // For example, nearest 0.25, 8 points and tess scale 1 give sqrt(0.25)*1024/8*0.1 =
            // 6.4, truncated to 6.
            int calculated=(int)(Math.Sqrt(nearest)*1024/count*
                definition.F("m_flTessScale",1)*.1f);
            int requested=Math.Max(1,Math.Min(128,
                Math.Max(definition.I("m_nMinTesselation",1),
                Math.Min(calculated,definition.I("m_nMaxTesselation",128)))));
            // The clamped request is rounded up to a power of two, so 6 becomes 8.
            int tessellation=1;while(tessellation<requested)tessellation*=2;
            float worldSpacing=inputs.Scalar(
                definition["m_flTextureVWorldSize"],ctx,10);
            float parameterVelocity=inputs.Scalar(
                definition["m_flTextureVScrollRate"],ctx,0);
            float parameterOffset=inputs.Scalar(
                definition["m_flTextureVOffset"],ctx,0);
            int paramCp=definition.I("m_nTextureVParamsCP",-1);
            // A texture-V control point replaces all three values. Otherwise the two scale control
            // points can add distance-scaled amounts, with negative factors treated as zero.
            if(paramCp>=0)
            {
                var parameters=ctx.CP(paramCp);
                worldSpacing=parameters.X;
                parameterVelocity=parameters.Y;
                parameterOffset=parameters.Z;
            }
            else if(definition.I("m_nScaleCP1",-1)>=0&&
                definition.I("m_nScaleCP2",-1)>=0)
            {
                float length=(ctx.CP(definition.I("m_nScaleCP1",0))-
                    ctx.CP(definition.I("m_nScaleCP2",0))).Length;
                worldSpacing+=Math.Max(0,definition.F(
                    "m_flScaleVSizeByControlPointDistance",0))*length;
                parameterVelocity+=Math.Max(0,definition.F(
                    "m_flScaleVScrollByControlPointDistance",0))*length;
                parameterOffset+=Math.Max(0,definition.F(
                    "m_flScaleVOffsetByControlPointDistance",0))*length;
            }
            // When the run's head particle changes, the old first segment length is added to the
            // offset, so the texture does not jump as the head is removed.
            if(pass.FirstId>=0&&pass.FirstId!=points[begin].Id)pass.VOffset+=pass.FirstLength;
            pass.FirstId=points[begin].Id;
            pass.FirstLength=(points[begin+1].V[0]-points[begin].V[0]).Length;
            var vertices=new List<Vector3>();var uv=new List<Vector2>();
            var colors=new List<Color>();var triangles=new List<int>();
            float cumulative=pass.VOffset;
            var previousAxis=Vector3.zero;
            // Maps a segment index to a point. Closed runs wrap, including negative values, while
            // open runs clamp, which repeats the endpoints for the spline. For 4 points, -1 gives
            // 3 when closed and 0 when open.
            Func<int,Particle> segment=i=>points[begin+(closed
                ?((i%count)+count)%count:Math.Max(0,Math.Min(count-1,i)))];
            for(int s=0;s<segments;s++)
            {
            var pre=segment(s-1);var start=segment(s);
            var stop=segment(s+1);var post=segment(s+2);
            var preColor=pass.Material.VertexColor(sim,pre);
            var color=pass.Material.VertexColor(sim,start);
            var stopColor=pass.Material.VertexColor(sim,stop);
            var postColor=pass.Material.VertexColor(sim,post);
            // Segments after the first start at subdivision 1 because their first sample would
            // duplicate the previous segment's last one. The run yields segments*tessellation+1
            // samples; 3 segments at 4 subdivisions give 13 samples and 26 vertices.
            for(int subdivision=s==0?0:1;subdivision<=tessellation;subdivision++)
            {
            float amount=(float)subdivision/tessellation;
            var position=Spline(World(pre.V[0]),World(start.V[0]),
                World(stop.V[0]),World(post.V[0]),amount);
            var tangent=SplineTangent(World(pre.V[0]),World(start.V[0]),
                World(stop.V[0]),World(post.V[0]),amount).normalized;
            if(tangent.sqrMagnitude<1e-12f)
                tangent=Vector3.forward;
            // Radius-scale and age inputs are evaluated against the segment's start particle.
            ctx.Particle=start;
            float radius=Math.Max(0,Spline(pre.S[3],start.S[3],stop.S[3],
                post.S[3],amount))*
                inputs.Scalar(definition["m_flRadiusScale"],ctx,1)*unit;
            var axis=RibbonAxis(definition,start,position,tangent,camera);
            // The axis is flipped when it points against the previous one, which keeps the strip
            // from folding over.
            if(Vector3.Dot(axis,previousAxis)<0)axis=-axis;previousAxis=axis;
            // V comes from a lerped particle scalar, or from chord distance along the run divided
            // by the world size (floored at epsilon) plus offset and age-driven scroll. The
            // distance uses the straight chord, not the spline length.
            float textureV=definition.B("m_bUseScalarForTextureCoordinate",false)
                ? Mathf.Lerp(start.S[definition.I("m_nScalarFieldForTextureCoordinate",8)],
                    stop.S[definition.I("m_nScalarFieldForTextureCoordinate",8)],amount)
                * definition.F("m_flScalarAttributeTextureCoordScale",1)
                : (cumulative+(stop.V[0]-start.V[0]).Length*amount)
                    /Math.Max(1.1920929e-07f,worldSpacing)
                    +parameterOffset+ctx.Age*parameterVelocity;
            if(definition.B("m_bClampV",false))textureV=Mathf.Clamp01(textureV);
            Color vertexColor=Color.LerpUnclamped(color,stopColor,amount);
            FadeRibbonSize(definition,sim,camera,position,ref radius,ref vertexColor);
            int index=vertices.Count;
            // Each sample adds a left and a right vertex in world space, which is why the mesh is
            // drawn with the identity matrix.
            vertices.Add(position-axis*radius);vertices.Add(position+axis*radius);
            uv.Add(new Vector2(0,textureV));uv.Add(new Vector2(1,textureV));
            colors.Add(vertexColor);colors.Add(vertexColor);
            if(index>0)
            {
                // Two triangles join this pair to the previous pair.
                triangles.Add(index-2);triangles.Add(index);triangles.Add(index-1);
                triangles.Add(index-1);triangles.Add(index);triangles.Add(index+1);
            }
            }
            cumulative+=(stop.V[0]-start.V[0]).Length;
            }
            // The mesh is keyed by the run's head particle id, so a run whose head changes builds
            // a new mesh and the old one is pruned next frame.
            var triangleMesh=RibbonMesh(pass,points[begin].Id);triangleMesh.Clear();
            triangleMesh.SetVertices(vertices);triangleMesh.SetUVs(0,uv);triangleMesh.SetColors(colors);
            triangleMesh.SetTriangles(triangles,0);triangleMesh.RecalculateBounds();
            pass.Material.Draw(triangleMesh,Matrix4x4.identity,sim,points[begin],camera,unit,true);
        }
        private Mesh RibbonMesh(Pass pass,int key)
        {
            Mesh mesh;
            if(!pass.Ribbons.TryGetValue(key,out mesh))
            {
                mesh=new Mesh{name="Original source ribbon"};
                // 32-bit indices let a long, highly tessellated run exceed 65535 vertices, and
                // MarkDynamic suits meshes rewritten every frame.
                mesh.indexFormat=IndexFormat.UInt32;
                mesh.MarkDynamic();
                pass.Ribbons.Add(key,mesh);
            }
            return mesh;
        }
        private void DrawTrails(Pass pass,Camera camera)
        {
            var sim=pass.Node.Simulation;var ctx=sim.Context;var inputs=sim.Inputs;var definition=pass.Definition;
            foreach(var particle in sim.Particles)
            {
                var mesh=RibbonMesh(pass,particle.Id);
                ctx.Particle=particle;
                // Vector field 2 is the default source of the trail's far end, and negative
                // settings also fall back to it.
                int previousControl=definition.I("m_nPrevPntSource",2);
                if(previousControl<0)previousControl=2;
                var toPrevious=particle.V[previousControl]-particle.V[0];
                float distance=toPrevious.Length;
                var direction=Direction(toPrevious.Normalized);
                var center=World(particle.V[0]);
                // When field 2 is used and dt is not ignored, the displacement is divided by the
                // simulation step.
                float dtScale=previousControl==2&&!definition.B("m_bIgnoreDT",false)?1/ctx.Step:1;
                float length=definition.F("m_flLengthScale",1)*particle.S[10]*
                    Math.Max(distance,1.1920929e-07f)*dtScale;
                // The fade-in multiplies length by age over fade time, capped at 1. The fade time
                // is floored so zero does not divide by zero, although a particle born this
                // instant still gets length 0 before the minimum clamp.
                length*=Math.Min(1,(ctx.Age-particle.Born)/
                    Math.Max(definition.F("m_flLengthFadeInTime",0),1e-9f));
                length=Math.Max(definition.F("m_flMinLength",0),
                    Math.Min(definition.F("m_flMaxLength",2000),length));
                float ratio=definition.F("m_flConstrainRadiusToLengthRatio",1);
                // The radius is capped by length times the ratio. For example, length 10, ratio 1
                // and radius 20 give 10.
                float radius=Math.Min(particle.S[3]*
                    inputs.Scalar(definition["m_flRadiusScale"],ctx,1),
                    ratio*length);
                var ribbonAxis=RibbonAxis(definition,particle,center,direction,
                    camera);
                // direction points toward the previous point. With a forward shift of 0, c0 sits
                // on the particle and c1 extends length*unit toward the previous point; a shift of
                // 0.5 centers the quad on the particle.
                var center0=center+direction*(length*(.5f-
                    definition.F("m_flForwardShift",0))*unit);
                var c0=center0-direction*(length*.5f*unit);
                var c1=center0+direction*(length*.5f*unit);
                // Head and tail radii taper independently, and each is faded and clamped at its
                // own end.
                float radius0=radius*unit*inputs.Scalar(definition["m_flRadiusHeadTaper"],ctx,1);
                float radius1=radius*unit*inputs.Scalar(definition["m_flRadiusTaper"],ctx,1);
                var color0=pass.Material.VertexColor(sim,particle);
                var color1=color0;
                var headColor=inputs.Vector(definition["m_vecHeadColorScale"],ctx,new V3(1,1,1));
                var tailColor=inputs.Vector(definition["m_vecTailColorScale"],ctx,new V3(1,1,1));
                color0*=new Color(headColor.X,headColor.Y,headColor.Z,
                    inputs.Scalar(definition["m_flHeadAlphaScale"],ctx,1));
                color1*=new Color(tailColor.X,tailColor.Y,tailColor.Z,
                    inputs.Scalar(definition["m_flTailAlphaScale"],ctx,1));
                FadeRibbonSize(definition,sim,camera,c0,ref radius0,ref color0);
                FadeRibbonSize(definition,sim,camera,c1,ref radius1,ref color1);
                mesh.Clear();mesh.vertices=new[]{c0-ribbonAxis*radius0,c0+ribbonAxis*radius0,c1-ribbonAxis*radius1,c1+ribbonAxis*radius1};
                // A crop field of 19 means no crop. Otherwise that scalar trims U symmetrically;
                // for example, 0.25 gives U from 0.125 to 0.875.
                float minU=definition.I("m_nHorizCropField",19)==19?1:1-particle.S[definition.I("m_nHorizCropField",0)];
                float minV=definition.I("m_nVertCropField",19)==19?1:1-particle.S[definition.I("m_nVertCropField",0)];
                if(definition.B("m_bFlipUVBasedOnPitchYaw",false))
                {
                    // Angles at or beyond pi negate the extent, mirroring U or V.
                    if(particle.S[12]>=Mathf.PI)minU=-minU;
                    if(particle.S[20]>=Mathf.PI)minV=-minV;
                }
                mesh.uv=new[]{new Vector2(.5f-.5f*minU,.5f-.5f*minV),new Vector2(.5f+.5f*minU,.5f-.5f*minV),new Vector2(.5f-.5f*minU,.5f+.5f*minV),new Vector2(.5f+.5f*minU,.5f+.5f*minV)};
                mesh.colors=new[]{color0,color0,color1,color1};
                // Vertices 0 and 1 are the head edge and 2 and 3 the tail edge, drawn as two
                // triangles in world space.
                mesh.triangles=new[]{0,2,1,1,2,3};mesh.RecalculateBounds();
                pass.Material.Draw(mesh,Matrix4x4.identity,sim,particle,camera,unit,true);
            }
            ctx.Particle=null;
        }
    }
}
