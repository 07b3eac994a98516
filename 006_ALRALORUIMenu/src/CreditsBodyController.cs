/*
 * Builds the CREDITS screen from CreditsCatalog. The constructor finds the column node and two
 * template prototypes in the screen body, keeps their template assets, and then calls Build at
 * once. Build makes one section block per catalog section: a title, one attribution block per
 * entry, the licence notices under the LicenseNotices section, and an optional footnote.
 * SectionTitles and NoticeTexts record what was rendered. Dispose empties the column and both
 * lists, and a second call does nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace ALRALOR.UI.Menu
{
    /// <summary>
    /// Owns the generated children of the credits column. Build runs from the constructor, so a new
    /// instance is fully populated and nothing is rebuilt after that.
    /// </summary>
    public sealed class CreditsBodyController : IDisposable
    {
        /// <summary>
        /// Class added to each section instance; USS selectors can target generated blocks by these
        /// three public names.
        /// </summary>
        public const string SectionClass = "credits-section";
        public const string AttributionClass = "attribution";
        public const string NoticesClass = "notices";

        private readonly VisualElement column;
        private readonly VisualTreeAsset sectionTemplate;
        private readonly VisualTreeAsset attributionTemplate;
        /// <summary>
        /// Set by the first Dispose; later calls return early, so the column is cleared only once.
        /// </summary>
        private bool released;

        /// <summary>
        /// Empty until Build finishes, then the section titles in catalog order, one per child
        /// added to the column.
        /// </summary>
        public IReadOnlyList<string> SectionTitles { get; private set; } = Array.Empty<string>();
        public IReadOnlyList<string> NoticeTexts { get; private set; } = Array.Empty<string>();

        public CreditsBodyController(VisualElement body, MenuLicenseNotices notices)
        {
            if (body == null)
            {
                throw new ArgumentNullException(nameof(body));
            }
            // Uses the null-coalescing throw so a body without the column fails here rather than
            // at the first Add.
            column = body.Q<VisualElement>("CreditsColumn")
                     ?? throw new InvalidOperationException("Экран CREDITS: нет узла 'CreditsColumn'.");
            // The prototypes are looked up only to get their templateSource, which Build
            // instantiates for every section and entry.
            var sectionPrototype = Require<TemplateContainer>(body, "CreditsSectionPrototype");
            var attributionPrototype = Require<TemplateContainer>(body, "AttributionBlockPrototype");
            // A prototype with no template source could not be instantiated, so the error is
            // raised at construction rather than mid-build.
            if (sectionPrototype.templateSource == null)
            {
                throw new InvalidOperationException(
                    "Экран CREDITS: у CreditsSectionPrototype нет источника шаблона.");
            }
            sectionTemplate = sectionPrototype.templateSource;
            if (attributionPrototype.templateSource == null)
            {
                throw new InvalidOperationException(
                    "Экран CREDITS: у AttributionBlockPrototype нет источника шаблона.");
            }
            attributionTemplate = attributionPrototype.templateSource;
            Build(notices);
        }

        public void Dispose()
        {
            if (released)
            {
                return;
            }
            released = true;
            column.Clear();
            SectionTitles = Array.Empty<string>();
            NoticeTexts = Array.Empty<string>();
        }

        private void Build(MenuLicenseNotices notices)
        {
            // Any children already in the column are removed first, so it holds only generated
            // sections.
            column.Clear();
            var titles = new List<string>();
            var texts = new List<string>();
            foreach (CreditsSection section in CreditsCatalog.Sections)
            {
                titles.Add(section.Title);
                TemplateContainer instance = sectionTemplate.Instantiate();
                Quiet(instance);
                instance.AddToClassList(SectionClass);
                Require<Label>(instance, "SectionTitle").text = section.Title;
                VisualElement entries = Require<VisualElement>(instance, "SectionEntries");
                foreach (AttributionEntry entry in section.Entries)
                {
                    entries.Add(BuildAttribution(entry));
                }
                // Notices go after the section's own entries. In the shipped catalog this section
                // has no entries, so it shows only the notices.
                if (section.Id == CreditsSectionId.LicenseNotices)
                {
                    entries.Add(BuildNotices(notices, texts));
                }
                if (!string.IsNullOrEmpty(section.Footnote))
                {
                    var footnote = Quiet(new Label(section.Footnote));
                    footnote.AddToClassList("credits-section__footnote");
                    entries.Add(footnote);
                }
                column.Add(instance);
            }
            // Assigned after the loop; if a Require throws partway through, both lists keep their
            // earlier empty values.
            SectionTitles = titles;
            NoticeTexts = texts;
        }

        private VisualElement BuildAttribution(AttributionEntry entry)
        {
            TemplateContainer instance = attributionTemplate.Instantiate();
            Quiet(instance);
            instance.AddToClassList(AttributionClass);
            Require<Label>(instance, "AttributionName").text = entry.Name;
            Label publisher = Require<Label>(instance, "AttributionPublisher");
            publisher.text = entry.Publisher;
            // An empty or null publisher hides its label instead of leaving a blank line. For
            // example, an art entry built with only a name and publisher has License "", so its
            // licence label gets DisplayStyle.None.
            publisher.style.display = string.IsNullOrEmpty(entry.Publisher)
                ? DisplayStyle.None : DisplayStyle.Flex;
            Label license = Require<Label>(instance, "AttributionLicense");
            license.text = entry.License;
            license.style.display = string.IsNullOrEmpty(entry.License)
                ? DisplayStyle.None : DisplayStyle.Flex;
            return instance;
        }

        /// <summary>The lead line, then each notice's title (when it has one) and its full text,
        /// as the notices asset supplies them.</summary>
        private static VisualElement BuildNotices(MenuLicenseNotices notices, List<string> texts)
        {
            // A local container named like the field; it is returned and added to the section's
            // entries, not to the screen column.
            var column = Quiet(new VisualElement());
            column.AddToClassList(NoticesClass);
            column.Add(Line(CreditsCatalog.NoticesLeadLine, "notices__lead"));
            // With no notices asset, the block holds only the lead line and texts stays empty.
            if (notices == null)
            {
                return column;
            }
            // The key is the notice title and the value is its text. An empty key drops the title
            // line, but the text is still shown and recorded.
            foreach (KeyValuePair<string, string> notice in notices.Texts())
            {
                if (!string.IsNullOrEmpty(notice.Key))
                {
                    column.Add(Line(notice.Key, "notices__title"));
                }
                column.Add(Line(notice.Value, "notices__text"));
                texts.Add(notice.Value);
            }
            return column;
        }

        private static Label Line(string text, string className)
        {
            var label = Quiet(new Label(text));
            label.AddToClassList(className);
            return label;
        }

        /// <summary>
        /// Turns off picking and focus on generated elements, so pointer events pass through them
        /// and focus navigation skips them.
        /// </summary>
        private static T Quiet<T>(T element) where T : VisualElement
        {
            element.pickingMode = PickingMode.Ignore;
            element.focusable = false;
            return element;
        }

        /// <summary>
        /// Throws with the missing node's name in the message instead of returning null.
        /// </summary>
        private static T Require<T>(VisualElement root, string name) where T : VisualElement
            => root.Q<T>(name)
               ?? throw new InvalidOperationException($"Экран CREDITS: нет узла '{name}'.");
    }
}
