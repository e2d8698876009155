/*
 * Computes lattice noise over 3D positions. Each coordinate is split into an integer cell and a
 * fractional offset, the eight corners of the cell are hashed to pseudo-random values, and those
 * values are blended trilinearly. Vector returns three components and Scalar one value; both
 * depend only on the input and keep no state.
 */
using System;
using UnityEngine;

namespace Wish.Quarezo.Native
{
    public static class NativeNoise
    {
        /// <summary>
        /// Corner components come from Hash and lie in [-1,1]; they are blended along x, then y,
        /// then z.
        /// </summary>
        public static V3 Vector(V3 position){float fx,fy,fz;int x=Cell(position.X,out fx),y=Cell(position.Y,out fy),z=Cell(position.Z,out fz);V3 g0=Hash(x,y,z),g1=Hash(x+1,y,z),g2=Hash(x,y+1,z),g3=Hash(x+1,y+1,z),g4=Hash(x,y,z+1),g5=Hash(x+1,y,z+1),g6=Hash(x,y+1,z+1),g7=Hash(x+1,y+1,z+1);
            V3 x00=V3.Lerp(g0,g1,fx),x10=V3.Lerp(g2,g3,fx),x01=V3.Lerp(g4,g5,fx),x11=V3.Lerp(g6,g7,fx);return V3.Lerp(V3.Lerp(x00,x10,fy),V3.Lerp(x01,x11,fy),fz);}
        public static float Scalar(V3 p){float fx,fy,fz;int x=Cell(p.X,out fx),y=Cell(p.Y,out fy),z=Cell(p.Z,out fz);float h0=HashScalar(x,y,z),h1=HashScalar(x+1,y,z),h2=HashScalar(x,y+1,z),h3=HashScalar(x+1,y+1,z),h4=HashScalar(x,y,z+1),h5=HashScalar(x+1,y,z+1),h6=HashScalar(x,y+1,z+1),h7=HashScalar(x+1,y+1,z+1);
            // Corner hashes lie in [0,1]; subtracting .5 and doubling maps the blend to [-1,1], so
            // 0.75 becomes 0.5.
            float x00=Lerp(h0,h1,fx),x10=Lerp(h2,h3,fx),x01=Lerp(h4,h5,fx),x11=Lerp(h6,h7,fx);return (Lerp(Lerp(x00,x10,fy),Lerp(x01,x11,fy),fz)-.5f)*2f;}
        /// <summary>
        /// Mixes the packed coordinates with unchecked multiply, rotate and xor steps, then keeps
        /// the low 16 bits, so the result lies in [0,1] in steps of 1/65535.
        /// </summary>
        private static float Lerp(float a,float b,float t){return a+(b-a)*t;}private static float HashScalar(int x,int y,int z){int h0=unchecked(x+(y<<10)+(z<<20));uint h1=unchecked((uint)(h0*-862048943&int.MaxValue));h1=unchecked(Rol(h1,15)*461845907U&2147483647U);uint h2=unchecked(Rol(h1,13)*5U+3864292196U);uint h3=unchecked((h2^(uint)((int)h2>>16))&2147483647U);uint h4=unchecked(h3*78818869U);return (float)unchecked((uint)(((int)h4^((int)h4>>16))&65535))/65535f;}
        /// <summary>
        /// Floor keeps negative inputs correct: -0.25 gives cell -1 and fraction 0.75. Floors
        /// outside the int range return int.MinValue, so the cast is never out of range.
        /// </summary>
        private static int Cell(float v,out float fraction){float f=(float)Math.Floor(v);fraction=v-f;return f>=-2.1474836e+09f&&f<2.1474836e+09f?(int)f:int.MinValue;} private static uint Rol(uint v,int n){return unchecked((v<<n)|(v>>(32-n)));}
        /// <summary>
        /// Each of the low three bytes of the mixed hash becomes one component as byte*2/255-1, so
        /// 0 gives -1 and 255 gives 1.
        /// </summary>
        private static V3 Hash(int x,int y,int z){int h0=unchecked(x+(y<<10)+(z<<20));int h1=unchecked(h0*-862048943&int.MaxValue);h1=unchecked((int)Rol((uint)h1,15)*461845907&int.MaxValue);h1=unchecked((int)Rol((uint)h1,13)&int.MaxValue);int c=unchecked(h1*78818869);c^=c>>16;return new V3((c&255)*.007843138f-1,((c>>8)&255)*.007843138f-1,((c>>16)&255)*.007843138f-1);}
    }
}
