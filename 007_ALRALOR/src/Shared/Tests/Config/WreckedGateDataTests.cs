using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;

namespace ALRALOR.Shared.Tests.Config
{
    /// <summary>
    /// Контент глубоких выходов new-mirror — РАЗРУШЕНЫ (ADR-0076 поправка). По решению
    /// оператора 2026-08-27 (GD-документ &quot;Разрушенные ворота — единый визуал&quot;, §5) глубокий исход
    /// каждого из трёх new-mirror Ворот — `wrecked`, НЕ `locked`: балка разрушена навсегда; на объекте
    /// остались туша и алая вывеска «РАЗРУШЕНО», поверх которой начинается читаемый пульс destroyed.
    ///
    /// Пин СТАТИЧЕСКИХ ДАННЫХ (не рантайм-пакетов — их форма пинится по `subscribedGateIds` в server-repo
    /// AuthorityPolicyTests; deep exit и так не в подписке, потому что неconnectable):
    ///   - `DestinationSectorIdOrNull == 0` во всех трёх — сосед отсутствует; более того,
    ///     wrecked-ворота не проецируют `portalReferences` и не перезаписывают стабильную связь;
    ///   - `IsActive == false` — инвариант сервера operational ⟺ isActive;
    ///   - статус на ДВУХ осях: `Condition == wrecked` (юнити балку уже рисует) И английский
    ///     `SignTextByLocale["en"] == "DESTROYED"` (канонический ключ; ru/zh — содержательный
    ///     локализованный эквивалент).
    ///
    /// Fail-fast №2: каждый кейс сначала грузит SectorConfigLoader.LoadFromFile для кладки и берёт
    /// конкретный JumpPointData по jumpPointId, с явным сообщением об отсутствии. Пути — через
    /// SectorTestPaths и AppContext.BaseDirectory, без хардкода.
    /// </summary>
    [TestFixture]
    public class WreckedGateDataTests
    {
        private const string PerekrestokFileName = "perekrestok.json";

        /// <summary>
        /// Only the perekrestok name is special-cased. Every other file name is resolved under the
        /// test output directory, so those files must be copied to the build output.
        /// </summary>
        private static string SectorJsonPath(string fileName)
        {
            // Без хардкода: perekrestok читается по SectorTestPaths.CommittedPerekrestokJson
            // (COMMITTED src/shared/configs/sectors/); new-mirror — из тестовой кладки configs/sectors.
            return fileName == PerekrestokFileName
                ? SectorTestPaths.CommittedPerekrestokJson
                : Path.Combine(AppContext.BaseDirectory, "configs", "sectors", fileName);
        }

        private static JumpPointData LoadJumpPoint(string fileName, int jumpPointId)
        {
            string path = SectorJsonPath(fileName);
            Assert.That(File.Exists(path), Is.True,
                $"{fileName} не найден: {path} (проверь glob configs/** в csproj).");

            LocationConfig config = SectorConfigLoader.LoadFromFile(path);
            // Asserted before the dereference so a missing sector section reports the file name
            // instead of throwing a NullReferenceException.
            Assert.That(config.Sector, Is.Not.Null,
                $"{fileName}: секция sector обязана быть заполнена.");

            // Single throws if jump point id is absent or duplicated. That is a failure, though
            // without the explicit message the asserts above provide.
            return config.Sector!.JumpPoints.Single(j => j.JumpPointId == jumpPointId);
        }

