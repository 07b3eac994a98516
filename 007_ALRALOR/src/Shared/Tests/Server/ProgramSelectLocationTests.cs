using System;
using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Server.Config;

namespace ALRALOR.Shared.Tests.Server
{
    /// <summary>
    /// Удалённые селекторы локации (`--mvp0`, `--sector=…`, `--sector-file`) ОБЯЗАНЫ валить старт
    /// с понятной подсказкой на manifest-модель, а не выбирать мир тихо.
    /// </summary>
    [TestFixture]
    [NonParallelizable]
    public sealed class ProgramSelectLocationTests
    {
        [TestCase("--mvp0")]
        [TestCase("--sector=mvp0")]
        [TestCase("--sector-file=configs/sectors/perekrestok.json")]
        [TestCase("--sector-file")]
        public void RemovedWorldSelectorsFailWithMigrationAdvice(string option)
        {
            // Each removed selector is passed as the only argument, so the failure cannot come
            // from some other option.
            var root = WorldContentRoot.FromEnvironment();
            var ex = Assert.Throws<ArgumentException>(
                () => BootModeResolver.Resolve(new[] { option }, root));
            // For "key=value" options only the part before '=' is expected in the message, so
            // "--sector=mvp0" is matched by "--sector".
            Assert.That(ex!.Message, Does.Contain(option.Split('=')[0])
                .And.Contain("U2_CONTENT_ROOT"));
        }

        /// <summary>
        /// Старый `U2_LOCATION` больше не выбирает мир: его наличие обязано валить старт
        /// понятной подсказкой на manifest-модель.
        /// </summary>
        [Test]
        public void RemovedLocationEnvironmentVariableFails()
        {
            // The process-wide variable is saved and restored in finally, so a failed assertion
            // cannot leak "perekrestok" into later tests.
            var saved = Environment.GetEnvironmentVariable("U2_LOCATION");
            try
            {
                Environment.SetEnvironmentVariable("U2_LOCATION", "perekrestok");
                var ex = Assert.Throws<ArgumentException>(
                    () => BootModeResolver.Resolve(Array.Empty<string>(), WorldContentRoot.FromEnvironment()));
                Assert.That(ex!.Message, Does.Contain("U2_LOCATION")
                    .And.Contain("U2_CONTENT_ROOT"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("U2_LOCATION", saved);
            }
        }
    }
}
