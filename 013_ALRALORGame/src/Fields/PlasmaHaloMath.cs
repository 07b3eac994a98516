/*
 * Estimates how much torus-shaped glow a ray passes through. Density gives a cubic falloff inside
 * a torus around the y axis. Integral cuts the torus into equal angular wedges and clips the ray
 * to each wedge's bounding box with Slab. It then clips the ray to the wedge's two side planes
 * with Plane and sums a fixed-point quadrature of Density over each remaining segment.
 * PlasmaRiverDGlowProfile holds matching constants and the same falloff.
 */
using System;
namespace ALRALOR.Game.Fields
{
    public static class PlasmaHaloMath
    {
        /// <summary>
        /// Points on [-1, 1] with their weights; Integral maps them onto each clipped segment of
        /// the ray.
        /// </summary>
        static readonly double[] Nodes={-.96028985649754,-.78966647741115,-.5255324099,-.18343464249565,.18343464249565,.5255324099,.78966647741115,.96028985649754};
        static readonly double[] Weights={.10122853629037,.22238103445337,.31370664587789,.36268378337836,.36268378337836,.31370664587789,.22238103445337,.10122853629037};
        static readonly double[] NodesLow={-.93246951420315,-.66120938646626,-.23861918608319,.23861918608319,.66120938646626,.93246951420315};
        static readonly double[] WeightsLow={.17132449237917,.36076157304814,.46791393457269,.46791393457269,.36076157304814,.17132449237917};
        public static double Density(double x,double y,double z,double major,double minor)
        {
            // u is the squared distance from the tube's centre circle over minor squared. At half
            // the minor radius u is 0.25, giving 0.75³ ≈ 0.42.
            double tube=Math.Sqrt(x*x+z*z)-major;
            double u=(tube*tube+y*y)/(minor*minor);
            if(u>=1)return 0;double value=1-u;return value*value*value;
        }
        static bool Slab(double o,double d,double min,double max,ref double lo,ref double hi)
        {
            // A ray parallel to the slab keeps its interval only if its origin lies between min
            // and max.
            if(Math.Abs(d)<1e-12)return o>=min&&o<=max;
            double a=(min-o)/d,b=(max-o)/d;lo=Math.Max(lo,Math.Min(a,b));hi=Math.Min(hi,Math.Max(a,b));return hi>lo;
        }
        static bool Plane(double value,double direction,bool exclusive,ref double lo,ref double hi)
        {
            // Keeps the t where value + direction·t ≥ 0. The exclusive flag changes only the
            // parallel case, where it demands a strictly positive value.
            if(Math.Abs(direction)<1e-12)return exclusive?value>1e-7:value>=-1e-7;
            double distance=-value/direction;
            if(direction>0)lo=Math.Max(lo,distance);else hi=Math.Min(hi,distance);return hi>lo;
        }
        public static double Integral(double ox,double oy,double oz,double dx,double dy,double dz,
            double depth,double major,double minor,int cells)
        {
            // Rays with no length contribute nothing.
            if(depth<=0)return 0;
            // A count of exactly 64 selects the six-point set; any other count uses the
            // eight-point set.
            double total=0;double step=Math.PI*2/cells;var nodes=cells==64?NodesLow:Nodes;var weights=cells==64?WeightsLow:Weights;
            for(int c=0;c<cells;c++)
            {
                double theta=(c+.5)*step,cos=Math.Cos(theta),sin=Math.Sin(theta),lo=0,hi=depth;
                double localX=ox*-sin+oz*cos,localDirX=dx*-sin+dz*cos;
                double radial=ox*cos+oz*sin,radialD=dx*cos+dz*sin;
                // Half the wedge's width at its outer edge. The radial slab starts at the inner
                // edge, measured along the wedge's centre direction.
                double halfChord=(major+minor)*Math.Sin(step*.5);
                if(Slab(localX,localDirX,-halfChord,halfChord,ref lo,ref hi)
                    &&Slab(oy,dy,-minor,minor,ref lo,ref hi)
                    &&Slab(radial,radialD,(major-minor)*Math.Cos(step*.5),major+minor,ref lo,ref hi))
                {
                    // The modulo wraps the last wedge's end angle back to 0, which is the same
                    // plane as 2π.
                    double a=c*step,b=((c+1)%cells)*step;
                    // A point at angle φ and radius r gives r·sin(φ − a) for the first plane and
                    // r·sin(b − φ) for the second, so only points between a and b survive.
                    if(Plane(-Math.Sin(a)*ox+Math.Cos(a)*oz,-Math.Sin(a)*dx+Math.Cos(a)*dz,false,ref lo,ref hi)
                      &&Plane(Math.Sin(b)*ox-Math.Cos(b)*oz,Math.Sin(b)*dx-Math.Cos(b)*dz,true,ref lo,ref hi))
                    {
                        double middle=(lo+hi)*.5,half=(hi-lo)*.5;
                        for(int n=0;n<nodes.Length;n++)
                        {
                            // t runs from lo to hi as the node runs from -1 to 1; multiplying by
                            // half rescales the weights to the segment's length.
                            double t=middle+half*nodes[n];
                            total+=Density(ox+dx*t,oy+dy*t,oz+dz*t,major,minor)*weights[n]*half;
                        }
                    }
                }
            }
            return total;
        }
    }
    public static class PlasmaRiverDGlowProfile
    {
        /// <summary>
        /// Cells equals the count that makes Integral use the six-point set. RadiusInWidths equals
        /// the 1.5 factor in PlasmaRiverDMesh.BuildGlow.
        /// </summary>
        public const int Cells=64,DensitySamples=3;public const float RadiusInWidths=1.5f;
        public const float Strength=.18f;
        public static double Density(double squaredRadius)
        {
            // The same falloff as PlasmaHaloMath.Density, with the squared radius as u and zero
            // beyond 1.
            double value=Math.Max(0,1-squaredRadius);return value*value*value;
        }
    }
}