        [TestCase("severny.json", GateCaliber.L, TestName = "DeepExit_Severny")]
        [TestCase("tianya.json", GateCaliber.L, TestName = "DeepExit_Tianya")]
        [TestCase("bridgeport.json", GateCaliber.XL, TestName = "DeepExit_Bridgeport")]
        public void DeepExit_IsWreckedWithoutNeighbor(string fileName, GateCaliber expectedCaliber)
        {
            JumpPointData jp = LoadJumpPoint(fileName, jumpPointId: 2);

            // wrecked — НЕ locked (решение оператора 2026-08-27; пред-ревизионный тест проверял
            // status "locked": здесь этот выбор ИСПРАВЛЕН контентом, не состарившимся кейсом).
            Assert.That(jp.Condition, Is.EqualTo(GateCondition.wrecked),
                $"{fileName} jp2: глубокий выход — РАЗРУШЕН (не locked): решение оператора 2026-08-27, " +
                "GD-документ §5. locked означал бы «постройка цела, доступа нет».");

            Assert.That(jp.IsActive, Is.False,
                $"{fileName} jp2: инвариант сервера operational ⟺ isActive.");

            // 0 is the value that means "no neighbour"; a real neighbour would be a nonzero sector
            // id.
            Assert.That(jp.DestinationSectorIdOrNull, Is.EqualTo(0),
                $"{fileName} jp2: смоделированного соседа НЕТ (0 = unmapped) — именно это гасит " +
                "оранжевый пульс и оставляет кольцо полностью тёмным.");

            // Размер — содержательная БАЛКА, ратифицирована оператором 2026-08-27
            // (предпочтительный вариант WGD: L / L / XL). Это ПИН ДАННЫХ конфига, а НЕ утверждение
            // о видимом размере кольца: клиент вид Ворот по калибру не масштабирует.
            Assert.That(jp.Caliber, Is.EqualTo(expectedCaliber),
                $"{fileName} jp2: калибр глубокого выхода ратифицирован оператором 2026-08-27. " +
                "Это пин ДАННЫХ конфига, а НЕ утверждение о видимом размере кольца: клиент вид Ворот по калибру не масштабирует.");
        }

        [TestCase("severny.json", TestName = "DestroyedLabel_Severny")]
        [TestCase("tianya.json", TestName = "DestroyedLabel_Tianya")]
        [TestCase("bridgeport.json", TestName = "DestroyedLabel_Bridgeport")]
        public void DeepExit_EnglishLabel_IsDestroyed(string fileName)
        {
            JumpPointData jp = LoadJumpPoint(fileName, jumpPointId: 2);

            // Checked before indexing. Without this, a missing key would throw
            // KeyNotFoundException and the message naming the locale would be lost.
            Assert.That(jp.SignTextByLocale.ContainsKey("en"), Is.True,
                $"{fileName} jp2: локаль en обязана присутствовать.");
            Assert.That(jp.SignTextByLocale["en"], Is.EqualTo("DESTROYED"),
                $"{fileName} jp2: единый английский описательный статус глубокого выхода (GD-документ §5).");

            // Родная локаль не заменяется английским статусом: мигрировать интерфейс на английский —
            // отдельная задача, конкретный выигравший язык которой заранее неизвестен.
            foreach (string locale in new[] { "ru", "zh" })
            {
                Assert.That(jp.SignTextByLocale.ContainsKey(locale), Is.True,
                    $"{fileName} jp2: локаль {locale} обязана присутствовать.");
                // Is.Not.Empty rejects "", but a null value would fail with a less specific
                // message.
                Assert.That(jp.SignTextByLocale[locale], Is.Not.Empty,
                    $"{fileName} jp2: локаль {locale} не должна быть пустой.");
                // Guards against the English status being copied into every locale, which would
                // satisfy the presence checks above.
                Assert.That(jp.SignTextByLocale[locale], Is.Not.EqualTo("DESTROYED"),
                    $"{fileName} jp2: родная локаль {locale} не заменяется английским статусом (английский интерфейс — отдельная задача U2-pja2t.21).");
            }
        }

