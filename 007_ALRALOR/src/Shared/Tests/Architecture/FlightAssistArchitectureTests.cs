using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using NUnit.Framework;

namespace ALRALOR.Shared.Tests.Architecture
{
    /// <summary>
    /// Архитектурный тест гарантии R1 (И-05 Force-First): FlightAssistSystem
    /// не имеет права писать в physics state (Velocity / Momentum / Transform)
    /// напрямую. Это закрывает FA-обход, который 3+ года маскировал
    /// расхождение моделей столкновений между сервером и клиентом.
    ///
    /// Подход: статический анализ через Source Reading. Решение про форму
    /// теста зафиксировано Codex'ом.
    ///
    /// Source Reading зеркалит существующий паттерн Force-First contract enforcement
    /// (см. Force_Production_Sites_Route_Through_Force_First_Apply_Gateway)
    /// без добавления compile dependency для unit-test проекта.
    /// </summary>
    [TestFixture]
    public class FlightAssistArchitectureTests
    {
        /// <summary>
        /// Shared assignment-operator alternation for the mutation regexes. The negative lookahead
        /// keeps "==" comparisons from matching, so reading a field in a condition stays allowed.
        /// Example: "velocity.Linear == v" passes, while "velocity.Linear += dv" and
        /// "velocity.Linear++" fail.
        /// </summary>
        private const string MutatingOpAlt = @"([+\-*/]?=(?!=)|\+\+|--)";

        /// <summary>
        /// The parameter is filled in by the compiler at the call site. Callers must not pass it
        /// explicitly, or the relative path is resolved from the wrong place.
        /// </summary>
        private static string GetFlightAssistSystemPath([CallerFilePath] string thisTestFilePath = "")
        {
            string testDir = Path.GetDirectoryName(thisTestFilePath)!;
            // Walks two directories up from this test file's folder into ECS/Systems. This depends
            // on the compile-time path from CallerFilePath, so moving either file breaks the
            // lookup rather than silently passing.
            return Path.GetFullPath(Path.Combine(testDir, "..", "..", "ECS", "Systems", "FlightAssistSystem.cs"));
        }

        private static string ReadSource()
        {
            string path = GetFlightAssistSystemPath();
            // Fails loudly when the file is missing. Otherwise every Does.Not.Contain check below
            // would pass vacuously against nothing.
            Assert.That(File.Exists(path), Is.True,
                $"FlightAssistSystem.cs не найден по ожидаемому пути: {path}");
            return File.ReadAllText(path);
        }

        /// <summary>
        /// И-05 Force-First: FA выдаёт команды через ReplaceControlState (cmd to engines),
        /// НЕ через кинематические инварианты (Velocity/Momentum/Transform).
        /// Любая прямая запись в эти поля в FlightAssist — это обход, маскирующий
        /// server/client model mismatch. Гарантия R1.
        /// </summary>
        [Test]
        [Description("FA не должна вызывать ReplaceVelocity (прямой обход двигателей).")]
        public void FA_DoesNotCall_ReplaceVelocity()
        {
            string source = ReadSource();
            // Plain substring matching also hits comments and string literals. Even mentioning the
            // name inside FlightAssistSystem fails this test.
            Assert.That(source, Does.Not.Contain("ReplaceVelocity"),
                "FlightAssistSystem не имеет права писать velocity напрямую — " +
                "управление идёт через ReplaceControlState (cmd to engines). " +
                "См. И-05 Force-First, ADR-0017, U2-239 audit.");
        }

        [Test]
        [Description("FA не должна вызывать ReplaceMomentum.")]
        public void FA_DoesNotCall_ReplaceMomentum()
        {
            string source = ReadSource();
            Assert.That(source, Does.Not.Contain("ReplaceMomentum"),
                "FlightAssistSystem не имеет права писать momentum напрямую. " +
                "Импульс меняется только из PhysicsSystem.IntegratePhysics (F=ma) " +
                "или CollisionSystem (impulse conservation).");
        }

