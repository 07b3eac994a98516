/*
 * Checks SkyResourceTally.Add. Counts always add up, but a Bytes value of -1 on either side makes
 * the sum -1 instead of being subtracted. For example, (1,-1)+(2,4096) gives (3,-1), while
 * (2,4096)+(1,512) gives (3,4608).
 */
namespace ALRALOR.Shared.Tests.Sky.V7.Runtime;

using System;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Runtime;

/// <summary>Counting resource usage — an unknown byte size on either side keeps the sum unknown.</summary>
public sealed class SkyResourceTallyTests
{
    // ---------------------------------------------------------------------------------------- resource use

    [TestCase(1, -1, 2, 4096, 3, -1)]
    [TestCase(2, 4096, 1, -1, 3, -1)]
    [TestCase(1, -1, 1, -1, 2, -1)]
    [TestCase(0, 0, 0, 0, 0, 0)]
    [TestCase(2, 4096, 1, 512, 3, 4608)]
    public void Add_PreservesUnknownBytes(int ac, long ab, int bc, long bb, int count, long bytes)
    {
        var sum = new SkyResourceTally(ac, ab).Add(new(bc, bb));
        Assert.That(sum.Count, Is.EqualTo(count));
        Assert.That(sum.Bytes, Is.EqualTo(bytes));
    }
}
