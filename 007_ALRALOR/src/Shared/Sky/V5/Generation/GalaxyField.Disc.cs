using System;

namespace ALRALOR.Shared.Sky.V5.Generation
{
    using Math = System.Math;
    public sealed partial class GalaxyField
    {
        internal sealed partial class Galaxy
        {
            /// <summary>
            /// A disc galaxy along one sight line: the near half of the disc is marched in front of the
            /// bulge and the far half behind it, so the disc's dust dims the bulge and the far side.
            /// </summary>
            void AddDisc(double x, double y, Span<double> w)
            {
                // Half the march depth: about 6 scale heights along the sight line face-on and
                // 1.25 across an edge-on disc.
                double half = 1.25;
                if (_cosI > 1e-6) half = Math.Min(half, 6.0 * _hz / _cosI);
                if (_sinI > 1e-6) half = Math.Min(half, 1.25 / _sinI);
                Span<double> acc = stackalloc double[6];
                Span<double> em = stackalloc double[6];
                double T = March(x, y, -half, 0.0, 1.0, acc, em);
                // The bulge: a flattened spheroid seen at the disc's inclination.
                double inc = Math.Sqrt(_cosI * _cosI + _q0 * _q0 * _sinI * _sinI);
                double r2 = x * x + (y / inc) * (y / inc);
                double window = Window(Math.Sqrt(r2));
                if (window > 0.0)
                {
                    double density = _bulge * Math.Pow(1.0 + r2 / (_rb * _rb), -1.5)
                        + _nucleus * Math.Pow(1.0 + r2 / (_rn * _rn), -2.0);
                    Accumulate(acc, BulgeColour, density * window * T);
                }
                March(x, y, 0.0, half, T, acc, em);
                for (int k = 0; k < 6; k++)
                    w[k] += acc[k] * _brightness;
            }
        }
    }
}
