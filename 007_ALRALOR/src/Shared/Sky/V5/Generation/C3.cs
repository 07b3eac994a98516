/*
 * Immutable RGB float triple with component-wise add and scale, Rec. 709 luma, negative clamping,
 * linear blend and saturation adjustment around luma.
 */
using System;

namespace ALRALOR.Shared.Sky.V5.Generation;

internal readonly struct C3
{
    public readonly float R,G,B;
    public C3(float r,float g,float b){R=r;G=g;B=b;}
    public C3(SkyVec3 v){R=(float)v.X;G=(float)v.Y;B=(float)v.Z;}
    public static C3 operator+(C3 a,C3 b)=>new(a.R+b.R,a.G+b.G,a.B+b.B);
    public static C3 operator*(C3 a,float k)=>new(a.R*k,a.G*k,a.B*k);
    public float Luma=>R*.2126f+G*.7152f+B*.0722f;
    public C3 Max0=>new(MathF.Max(R,0),MathF.Max(G,0),MathF.Max(B,0));
    public static C3 Lerp(C3 a,C3 b,float t)=>new(a.R+(b.R-a.R)*t,a.G+(b.G-a.G)*t,a.B+(b.B-a.B)*t);
    /// <summary>
    /// Moves each channel away from luma by factor s: s=0 gives grey, s=1 returns the input
    /// unchanged.
    /// </summary>
    public C3 Saturate(float s){float y=Luma;return new(y+(R-y)*s,y+(G-y)*s,y+(B-y)*s);}
}
