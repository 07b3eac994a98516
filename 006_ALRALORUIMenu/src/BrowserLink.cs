using UnityEngine;

namespace ALRALOR.UI.Menu
{
    /// <summary>
    /// Внешняя ссылка меню (страница загрузки). Arm готовит открытие по нажатию указателя —
    /// нужно только браузерной сборке, где окно открывается лишь из жеста; вне браузера ничего не
    /// делает. Open открывает страницу.
    /// </summary>
    public static class BrowserLink
    {
        public static void Arm(string url) { }

        public static void Open(string url)
        {
            if (!string.IsNullOrEmpty(url)) Application.OpenURL(url);
        }
    }
}
