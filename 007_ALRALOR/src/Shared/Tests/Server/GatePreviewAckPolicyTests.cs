using NUnit.Framework;
using System.IO;
using ALRALOR.Server.Network;

namespace ALRALOR.Shared.Tests.Server
{
    [TestFixture]
    public class GatePreviewAckPolicyTests
    {
        /// <summary>
        /// This name must match the deployment file and the startup code exactly; the last two
        /// tests check both.
        /// </summary>
        private const string EnvName = "U2_GATE_READINESS_REQUIRE_CLIENT_ACK";

        /// <summary>
        /// The suffix after the patch number is ignored, so "10.200.3000-x-y" reads as (10, 200,
        /// 3000).
        /// </summary>
        [TestCase("0.27.3-unity-mvp0", 0, 27, 3)]
        [TestCase("0.27.2-unity-mvp0", 0, 27, 2)]
        [TestCase("0.28.0", 0, 28, 0)]
        [TestCase("1.0.0", 1, 0, 0)]
        [TestCase("10.200.3000-x-y", 10, 200, 3000)]
        public void TryParseClientVersion_ReadableForms(string raw, int major, int minor, int patch)
        {
            Assert.That(GatePreviewAckPolicy.TryParseClientVersion(raw, out var version), Is.True);
            Assert.That(version, Is.EqualTo((major, minor, patch)));
        }

        /// <summary>
        /// Parsing is strict: exactly three dot-separated non-negative integers, with an optional
        /// suffix only after a hyphen following the patch part; signs, surrounding whitespace,
        /// empty parts and values too large for an int are rejected.
        /// </summary>
        [TestCase(null)]
        [TestCase("")]
        [TestCase("0.27")]
        [TestCase("0.27.3.1")]
        [TestCase("abc")]
        [TestCase("0.27.x-unity")]
        [TestCase("-unity")]
        [TestCase("0..3")]
        [TestCase("0.27.-3")]
        [TestCase("+0.27.3")]
        [TestCase(" 0.27.3")]
        [TestCase("0.27.3 ")]
        [TestCase("99999999999.0.0")]
        public void TryParseClientVersion_UnreadableForms(string raw)
        {
            Assert.That(GatePreviewAckPolicy.TryParseClientVersion(raw, out _), Is.False,
                $"«{raw ?? "(null)"}» — нечитаема");
        }

        /// <summary>
        /// The threshold is 0.27.3 compared part by part, so 0.27.10 is newer than 0.27.3, and any
        /// unreadable version never requires confirmation.
        /// </summary>
        [TestCase("0.27.2-unity-mvp0", false)]
        [TestCase("0.27.3-unity-mvp0", true)]
        [TestCase("0.27.10", true)]
        [TestCase("0.28.0", true)]
        [TestCase("1.0.0", true)]
        [TestCase("0.26.99", false)]
        [TestCase("", false)]
        [TestCase("0.27", false)]
        [TestCase("abc", false)]
        [TestCase("0.27.x-unity", false)]
        public void IsAckRequired_SwitchOn_ByVersion(string version, bool expected)
        {
            Assert.That(GatePreviewAckPolicy.IsAckRequired(true, version), Is.EqualTo(expected));
        }

        /// <summary>
        /// Выключенный переключатель сохраняет прежнее поведение независимо от версии: откат одним флагом.
        /// </summary>
        [TestCase("0.27.3-unity-mvp0")]
        [TestCase("0.28.0")]
        [TestCase("0.27.2-unity-mvp0")]
        [TestCase("abc")]
        public void IsAckRequired_SwitchOff_NeverRequires(string version)
        {
            Assert.That(GatePreviewAckPolicy.IsAckRequired(false, version), Is.False);
        }

        [Test]
        public void IsAckRequired_NullVersion_IsUnreadable()
        {
            // A null version is treated like any other unreadable string, not as an error.
            Assert.That(GatePreviewAckPolicy.IsAckRequired(true, null), Is.False);
        }

        /// <summary>
        /// Выключатель обязан доходить до контейнера сервера своим именем: файл
        /// docker-compose.prod.yml передаёт окружение построчно, и переменная, не вписанная в
        /// <c>server.environment</c>, до процесса не доходит — переключатель остался бы по умолчанию,
        /// и откат на таймер не сработал бы.
        /// </summary>
        [Category("LeftOut")]
        [Test]
        public void GateAckSwitch_IsPassedThroughInProdCompose()
        {
            var compose = File.ReadAllText(Path.Combine(GateSourceReader.RepoRoot(), "docker-compose.prod.yml"));

            // The expected line is the compose interpolation "NAME: ${NAME-}", which passes the
            // host value through and yields an empty string when it is unset, so the server still
            // receives the variable under the same name.
            Assert.That(compose, Does.Contain($"{EnvName}: ${{{EnvName}-}}"),
                $"переменная {EnvName} не проброшена в server.environment файла docker-compose.prod.yml:"
                + " без строки значение из ~/u2/.env в контейнер не попадает, откат на таймер не работает");
        }

        /// <summary>
        /// Имя выключателя в файле точки входа и в файле окружения выкатки обязано совпадать дословно:
        /// иначе выключатель читается из имени, которого выкатка не задаёт, и откат одним флагом
        /// тихо не срабатывает.
        /// </summary>
        [Category("LeftOut")]
        [Test]
        public void GateAckSwitch_NameInProgram_MatchesComposeName()
        {
            var program = GateSourceReader.ReadRepoFile(new[] { "src", "server", "Program.cs" });

            // Only the call text is matched, so this passes if the literal name appears as the
            // first argument of ResolveSwitchDefaultOn anywhere in Program.cs; it does not check
            // how the value is used afterwards.
            Assert.That(program, Does.Contain($"ResolveSwitchDefaultOn(\"{EnvName}\""),
                "точка входа обязана читать выключатель тройной разборкой с дефолтом «включено»");
        }
    }
}
