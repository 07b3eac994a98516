using NUnit.Framework;using System;using System.IO;using System.Linq;

namespace ALRALOR.Shared.Tests.PowerThermal;

/// <summary>Outer C# contract test. It verifies the release package is discoverable and that the closed structural schema exists.</summary>
public class GovernorContractTests
{
    /// <summary>
    /// Both the schema type and the fixture intake file must be present for this test to pass.
    /// </summary>
    [Category("LeftOut")]
    [Test] public void StandaloneFrozenPackageAndClosedContractAreAvailable()
    {
        Assert.That(typeof(GovernorContractTests).Assembly.GetType("ALRALOR.Shared.PowerThermal.GovernorSchemaV03"), Is.Not.Null, "The C# closed contract has not been ported");
        // The path is resolved relative to the test output directory, so the fixture must be
        // copied there.
        Assert.That(File.Exists(Path.Combine(TestContext.CurrentContext.TestDirectory, "Tests/Fixtures/F2Governor/intake.json")), Is.True);
    }
}
