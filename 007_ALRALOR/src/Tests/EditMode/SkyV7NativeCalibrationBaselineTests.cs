/*
 * Checks that a fixed heavy calibration input still hashes to its pinned SHA-256 digest and
 * derives a recipe with galaxies plus bright and faint star data. It also checks that a native
 * calibration baseline record resolves only for its exact API and only while every field holds its
 * valid value. Each test starts from a fresh record built by Record and changes at most one field,
 * so a mutation in one case cannot leak into another.
 */
using System;
using System.Security.Cryptography;
using NUnit.Framework;
using ALRALOR.Game.SkyV7;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Serialization;

namespace ALRALOR.Tests.EditMode
{
    public sealed class SkyV7NativeCalibrationBaselineTests
    {
        [Test] public void FrozenHeavyInputDerivesProductionParametersAndContainsBothStarPasses()
        {
            var input = SkyV7NativeCalibrationWorkload.Input();
            using var hash = SHA256.Create();
            // BitConverter.ToString yields dash-separated uppercase hex such as "AB-CD". Stripping
            // the dashes and lowercasing gives the plain lowercase form of the pinned digest, so
            // any change to the input or to the codec's byte layout fails here.
            Assert.That(BitConverter.ToString(hash.ComputeHash(
                    SkyV7InputCodec.Serialize(input))).Replace("-", "")
                .ToLowerInvariant(), Is.EqualTo(SkyV7NativeCalibrationWorkload.InputSha256));
            // Engine parameters are derived first, then parsed into the Unity-side parameters, and
            // the recipe comes from that parsed result.
            var recipe = SkyV7UnityParams.Parse(SkyV7EngineParams.Derive(input)).Recipe;
            var stars = new SkyV7N1StarData(recipe);
            Assert.That(recipe.galaxies.Length, Is.GreaterThan(0));
            Assert.That(stars.Bright.Length, Is.GreaterThan(0));
            // The same 16384 appears as "faint16384" in the workload label that Record uses.
            Assert.That(stars.FaintCount, Is.GreaterThanOrEqualTo(16384));
        }

        /// <summary>
        /// The valid baseline that every rejection case mutates. Each call returns a new instance,
        /// so tests that change fields do not share state.
        /// </summary>
        static SkyV7NativeCalibrationBaseline Record()
            => new()
            {
                Api = "Direct3D11", Revision = "fixture-v1",
                Workload = "perekrestok-cube128-shadow160-z80-tile0-" + "bright-faint16384-mips-v1",
                Evidence = "fixture-only", Scheduler = "fixture-scheduler",
                Qualified = true, ProbeVersion = 2, GeneratorVersion = 2, FullSize = 2048,
                ReferenceMs = 2.0, GpuSumMs = 100.0, Portions = 50,
                BudgetMs = 4.0, PortionOverhead = 1.2
            };

        [Test] public void ExactApiAndWorkloadReturnsIndependentNativeBaseline()
        {
            var record = Record();
            var result = record.Resolve("Direct3D11");
            Assert.That(result, Is.Not.Null);
            Assert.That(result.ReferenceMs, Is.EqualTo(2));
            // Overwriting the returned value and resolving again shows that Resolve hands out a
            // result independent of the record: the second call still reports 2.
            result.ReferenceMs = 999;
            Assert.That(record.Resolve("Direct3D11").ReferenceMs, Is.EqualTo(2));
        }

        /// <summary>
        /// An empty API string is included, so a blank name must not match the stored "Direct3D11"
        /// either.
        /// </summary>
        [TestCase("Direct3D12")] [TestCase("Metal")] [TestCase("Vulkan")] [TestCase("")]
        public void DifferentOrUnsupportedApiDoesNotBorrowAnotherBaseline(string api)
            => Assert.That(Record().Resolve(api), Is.Null);

        [TestCase("unqualified")] [TestCase("probe")] [TestCase("generator")]
        [TestCase("workload")] [TestCase("revision")] [TestCase("evidence")]
        [TestCase("scheduler")] [TestCase("size")] [TestCase("reference")]
        [TestCase("sum")] [TestCase("portions")] [TestCase("budget")]
        [TestCase("overhead")]
        public void UnmeasuredStaleOrInvalidRecordIsRejected(string fault)
        {
            var r = Record();
            // Each case breaks exactly one field of an otherwise valid record. Examples: a bumped
            // version number, a changed workload label, an empty identifying string, a 1024 size
            // where the record holds 2048, a NaN time, a zero sum or portion count, a 12.1 budget,
            // or a 0.9 portion overhead where the record holds 1.2.
            switch (fault)
            {
                case "unqualified": r.Qualified = false; break;
                case "probe": r.ProbeVersion++; break;
                case "generator": r.GeneratorVersion++; break;
                case "workload": r.Workload += "old"; break;
                case "revision": r.Revision = ""; break;
                case "evidence": r.Evidence = ""; break;
                case "scheduler": r.Scheduler = ""; break;
                case "size": r.FullSize = 1024; break;
                case "reference": r.ReferenceMs = double.NaN; break;
                case "sum": r.GpuSumMs = 0; break;
                case "portions": r.Portions = 0; break;
                case "budget": r.BudgetMs = 12.1; break;
                case "overhead": r.PortionOverhead = 0.9; break;
            }
            Assert.That(r.Resolve("Direct3D11"), Is.Null);
        }
    }
}
