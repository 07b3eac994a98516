/*
 * Checks the plan that SkyResolutionPolicy makes for a device. Every trait combination, forecast
 * and earlier cached decision must give size 1024 with no calibration. Forecast must grow with the
 * per-portion reference time and the frame time, return infinity for a zero reference, and keep
 * the reference station within B3aSeconds only at 8.33 ms frames.
 */
namespace ALRALOR.Shared.Tests.Sky.V7.Cells
{
    using ALRALOR.Shared.Sky.V7.Cells;
    using NUnit.Framework;

    [TestFixture]
    public sealed class SkyResolutionPolicyTests
    {
        /// <summary>
        /// Calibration baseline shared by the Forecast cases; the expected values in those asserts
        /// are computed against these three numbers.
        /// </summary>
        static readonly CalibrationBaseline Base = new CalibrationBaseline
        {
            ReferenceMs = 10, GpuSumMs = 960, Portions = 300
        };

        /// <summary>
        /// Builds DeviceTraits with every flag false and Battery null unless an argument sets it,
        /// so each case names only the traits it varies.
        /// </summary>
        static DeviceTraits T(bool mobile = false, bool touch = false, bool mac = false, bool? battery = null)
        {
            return new DeviceTraits { MobilePlatform = mobile, TouchPrimary = touch, Mac = mac, Battery = battery };
        }

        [Test]
        public void ТелефонПланшетIPhone_1024_безКалибровки()
        {
            // spec: phone/tablet/iPhone all plan size=1024 and never calibrate
            foreach (var t in new[] { T(mobile: true), T(touch: true), T(touch: true, mac: true), T(mobile: true, battery: true) })
            {
                // An infinite forecast and no cached decision are passed so the mobile result
                // cannot come from either of them.
                var d = SkyResolutionPolicy.Decide(t, double.PositiveInfinity, null);
                Assert.That(d.Class, Is.EqualTo(DeviceClass.Mobile));
                Assert.That(d.Size, Is.EqualTo(1024));
                // Calibration is asked about the class that Decide returned, not about the traits
                // directly.
                Assert.That(SkyResolutionPolicy.NeedsCalibration(d.Class), Is.False);
            }
        }

        [Test]
        public void EveryDeviceUsesSingleProfileIgnoringForecastAndOldHighCache()
        {
            // Contract §4: every device plans 1024, independent of traits,
            // forecast and a previously cached high value.
            var old = new ResolutionDecision(2, DeviceClass.Desktop, 2048, 1.0, 3.0, "cached");
            // The old decision carries size 2048, and the forecasts include a tiny value, a large
            // one and NaN; none of them may move the planned size off 1024.
            foreach (var t in new[] { T(mac: true), T(battery: false), T(battery: true), T(), T(mobile: true) })
            foreach (var forecast in new[] { 0.1, 99.0, double.NaN })
            {
                Assert.That(SkyResolutionPolicy.Decide(t, forecast, old).Size, Is.EqualTo(1024));
                Assert.That(SkyResolutionPolicy.NeedsCalibration(SkyResolutionPolicy.Classify(t)), Is.False);
            }
            // The store's default settings must agree with the single 1024 profile that the policy
            // plans.
            Assert.That(new ALRALOR.Shared.Sky.V7.Runtime.SkyStoreSettings().Size, Is.EqualTo(1024));
        }

        [Test]
        public void Прогноз_работаВидеокарты_илиЧислоПорций()
        {
            // 10 ms/portion, 300 portions; Compute 8.33 ms: forecast = 324 * 8.33 / 1000
            Assert.That(SkyResolutionPolicy.Forecast(10, Base, 8.33), Is.EqualTo(324 * 8.33 / 1000).Within(1e-9));
            // fewer portions, same card — faster
            Assert.That(SkyResolutionPolicy.Forecast(5, Base, 8.33), Is.EqualTo(300 * 8.33 / 1000).Within(1e-9));
            // slower card — slower
            Assert.That(SkyResolutionPolicy.Forecast(30, Base, 16.7), Is.GreaterThan(SkyResolutionPolicy.B3aSeconds));
            // unclassifiable input -> infinity, never faster than B3a
            Assert.That(SkyResolutionPolicy.Forecast(0, Base, 8.33), Is.EqualTo(double.PositiveInfinity));
        }

        [Test]
        public void СтанцияОтсчёта_120Гц_вПределахB3a_60Гц_нет()
        {
            // Both asserts use the station's own ReferenceMs, so only the frame time differs
            // between them.
            var b = CalibrationBaseline.Station2510();
            // the station exactly fits B3a at its own refresh rate
            Assert.That(SkyResolutionPolicy.Forecast(b.ReferenceMs, b, 8.33),
                Is.LessThanOrEqualTo(SkyResolutionPolicy.B3aSeconds));
            // at 60 Hz the same reference takes twice as long
            Assert.That(SkyResolutionPolicy.Forecast(b.ReferenceMs, b, 16.7), Is.GreaterThan(SkyResolutionPolicy.B3aSeconds));
        }
    }
}
