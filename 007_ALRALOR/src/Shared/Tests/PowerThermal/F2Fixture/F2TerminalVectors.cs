/*
 * Turns a flight-law test case into a flat, bit-exact list of named fields, runs it, and compares
 * outputs field by field. EncodeInput flattens an Input through reflection-based Encode, and
 * DecodeInput rebuilds it with Decode. Run passes the Input through FlightAssistLaw.Apply and then
 * ShipIntegrator.ResolveEffort. Compare matches a stored output against a fresh one by field name.
 * Floats travel as their 32-bit integer pattern, so a round trip restores the exact value,
 * including the sign of zero, while TerminalBinds is a separate predicate over the same Input.
 */
using System.Globalization;
using System.Reflection;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;

namespace ALRALOR.Shared.Tests.PowerThermal.F2Fixture;

/// <summary>
/// Набор векторов закона полёта: ряды входов и выходов, записанные побитово
/// (float — <c>BitConverter.SingleToInt32Bits</c>, bool — 1/0, прочие поля, включая enum, — <c>long</c>).
/// </summary>
[Serializable]
public sealed class F1TerminalVectors
{
    public string source = null!;
    public string sourceSha = null!;
    public string runtime = null!;
    public F1TerminalRow[] rows = null!;
}

[Serializable]
public sealed class F1TerminalRow
{
    public string id = null!;
    public string hull = null!;
    public bool brake;
    public F1TerminalField[] input = null!;
    public F1TerminalField[] output = null!;
}

[Serializable]
public sealed class F1TerminalField
{
    public string name = null!;
    /// <summary>
    /// Decimal text of an integer: the Int32 bit pattern for a float, "1" or "0" for a bool, and
    /// the Int64 value for every other field.
    /// </summary>
    public string bits = null!;
}

/// <summary>Закон рядом: выход и терминальное условие гейта ∂a/∂v.</summary>
public static class F1TerminalLaw
{
    public const float Dt = 1f / 30f;

    /// <summary>Выход рядом: тяга и поперечное сопло команды и эффорт <c>ShipIntegrator.ResolveEffort</c>.</summary>
    public static F1TerminalField[] Run(Input x)
    {
        // Assist is forced on here, and only Thrust and StrafeX of the resulting command are used
        // below.
        LinearControl command = FlightAssistLaw.Apply(in x.Raw, x.Velocity, x.Rotation, in x.Params, in x.Assist,
            Dt, faEnabled: true);
        // The integrated control takes Thrust and StrafeX from the assisted command but StrafeY
        // and all yaw fields unchanged from the raw input; ControlLost is pinned to false so the
        // effort reflects the assisted command.
        var applied = new ShipControl
        {
            Thrust = command.Thrust,
            StrafeX = command.StrafeX,
            StrafeY = x.Raw.StrafeY,
            YawKind = x.Raw.YawKind,
            YawInput = x.Raw.YawInput,
            YawHeadingRad = x.Raw.YawHeadingRad,
            ControlLost = false,
        };
        ResolvedShipEffort effort = ShipIntegrator.ResolveEffort(in x.Kinematics, in applied, in x.Params, Dt);
        var rows = new List<F1TerminalField>
        {
            new() { name = "command.Thrust", bits = Bits(command.Thrust) },
            new() { name = "command.StrafeX", bits = Bits(command.StrafeX) },
        };
        rows.AddRange(Encode("effort", effort));
        return rows.ToArray();
    }

    /// <summary>
    /// Терминальное условие гейта ∂a/∂v: вращения нет, поперечная скорость ненулевая и гасится за один шаг
    /// в пределах допустимого ускорения (при торможении — ускорения поперечной тяги).
    /// </summary>
    public static bool TerminalBinds(Input x, bool brake)
    {
        // Example: |vy| = 0.01 m/s needs r = 0.01 × 30 = 0.3 m/s² to cancel in one step; with 1000
        // N lateral thrust on 500 kg, thrustA = 2, so outside braking the limit is the smallest of
        // 2, the comfortable damping acceleration and the crew g-limit times 9.81.
        float v = MathF.Abs(x.Velocity.Y);
        float r = v / MathF.Max(1e-4f, Dt);
        float thrustA = x.Params.ThrustLateralN / MathF.Max(1e-4f, x.Params.MassKg);
        float comfort = x.Assist.CrewGLimitLinearG * 9.81f;
        float limit = brake ? thrustA : MathF.Min(MathF.Min(thrustA, x.Assist.ComfortableLateralDampingAccelMps2), comfort);
        // Rotation must be exactly zero, and the speed must exceed 1e-4, so a vanishing lateral
        // velocity never counts as binding.
        return x.Rotation == 0f && v > 1e-4f && r < limit;
    }

    /// <summary>
    /// Invariant-culture integer text keeps signed zeros apart: 0f gives "0", while -0f gives
    /// "-2147483648".
    /// </summary>
    public static string Bits(float v) => BitConverter.SingleToInt32Bits(v).ToString(CultureInfo.InvariantCulture);

