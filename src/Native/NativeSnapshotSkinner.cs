/*
 * Reads the current transforms of a Unity model's bones and maps positions into the simulation's
 * axes and units. Bones are looked up by name. BoneFrame returns a bone's position and scaled
 * axes, and Skin blends up to four weighted bone-relative points from a Data row into a position,
 * normal and scale. Each row's binding is resolved once and cached, so later calls only read the
 * current bone transforms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Wish.Quarezo.Native
{
    public sealed class NativeSnapshotSkinner
    {
        private readonly Dictionary<string,Transform> bones;private readonly Dictionary<Data,Binding> bindings=new Dictionary<Data,Binding>();private readonly float unit;
        /// <summary>
        /// Includes inactive children; when names repeat, the first transform in hierarchy order is
        /// kept.
        /// </summary>
        public NativeSnapshotSkinner(Transform model,float unit){bones=model.GetComponentsInChildren<Transform>(true).GroupBy(t=>t.name).ToDictionary(g=>g.Key,g=>g.First());this.unit=unit;}
        public Frame BoneFrame(string name)
        {Transform t;if(!bones.TryGetValue(name,out t))throw new InvalidOperationException("Original model bone missing: "+name);
            // Each axis is one of the bone's local directions in world space, carrying the bone's
            // scale, multiplied by .0254 and divided by unit.
            Vector3 p=t.position,x=t.TransformVector(Vector3.left)*.0254f/unit,y=t.TransformVector(Vector3.up)*.0254f/unit,z=t.TransformVector(Vector3.forward)*.0254f/unit;
            // Unity (x,y,z) becomes (z,-x,y), the same swap Skin applies. Only the position is
            // divided by unit here, because the axes were already scaled above.
            return new Frame{Position=new V3(p.z,-p.x,p.y)/unit,Forward=new V3(x.z,-x.x,x.y),Left=new V3(y.z,-y.x,y.y),Up=new V3(z.z,-z.x,z.y)};}
        public SkinResult Skin(Data row)
        {
            Binding b;
            if(!bindings.TryGetValue(row,out b))
            {
                Data inf=row["influences"];int n=inf.Count;if(n<1||n>4)throw new InvalidOperationException("Original snapshot skin influence count");
                b=new Binding{Bones=new Transform[n],Points=new Vector3[n],Normals=new Vector3[n],Weights=new float[n]};
                // Stored points and normals have X negated and points are scaled by .0254, so each
                // call only has to apply the bone transforms.
                for(int i=0;i<n;i++){Data d=inf[i];string name=d.S("bone","");if(!bones.TryGetValue(name,out b.Bones[i]))throw new InvalidOperationException("Original snapshot bone missing from Quarezo: "+name);V3 p=V3.From(d["position"]),q=V3.From(d["normal"]);b.Points[i]=new Vector3(-p.X,p.Y,p.Z)*.0254f;b.Normals[i]=new Vector3(-q.X,q.Y,q.Z);b.Weights[i]=d.F("weight",0);}
                bindings.Add(row,b);
            }
            Vector3 point=Vector3.zero,normal=Vector3.zero;float scale=0;
            // Results are weighted sums using the weights as stored. Scale takes each bone's
            // largest absolute lossy scale component: one bone at weight 1 with lossy scale
            // (1,2,1) adds 2*.0254/unit.
            for(int i=0;i<b.Bones.Length;i++){Transform t=b.Bones[i];float w=b.Weights[i];point+=t.TransformPoint(b.Points[i])*w;normal+=t.TransformDirection(b.Normals[i])*w;Vector3 ls=t.lossyScale;scale+=Mathf.Max(Mathf.Abs(ls.x),Mathf.Abs(ls.y),Mathf.Abs(ls.z))*.0254f/unit*w;}
            // A zero normal sum stays zero, because Unity's normalized returns the zero vector for
            // very small vectors.
            Vector3 nn=normal.normalized;return new SkinResult{Position=new V3(point.z,-point.x,point.y)/unit,Normal=new V3(nn.z,-nn.x,nn.y),Scale=scale};
        }
        private sealed class Binding{public Transform[] Bones;public Vector3[] Points,Normals;public float[] Weights;}
    }
}
