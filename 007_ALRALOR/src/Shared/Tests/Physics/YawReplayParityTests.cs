using System;
using NUnit.Framework;
using ALRALOR.Shared.Physics;

namespace ALRALOR.Shared.Tests.Physics
{
    using Math = System.Math;
    /// <summary>
    /// ADR-0012 W7.4: реплей курса.
    /// Доказывается ФАКТОМ: клиентская траектория ψ_нос/ω/turn_dir эквивалентна серверной
    /// (после якоря дальше — совпадение в пределах 1e-6), потому что реплей — тот же движок integrator,
    /// ни одного второго закона.
    /// Сторона разворота решается из аргументов управления и состояния-якоря из снапшота.
    /// </summary>
    [TestFixture]
    public class YawReplayParityTests
    {
        /// <summary>
        /// Fixed tick of 1/30 s shared by server and client replay; parity only holds when both
        /// step with the same Dt.
        /// </summary>
        private const float Dt = 1f / 30f;
        private const float Deg2Rad = (float)(Math.PI / 180.0);
        /// <summary>
        /// Passed to every Step call as is; it must match on both sides or the replayed trajectory
        /// diverges from the trace.
        /// </summary>
        private const float CPrime = 5000f;

        /// <summary>Профиль «Стриж»: J=I, ω_max=48°/s.</summary>
        private static ShipParams Strizh() => new ShipParams
        {
            MassKg = 50000f, InertiaKgm2 = 3.270833e6f, YawTorqueInertiaKgm2 = 3.270833e6f,
            ThrustForwardN = 0f, ThrustReverseN = 0f, ThrustLateralN = 0f,
            YawAccelRadPerSec2 = 48f * Deg2Rad, YawOmegaMaxRadPerSec = 48f * Deg2Rad,
            YawStopTimeS = 1f, YawCourseEpsRad = 0.5f * Deg2Rad, YawAntipodeEpsRad = 1f * Deg2Rad
        };

        private static ShipControl Heading(float psiTargetRad) => new ShipControl
        { YawKind = YawCommandKind.HeadingTarget, YawHeadingRad = psiTargetRad };

        // один тик ИГРОВОГО движка (сервер и клиент — оба он, ADR-0009)
        private static void Tick(ref ShipKinematicState s, in ShipControl c, in ShipParams p)
            => ShipIntegrator.Step(ref s, c, p, CPrime, Dt);

        [Test]
        public void ReplayFromSnapshotAnchor_ReproducesServerTrajectory_TickByTick()
        {
            // КЛЮЧЕВОЙ тест ADR-0012: 90 тиков контрола цели π,
            // потом цель −π/2. Клиент стартует со снапшота-якоря тика 60 —
            // и весь хвост 60..149 ДОЛЖЕН совпасть с сервером в пределах 1e-6.
            // Любой второй закон по дороге рвёт равенство на тике первого расхождения.
            var p = Strizh();
            var server = new ShipKinematicState();
            // One entry per tick index, so trace[t] is the server state after tick t.
            var trace = new System.Collections.Generic.List<(float rot, float omega, int dir)>();
            for (int t = 0; t < 150; t++)
            {
                // Target switches from π to −π/2 at tick 90, inside the replayed tail, so the
                // comparison also covers a mid-replay retarget.
                var u = t < 90 ? Heading(MathF.PI) : Heading(-MathF.PI / 2);
                Tick(ref server, in u, in p);
                trace.Add((server.Rotation, server.AngularVelocity, server.TurnDir));
            }

            // клиент: стартовал в сеансе по снапшоту-якорю = состояние сервера на тике 59,
            // дальше только реплей курса.
            // ОДИН клиент идёт дальше и сверяется на каждом тике (60..149):
            var driver = new ShipKinematicState();
            // Reaches the anchor with the same 60 ticks and controls the server ran, so driver
            // equals the server state after tick 59.
            for (int t = 0; t < 60; t++) { var c = Heading(MathF.PI); Tick(ref driver, in c, in p); }
            // The state is passed by ref and copied by assignment, so client continues from the
            // anchor without altering driver.
            var client = driver;
            for (int t = 60; t < 150; t++)
            {
                // Must use the same control schedule as the server loop; any other command at a
                // given tick breaks equality at that tick.
                var u = t < 90 ? Heading(MathF.PI) : Heading(-MathF.PI / 2);
                Tick(ref client, in u, in p);
                var (rot, omega, dir) = trace[t];
                Assert.That(client.Rotation, Is.EqualTo(rot).Within(1e-6f), $"ψ разошёлся на тике {t}");
                Assert.That(client.AngularVelocity, Is.EqualTo(omega).Within(1e-6f), $"ω разошлась на тике {t}");
                Assert.That(client.TurnDir, Is.EqualTo(dir), $"turn_dir разошёлся на тике {t}");
            }
        }

