using ALRALOR.Shared.PowerThermal;

namespace ALRALOR.Shared.PowerThermal.Flight
{
    /// <summary>
    /// закрытый контакт целого корпуса (малый груз в грузовом ангаре
    /// крупного) с соседним корпусом.
    /// </summary>
    public sealed class F2HangarContact
    {
        /// <summary>Температура другого корпуса.</summary>
        public double TemperatureK { get; }

        /// <summary>Проводимость связи этого интерфейса, Вт/K.</summary>
        public double ConductanceWPerK { get; }

        /// <summary>
        /// Values are stored as given; no range check on temperature or conductance is made here.
        /// </summary>
        public F2HangarContact(double temperatureK, double conductanceWPerK)
        {
            TemperatureK = temperatureK;
            ConductanceWPerK = conductanceWPerK;
        }
    }
}
