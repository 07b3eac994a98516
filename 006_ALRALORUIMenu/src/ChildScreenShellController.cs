using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace ALRALOR.UI.Menu
{
    /// <summary>
    /// Оболочка дочерних экранов меню (KEYBINDINGS, ABOUT, CREDITS): шапка с заголовком и версией,
    /// кнопка «назад» и по одному телу на экран. Назад (клик, Submit или навигационная отмена)
    /// поднимает <see cref="Closed"/>.
    /// </summary>
    public sealed class ChildScreenShellController : IDisposable
    {
        public const string BackButtonName = "ChildBackButton";
        public const string TitleName = "ChildTitle";
        public const string VersionName = "ChildVersion";

        readonly VisualElement shell;
        readonly Label title;
        readonly IDisposable backActivation;
        readonly Dictionary<ChildScreenKind, VisualElement> bodies = new Dictionary<ChildScreenKind, VisualElement>();
        bool released;
        int shownFrame = -1;

        public event Action Closed;

        public VisualElement BackButton { get; }
        public ChildScreenKind? Current { get; private set; }

        public ChildScreenShellController(VisualElement shell, string versionLabel)
        {
            this.shell = shell ?? throw new ArgumentNullException(nameof(shell));
            title = shell.Q<Label>(TitleName);
            var version = shell.Q<Label>(VersionName);
            if (version != null) version.text = versionLabel ?? string.Empty;
            BackButton = shell.Q<VisualElement>(BackButtonName)
                ?? throw new InvalidOperationException("Дочерний экран: нет узла '" + BackButtonName + "'.");
            backActivation = MenuActivation.MakeActivatable(BackButton, Close);
            foreach (ChildScreenKind kind in Enum.GetValues(typeof(ChildScreenKind)))
                bodies[kind] = shell.Q<VisualElement>(kind + "Body")
                    ?? throw new InvalidOperationException("Дочерний экран: нет узла '" + kind + "Body'.");
            shell.RegisterCallback<NavigationCancelEvent>(OnCancel);
        }

        /// <summary>Тело экрана данного вида (узел «&lt;Kind&gt;Body» оболочки).</summary>
        public VisualElement Body(ChildScreenKind kind) => bodies[kind];

        /// <summary>Показывает тело этого экрана и его заголовок, прячет остальные тела.</summary>
        public void Show(ChildScreenKind kind)
        {
            Current = kind;
            shownFrame = Time.frameCount;
            if (title != null) title.text = Title(kind);
            foreach (var pair in bodies)
                pair.Value.style.display = pair.Key == kind ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public static string Title(ChildScreenKind kind) => kind switch
        {
            ChildScreenKind.Keybindings => "KEYBINDINGS",
            ChildScreenKind.About => "ABOUT",
            _ => "CREDITS",
        };

        void OnCancel(NavigationCancelEvent evt)
        {
            Close();
            evt.StopPropagation();
        }

        /// <summary>The key press that opened the screen (Enter, then its Submit on the newly focused
        /// back button) must not close it again in the same frame.</summary>
        void Close()
        {
            if (Time.frameCount == shownFrame) return;
            Closed?.Invoke();
        }

        public void Dispose()
        {
            if (released) return;
            released = true;
            shell.UnregisterCallback<NavigationCancelEvent>(OnCancel);
            backActivation.Dispose();
            Closed = null;
        }
    }
}
