/*
 * Turns any visual element into a focusable, button-like control whose action runs on a click or
 * on a navigation submit; the returned handle removes the callbacks and the class.
 */
using System;
using UnityEngine.UIElements;

namespace ALRALOR.UI.Menu
{
    /// <summary>
    /// Активация кнопок меню — единый помощник для экранов меню.
    /// Действие срабатывает и от ClickEvent, и от навигационного Submit: Submit пересылается
    /// элементу как ClickEvent.
    /// </summary>
    public static class MenuActivation
    {
        public const string ActivatableClass = "menu-activatable";

        /// <summary>Элемент становится активируемым: фокусируемость, класс активируемого
        /// элемента, перехват Click и Submit. Диспозиция снимает регистрации и класс.</summary>
        public static IDisposable MakeActivatable(VisualElement element, Action action)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            if (action == null) throw new ArgumentNullException(nameof(action));
            return new Activation(element, action);
        }

        sealed class Activation : IDisposable
        {
            readonly VisualElement element;
            readonly Action action;
            bool released;

            public Activation(VisualElement element, Action action)
            {
                this.element = element;
                this.action = action;
                // Navigation submit events go to the focused element, so the element must be
                // focusable to receive them.
                element.focusable = true;
                element.AddToClassList(ActivatableClass);
                element.RegisterCallback<ClickEvent>(OnClick);
                element.RegisterCallback<NavigationSubmitEvent>(OnSubmit);
            }

            public void Dispose()
            {
                if (released) return;
                released = true;
                element.UnregisterCallback<ClickEvent>(OnClick);
                element.UnregisterCallback<NavigationSubmitEvent>(OnSubmit);
                element.RemoveFromClassList(ActivatableClass);
            }

            /// <summary>
            /// StopPropagation after the action keeps ancestors from also handling the same click.
            /// </summary>
            void OnClick(ClickEvent evt)
            {
                action();
                evt.StopPropagation();
            }

            void OnSubmit(NavigationSubmitEvent evt)
            {
                // Submit does not call the action itself: it sends a pooled ClickEvent targeted at
                // the element, so the action runs through OnClick, and the using block returns the
                // event to the pool.
                using (ClickEvent click = ClickEvent.GetPooled())
                {
                    click.target = element;
                    element.SendEvent(click);
                }
                evt.StopPropagation();
            }
        }
    }
}
