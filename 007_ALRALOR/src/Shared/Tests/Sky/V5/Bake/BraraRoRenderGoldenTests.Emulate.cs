using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Relativity;
using ALRALOR.Tools.SkyBake;

namespace ALRALOR.Shared.Tests.Sky.V5.Bake
{
    using Math = System.Math;

    public sealed partial class BraraRoRenderGoldenTests
    {
        /// <summary>
        /// The shader path of one golden case, step by step as the shader runs it: ray and axis into
        /// the cube frame, rest direction and Doppler factor (times dopplerStep), the texel of the
        /// rest face, the speed look and its Doppler-1 baseline, and the anchoring onto the rest
        /// face colour. A mutation puts one shader error into that path.
        /// </summary>
        private static void Emulate(BraraRoRenderGolden.Case c, Mutation m, double dopplerStep, Span<double> got)
        {
            var ray = BraraRoRenderGolden.RotateY(c.Ray, -c.Rotation);
            var axis = m == Mutation.AxisNotRotated ? c.Axis : BraraRoRenderGolden.RotateY(c.Axis, -c.Rotation);
            if (m == Mutation.AxisSign) axis = axis * -1;
            var context = SkySpeedFrames.Context(axis, c.Beta);
            var rest = RelativisticViewTransform.ApparentToRest(context, ApparentSpaceDirection.Create(ray.X, ray.Y, ray.Z));
            var v = context.VelocityAxis;
            double doppler = m switch
            {
                Mutation.DopplerWithoutGamma => 1.0 / (1.0 - context.Beta * (ray.X * v.X + ray.Y * v.Y + ray.Z * v.Z)),
                Mutation.DopplerFromRestRay => 1.0 / (context.Gamma * (1.0 - context.Beta * (rest.X * v.X + rest.Y * v.Y + rest.Z * v.Z))),
                _ => RelativisticViewTransform.DopplerFromApparentRay(context, ApparentSpaceDirection.Create(ray.X, ray.Y, ray.Z)).Value,
            } * dopplerStep;

            int restFace = BraraRoRenderGolden.Face(rest.X, rest.Y, rest.Z);
            int rayFace = BraraRoRenderGolden.Face(ray.X, ray.Y, ray.Z);
            float[] texel = Texel(m == Mutation.SampleApparentRay ? rayFace : restFace, m);

            Span<double> looked = stackalloc double[3];
            Span<double> lookedLinear = stackalloc double[3];
            Span<double> baselineLook = stackalloc double[3];
            Span<double> baselineLinear = stackalloc double[3];
            BraraRoRenderGolden.ModelLight(texel, doppler, c, lookedLinear, looked);
            BraraRoRenderGolden.ModelLight(texel, 1, c, baselineLinear, baselineLook);
            if (m == Mutation.WithoutRestAnchor)
            {
                looked.CopyTo(got);
                return;
            }

            Span<double> baseline = stackalloc double[3];
            BraraRoRenderGolden.RestDisplay(m == Mutation.RestCubemapByApparentRay ? rayFace : restFace, baseline);
            if (m == Mutation.AnchorByDisplayLuminance)
                BraraRoDisplay.AnchorToRest(baseline, looked, baselineLook, looked, baselineLook, got);
            else
                BraraRoDisplay.AnchorToRest(baseline, looked, baselineLook, lookedLinear, baselineLinear, got);
        }
    }
}
