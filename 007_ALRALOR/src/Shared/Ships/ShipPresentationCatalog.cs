/*
 * Maps a hull id string to a fixed ShipPresentation. "strizh" returns the single shared
 * DefaultShip instance, and two other ids build a new presentation on each call. Any other id,
 * including null, returns false.
 */
namespace ALRALOR.Shared.Ships
{
    /// <summary>
    /// Сопоставление id корпуса с текстовым профилем корабля.
    /// </summary>
    public static class ShipPresentationCatalog
    {
        private static readonly ShipPresentation DefaultShip = new ShipPresentation(
            "Спутник · Sputnik · 卫星",
            "Спутник",
            "S",
            "CIVILIAN");

        public static bool TryResolve(string hullId, out ShipPresentation presentation)
        {
            // The match is ordinal and case-sensitive and is tried before the configured ids, so
            // "Strizh" falls through to the switch and fails.
            if (string.Equals(hullId, "strizh", System.StringComparison.Ordinal))
            {
                presentation = DefaultShip;
                return true;
            }

            return TryResolveConfigured(hullId, out presentation);
        }

        private static bool TryResolveConfigured(string hullId, out ShipPresentation presentation)
        {
            switch (hullId)
            {
                case "severin_mir":
                    presentation = new ShipPresentation(
                        "Северин Мир",
                        "Северин Мир",
                        "M",
                        "CIVILIAN");
                    return true;

                case "diesel_pony":
                    presentation = new ShipPresentation(
                        "Diesel Pony",
                        "Diesel Pony",
                        "S",
                        "UNKNOWN");
                    return true;

                default:
                    // On a miss, presentation holds only its default value, so callers must check
                    // the return value before using it.
                    presentation = default;
                    return false;
            }
        }
    }
}
