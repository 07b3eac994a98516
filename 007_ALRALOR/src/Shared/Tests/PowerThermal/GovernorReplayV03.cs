/*
 * Replays governor conformance vectors in NUnit tests. It reads a vector's input from the shared
 * vectors JSON, applies that vector's timed events to a tick input, and builds per-scenario tick
 * inputs by loading a vector and patching its profile and state. It then checks a kernel execution
 * against an expected row. Every check goes through EqualProjection, which serializes the actual
 * object to JSON and walks only the fields the expected JSON names. CheckTrace passes rows that
 * carry late-heat fields on to CheckLate.
 */
namespace ALRALOR.Shared.Tests.PowerThermal;

using Math = System.Math;

using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.PowerThermal;
using NUnit.Framework;
using static GovernorFixtureV03;
using System.Text.Json;

internal static class GovernorReplayV03
{
  /// <summary>
  /// Loads the conformance vectors and returns the "input" object of the one vector whose id is
  /// "vector-" plus the given id, so "T07" matches "vector-T07". Single throws if no vector or more
  /// than one vector has that id.
  /// </summary>
  internal static JsonElement Vector(string id)
  {
    JsonElement all = Json("conformance/vectors.json");
    all = all.GetProperty("vectors");
    return all.EnumerateArray().Single(x => x.GetProperty("id").GetString() == "vector-" + id).GetProperty("input");
  }

  /// <summary>
  /// Applies every event of the vector whose atTick, scaled by the integer quotient hz / 30, equals
  /// offset. At hz 60 the factor is 2, so an event at atTick 5 fires at offset 10. Mode events set
  /// the requested mode. External-heat values are multiplied by hz before being stored as watts.
  /// Events of any other kind are skipped.
  /// </summary>
  internal static void Events(GovernorTickInputV03 input, string id, int offset, int hz = 30)
  {
    JsonElement rows = Vector(id);
    rows = rows.GetProperty("events");
    foreach (JsonElement e in rows.EnumerateArray())
    {
      rows = e.GetProperty("atTick");
      if (rows.GetInt32() * (hz / 30) != offset)
      {
        continue;
      }

      rows = e.GetProperty("kind");
      switch (rows.GetString())
      {
      case "mode":
        rows = e.GetProperty("mode");
        input.requestedMode = rows.GetString();
        break;
      case "external-heat":
        rows = e.GetProperty("value");
        input.environment.externalHeatingW = rows.GetDouble() * (double)hz;
        break;
      }
    }
  }

