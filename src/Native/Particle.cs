/*
 * Holds one particle's state: 64 float slots and 64 vector slots with copies of their initial
 * values, id and birth time, skinning data, a parent link, and random values cached per Data node.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Wish.Quarezo.Native
{
    public sealed class Particle
    {
        public float Born;public int Id;public float RenderRandom;public Data SkinPoint;public V3 LastSkinPosition;public bool HasSkinPosition;public Particle Parent;
        public readonly float[] S=new float[64];public readonly float[] InitialS=new float[64];public readonly V3[] V=new V3[64],InitialV=new V3[64];
        public readonly Dictionary<Data,float> Random=new Dictionary<Data,float>();public readonly Dictionary<Data,float> SignRandom=new Dictionary<Data,float>();
        public readonly Dictionary<Data,float[]> OperatorRandom=new Dictionary<Data,float[]>();public readonly HashSet<Data> RaisedUserEvents=new HashSet<Data>();
        /// <summary>
        /// Gives a few slots non-zero defaults; every other slot starts at its default value.
        /// </summary>
        public Particle(){S[1]=1;S[3]=5;S[7]=S[10]=S[16]=S[34]=1;V[6]=new V3(1,1,1);V[21]=new V3(0,0,1);}
        /// <summary>
        /// Copies the current slots into InitialS and InitialV; it must run after the starting
        /// values are set so the initial copies hold them.
        /// </summary>
        public void Capture(){Array.Copy(S,InitialS,64);Array.Copy(V,InitialV,64);}
    }
}
