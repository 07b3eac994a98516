/*
 * Bundles references to a built contracts screen's labels, buttons, card container and toast into
 * one struct; it holds no logic, so whoever fills it decides when the references are valid.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ALRALOR.UI
{
    /// <summary>
    /// Ссылки на виджеты построенного экрана контрактов.
    /// </summary>
    public struct ContractsScreenWidgets
    {
        public TextMeshProUGUI ActiveContract;
        public Button DeliverButton;
        public Button AbandonButton;
        public Button BackButton;
        public RectTransform CardsContainer;
        public TextMeshProUGUI EmptyPool;
        public TextMeshProUGUI Toast;
    }
}
