using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.Physics;

/// <summary>
/// Числовые границы предиката прохода линии створа. Инварианты U2.Design.md §13.3: знак глубины
/// по фазе круга относительно линии перехода, последовательность заход→полное за, true ровно один раз;
/// тыл и полупересечение — не проход; возврат круга целиком перед линию снова взводит фазу;
/// пересечение мимо просвета не считается проходом.
/// </summary>
[TestFixture]
public class GateTransitPredicateTests
{
    private const float Tol = 1e-4f;

    /// <summary>
    /// The gate sits far from the origin so that float rounding at large coordinates is exercised
    /// too.
    /// </summary>
    private static readonly Vector2 Gate = new(9012f, 87537f);

    // Просвет штатного калибра S.
    private static readonly float Gap = GateGeometry.GapWidth_m(GateCaliber.S);

    private const float RotDeg = 270f;
    /// <summary>
    /// All depths below are read against R=8: depth −16 puts the rear edge 8 m past the line, and
    /// depth −4 leaves half the circle still in front.
    /// </summary>
    private const float R = 8f;

    /// <summary>
    /// Positive depth means in front of the line along the front normal; lateral is the offset
    /// along the line from the gate centre.
    /// </summary>
    private static Vector2 AtDepth(float depth, float lateral = 0f) =>
        Gate + GateGeometry.FrontNormal(RotDeg) * depth + GateGeometry.LineDirection(RotDeg) * lateral;

    private static GateTransitStep Step(GateTransitPhase phase, Vector2 center) =>
        GateTransitPredicate.Step(phase, Gate, RotDeg, Gap, center, R);

    // ── Штатное направление и знаковая глубина ────────────────────────────────────

    /// <summary>На 270° нормаль фронта n=(0,−1), направление линии t=(1,0).</summary>
    [Test]
    public void FrontNormal_MathConvention_270DegPointsMinusY()
    {
        Vector2 n = GateGeometry.FrontNormal(RotDeg);
        Assert.That(n.X, Is.EqualTo(0f).Within(Tol));
        Assert.That(n.Y, Is.EqualTo(-1f).Within(Tol));
        Vector2 t = GateGeometry.LineDirection(RotDeg);
        Assert.That(t.X, Is.EqualTo(1f).Within(Tol));
        Assert.That(t.Y, Is.EqualTo(0f).Within(Tol));
    }

    // ── Фаза круга: front → behind проходит; полупересечение не взводит ──────────

    /// <summary>Полный спавн впереди линии перехода: фаза front.</summary>
    [Test]
    public void FullyInFront_ArmsPhase()
    {
        var step = Step(GateTransitPhase.Idle, AtDepth(+50f));
        Assert.That(step.Phase, Is.EqualTo(GateTransitPhase.Armed));
        Assert.That(step.Passed, Is.False, "взвод фазы — ещё не проход");
    }

    /// <summary>Полный заход за линию перехода регистрирует проход; после него фаза гаснет.</summary>
    [Test]
    public void ArmedThenFullyBehindWithinGap_RegistersPass()
    {
        var armed = Step(GateTransitPhase.Idle, AtDepth(+50f));
        // At depth −16 with R=8 the whole circle is behind the line, so the armed phase turns into
        // a pass.
        var step = Step(armed.Phase, AtDepth(-16f)); // задняя кромка за линией перехода
        Assert.That(step.Passed, Is.True, "задняя кромка за линией перехода → проход");
        Assert.That(step.Phase, Is.EqualTo(GateTransitPhase.Idle), "после прохода фаза гаснет");
    }

    /// <summary>Частичный заход в створ: центр за линией, задняя кромка ещё нет — прохода нет, фаза front цела.</summary>
    [Test]
    public void PartialEntry_NoseInGap_RearNotThrough_NoPass()
    {
        var armed = Step(GateTransitPhase.Idle, AtDepth(+50f));
        var step = Step(armed.Phase, AtDepth(-4f)); // передняя вгрызлась в плоскость створа, корма ещё снаружи
        Assert.That(step.Passed, Is.False, "частичный заход миграции не даёт");
        // Partial entry keeps Armed rather than resetting, so a later full crossing still counts.
        Assert.That(step.Phase, Is.EqualTo(GateTransitPhase.Armed), "фаза захода сохраняется в створе");
    }

    /// <summary>Тыл: первый контакт сзади линии фазу не взводит; пересечение не даёт прохода, возврат вперёд взводит.</summary>
    [Test]
    public void RearApproach_NeverArms_NoPassOnReturnToFront()
    {
        // A first sample from behind the line leaves the phase Idle; only a circle fully in front
        // arms it.
        var firstTick = Step(GateTransitPhase.Idle, AtDepth(-50f));
        Assert.That(firstTick.Phase, Is.EqualTo(GateTransitPhase.Idle), "тыл фазу не взводит");
        var crossing = Step(firstTick.Phase, AtDepth(-4f));
        Assert.That(crossing.Passed, Is.False);
        Assert.That(crossing.Phase, Is.EqualTo(GateTransitPhase.Idle));
        var returnToFront = Step(crossing.Phase, AtDepth(+50f));
        // Coming back to the front from behind re-arms the phase but never counts as a pass.
        Assert.That(returnToFront.Passed, Is.False, "тыловой сквозной пролёт — проход без передачи");
        Assert.That(returnToFront.Phase, Is.EqualTo(GateTransitPhase.Armed));
    }

