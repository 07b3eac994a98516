// Stand-in for the Unity engine (UI Toolkit): a USS stylesheet read from its file, in the plainest form
// (rules of type / #name / .class / :pseudo selectors with descendant and child combinators; var(--x)).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    public class StyleSheet
    {
        internal sealed class Rule
        {
            public Selector[] Selectors;
            public Dictionary<string, string> Declarations;
            public int Order;
        }

        internal sealed class Selector
        {
            // Compound parts from left to right; Combinators[i] joins Parts[i] and Parts[i + 1] (' ' or '>').
            public List<Compound> Parts = new List<Compound>();
            public List<char> Combinators = new List<char>();
            public int Specificity;
        }

        internal sealed class Compound
        {
            public string Type;
            public string Name;
            public List<string> Classes = new List<string>();
            public List<string> Pseudo = new List<string>();
        }

        internal readonly List<Rule> rules = new List<Rule>();
        public string name { get; set; }
        static int s_Order;

        /// <summary>Reads a USS file.</summary>
        public static StyleSheet LoadFromFile(string path)
        {
            var sheet = Parse(System.IO.File.ReadAllText(path));
            sheet.name = System.IO.Path.GetFileNameWithoutExtension(path);
            return sheet;
        }

        public static StyleSheet Parse(string text)
        {
            var sheet = new StyleSheet();
            text = Regex.Replace(text, @"/\*.*?\*/", "", RegexOptions.Singleline);
            foreach (Match block in Regex.Matches(text, @"([^{}]+)\{([^{}]*)\}"))
            {
                var selectorText = block.Groups[1].Value.Trim();
                // Any block whose selector text starts with @ is dropped, so no @import is
                // followed, while Unity loads the rules of an imported sheet.
                if (selectorText.StartsWith("@")) continue;
                var declarations = new Dictionary<string, string>();
                foreach (var decl in block.Groups[2].Value.Split(';'))
                {
                    int colon = decl.IndexOf(':');
                    if (colon <= 0) continue;
                    var property = decl.Substring(0, colon).Trim().ToLowerInvariant();
                    var value = decl.Substring(colon + 1).Trim();
                    if (property.StartsWith("--")) property = decl.Substring(0, colon).Trim();
                    Expand(property, value, declarations);
                }
                var selectors = selectorText.Split(',').Select(s => ParseSelector(s.Trim())).Where(s => s != null).ToArray();
                if (selectors.Length > 0)
                    sheet.rules.Add(new Rule { Selectors = selectors, Declarations = declarations, Order = s_Order++ });
            }
            return sheet;
        }

        static readonly string[] Sides = { "top", "right", "bottom", "left" };
        static readonly string[] Corners = { "top-left", "top-right", "bottom-right", "bottom-left" };

        static void Expand(string property, string value, Dictionary<string, string> into)
        {
            string[] parts() => value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string[] four(string[] p) => p.Length switch
            {
                1 => new[] { p[0], p[0], p[0], p[0] },
                2 => new[] { p[0], p[1], p[0], p[1] },
                3 => new[] { p[0], p[1], p[2], p[1] },
                _ => new[] { p[0], p[1], p[2], p[3] }
            };
            switch (property)
            {
                case "margin":
                case "padding":
                {
                    var v = four(parts());
                    for (int i = 0; i < 4; i++) into[property + "-" + Sides[i]] = v[i];
                    return;
                }
                case "border-width":
                {
                    var v = four(parts());
                    for (int i = 0; i < 4; i++) into["border-" + Sides[i] + "-width"] = v[i];
                    return;
                }
                case "border-color":
                {
                    var v = four(Regex.Split(value.Trim(), @"\s+(?![^(]*\))"));
                    for (int i = 0; i < 4; i++) into["border-" + Sides[i] + "-color"] = v[i];
                    return;
                }
                case "border-radius":
                {
                    var v = four(parts());
                    for (int i = 0; i < 4; i++) into["border-" + Corners[i] + "-radius"] = v[i];
                    return;
                }
                // Any shorthand not listed above, such as flex or border, is stored under its own
                // name and never split into longhands, while Unity expands these.
                default:
                    into[property] = value;
                    return;
            }
        }

        static Selector ParseSelector(string text)
        {
            if (text.Length == 0) return null;
            var selector = new Selector();
            var tokens = Regex.Matches(text, @">|[^\s>]+").Select(m => m.Value).ToList();
            char pending = ' ';
            foreach (var token in tokens)
            {
                if (token == ">") { pending = '>'; continue; }
                if (selector.Parts.Count > 0) selector.Combinators.Add(pending);
                pending = ' ';
                var compound = new Compound();
                foreach (Match m in Regex.Matches(token, @"([#.:]?)([A-Za-z0-9_\-*]+)"))
                {
                    var value = m.Groups[2].Value;
                    switch (m.Groups[1].Value)
                    {
                        case "#": compound.Name = value; selector.Specificity += 100; break;
                        case ".": compound.Classes.Add(value); selector.Specificity += 10; break;
                        case ":": compound.Pseudo.Add(value); selector.Specificity += 10; break;
                        default:
                            if (value != "*") { compound.Type = value; selector.Specificity += 1; }
                            break;
                    }
                }
                selector.Parts.Add(compound);
            }
            return selector.Parts.Count > 0 ? selector : null;
        }
    }

    /// <summary>Finds the USS value of a property for an element, from the stylesheets of it and its ancestors.</summary>
    internal static class StyleSheetMatcher
    {
        sealed class Cache { public int Version; public Dictionary<string, string> Values; }
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement, Cache> caches =
            new System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement, Cache>();

        public static string Lookup(VisualElement e, string property)
        {
            var values = Matched(e);
            if (!values.TryGetValue(property, out var value))
            {
                // Custom properties are inherited.
                if (!property.StartsWith("--") || e.hierarchy.parent == null) return null;
                return Lookup(e.hierarchy.parent, property);
            }
            return value.Contains("var(") ? Substitute(e, value) : value;
        }

        static string Substitute(VisualElement e, string value) =>
            Regex.Replace(value, @"var\(\s*(--[A-Za-z0-9_\-]+)\s*(?:,\s*([^)]*))?\)",
                m => Lookup(e, m.Groups[1].Value) ?? (m.Groups[2].Success ? m.Groups[2].Value.Trim() : ""));

        internal static Dictionary<string, string> Matched(VisualElement e)
        {
            var cache = caches.GetOrCreateValue(e);
            if (cache.Values != null && cache.Version == VisualElement.s_StyleVersion) return cache.Values;
            var found = new Dictionary<string, (int specificity, int order, string value)>();
            for (var scope = e; scope != null; scope = scope.hierarchy.parent)
            {
                if (scope.m_StyleSheets == null) continue;
                foreach (var sheet in scope.m_StyleSheets)
                foreach (var rule in sheet.rules)
                {
                    int best = -1;
                    foreach (var selector in rule.Selectors)
                        if (selector.Specificity > best && Matches(e, selector, selector.Parts.Count - 1)) best = selector.Specificity;
                    if (best < 0) continue;
                    foreach (var pair in rule.Declarations)
                        if (!found.TryGetValue(pair.Key, out var old) || old.specificity < best
                            || (old.specificity == best && old.order < rule.Order))
                            found[pair.Key] = (best, rule.Order, pair.Value);
                }
            }
            cache.Values = found.ToDictionary(p => p.Key, p => p.Value.value);
            if (e.m_UxmlInline != null) foreach (var pair in e.m_UxmlInline) cache.Values[pair.Key] = pair.Value;
            cache.Version = VisualElement.s_StyleVersion;
            return cache.Values;
        }

        static bool Matches(VisualElement e, StyleSheet.Selector selector, int index)
        {
            if (!MatchesCompound(e, selector.Parts[index])) return false;
            if (index == 0) return true;
            if (selector.Combinators[index - 1] == '>')
                return e.hierarchy.parent != null && Matches(e.hierarchy.parent, selector, index - 1);
            for (var p = e.hierarchy.parent; p != null; p = p.hierarchy.parent)
                if (Matches(p, selector, index - 1)) return true;
            return false;
        }

        static bool MatchesCompound(VisualElement e, StyleSheet.Compound c)
        {
            if (c.Name != null && e.name != c.Name) return false;
            if (c.Type != null && !IsOfType(e.GetType(), c.Type)) return false;
            foreach (var cls in c.Classes) if (!e.ClassListContains(cls)) return false;
            foreach (var pseudo in c.Pseudo)
            {
                bool ok = pseudo switch
                {
                    "disabled" => !e.enabledInHierarchy,
                    "enabled" => e.enabledInHierarchy,
                    "checked" => e is Toggle t && t.value,
                    "focus" => e.focusController?.focusedElement == e,
                    "root" => e.hierarchy.parent == null,
                    _ => false
                };
                if (!ok) return false;
            }
            return true;
        }

        static bool IsOfType(Type type, string name)
        {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                if (t.Name == name) return true;
            return false;
        }
    }

    internal static class UssValue
    {
        public static Length? ParseLength(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            raw = raw.Trim();
            var unit = LengthUnit.Pixel;
            if (raw.EndsWith("%")) { unit = LengthUnit.Percent; raw = raw.Substring(0, raw.Length - 1); }
            else if (raw.EndsWith("px")) raw = raw.Substring(0, raw.Length - 2);
            return float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? new Length(v, unit) : (Length?)null;
        }

        public static Color? ParseColor(string raw, VisualElement context)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            raw = raw.Trim();
            if (raw == "transparent") return Color.clear;
            var m = Regex.Match(raw, @"^rgba?\(([^)]*)\)$");
            if (m.Success)
            {
                var parts = m.Groups[1].Value.Split(',').Select(p => float.Parse(p.Trim(), CultureInfo.InvariantCulture)).ToArray();
                if (parts.Length < 3) return null;
                return new Color(parts[0] / 255f, parts[1] / 255f, parts[2] / 255f, parts.Length > 3 ? parts[3] : 1f);
            }
            return ColorUtility.TryParseHtmlString(raw, out var c) ? c : (Color?)null;
        }

        public static T? ParseEnum<T>(string raw) where T : struct
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var key = raw.Trim().Replace("-", "");
            if (key == "nowrap") key = "NoWrap";
            if (key == "boldanditalic") key = "BoldAndItalic";
            return Enum.TryParse<T>(key, true, out var v) ? v : (T?)null;
        }
    }
}
