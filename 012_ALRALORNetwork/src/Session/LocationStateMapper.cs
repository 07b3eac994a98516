namespace ALRALOR.Network.Session {
    /// <summary>
    /// Общий маппинг uint wire ↔︎ LocationState, чтобы одно значение дало один
    /// результат независимо от того, какой путь его принёс.
    /// </summary>
    public static class LocationStateMapper {
        /// <summary>
        /// Неизвестный <paramref name="raw"/> (сервер новее клиента) →
        /// fallback <see cref="LocationState.InFlight"/>, <paramref name="wasKnown"/> = false
        /// — обработчик сам подаёт диагностику через собственный callback.
        /// </summary>
        public static LocationState FromWire(uint raw, out bool wasKnown) {
            // These wire numbers must stay in line with the server's LocationContext.state values.
            // Renumbering either side breaks the mapping for every path that uses this method.
            switch (raw) {
                case 0:
                    wasKnown = true;
                    return LocationState.InFlight;
                case 1:
                    wasKnown = true;
                    return LocationState.Docking;
                case 2:
                    wasKnown = true;
                    return LocationState.Docked;
                case 3:
                    wasKnown = true;
                    return LocationState.Undocking;
                // Falling back to InFlight keeps the client working with a newer server. Callers
                // tell a real InFlight apart from this fallback by the wasKnown flag.
                default:
                    wasKnown = false;
                    return LocationState.InFlight;
            }
        }
    }
}