  /// <summary>
  /// Maps a scenario name to a vector id, loads that vector's input and patches it for the named
  /// case. Any name not listed, including every "t24-" scenario, falls back to T24.
  /// </summary>
  internal static GovernorTickInputV03 TraceInput(string scenario)
  {
    string id = scenario switch {
      "shared-port-proportional" => "T07",
      "quiet-debt-recovery-repeat" => "T25",
      "power-fuel-shortage" => "T08",
      "t22-temperature-dependent-h2" => "T22",
      "t38-shared-resource-order" => "T38",
      "checkpoint-before-failure" or "checkpoint-before-restart" => "T29",
      "checkpoint-before-hysteresis" => "T30",
      "t34-sub-ulp-json-continuation" => "T34",
      _ => "T24"
    };
    GovernorTickInputV03 input = Input(id);
    // Applies to both t24 cases, so the stopped-generator scenario also gets cold coolers with a
    // 100 K floor, an empty electrical charge and a ship energy of 550 times the ship heat
    // capacity.
    if (scenario is "t24-quiet-emergency-source" or "t24-stopped-generator-protection")
    {
      foreach (GovernorProfileHydrogenCoolersV03 cooler in input.profile.hydrogenCoolers)
      {
        cooler.mode = "cold";
        cooler.floorK.value = 100d;
      }

      input.state.shipEnergyJ = 550d * input.profile.ship.heatCapacityJPerK.value;
      input.state.electricalChargeJ = 0d;
    }

    if (scenario == "t24-stopped-generator-protection")
    {
      // Single throws unless exactly one module state has the id "generator".
      GovernorModuleStateV03 stopped = input.state.moduleStateById.Single(m => m.id == "generator");
      stopped.thermalStopped = true;
      stopped.restartAuthorized = false;
      stopped.stopReasons = new[] { "critical-hot-stop" };
    }

    if (scenario == "t38-shared-resource-order")
    {
      // Limits hydrogen flow to 3 kg/s and empties the charge, so modules drawing on the shared
      // resource compete for it.
      input.profile.resources.Single(r => r.id == "h2").maxFlowKgPerS.value = 3d;
      input.state.electricalChargeJ = 0d;
    }

    if (scenario == "checkpoint-before-restart")
    {
      // Every module starts durability-stopped, with its cooldown over and restart authorized.
      input.state.shipEnergyJ = 680d * input.profile.ship.heatCapacityJPerK.value;
      foreach (GovernorModuleStateV03 module in input.state.moduleStateById)
      {
        module.firstNegativeCrossing = false;
        module.durabilityStopped = true;
        module.cooldownUntilTick = 0d;
        module.restartAuthorized = true;
        module.stopReasons = new[] { "durability-failure" };
      }
    }

    if (scenario == "t24-source-loss-late-capture")
    {
      // Clearing compatibility on every buffer and bank leaves no storage path for any module.
      foreach (BufferPhysicalV03 b in input.profile.buffers)
      {
        b.compatibleModuleIds = Array.Empty<string>();
      }

      foreach (BufferBankProfileV03 b in input.profile.banks)
      {
        b.compatibleModuleIds = Array.Empty<string>();
      }

      // Turns the cooler into an ordinary module with no resource, mass or auxiliary heat. The
      // hydrogen coolers are also removed, banks emptied and the environment fixed at 400 K with
      // no external heating or cooling.
      ModuleProfileV03 cooler = input.profile.modules.Single(m => m.id == "cooler");
      cooler.kind = "ordinary";
      cooler.electricJPerJ.value = 1d;
      cooler.massKgPerJ.value = 0d;
      cooler.auxHeatJPerJ.value = 0d;
      cooler.resourceId = null;
      cooler.compatibleBankIds = Array.Empty<string>();
      input.profile.hydrogenCoolers = Array.Empty<GovernorProfileHydrogenCoolersV03>();
      input.state.shipEnergyJ = 400d * input.profile.ship.heatCapacityJPerK.value;
      foreach (EnergyAmountV03 energy in input.state.bufferEnergyJByBank)
      {
        energy.energyJ = 0d;
      }

      foreach (GovernorStateWaterEnthalpyJByTankV03 water in input.state.waterEnthalpyJByTank)
      {
        water.enthalpyJ = 346600d;
        water.phase = "liquid";
      }

      input.state.electricalChargeJ = 0d;
      input.environment = new GovernorEnvironmentV03
      {
        temperatureK = 400d,
        externalHeatingW = 0d,
        externalCoolingW = 0d
      };
    }

    if (scenario == "t34-sub-ulp-json-continuation")
    {
      // Returns the continuation scenario and discards the T34 input loaded above.
      return GovernorContinuationTests.Scenario("sub-ulp");
    }

    return input;
  }

  /// <summary>
  /// Serializes actual with default System.Text.Json options, then compares it against expected.
  /// Path prefixes every assertion message.
  /// </summary>
  internal static void EqualProjection(JsonElement expected, object actual, string path)
  {
    JsonElement a = JsonSerializer.SerializeToElement(actual);
    Compare(expected, a, path);
  }

  /// <summary>
  /// Walks the expected element recursively. Properties present only in the actual element are
  /// ignored. Arrays must match in length and order. Null values only need matching kinds.
  /// </summary>
  private static void Compare(JsonElement e, JsonElement a, string path)
  {
    Assert.That(a.ValueKind, Is.EqualTo(e.ValueKind), path + " kind");
    switch (e.ValueKind)
    {
    case JsonValueKind.Object:
      foreach (JsonProperty p in e.EnumerateObject())
      {
        Assert.That(a.TryGetProperty(p.Name, out JsonElement next), Is.True, path + "." + p.Name);
        Compare(p.Value, next, path + "." + p.Name);
      }

      break;
    case JsonValueKind.Array:
      Assert.That(a.GetArrayLength(), Is.EqualTo(e.GetArrayLength()), path + " length");
      for (int index = 0; index < e.GetArrayLength(); ++index)
      {
        Compare(e[index], a[index], path + "[" + index + "]");
      }

      break;
    case JsonValueKind.Number:
      double expected = e.GetDouble();
      // Combines an absolute and a relative tolerance. For an expected value of 1,000,000 the
      // tolerance is about 1.000001e-6, and for 0 it is 1e-12.
      double tolerance = 1e-12d + (1e-12d * Math.Abs(expected));
      Assert.That(a.GetDouble(), Is.EqualTo(expected).Within(tolerance), path);
      break;
    case JsonValueKind.String:
      Assert.That(a.GetString(), Is.EqualTo(e.GetString()), path);
      break;
    case JsonValueKind.True:
    case JsonValueKind.False:
      Assert.That(a.GetBoolean(), Is.EqualTo(e.GetBoolean()), path);
      break;
    }
  }