        [TestCase("severny.json", TestName = "NativeLabelSaysWrecked_Severny")]
        [TestCase("tianya.json", TestName = "NativeLabelSaysWrecked_Tianya")]
        [TestCase("bridgeport.json", TestName = "NativeLabelSaysWrecked_Bridgeport")]
        public void DeepExit_NativeLabels_SayWrecked_NotLocked(string fileName)
        {
            JumpPointData jp = LoadJumpPoint(fileName, jumpPointId: 2);

            // Гейт применимости ассерта «говорит о разрушении»: если глубокого выхода в данных
            // нет или он не wrecked, ассерт про нативную вывеску осмысленен только при выполнении
            // обоих условий.
            Assert.That(jp.Condition, Is.EqualTo(GateCondition.wrecked),
                $"{fileName} jp2: пред-ассерт — кейс осмыслен только для РАЗРУШЕННЫХ Ворот.");

            // Indexed without a ContainsKey check. A missing ru or zh key throws here, and
            // DeepExit_EnglishLabel_IsDestroyed is the test that reports it clearly.
            string ru = jp.SignTextByLocale["ru"];
            string zh = jp.SignTextByLocale["zh"];

            // ru: говорит о разрушении и НЕ говорит ОТМЕНЁННОЕ состояние locked ("закрыт…").
            Assert.That(ru.ToLowerInvariant(), Does.Contain("разруш"),
                $"{fileName} jp2 (ru): вывеска глубокого выхода говорит о РАЗРУШЕНИИ " +
                $"постройки, а не о закрытом проходе. Сейчас: «{ru}».");
            Assert.That(ru.ToLowerInvariant(), Does.Not.Contain("закрыт"),
                $"{fileName} jp2 (ru): «закрыты» — ярлык ОТМЕНЁННОГО состояния locked " +
                $"(решение оператора 2026-08-27). Сейчас: «{ru}».");

            // zh: несёт разрушение (损毁) и НЕ говорит «已关闭» (ярлык отменённого locked).
            Assert.That(zh, Does.Contain("损毁"),
                $"{fileName} jp2 (zh): вывеска несёт «损毁» (разрушено). Сейчас: «{zh}».");
            // Checks for the shorter 关闭 rather than the full 已关闭, so any phrasing that includes
            // "closed" is rejected.
            Assert.That(zh, Does.Not.Contain("关闭"),
                $"{fileName} jp2 (zh): «已关闭» (закрыто) — ярлык отменённого locked. " +
                $"Сейчас: «{zh}».");
        }

        [TestCase(2, 3, TestName = "Restorable_CrossroadsToTianya")]   // jp2 = Ворота → Тянья
        [TestCase(3, 4, TestName = "Restorable_CrossroadsToBridgeport")]  // jp3 = Ворота → Бриджпорт
        public void CrossroadsRestorableGate_HasMappedNeighbor(int jumpPointId, int expectedDestinationSectorId)
        {
            // Перекрёсток (perekrestok) — СЛЕВА: это контроль сравнения, а не инверсия. У него два
            // восстановимых Gate-входа (jp2 → 3, jp3 → 4), и оба уже смоделированы. Поэтому при
            // переводе Ворот new-mirror в `wrecked` у оранжевого пульса есть непустой
            // `DestinationSectorIdOrNull` (нужен для opacity=0). ТОЧНЫЙ pin значения цели движению не
            // дают: клиент читает составное условие из `portalReferences[]`, а не из статического
            // `DestinationSectorIdOrNull`.
            JumpPointData jp = LoadJumpPoint(PerekrestokFileName, jumpPointId);

            Assert.That(jp.DestinationSectorIdOrNull, Is.EqualTo(expectedDestinationSectorId),
                $"perekrestok jp{jumpPointId}: сосед смоделирован — предпосылка оранжевого " +
                "пульса при переводе Ворот в wrecked (U2-pja2t.9).");
            // Both restorable perekrestok entries are pinned to caliber M, whatever their
            // destination.
            Assert.That(jp.Caliber, Is.EqualTo(GateCaliber.M), $"perekrestok jp{jumpPointId}: калибр M (GD-документ §5).");
        }
    }
}
