/*
 * Checks that the native profile uses a 2048 size only when "2048" is passed explicitly. Null,
 * "auto", unrecognized strings and "1024" all yield 1024, and the profile is ready right away. The
 * longer constructor must also settle on 1024 for both platform flags without ever invoking its
 * calibration delegate.
 */
using System;
using NUnit.Framework;
using ALRALOR.Game.SkyV7;

namespace ALRALOR.Tests.EditMode
{
    public sealed class SkyV7NativeProfileTests
    {
        [TestCase(null, 1024)] [TestCase("1024", 1024)] [TestCase("2048", 2048)]
        [TestCase("auto", 1024)] [TestCase("typo", 1024)]
        public void OnlyExplicitComparisonCanUseGas2048(string value, int size)
        {
            using var profile = new SkyV7NativeProfile(value);
            Assert.That(profile.Size, Is.EqualTo(size));
            Assert.That(profile.Ready, Is.True);
        }

        [TestCase(true)] [TestCase(false)]
        public void AllDevicesImmediatelyUse1024WithoutCalibration(bool mac)
        {
            var profile = new SkyV7NativeProfile(mac, false, "cached-high",
                null, null, null, () => throw new InvalidOperationException("Must not calibrate"));
            Assert.That(profile.Ready, Is.True);
            Assert.That(profile.Size, Is.EqualTo(1024));
            Assert.That(profile.Reason, Is.EqualTo("single-profile"));
        }
    }
}