    /// <summary>Разворачивает публичные поля объекта в поля вектора (обход — по имени).</summary>
    public static IEnumerable<F1TerminalField> Encode(string prefix, object value)
    {
        // Fields are sorted by ordinal name so the encoded list comes out in a deterministic
        // order.
        foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                     .OrderBy(f => f.Name, StringComparer.Ordinal))
        {
            object v = field.GetValue(value)!;
            string name = prefix + "." + field.Name;
            if (v is Vector2 vec)
            {
                yield return new F1TerminalField { name = name + ".X", bits = Bits(vec.X) };
                yield return new F1TerminalField { name = name + ".Y", bits = Bits(vec.Y) };
                continue;
            }
            if (v is float f)
            {
                yield return new F1TerminalField { name = name, bits = Bits(f) };
                continue;
            }
            if (v is bool b)
            {
                yield return new F1TerminalField { name = name, bits = b ? "1" : "0" };
                continue;
            }
            // Enums and integer fields land here and are stored through Convert.ToInt64; a type
            // that is not IConvertible throws.
            yield return new F1TerminalField { name = name, bits = Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) };
        }
    }

    /// <summary>Обратное <see cref="Encode"/>: по префиксу собирает структуру из полей вектора.</summary>
    public static T Decode<T>(F1TerminalField[] fields, string prefix) where T : struct
    {
        // The struct is boxed once, and every SetValue writes into that box; setting fields on the
        // unboxed value would change a temporary copy and be lost.
        var instance = new T();
        object boxed = instance;
        // Duplicate names throw here; a name missing from the fields throws KeyNotFoundException
        // on lookup below.
        Dictionary<string, string> map = fields.ToDictionary(f => f.name, f => f.bits, StringComparer.Ordinal);
        foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            string name = prefix + "." + field.Name;
            if (field.FieldType == typeof(Vector2))
            {
                field.SetValue(boxed, new Vector2(F(map[name + ".X"]), F(map[name + ".Y"])));
            }
            else if (field.FieldType == typeof(float))
            {
                field.SetValue(boxed, F(map[name]));
            }
            else if (field.FieldType == typeof(bool))
            {
                // Only the exact text "1" reads as true.
                field.SetValue(boxed, map[name] == "1");
            }
            else if (field.FieldType.IsEnum)
            {
                field.SetValue(boxed, Enum.ToObject(field.FieldType, long.Parse(map[name], CultureInfo.InvariantCulture)));
            }
            else
            {
                // Other numeric fields are parsed as long and converted to their own type; a value
                // outside that type's range throws.
                field.SetValue(boxed, Convert.ChangeType(long.Parse(map[name], CultureInfo.InvariantCulture), field.FieldType,
                    CultureInfo.InvariantCulture));
            }
        }
        return (T)boxed;
    }

    private static float F(string bits) => BitConverter.Int32BitsToSingle(int.Parse(bits, CultureInfo.InvariantCulture));

    /// <summary>
    /// Velocity and Rotation sit outside the four structs, so they are written as loose entries
    /// with fixed names that DecodeInput reads back.
    /// </summary>
    public static F1TerminalField[] EncodeInput(Input x)
    {
        return Encode("raw", x.Raw).Concat(Encode("params", x.Params)).Concat(Encode("assist", x.Assist))
            .Concat(Encode("kin", x.Kinematics))
            .Concat(new[]
            {
                new F1TerminalField { name = "velocity.X", bits = Bits(x.Velocity.X) },
                new F1TerminalField { name = "velocity.Y", bits = Bits(x.Velocity.Y) },
                new F1TerminalField { name = "rotation", bits = Bits(x.Rotation) },
            }).ToArray();
    }

    public static Input DecodeInput(F1TerminalField[] fields)
    {
        var map = fields.ToDictionary(f => f.name, f => f.bits, StringComparer.Ordinal);
        return new Input
        {
            Raw = Decode<ShipControl>(fields, "raw"),
            Params = Decode<ShipParams>(fields, "params"),
            Assist = Decode<FlightAssistParams>(fields, "assist"),
            Kinematics = Decode<ShipKinematicState>(fields, "kin"),
            Velocity = new Vector2(F(map["velocity.X"]), F(map["velocity.Y"])),
            Rotation = F(map["rotation"]),
        };
    }

    /// <summary>
    /// Сравнивает ожидаемый и полученный выход рядом побитово; пусто — бит-в-бит.
    /// Возвращает описание расхождений.
    /// </summary>
    public static List<string> Compare(F1TerminalField[] expected, F1TerminalField[] actual)
    {
        var e = expected.ToDictionary(f => f.name, f => f.bits, StringComparer.Ordinal);
        var a = actual.ToDictionary(f => f.name, f => f.bits, StringComparer.Ordinal);
        var diff = new List<string>();
        foreach (string key in e.Keys.Union(a.Keys).OrderBy(x => x, StringComparer.Ordinal))
        {
            e.TryGetValue(key, out string? x);
            a.TryGetValue(key, out string? y);
            // A name missing on either side counts as a difference and is shown with a dash, e.g.
            // "command.Thrust: 0 → —".
            if (x is null || y is null || x != y)
            {
                diff.Add($"{key}: {x ?? "—"} → {y ?? "—"}");
            }
        }
        return diff;
    }

    /// <summary>Табличный вход гейта ∂a/∂v.</summary>
    public sealed class Input
    {
        /// <summary>
        /// Velocity and Rotation are stored apart from Kinematics: Run gives them to the assist law
        /// and Kinematics to ResolveEffort, so a case may set them independently.
        /// </summary>
        public ShipControl Raw;
        public Vector2 Velocity;
        public float Rotation;
        public ShipParams Params;
        public FlightAssistParams Assist;
        public ShipKinematicState Kinematics;
    }
}
