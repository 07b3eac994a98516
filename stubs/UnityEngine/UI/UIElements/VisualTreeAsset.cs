// Stand-in for the Unity engine (UI Toolkit): a VisualTreeAsset read from a UXML file (elements, names, classes,
// text and the other attributes the controls take, inline styles, Style sheets, nested Template/Instance).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public class VisualTreeAsset : ScriptableObject
    {
        static readonly Dictionary<string, VisualTreeAsset> s_Loaded = new Dictionary<string, VisualTreeAsset>(StringComparer.Ordinal);
        static readonly Dictionary<string, Type> s_Types = new Dictionary<string, Type>
        {
            ["VisualElement"] = typeof(VisualElement), ["TextElement"] = typeof(TextElement), ["Label"] = typeof(Label),
            ["Button"] = typeof(Button), ["Toggle"] = typeof(Toggle), ["Slider"] = typeof(Slider), ["SliderInt"] = typeof(SliderInt),
            ["ScrollView"] = typeof(ScrollView), ["Scroller"] = typeof(Scroller), ["RepeatButton"] = typeof(RepeatButton),
            ["TemplateContainer"] = typeof(TemplateContainer),
        };

        XElement m_Root;
        string m_Path;
        readonly List<VisualTreeAsset> m_Dependencies = new List<VisualTreeAsset>();
        readonly Dictionary<string, VisualTreeAsset> m_TemplatesByAlias = new Dictionary<string, VisualTreeAsset>();

        /// <summary>The nested templates this one declares (each named by its alias in the UXML).</summary>
        public IEnumerable<VisualTreeAsset> templateDependencies => m_Dependencies;

        /// <summary>Reads a UXML file and the templates and stylesheets it names (for the host).</summary>
        public static VisualTreeAsset LoadFromFile(string path) => Load(Path.GetFullPath(path), null);

        /// <summary>
        /// Unity gives no way to read a VisualTreeAsset from a UXML path at runtime, because its
        /// assets come from the editor's import step. This stub parses the file here instead and
        /// caches the first asset made for each full path.
        /// </summary>
        static VisualTreeAsset Load(string fullPath, string alias)
        {
            if (s_Loaded.TryGetValue(fullPath, out var cached))
            {
                if (alias == null || cached.name == alias) return cached;
            }
            var asset = CreateInstance<VisualTreeAsset>();
            asset.name = alias ?? Path.GetFileNameWithoutExtension(fullPath);
            asset.m_Path = fullPath;
            asset.m_Root = XDocument.Load(fullPath).Root;
            if (!s_Loaded.ContainsKey(fullPath)) s_Loaded[fullPath] = asset;
            foreach (var template in asset.m_Root.Elements().Where(e => e.Name.LocalName == "Template"))
            {
                var alias2 = (string)template.Attribute("name");
                var src = (string)template.Attribute("src") ?? (string)template.Attribute("path");
                var file = asset.Resolve(src);
                if (file == null) throw new FileNotFoundException($"UXML template '{alias2}' not found: {src} (from {fullPath})");
                var dependency = Load(file, alias2 ?? Path.GetFileNameWithoutExtension(file));
                asset.m_Dependencies.Add(dependency);
                if (alias2 != null) asset.m_TemplatesByAlias[alias2] = dependency;
            }
            return asset;
        }

        /// <summary>A src as the UI Builder writes it ("project://database/Assets/..?fileID=..#Name", "/Assets/..",
        /// or relative), found beside this file, under an Assets folder above it, or by file name below it.</summary>
        string Resolve(string src)
        {
            if (string.IsNullOrEmpty(src)) return null;
            var clean = src;
            if (clean.StartsWith("project://database/")) clean = clean.Substring("project://database/".Length);
            int cut = clean.IndexOfAny(new[] { '?', '#' });
            if (cut >= 0) clean = clean.Substring(0, cut);
            clean = Uri.UnescapeDataString(clean).Replace('\\', '/');
            var dir = Path.GetDirectoryName(m_Path);
            var candidates = new List<string> { Path.Combine(dir, clean.TrimStart('/')) };
            var relToAssets = clean.TrimStart('/');
            if (relToAssets.StartsWith("Assets/"))
                for (var d = new DirectoryInfo(dir); d != null; d = d.Parent)
                    candidates.Add(Path.Combine(d.FullName, relToAssets));
            candidates.Add(Path.Combine(dir, Path.GetFileName(clean)));
            foreach (var c in candidates) if (File.Exists(c)) return Path.GetFullPath(c);
            var up = new DirectoryInfo(dir);
            for (int level = 0; level < 3 && up != null && up.Parent != null; level++, up = up.Parent)
            {
                var found = SafeFind(up.FullName, Path.GetFileName(clean));
                if (found != null) return found;
            }
            return null;
        }

        static string SafeFind(string root, string fileName)
        {
            try { return Directory.EnumerateFiles(root, fileName, SearchOption.AllDirectories).FirstOrDefault(); }
            catch (Exception) { return null; }
        }

        public TemplateContainer Instantiate() => CloneTree();

        public TemplateContainer CloneTree()
        {
            var container = new TemplateContainer(name) { templateSource = this };
            CloneTree(container);
            return container;
        }

        public TemplateContainer Instantiate(string bindingPath)
        {
            var container = CloneTree();
            container.bindingPath = bindingPath;
            return container;
        }

        public void CloneTree(VisualElement target)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (m_Root == null) return;
            foreach (var node in m_Root.Elements()) Build(node, target);
        }

        public void CloneTree(VisualElement target, out int firstElementIndex, out int elementAddedCount)
        {
            firstElementIndex = target.childCount;
            CloneTree(target);
            elementAddedCount = target.childCount - firstElementIndex;
        }

        void Build(XElement node, VisualElement parent)
        {
            var kind = node.Name.LocalName;
            if (kind.Contains('.')) kind = kind.Substring(kind.LastIndexOf('.') + 1);
            switch (kind)
            {
                case "Template":
                case "AttributeOverrides":
                    return;
                case "Style":
                {
                    var file = Resolve((string)node.Attribute("src") ?? (string)node.Attribute("path"));
                    if (file != null) parent.styleSheets.Add(LoadStyleSheet(file));
                    return;
                }
            }

            VisualElement element;
            if (kind == "Instance")
            {
                var alias = (string)node.Attribute("template");
                if (alias == null || !m_TemplatesByAlias.TryGetValue(alias, out var template))
                    throw new InvalidOperationException($"UXML instance of unknown template '{alias}' in {m_Path}");
                var container = template.CloneTree();
                foreach (var over in node.Elements().Where(e => e.Name.LocalName == "AttributeOverrides"))
                {
                    var target = container.Q((string)over.Attribute("element-name"));
                    if (target == null) continue;
                    foreach (var attribute in over.Attributes().Where(a => a.Name.LocalName != "element-name"))
                        Apply(target, attribute.Name.LocalName, attribute.Value);
                }
                element = container;
            }
            else
            {
                // A tag with no entry in s_Types becomes a plain VisualElement here, so a custom
                // control loses its own behaviour. Unity instead creates the control type
                // registered for that tag.
                element = s_Types.TryGetValue(kind, out var type) ? (VisualElement)Activator.CreateInstance(type) : new VisualElement();
            }

            foreach (var attribute in node.Attributes())
                if (!attribute.IsNamespaceDeclaration && attribute.Name.LocalName != "template")
                    Apply(element, attribute.Name.LocalName, attribute.Value);
            parent.Add(element);
            foreach (var child in node.Elements()) Build(child, element);
        }

        static readonly Dictionary<string, StyleSheet> s_Sheets = new Dictionary<string, StyleSheet>();

        static StyleSheet LoadStyleSheet(string file)
        {
            if (!s_Sheets.TryGetValue(file, out var sheet)) s_Sheets[file] = sheet = StyleSheet.LoadFromFile(file);
            return sheet;
        }

        /// <summary>
        /// Only the attributes listed here reach an element, and any other attribute, such as
        /// binding-path, is dropped without a message. In Unity, each control reads every attribute
        /// its type declares.
        /// </summary>
        static void Apply(VisualElement e, string attribute, string value)
        {
            switch (attribute)
            {
                case "name": e.name = value; break;
                case "class":
                    foreach (var c in value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
                    break;
                case "style": e.SetUxmlInlineStyle(value); break;
                case "text":
                    if (e is TextElement t) t.text = value;
                    else if (e is Toggle tg) tg.text = value;
                    break;
                case "label":
                    if (e is BaseField<bool> b) b.label = value;
                    else if (e is BaseField<float> f) f.label = value;
                    else if (e is BaseField<int> i) i.label = value;
                    break;
                case "value":
                    if (e is Toggle toggle) toggle.SetValueWithoutNotify(value.Equals("true", StringComparison.OrdinalIgnoreCase));
                    else if (e is Slider slider) slider.SetValueWithoutNotify(ParseFloat(value));
                    else if (e is SliderInt sliderInt) sliderInt.SetValueWithoutNotify((int)ParseFloat(value));
                    break;
                case "low-value":
                    if (e is Slider s1) s1.lowValue = ParseFloat(value);
                    else if (e is SliderInt s2) s2.lowValue = (int)ParseFloat(value);
                    break;
                case "high-value":
                    if (e is Slider s3) s3.highValue = ParseFloat(value);
                    else if (e is SliderInt s4) s4.highValue = (int)ParseFloat(value);
                    break;
                case "picking-mode":
                    if (Enum.TryParse<PickingMode>(value, true, out var pm)) e.pickingMode = pm;
                    break;
                case "focusable": e.focusable = value.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                case "tabindex": e.tabIndex = (int)ParseFloat(value); break;
                case "tooltip": e.tooltip = value; break;
                case "view-data-key": e.viewDataKey = value; break;
                case "enabled": e.SetEnabled(!value.Equals("false", StringComparison.OrdinalIgnoreCase)); break;
                case "enable-rich-text": if (e is TextElement rt) rt.enableRichText = !value.Equals("false", StringComparison.OrdinalIgnoreCase); break;
                case "mode":
                    if (e is ScrollView sv && Enum.TryParse<ScrollViewMode>(value, true, out var mode)) sv.mode = mode;
                    break;
                case "vertical-scroller-visibility":
                    if (e is ScrollView sv2 && Enum.TryParse<ScrollerVisibility>(value, true, out var vv)) sv2.verticalScrollerVisibility = vv;
                    break;
                case "horizontal-scroller-visibility":
                    if (e is ScrollView sv3 && Enum.TryParse<ScrollerVisibility>(value, true, out var hv)) sv3.horizontalScrollerVisibility = hv;
                    break;
            }
        }

        static float ParseFloat(string value) =>
            float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0f;
    }

    public partial class VisualElement
    {
        internal Dictionary<string, string> m_UxmlInline;

        /// <summary>Declarations from the UXML style attribute: they win over stylesheet rules.</summary>
        internal void SetUxmlInlineStyle(string declarations)
        {
            var parsed = StyleSheet.Parse("x{" + declarations + "}");
            m_UxmlInline = parsed.rules.Count > 0 ? parsed.rules[0].Declarations : null;
            StyleChanged();
        }
    }
}
