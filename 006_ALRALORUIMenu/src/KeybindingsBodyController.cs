/*
 * Builds the keybindings screen body from a UXML tree. The constructor first checks that every
 * named node exists. It then fills the left and right columns with one box per non-empty group of
 * the model, and connects the mouse sensitivity slider, the invert-Y toggle and the sounds volume
 * slider to their settings objects. Each slider handler writes to its settings object and reads
 * the stored value back into the control and its label. Dispose removes the three value callbacks.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace ALRALOR.UI.Menu
{
    /// <summary>
    /// Тело экрана раскладки. Группы строк модели раскладываются по левой и правой колонке.
    /// Ползунок чувствительности мыши, переключатель инверсии Y и ползунок громкости звуков
    /// привязаны к своим настройкам. Диспозиция снимает подписки на изменения значений.
    /// </summary>
    public sealed class KeybindingsBodyController : IDisposable
    {
        /// <summary>
        /// These class names let stylesheets style the elements; the zebra class marks every second
        /// row of a group, and the compact class is set only on rows of the TunerComms group.
        /// </summary>
        public const string RowClass = "binding-row";
        public const string ZebraClass = "binding-row--zebra";
        public const string CompactRowClass = "binding-row--compact";
        public const string GroupClass = "binding-group";
        public const string RightColumnClass = "keybindings__column--right";

        readonly VisualElement leftColumn;
        readonly VisualElement rightColumn;
        readonly Slider sensitivity;
        readonly Toggle invertY;
        readonly Label sensitivityValue;
        readonly ControlsSettings settings;
        readonly Slider soundsVolume;
        readonly Label soundsVolumeValue;
        readonly SoundsSettings sounds;
        readonly VisualTreeAsset bindingRowTemplate;
        /// <summary>
        /// Set by the first Dispose so later calls return early instead of unregistering again.
        /// </summary>
        bool released;

        /// <summary>Подписи показанных строк в порядке построения.</summary>
        public IReadOnlyList<string> VisibleCaptions { get; private set; } = Array.Empty<string>();

        /// <summary>Заголовки показанных (непустых) групп в порядке построения.</summary>
        public IReadOnlyList<string> VisibleGroupTitles { get; private set; } = Array.Empty<string>();

        /// <summary>
        /// Body, model and settings are required and throw ArgumentNullException; sounds is
        /// optional, and a fresh SoundsSettings is built when it is null. All node lookups run
        /// before Build, so a missing node throws before any row is created.
        /// </summary>
        public KeybindingsBodyController(VisualElement body, KeybindingReferenceModel model,
            ControlsSettings settings, SoundsSettings sounds = null)
        {
            if (body == null) throw new ArgumentNullException(nameof(body));
            if (model == null) throw new ArgumentNullException(nameof(model));
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
            this.sounds = sounds ?? new SoundsSettings(null);

            leftColumn = Require<VisualElement>(body, "KeybindingsLeftColumn");
            rightColumn = Require<VisualElement>(body, "KeybindingsRightColumn");
            rightColumn.AddToClassList(RightColumnClass);

            TemplateContainer prototype = Require<TemplateContainer>(body, "BindingRowPrototype");
            // Only the prototype's template asset is kept; every row is a new Instantiate of it,
            // so the prototype itself is never moved or filled.
            if (prototype.templateSource == null)
                throw new InvalidOperationException(
                    "Экран раскладки: у BindingRowPrototype нет источника шаблона.");
            bindingRowTemplate = prototype.templateSource;

            sensitivity = Require<Slider>(body, "MouseSensitivitySlider");
            invertY = Require<Toggle>(body, "InvertYToggle");
            sensitivityValue = Require<Label>(body, "MouseSensitivityValue");
            soundsVolume = Require<Slider>(body, "SoundsVolumeSlider");
            soundsVolumeValue = Require<Label>(body, "SoundsVolumeValue");

            Build(model);
            WireSettings();
        }

        public void Dispose()
        {
            if (released) return;
            released = true;
            sensitivity.UnregisterValueChangedCallback(OnSensitivityChanged);
            invertY.UnregisterValueChangedCallback(OnInvertYChanged);
            soundsVolume.UnregisterValueChangedCallback(OnSoundsVolumeChanged);
        }

        /// <summary>
        /// Both columns are cleared first, so a second call replaces content rather than appending.
        /// Groups follow KeybindingCatalog.GroupOrder, and a group with no rows gets neither a box
        /// nor a title, so VisibleGroupTitles lists only shown groups; BuildGroup appends captions
        /// in the same order, with both columns mixed.
        /// </summary>
        void Build(KeybindingReferenceModel model)
        {
            leftColumn.Clear();
            rightColumn.Clear();
            var captions = new List<string>();
            var titles = new List<string>();
            foreach (KeybindingGroupId group in KeybindingCatalog.GroupOrder)
            {
                IReadOnlyList<KeybindingRow> rows = model.RowsOf(group);
                if (rows.Count == 0) continue;
                string title = KeybindingCatalog.GroupTitle(group);
                titles.Add(title);
                VisualElement column = KeybindingCatalog.IsLeftColumn(group) ? leftColumn : rightColumn;
                column.Add(BuildGroup(title, rows, group, captions));
            }
            VisibleCaptions = captions;
            VisibleGroupTitles = titles;
        }

        VisualElement BuildGroup(string title, IReadOnlyList<KeybindingRow> rows,
            KeybindingGroupId group, List<string> captions)
        {
            VisualElement box = Quiet(new VisualElement());
            box.AddToClassList(GroupClass);

            VisualElement head = Quiet(new VisualElement());
            head.AddToClassList("binding-group__head");
            Label titleLabel = Quiet(new Label(title));
            titleLabel.AddToClassList("binding-group__title");
            VisualElement rule = Quiet(new VisualElement());
            rule.AddToClassList("binding-group__rule");
            head.Add(titleLabel);
            head.Add(rule);
            box.Add(head);

            // Zebra depends on the row index inside its own group and restarts in every group:
            // with four rows, indexes 1 and 3 get the zebra class while 0 and 2 do not.
            bool compact = group == KeybindingGroupId.TunerComms;
            for (int i = 0; i < rows.Count; i++)
            {
                captions.Add(rows[i].Caption);
                box.Add(BuildRow(rows[i], i % 2 == 1, compact));
            }
            return box;
        }

        VisualElement BuildRow(KeybindingRow row, bool zebra, bool compact)
        {
            // Only the container is made quiet; the named labels inside keep whatever picking and
            // focus settings the template gives them.
            TemplateContainer container = bindingRowTemplate.Instantiate();
            Quiet(container);
            container.AddToClassList(RowClass);
            if (zebra) container.AddToClassList(ZebraClass);
            if (compact) container.AddToClassList(CompactRowClass);

            Require<Label>(container, "RowAction").text = row.Caption;
            Label qualifier = Require<Label>(container, "RowQualifier");
            qualifier.text = row.Qualifier;
            // A null or empty qualifier hides its label with display None so it takes no space;
            // any other text shows it with Flex.
            qualifier.style.display = string.IsNullOrEmpty(row.Qualifier)
                ? DisplayStyle.None : DisplayStyle.Flex;
            Require<Label>(container, "RowPrimaryText").text = row.PrimaryKey;
            Require<Label>(container, "RowSecondary").text = row.SecondaryKey;
            return container;
        }

        /// <summary>Справочный элемент: не ловит указатель и не берёт фокус.</summary>
        static T Quiet<T>(T element) where T : VisualElement
        {
            // Ignore lets pointer events pass through to elements underneath, and focusable false
            // keeps navigation from stopping on reference-only elements.
            element.pickingMode = PickingMode.Ignore;
            element.focusable = false;
            return element;
        }

        void WireSettings()
        {
            // The range is set before the value, and values are pushed without notify so startup
            // neither runs the handlers nor writes back to settings; the handlers are registered
            // only after that.
            sensitivity.lowValue = settings.Minimum;
            sensitivity.highValue = settings.Maximum;
            sensitivity.SetValueWithoutNotify(settings.SensitivityX);
            invertY.SetValueWithoutNotify(settings.InvertY);
            sensitivityValue.text = settings.SensitivityLabel;
            sensitivity.RegisterValueChangedCallback(OnSensitivityChanged);
            invertY.RegisterValueChangedCallback(OnInvertYChanged);

            soundsVolume.lowValue = sounds.Minimum;
            soundsVolume.highValue = sounds.Maximum;
            soundsVolume.SetValueWithoutNotify(sounds.Volume);
            soundsVolumeValue.text = sounds.Label;
            soundsVolume.RegisterValueChangedCallback(OnSoundsVolumeChanged);
        }

        /// <summary>
        /// The event value is written first, then Volume is read back without notify, so the slider
        /// and label show what the settings stored and no second change event re-enters this
        /// handler.
        /// </summary>
        void OnSoundsVolumeChanged(ChangeEvent<float> evt)
        {
            sounds.SetVolume(evt.newValue);
            soundsVolume.SetValueWithoutNotify(sounds.Volume);
            soundsVolumeValue.text = sounds.Label;
        }

        /// <summary>
        /// This uses the same write-then-read-back pattern as the volume handler, with SensitivityX
        /// and SensitivityLabel.
        /// </summary>
        void OnSensitivityChanged(ChangeEvent<float> evt)
        {
            settings.SetSensitivityX(evt.newValue);
            sensitivity.SetValueWithoutNotify(settings.SensitivityX);
            sensitivityValue.text = settings.SensitivityLabel;
        }

        void OnInvertYChanged(ChangeEvent<bool> evt)
        {
            settings.SetInvertY(evt.newValue);
        }

        /// <summary>
        /// Q&lt;T&gt; returns the first descendant with this name and type; a miss throws
        /// InvalidOperationException naming the node, so layout errors surface at construction
        /// rather than as null references later.
        /// </summary>
        static T Require<T>(VisualElement root, string name) where T : VisualElement
        {
            T found = root.Q<T>(name);
            if (found == null)
                throw new InvalidOperationException("Экран раскладки: нет узла '" + name + "'.");
            return found;
        }
    }
}
