using System;

namespace ALRALOR.Shared.Sky.V7.Cells
{
    using Math = System.Math;
    /// <summary>
    /// Наблюдаемые свойства устройства для классификации.
    /// </summary>
    public sealed class DeviceTraits
    {
        /// <summary>iOS и прочие мобильные платформы.</summary>
        public bool MobilePlatform;

        /// <summary>Касание — основной ввод.</summary>
        public bool TouchPrimary;

        /// <summary>macOS.</summary>
        public bool Mac;

        /// <summary>Источник питания: true = есть батарея, false = её нет
        /// (настольный ПК), null — неизвестно.</summary>
        public bool? Battery;
    }

    /// <summary>Решение о разрешении неба.</summary>
    public sealed class ResolutionDecision
    {
        public readonly int Version;
        public readonly DeviceClass Class;
        public readonly int Size;
        public readonly double ForecastSeconds;
        public readonly double ThresholdSeconds;
        public readonly string Reason;

        public ResolutionDecision(
            int version,
            DeviceClass cls,
            int size,
            double forecast,
            double threshold,
            string reason)
        {
            this.Version = version;
            this.Class = cls;
            this.Size = size;
            this.ForecastSeconds = forecast;
            this.ThresholdSeconds = threshold;
            this.Reason = reason;
        }
    }

    /// <summary>Выбор разрешения неба. Классификация устройства: мобильные и
    /// touch — Mobile, macOS — Mac, при известном отсутствии батареи — Desktop,
    /// иначе Laptop.</summary>
    public static class SkyResolutionPolicy
    {
        public const int Version = 2;
        public const string CacheTag = "single-gas1024-stars2048-field96-v1";

        public const int High = 2048;
        public const int Low = 1024;
        public const double B3aSeconds = 3.0;

        public static DeviceClass Classify(DeviceTraits t)
        {
            if (t == null)
            {
                throw new ArgumentNullException("t");
            }
            if (t.MobilePlatform || t.TouchPrimary)
            {
                return DeviceClass.Mobile;
            }
            if (t.Mac)
            {
                return DeviceClass.Mac;
            }
            // Only a known absence of a battery gives Desktop; an unknown battery (null) counts as
            // Laptop.
            return t.Battery == false ? DeviceClass.Desktop : DeviceClass.Laptop;
        }

        /// <summary>Калибровка не нужна ни одному классу.</summary>
        public static bool NeedsCalibration(DeviceClass c)
        {
            return false;
        }

        /// <summary>Размер газа: 2048 при явном переопределении "2048",
        /// иначе 1024.</summary>
        public static int GasSize(string comparisonOverride = null)
        {
            // Only the exact string "2048" turns on the higher size; null and any other value give
            // 1024.
            return comparisonOverride == "2048" ? High : Low;
        }

        /// <summary>Прогноз в секундах по калибровочному пакету; без
        /// положительных измерений — бесконечность.</summary>
        public static double Forecast(double measuredMs, CalibrationBaseline b, double frameMs)
        {
            if (b == null)
            {
                throw new ArgumentNullException("b");
            }
            // Written as negated > so NaN inputs also give infinity.
            if (!(measuredMs > 0.0) || !(frameMs > 0.0))
            {
                return double.PositiveInfinity;
            }
            double scale = measuredMs / b.ReferenceMs;
            // Example with Station2510 and measuredMs 106: scale 1, 930/4·1.35 ≈ 313.9 > 302
            // portions; at frameMs 16 this is about 5.02 s.
            return Math.Max(b.Portions, scale * b.GpuSumMs / b.BudgetMs * b.PortionOverhead)
                * frameMs / 1000.0;
        }

        /// <summary>Единый профиль: всегда 1024, без прогноза.</summary>
        public static ResolutionDecision Decide(DeviceTraits t, double forecastSeconds, ResolutionDecision stored)
        {
            // The forecast and stored decision are ignored; the result is always Low, with NaN as
            // the forecast.
            return new ResolutionDecision(Version, Classify(t), Low, double.NaN, B3aSeconds, "single-profile");
        }
    }

    /// <summary>Калибровочный пакет: эталонный кадр, сумма GPU-фаз, число
    /// порций, бюджет кадра и накладной множитель.</summary>
    public sealed class CalibrationBaseline
    {
        public double ReferenceMs;
        /// <summary>
        /// The budget of 4 ms and the overhead of 1.35 are defaults; Station2510 sets only the
        /// other fields.
        /// </summary>
        public double GpuSumMs, BudgetMs = 4, PortionOverhead = 1.35;
        public int Portions;

        /// <summary>Эталонная станция.</summary>
        public static CalibrationBaseline Station2510()
        {
            return new CalibrationBaseline
            {
                ReferenceMs = 106.0,
                GpuSumMs = 930.0,
                Portions = 302,
            };
        }
    }
}
