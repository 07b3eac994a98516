/*
 * Bundles references to a built station hub's text fields and its contracts and undock buttons
 * into one struct with no logic; copies of the struct share the same widget objects, since every
 * field is a reference.
 */
using TMPro;
using UnityEngine.UI;

namespace ALRALOR.UI
{
    /// <summary>
    /// Ссылки на виджеты построенного хаба станции.
    /// </summary>
    public struct StationHubWidgets
    {
        public TextMeshProUGUI StationName;
        public TextMeshProUGUI Clock;
        public TextMeshProUGUI Credits;
        public TextMeshProUGUI CargoSummary;
        public TextMeshProUGUI CargoList;
        public TextMeshProUGUI ActiveContract;
        public Button ContractsButton;
        public TextMeshProUGUI ContractsButtonLabel;
        public Button UndockButton;
    }
}
