using System;
namespace Wish.Quarezo.Native {
/// <summary>
/// The simulation's own float vector, kept apart from Unity's Vector3 so the particle code has
/// no engine dependency.
/// </summary>
public struct V3 {
    public float X,Y,Z;
    public V3(float x,float y,float z){X=x;Y=y;Z=z;}
    public float this[int index] => index==0?X:index==1?Y:index==2?Z:throw new IndexOutOfRangeException();
    public float Length => (float)Math.Sqrt(X*X+Y*Y+Z*Z);
    /// <summary>
    /// A zero vector stays zero so callers can test the length afterwards without meeting NaN.
    /// </summary>
    public V3 Normalized { get { float l=Length; return l>0?this/l:default(V3); } }
    public static V3 operator+(V3 a,V3 b)=>new V3(a.X+b.X,a.Y+b.Y,a.Z+b.Z);
    public static V3 operator-(V3 a,V3 b)=>new V3(a.X-b.X,a.Y-b.Y,a.Z-b.Z);
    public static V3 operator*(V3 a,float s)=>new V3(a.X*s,a.Y*s,a.Z*s);
    public static V3 operator/(V3 a,float s)=>new V3(a.X/s,a.Y/s,a.Z/s);
    public static float Dot(V3 a,V3 b)=>a.X*b.X+a.Y*b.Y+a.Z*b.Z;
    public static V3 Cross(V3 a,V3 b)=>new V3(a.Y*b.Z-a.Z*b.Y,a.Z*b.X-a.X*b.Z,a.X*b.Y-a.Y*b.X);
    public static V3 Mul(V3 a,V3 b)=>new V3(a.X*b.X,a.Y*b.Y,a.Z*b.Z);
    public static V3 Lerp(V3 a,V3 b,float t)=>a+(b-a)*t;
    /// <summary>
    /// Reads elements 0 to 2 of a list; empty data gives zero and a fourth element is ignored.
    /// </summary>
    public static V3 From(Data d)=>new V3((float)d[0].Number(),(float)d[1].Number(),(float)d[2].Number());
} }