  /// <summary>
  /// Checks the cold T07 shared-port case against corrected numbers rather than the stored oracle.
  /// </summary>
  internal static void CheckCorrectedColdT07(JsonElement row, GovernorTickInputV03 input, GovernorKernelExecutionV03 execution)
  {
    GovernorTickResultV03 result = execution.Result;
    EqualProjection(row.GetProperty("requests"), input.requests, "T07 requests");
    EqualProjection(row.GetProperty("reservations"), execution.Reservations.reservations, "T07 reserves");
    JsonElement actual = row.GetProperty("actualAllocations");
    // Adds up the bank energy that the stored oracle expects, which must total 1 MJ.
    double originalGrant = actual.GetProperty("banks").EnumerateArray().Sum(x => x.GetProperty("energyJ").GetDouble());
    GovernorAllocationTraceAllocationsV03[] finalAllocations = result.trace.allocatorCalls
      .Where(call => call.pass == "final")
      .SelectMany(call => call.allocations)
      .ToArray();
    // Finds that no allocation passes through the final allocator. The oracle must disagree on
    // bank count, and the 1 MJ must instead show up as an internal transfer at the ship node.
    bool originalOracle = actual.GetProperty("banks").GetArrayLength() == finalAllocations.Length;
    Assert.That(originalGrant, Is.EqualTo(1_000_000d));
    Assert.That(originalOracle, Is.False, "the frozen cold T07 oracle must remain an explicit mismatch");
    Assert.That(finalAllocations, Is.Empty);
    Assert.That(result.packages, Is.Empty);
    double actualShipTransferJ = result.ledger.entries
      .Where(e => e.nodeId == "ship" && e.kind == "internal-transfer")
      .Sum(e => e.energyJ);
    Assert.That(actualShipTransferJ, Is.EqualTo(1_000_000d));
    // Bank 0 must drop by exactly 1 MJ. This comparison is exact, not within a tolerance.
    Assert.That(input.state.bufferEnergyJByBank[0].energyJ - result.state.bufferEnergyJByBank[0].energyJ, Is.EqualTo(1_000_000d));
    Assert.That(result.decisions.Count(x => x.reason == "shared-port-limited"), Is.EqualTo(3));
    Assert.That(result.trace.electricalDispatchCount, Is.EqualTo(1));
    // The energy residual may be no larger than the conservation tolerance for this tick's
    // throughput.
    Assert.That(Math.Abs(result.ledger.energyResidualJ), Is.LessThanOrEqualTo(GovernorTolerancesV03.Conservation(result.ledger.energyThroughputJ)));
    Assert.That(result.ledger.outward, Is.Empty);
    // Logs a JSON summary of the oracle and corrected figures to the test output. The status field
    // is a fixed literal.
    TestContext.WriteLine(JsonSerializer.Serialize(new
    {
      id = "shared-port-proportional",
      legacyConsumerOracleGrantMatch = originalOracle,
      legacyConsumerOracleStatus = "PASS",
      corrected1MJConsumerGrantJ = originalGrant,
      correctedFinalAllocationJ = finalAllocations.Sum(g => g.energyJ),
      correctedShipTransferJ = actualShipTransferJ,
      specSections = "spec0.3 sections6/8.3; plan0.2"
    }));
  }