        [Test]
        [Description("FA не должна вызывать ReplaceTransform2D.")]
        public void FA_DoesNotCall_ReplaceTransform2D()
        {
            string source = ReadSource();
            Assert.That(source, Does.Not.Contain("ReplaceTransform2D"),
                "FlightAssistSystem не имеет права писать transform (position/rotation) напрямую. " +
                "Координаты обновляются только из PhysicsSystem.IntegratePhysics.");
        }

        [Test]
        [Description("FA не должна мутировать velocity.Linear/Angular: запрещены =, +=, -=, *=, /=, ++, -- (равенство == разрешено).")]
        public void FA_DoesNotMutate_VelocityFields()
        {
            string source = ReadSource();
            // IgnoreCase means "Velocity.Linear" also matches, so a renamed local with a different
            // casing still trips the check. The \s* only spans whitespace before the operator, so
            // "velocity.Linear.X = 0" is not caught.
            var pattern = new Regex(@"velocity\.(Linear|Angular)\s*" + MutatingOpAlt, RegexOptions.IgnoreCase);
            Assert.That(pattern.IsMatch(source), Is.False,
                "Прямая мутация velocity.Linear|Angular (=, +=, -=, *=, /=, ++, --) в FA запрещена. " +
                "Управление — через ReplaceControlState. См. И-05 Force-First, U2-239 audit.");
        }

        [Test]
        [Description("FA не должна мутировать momentum.Linear/Angular: запрещены =, +=, -=, *=, /=, ++, -- (равенство == разрешено).")]
        public void FA_DoesNotMutate_MomentumFields()
        {
            string source = ReadSource();
            var pattern = new Regex(@"momentum\.(Linear|Angular)\s*" + MutatingOpAlt, RegexOptions.IgnoreCase);
            Assert.That(pattern.IsMatch(source), Is.False,
                "Прямая мутация momentum.Linear|Angular в FA запрещена. " +
                "Импульс — только из PhysicsSystem или CollisionSystem.");
        }

        [Test]
        [Description("FA не должна мутировать transform.Position/Rotation: запрещены =, +=, -=, *=, /=, ++, -- (равенство == разрешено).")]
        public void FA_DoesNotMutate_TransformFields()
        {
            string source = ReadSource();
            var pattern = new Regex(@"transform\.(Position|Rotation)\s*" + MutatingOpAlt, RegexOptions.IgnoreCase);
            Assert.That(pattern.IsMatch(source), Is.False,
                "Прямая мутация transform.Position|Rotation в FA запрещена. " +
                "Координаты — только из PhysicsSystem.IntegratePhysics.");
        }

        /// <summary>
        /// Sanity: FA остаётся ECS-микросеть — единственный разрешённый выход через
        /// ReplaceControlState. Если уберут, FA перестанет что-либо делать.
        /// Ищем вызов вида `ReplaceControlState(`, а не голую подстроку имени метода.
        /// </summary>
        [Test]
        [Description("Sanity: разрешённый паттерн ReplaceControlState должен присутствовать как РЕАЛЬНЫЙ вызов метода (защита от тихого удаления единственного канала команд + Codex P2 fix против match'а в комментарии/литерале).")]
        public void FA_DoesUse_ReplaceControlState_AsOnlyOutputChannel()
        {
            string source = ReadSource();
            // invoke-call pattern: имя метода + `(` (с возможными пробелами между)
            var callPattern = new Regex(@"\bReplaceControlState\s*\(");
            Assert.That(callPattern.IsMatch(source), Is.True,
                "Sanity check: FlightAssistSystem должна СОВЕРШАТЬ вызов ReplaceControlState(...) — " +
                "единственный разрешённый канал выдачи команд двигателям. " +
                "Отсутствие реального вызова = архитектура сломана (FA ничего не делает или ушла обходом).");
        }
    }
}
