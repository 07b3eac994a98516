/*
 * NUnit checks of the Unity-side parameter conversion. One test derives engine parameters from a
 * stored input fixture and inspects the parsed recipe. The others pin the mapping from cube-face
 * pixel to direction at face centres and at a corner.
 */
using System.IO;
using NUnit.Framework;
using ALRALOR.Game.SkyV7;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Runtime;
using ALRALOR.Shared.Sky.V7.Serialization;

namespace ALRALOR.Shared.Tests.Sky.V7
{
    public sealed class SkyV7UnityParamsTests
    {
        /// <summary>
        /// Reads a binary fixture from disk and is placed in the LeftOut category.
        /// </summary>
        [Category("LeftOut")]
        [Test]
        public void GoldenInput_PreservesSeedMatrixAndPermutation()
        {
            var path = Path.Combine(SkyV7EngineParamsTests.FixtureDir,
                "input_perekrestok.bin");
            var input = SkyV7InputCodec.Deserialize(
                File.ReadAllBytes(path));
            var actual = SkyV7UnityParams.Parse(
                SkyV7EngineParams.Derive(input));

            // The 64-bit star seed must survive as two 32-bit halves: seedLo is the low word from
            // the cast, and seedHi is the word above it after a 32-bit shift.
            Assert.That(actual.Recipe.starField.seedLo,
                Is.EqualTo((uint)input.Stars.Seed));
            Assert.That(actual.Recipe.starField.seedHi,
                Is.EqualTo((uint)(input.Stars.Seed >> 32)));
            Assert.That(actual.Recipe.perm.nz.Length,
                Is.EqualTo(256));
            Assert.That((float)actual.Recipe.palette.anchors[1][2],
                Is.GreaterThan(0));
            Assert.That(actual.Recipe.cubeToWorld.Length,
                Is.EqualTo(9));
        }

        [TestCase(0, 1.0, 0.0, 0.0)]
        [TestCase(1, -1.0, 0.0, 0.0)]
        [TestCase(2, 0.0, 1.0, 0.0)]
        [TestCase(3, 0.0, -1.0, 0.0)]
        [TestCase(4, 0.0, 0.0, 1.0)]
        [TestCase(5, 0.0, 0.0, -1.0)]
        public void FaceCenter_MatchesBrowser(
            int face, double x, double y, double z)
        {
            // Pixel 512,512 on a 1024 face is the centre. Faces 0 to 5 should give exactly +X, -X,
            // +Y, -Y, +Z, -Z.
            var actual = SkyV7UnityParams.FaceDirection(face,
                512.0,
                512.0,
                1024);
            Assert.That((double)actual.X, Is.EqualTo(x));
            Assert.That((double)actual.Y, Is.EqualTo(y));
            Assert.That((double)actual.Z, Is.EqualTo(z));
        }

        /// <summary>0 и размер идут строками вниз, поэтому Unity Y=1 является 0.</summary>
        [Test]
        public void FaceCorners_KeepBrowserRowDirection()
        {
            // At pixel 0,0 of face 0 the expected vector is (1,1,1). The direction is not
            // normalised, and pixel row 0 maps to Y = 1.
            var actual = SkyV7UnityParams.FaceDirection(0,
                0, 0, 1024);
            Assert.That((double)actual.X, Is.EqualTo(1));
            Assert.That((double)actual.Y, Is.EqualTo(1));
            Assert.That((double)actual.Z, Is.EqualTo(1));
        }
    }
}
