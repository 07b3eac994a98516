/*
 * Two NUnit tests guard the flight-assist golden master: one checks that the matrix and the
 * expected data have the same number of entries, and the other runs every matrix case and compares
 * Thrust and Strafe_X bit for bit with the stored values. Mismatches are collected across all
 * cases and reported together, each formatted by Describe.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using NUnit.Framework;

namespace ALRALOR.Shared.Tests.Physics;

[TestFixture]
public class FlightAssistGoldenMasterTests
{
    /// <summary>Число кейсов матрицы совпадает с числом записей эталона.</summary>
    [Test]
    public void Matrix_And_Golden_Have_Same_Cardinality()
    {
        // Catches expected entries that no matrix case uses, which the name lookup in the other
        // test would not notice.
        Assert.That(FlightAssistGoldenData.Cases.Length, Is.EqualTo(FlightAssistGoldenMaster.BuildMatrix().Count),
            "число кейсов матрицы и эталона разошлось — перегенерировать эталон осознанным решением.");
    }

    /// <summary>Каждый кейс матрицы побитово (SingleToInt32Bits) воспроизводит
    /// финальный controlState эталона.</summary>
    [Test]
    public void GoldenMaster_Reproduces_BitExact()
    {
        // Keyed by name; if a name appears twice in the data, the later entry wins.
        var golden = new Dictionary<string, FlightAssistGoldenMaster.GoldenExpected>();
        foreach (var g in FlightAssistGoldenData.Cases)
            golden[g.Name] = g;

        var mismatches = new List<string>();
        foreach (var c in FlightAssistGoldenMaster.BuildMatrix())
        {
            // Throws on the first case with no stored entry, which ends the run before later cases
            // are compared.
            Assert.That(golden.ContainsKey(c.Name), Is.True,
                $"эталон не содержит кейс '{c.Name}'");
            var expected = golden[c.Name];
            var (thrust, strafeX) = FlightAssistGoldenMaster.Run(c);
            int tBits = BitConverter.SingleToInt32Bits(thrust);
            int sBits = BitConverter.SingleToInt32Bits(strafeX);
            // Compares integer bit patterns rather than floats, so -0 differs from +0 and NaN
            // results compare by their bits.
            if (tBits != expected.ThrustBits || sBits != expected.StrafeBits)
                mismatches.Add($"{c.Name}: thrust {Describe(thrust, tBits, expected.ThrustBits)}, " +
                    $"strafeX {Describe(strafeX, sBits, expected.StrafeBits)}");
        }

        Assert.That(mismatches, Is.Empty,
            "GOLDEN-MASTER регресс — извлечённый FA-закон разошёлся с эталоном боевой системы:\n" +
            string.Join("\n", mismatches));
    }

    private static string Describe(float actual, int actualBits, int expectedBits)
    {
        // Returns "ok" for a matching field, so each reported line shows which of the two fields
        // diverged; the R format prints floats so they round-trip.
        if (actualBits == expectedBits)
            return "ok";
        return $"got {actual:R} (bits {actualBits}) != expected {BitConverter.Int32BitsToSingle(expectedBits):R} " +
               $"(bits {expectedBits})";
    }
}