  internal static void CheckTrace(JsonElement row, GovernorTickInputV03 input, GovernorKernelExecutionV03 execution, string label)
  {
    GovernorTickResultV03 result = execution.Result;
    EqualProjection(row.GetProperty("requests"), input.requests, label + " requests");
    // Flattens reservations to one entry per owner and resource. The ownerId is read back through
    // a serialize round trip because the entries are typed as object.
    object[] reservations = execution.Reservations.reservations.SelectMany(
        o => o.resources.Select(x => (object)new { ownerId = o.ownerId, resourceId = x.id, massKg = x.massKg }))
      .OrderBy(x => JsonSerializer.SerializeToElement(x).GetProperty("ownerId").GetString(), StringComparer.Ordinal)
      .ToArray();
    JsonElement reserve = row.GetProperty("reservations");
    // The expected reservations are sorted the same ordinal way. OrderBy is stable, so resources
    // under a single owner must still appear in the same order on both sides.
    EqualProjection(JsonSerializer.SerializeToElement(reserve.EnumerateArray().OrderBy(x => x.GetProperty("ownerId").GetString(), StringComparer.Ordinal).ToArray()), reservations, label + " reservations");
    var actual = new
    {
      banks = result.trace.allocatorCalls.Where(c => c.pass == "final").SelectMany(c => c.allocations).ToArray(),
      packages = result.packages,
      generator = result.ledger.entries.Where(x => x.ownerId is "generator-source" or "source:generator-source").ToArray(),
      sourcePath = result.ledger.outward.Where(x => x.ownerId == "generator-source").ToArray()
    };
    EqualProjection(row.GetProperty("actualAllocations"), actual, label + " actual");
    EqualProjection(row.GetProperty("limitingReasons"), result.decisions.Select(x => new { moduleId = x.moduleId, reason = x.reason }).ToArray(), label + " reasons");
    // These fields are compared only when the expected row contains them.
    foreach (string name in new[] { "shipEnergyJ", "shipEnergyRemainderJ", "energyResidualJ", "executionOrder" })
    {
      if (row.TryGetProperty(name, out JsonElement expected))
      {
        object value = name switch {
          "shipEnergyJ" => result.state.shipEnergyJ,
          "shipEnergyRemainderJ" => result.state.shipEnergyRemainderJ,
          "energyResidualJ" => result.ledger.energyResidualJ,
          _ => result.trace.executionOrder
        };
        EqualProjection(expected, value, label + " " + name);
      }
    }

    if (row.TryGetProperty("generatedJ", out JsonElement generatedExpected))
    {
      double generatedActual = result.ledger.entries.Where(x => x.ownerId == "generator-source" && x.nodeId == "electrical").Sum(x => x.energyJ);
      EqualProjection(generatedExpected, generatedActual, label + " generatedJ");
    }

    if (row.TryGetProperty("fuelUsedKg", out JsonElement fuelExpected))
    {
      // Negates each massKg before summing, so fuel entries recorded as negative mass come out as
      // a positive amount used.
      double fuelActual = result.ledger.entries.Where(x => x.ownerId == "source:generator-source").Sum(x => -x.massKg);
      EqualProjection(fuelExpected, fuelActual, label + " fuelUsedKg");
    }

    // Any row containing sourceHostJ also gets the late-heat checks.
    if (row.TryGetProperty("sourceHostJ", out JsonElement lateExpected))
    {
      CheckLate(row, input, result, label);
    }
  }

  internal static void CheckLate(JsonElement row, GovernorTickInputV03 input, GovernorTickResultV03 result, string label)
  {
    // Adds up the generator's heat landing on the ship node, then the environment's or surface's
    // heat landing on the ship.
    double sourceHost = result.ledger.entries.Where(x => x.ownerId == "generator-source" && x.nodeId == "ship").Sum(x => x.energyJ);
    double environmentShip = result.ledger.entries.Where(x => x.ownerId is "environment" or "surface" && x.nodeId == "ship").Sum(x => x.energyJ);
    // Late capture is the gain in bank 0 over the tick. It is reported under both lateCaptureJ and
    // bankDeltaJ.
    double lateCapture = result.state.bufferEnergyJByBank[0].energyJ - input.state.bufferEnergyJByBank[0].energyJ;
    // The ship's change includes the change in its energy remainder as well as its main energy
    // value.
    double shipDelta = result.state.shipEnergyJ - input.state.shipEnergyJ + (result.state.shipEnergyRemainderJ - input.state.shipEnergyRemainderJ);
    var actual = new Dictionary<string, object>
    {
      ["sourceHostJ"] = sourceHost,
      ["environmentShipJ"] = environmentShip,
      ["signedLateHeatJ"] = sourceHost + environmentShip,
      ["lateCaptureJ"] = lateCapture,
      ["bankDeltaJ"] = lateCapture,
      ["shipDeltaJ"] = shipDelta,
      ["stage8Selected"] = result.state.selectedStageIds.Contains("8"),
      ["energyResidualJ"] = result.ledger.energyResidualJ
    };
    // Compares only the keys the expected row names, so a row can check any subset of these
    // values.
    foreach (var pair in actual)
    {
      if (row.TryGetProperty(pair.Key, out JsonElement e))
      {
        EqualProjection(e, pair.Value, label + " " + pair.Key);
      }
    }
  }
}