        [Test]
        public void FreshRetarget_FlipsTurnDirSameTick_WithoutNewSnapshot()
        {
            // Свежий переброс цели: якорь = предыдущий тик (turn_dir=−1), команда прыгнула
            // на цель в положительной стороне — клиент обязан пересчитать сторону ТЕМ ЖЕ тиком,
            // без нового снапшота.
            var p = Strizh();
            // All other fields start at zero, so only the stored side says −1 while the target
            // lies on the positive side.
            var client = new ShipKinematicState { TurnDir = -1 }; // якорь предыдущего тика
            // 1.7453293 rad is about 100°, well away from the antipode, so the side choice is not
            // borderline.
            var u = Heading(1.7453293f); // свежая цель ≈ +100°
            Tick(ref client, in u, in p);
            Assert.That(client.TurnDir, Is.EqualTo(1), "Сторона свежего броска обязана пересчитаться ЛОКАЛЬНО тем же тиком (кольцевое правило) — запаздывание на RTT = признак реализации «только принимаю бит».");
            Assert.That(client.AngularVelocity, Is.GreaterThan(0f), "И момент пошёл в новую сторону.");
        }

        [Test]
        public void ServerBrakesOnItsOwnOmega_ClientDesyncDoesNotShiftServerTrajectory()
        {
            // Отдельный клиентский объект со своей начальной ω: серверная траектория
            // от него не зависит.
            var p = Strizh();
            var u = Heading(MathF.PI / 2);
            // Two identical server states under the same control must end bit-equal, so the check
            // uses exact equality without a tolerance.
            var serverA = new ShipKinematicState { };
            var serverB = new ShipKinematicState { };
            // Angular velocity is given through angular momentum; 0.4·J yields ω = 0.4 rad/s for
            // this profile.
            var client = new ShipKinematicState { AngularMomentum = 0.4f * p.InertiaKgm2 }; // ω иная
            for (int t = 0; t < 120; t++) { Tick(ref serverA, in u, in p); Tick(ref serverB, in u, in p); Tick(ref client, in u, in p); }

            // серверная траектория не зависит от ω клиента
            Assert.That(serverB.Rotation, Is.EqualTo(serverA.Rotation), "Серверная траектория (в т.ч. момент торможения ∝ ω²) не зависит от клиентской ω.");
        }