    /// <summary>Нос в створе, корма не вернулась в front: проход брать не на чем.</summary>
    [Test]
    public void RearPoke_ThenRetreatBehind_NoPass()
    {
        var poke = Step(GateTransitPhase.Idle, AtDepth(-4f));
        var retreat = Step(poke.Phase, AtDepth(-24f));
        Assert.That(retreat.Passed, Is.False, "заход не был «снаружи-внутрь» — прохода нет");
    }

    /// <summary>Линия перехода — отрезок: пересечение мимо щели прохода не даёт.</summary>
    [Test]
    public void CrossingOutsideGap_NoPass_AndDisarms()
    {
        var armed = Step(GateTransitPhase.Idle, AtDepth(+50f));
        // Lateral = Gap puts the centre at the column, outside the half-gap; the crossing still
        // clears Armed, so a later in-gap crossing needs a fresh approach from the front.
        var step = Step(armed.Phase, AtDepth(-16f, lateral: Gap)); // пересечение на столбе
        Assert.That(step.Passed, Is.False, "линия перехода — отрезок, не бесконечная плоскость");
        Assert.That(step.Phase, Is.EqualTo(GateTransitPhase.Idle), "за плоскостью фаза гаснет");
    }

    /// <summary>Круг должен полностью поместиться в просвете: касание внутреннего края допустимо
    /// (<=), минимальный выход за линию просвета уже не регистрирует проход.</summary>
    [Test]
    public void LateralEdge_CircleMustFitWithinGap()
    {
        // S: Gap=339, радиус круга 8.
        Assert.That(Step(GateTransitPhase.Armed, AtDepth(-16f, Gap * 0.5f - R - 0.1f)).Passed, Is.True);
        // The limit is lateral + R ≤ Gap/2; with Gap=339 and R=8 that is 161.5, and 0.1 m beyond
        // it fails.
        Assert.That(Step(GateTransitPhase.Armed, AtDepth(-16f, Gap * 0.5f - R + 0.1f)).Passed, Is.False);
    }

    /// <summary>За один тик круг может уйти с front сразу на behind;
    /// фаза прошлого сэмпла всё равно взведена — проход регистрируется на текущем тике.</summary>
    [Test]
    public void FastCrossing_OneTickFromFrontToBehind_Passes()
    {
        var front = Step(GateTransitPhase.Idle, AtDepth(+99f));
        // The check uses only the phase from the previous sample, so a jump from +99 to −99 in one
        // tick is not missed.
        var step = Step(front.Phase, AtDepth(-99f)); // весь круг сразу за линией
        Assert.That(step.Passed, Is.True, "свип за один тик регистрируется по фазе прошлого сэмпла");
    }

    [Test]
    public void AcceptedDieselPony_ExactLateralLimitPassesSmallGate()
    {
        float radius = ALRALOR.Shared.Tests.Helpers.ShipCatalogTestData.CanonStrizh().Geometry.CollisionRadius_m;
        Vector2 gate = Vector2.Zero;
        float exactLateral = (Gap * 0.5f) - radius;

        // At rotation 0° the depth lies along X: x=+radius puts the circle just fully in front,
        // x=−radius just fully behind, both at the touching limit.
        var step = GateTransitPredicate.Step(
                        GateTransitPredicate.Step(GateTransitPhase.Idle, gate, 0f, Gap, new(radius, exactLateral), radius).Phase,
                        gate, 0f, Gap, new(-radius, exactLateral), radius);

        Assert.That(step.Passed, Is.True,
            "Круг Pony, касающийся края чистого створа изнутри, обязан помещаться по условию <=.");
    }

    [Test]
    public void AcceptedDieselPony_OneCentimeterBeyondLateralLimitDoesNotPassSmallGate()
    {
        float radius = ALRALOR.Shared.Tests.Helpers.ShipCatalogTestData.CanonStrizh().Geometry.CollisionRadius_m;
        Vector2 gate = Vector2.Zero;
        // 0.01 m past the exact lateral limit must already fail, so the comparison has no
        // tolerance beyond ≤.
        float exactLateral = (Gap * 0.5f) - radius + 0.01f;

        var step = GateTransitPredicate.Step(
                        GateTransitPredicate.Step(GateTransitPhase.Idle, gate, 0f, Gap, new(radius, exactLateral), radius).Phase,
                        gate, 0f, Gap, new(-radius, exactLateral), radius);

        Assert.That(step.Passed, Is.False,
            "Даже минимальный выход круга Pony за чистый створ не должен регистрировать проход.");
    }
}