        /// <summary>
        /// Кольцевой страддл у антипода: сервер на первом тике пересчитывает turn_dir в +1,
        /// клиент с чуть иным курсом удерживает −1 — расходятся. После прихода снапшота-якоря
        /// клиент берёт состояние сервера и дальше идёт с ним тик в тик.
        /// </summary>
        [Test]
        public void RingBoundaryStraddle_ResolvedByNextSnapshotAnchor_NotAccumulating()
        {
            var p = Strizh();
            float antipode = p.YawAntipodeEpsRad;
            // Target sits 0.0005 rad inside the antipode band edge (π − 1° − 0.0005), so a 0.001
            // rad heading difference lands the two states on opposite sides of the ring rule.
            float target = MathF.PI - antipode - 0.0005f;

            var server = new ShipKinematicState { TurnDir = -1 };
            // Heading offset by −0.001 rad is the only difference from the server state.
            var client = new ShipKinematicState { TurnDir = -1, Rotation = -0.001f };
            var u = Heading(target);
            Tick(ref server, in u, in p);
            u = Heading(target);
            Tick(ref client, in u, in p);
            // Pins the divergence first; without it, the later parity loop would pass even if no
            // straddle ever occurred.
            Assert.That(server.TurnDir, Is.EqualTo(1), "guard: сервер в кольце пересчитал сторону");
            Assert.That(client.TurnDir, Is.EqualTo(-1), "guard: клиент в заморозке удержал сторону");

            // снапшот-якорь: клиент принимает состояние сервера
            client = server;
            for (int t = 0; t < 150; t++)
            {
                u = Heading(target);
                Tick(ref server, in u, in p);
                u = Heading(target);
                Tick(ref client, in u, in p);
                Assert.That(client.Rotation, Is.EqualTo(server.Rotation).Within(1e-6f),
                    $"Расхождение накапливается после якоря (тик {t}) — снапшот не снял страддл.");
                Assert.That(client.TurnDir, Is.EqualTo(server.TurnDir),
                    $"Сторона разошлась после якоря (тик {t}).");
            }
            // 0.5 rad confirms the nose actually turned toward the server's side over the 150
            // ticks, not only that the two states agree.
            Assert.That(server.Rotation, Is.GreaterThan(0.5f), "Нос обязан идти в серверную сторону (+), а не в обратную на весь разворот.");
        }

        [Test]
        public void StepDrivesHeading_ToTarget_ClosedLoopConverges()
        {
            // C17 (WORKLOG-3): Step — ЗАМКНУТЫЙ контур (ψ_нос — его собственный выход),
            // закон YawControlLaw ведёт 60° к цели И гасит там ω — именно так Step используется в
            // игре. Проверяется фактическое достижение цели и остановка носа.
            var p = Strizh();
            var s = new ShipKinematicState();
            // 120 ticks is 4 s of game time, enough to reach 60° and bring ω to rest.
            for (int t = 0; t < 120; t++) { var u = Heading(MathF.PI / 3); Tick(ref s, in u, in p); }
            // Tolerance is the profile's own course epsilon of 0.5°, not an arbitrary bound.
            Assert.That(MathF.Abs(MathF.PI / 3 - s.Rotation), Is.LessThanOrEqualTo(p.YawCourseEpsRad),
                "Нос обязан припарковаться у цели: Step передаёт закону СВОЙ ψ_нос, а не заглушку.");
            Assert.That(MathF.Abs(s.AngularVelocity), Is.LessThanOrEqualTo(1e-3f), "ω погашена терминалом.");
        }

        /// <summary>
        /// Zero normalizes to +1, and any magnitude collapses to its sign.
        /// </summary>
        [TestCase(0, 1)]
        [TestCase(5, 1)]
        [TestCase(-3, -1)]
        [TestCase(1, 1)]
        [TestCase(-1, -1)]
        public void NormalizeTurnDir_CanonMatchesSnapshotSemantics(int raw, int expected)
            => Assert.That(YawControlLaw.NormalizeTurnDir(raw), Is.EqualTo(expected));
        [Test]
        public void ReplayTorqueBranch_FromAnchor_MatchesServer()
        {
            // torque-ветвь: клиент от якоря ДОЛЖЕН совпасть с сервером тик-в-тик.
            var p = Strizh();
            // Direct torque-fraction command at 0.7, with no heading target, so the turn-side
            // logic is bypassed in this branch.
            var u = new ShipControl { YawKind = YawCommandKind.TorqueFraction, YawInput = 0.7f };
            var server = new ShipKinematicState();
            var trace = new System.Collections.Generic.List<float>();
            for (int t = 0; t < 90; t++) { Tick(ref server, in u, in p); trace.Add(server.Rotation); }

            var drive = new ShipKinematicState();
            // Anchor taken after 45 ticks, halfway through the 90-tick server trace.
            for (int t = 0; t < 45; t++) Tick(ref drive, in u, in p);
            // копия якоря; дальше каждый тик клиента сверяется с трассой серверных углов.
            var client = drive;
            for (int t = 45; t < 90; t++)
            {
                Tick(ref client, in u, in p);
                Assert.That(client.Rotation, Is.EqualTo(trace[t]).Within(1e-6f), $"тик {t}");
            }
        }
    }
}
