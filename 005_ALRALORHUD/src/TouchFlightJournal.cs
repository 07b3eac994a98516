/*
 * Builds journal records as single-line strings, each holding the shared prefix followed by a
 * hand-assembled JSON object whose kind is passport, frame or event. PassportJson and FrameJson
 * write the kind first and then call small writers, most of which prepend a comma and one key, so
 * the kind must come first and the closing brace last. Numbers use the invariant culture so
 * decimals always print with a dot, and string values pass through Escape. ShouldWriteFrame
 * decides when a frame is due, and ScreenFractions turns screen pixels into flipped fractions for
 * frame rectangles.
 */
using System.Globalization;
using System.Text;
using ALRALOR.Input;
using UnityEngine;

namespace ALRALOR.HUD
{
    /// <summary>
    /// ADR-006 §3.2: journal source without Unity logging. One prefixed JSON
    /// string per line gives Player.log and browser log one parseable shape.
    /// </summary>
    public static class TouchFlightJournal
    {
        /// <summary>
        /// Every JSON record starts with this prefix, including the trailing space; the plain
        /// PassportLine text does not.
        /// </summary>
        public const string Prefix = "U2TOUCH ";
        /// <summary>
        /// Written verbatim as the passport's events array; EventJson does not check names against
        /// this list.
        /// </summary>
        public static readonly string[] Events = { "fa_toggle", "context_action", "select", "camera", "dock_request", "dock_confirmed", "undock_confirmed", "menu" };

        /// <summary>
        /// Space-separated key=value text rather than JSON; canvas sides round to whole units, so
        /// 1079.6 by 1920 prints as canvas=1080x1920.
        /// </summary>
        public static string PassportLine(TouchLayoutData layout, InputDeviceMode device, Vector2 canvas, string orientation)
            => "[TouchFlight] passport build=" + Application.version +
               " layout=" + layout.Id + " checksum=" + layout.Checksum() +
               " device=" + device + " canvas=" + F(canvas.x, "0") + "x" + F(canvas.y, "0") +
               " orientation=" + orientation;

        public static string PassportJson(
            TouchLayoutData layout,
            InputDeviceMode device,
            Vector2 canvas,
            string orientation,
            TouchLayoutGeometry g)
        {
            // The kind key carries no leading comma, so every later field, which starts with one,
            // keeps the object valid.
            var sb = new StringBuilder(Prefix).Append("{\"kind\":\"passport\"");
            Str(sb, "build", Application.version);
            Str(sb, "layout", layout.Id);
            Str(sb, "checksum", layout.Checksum());
            Str(sb, "device", device.ToString());
            // Canvas keeps at most one decimal, so 1920 prints as 1920 and 1080.5 as 1080.5.
            sb.Append(",\"canvas\":[").Append(F(canvas.x, "0.#")).Append(',').Append(F(canvas.y, "0.#")).Append(']');
            Str(sb, "orientation", orientation);
            sb.Append(",\"areas\":{");
            // move is the first key inside areas, so it alone passes false and writes no comma.
            Area(sb, "move", g.Move, canvas, false);
            Area(sb, "yaw", g.Yaw, canvas, true);
            Area(sb, "brake", g.Brake, canvas, true);
            // fa and action are written only when the layout has them, so areas holds three to
            // five keys.
            if (layout.HasFa) Area(sb, "fa", g.Fa, canvas, true);
            if (layout.HasAction) Area(sb, "action", g.Action, canvas, true);
            sb.Append('}');
            StrArray(sb, "events", Events);
            return sb.Append('}').ToString();
        }

        /// <summary>
        /// A null lastShown never equals a value, so the first call with no prior state always
        /// returns true.
        /// </summary>
        public static bool ShouldWriteFrame(double now, double nextAt, FaVisual? lastShown, FaVisual shown)
            => now >= nextAt || lastShown != shown;

        public static string FrameJson(in TouchJournalFrame f)
        {
            var sb = new StringBuilder(Prefix).Append("{\"kind\":\"frame\"");
            Num(sb, "thrust", f.Thrust); Num(sb, "strafeX", f.StrafeX); Num(sb, "strafeY", f.StrafeY);
            Str(sb, "yawKind", f.YawKind); Num(sb, "yaw", f.Yaw); Bool(sb, "brake", f.Brake);
            Str(sb, "device", f.Device.ToString());
            // Vocabulary: platform-adaptive 'Touch'|'Keys' wire value, per docs/HUD.md.
            Str(sb, "hints", f.Hints == InputHintMode.Touch ? "Touch" : "Keys");
            Num(sb, "speed", f.Speed); Num(sb, "station", f.Station); Bool(sb, "dockZone", f.DockZone);
            Str(sb, "action", f.Action); ScreenRect(sb, "actionRect", f.ActionRect); ScreenRect(sb, "assistRect", f.AssistRect);
            Bool(sb, "faIntent", f.FaIntent);
            // On, Off and Err map to lowercase words; any other value is written as pending.
            Str(sb, "faShown", f.FaShown == FaVisual.On ? "on" : f.FaShown == FaVisual.Off ? "off" : f.FaShown == FaVisual.Err ? "err" : "pending");
            Bool(sb, "organs", f.Organs);
            // A null HudKeys array is written as an empty list.
            StrArray(sb, "hudKeys", f.HudKeys ?? System.Array.Empty<string>());
            TapRects(sb, f.TapRects);
            return sb.Append('}').ToString();
        }

        public static string EventJson(string name)
        {
            // Text before the first colon is the name and the rest is the state, e.g.
            // "fa_toggle:on" gives name fa_toggle and state on, and "a:b:c" gives state "b:c";
            // with no colon the state key is left out.
            int split = name.IndexOf(':');
            var sb = new StringBuilder(Prefix).Append("{\"kind\":\"event\"")
                .Append(",\"name\":\"").Append(Escape(split < 0 ? name : name[..split])).Append('"');
            if (split >= 0) sb.Append(",\"state\":\"").Append(Escape(name[(split + 1)..])).Append('"');
            return sb.Append('}').ToString();
        }

        static void Area(StringBuilder sb, string name, Rect r, Vector2 canvas, bool comma)
        {
            if (comma) sb.Append(',');
            // A zero or negative canvas side falls back to 1, which avoids division by zero and
            // leaves that axis in raw pixels.
            float w = canvas.x > 0f ? canvas.x : 1f; float h = canvas.y > 0f ? canvas.y : 1f;
            // Writes [xMin, top, xMax, bottom] with y flipped, e.g. canvas height 1000 with yMin
            // 100 and yMax 300 gives 0.7 and 0.9.
            sb.Append('"').Append(name).Append("\":[").Append(F(r.xMin / w, "0.####")).Append(',')
                .Append(F(1f - r.yMax / h, "0.####")).Append(',').Append(F(r.xMax / w, "0.####")).Append(',')
                .Append(F(1f - r.yMin / h, "0.####")).Append(']');
        }

        static void ScreenRect(StringBuilder sb, string key, Rect? fractions)
        {
            sb.Append(",\"").Append(key).Append("\":[");
            // A null rect still writes the key, with an empty array.
            if (fractions is Rect r) sb.Append(F(r.xMin, "0.####")).Append(',').Append(F(r.yMin, "0.####")).Append(',')
                .Append(F(r.xMax, "0.####")).Append(',').Append(F(r.yMax, "0.####"));
            sb.Append(']');
        }
        /// <summary>
        /// Returns null for a non-positive screen size; otherwise y is flipped as in Area, so y 0
        /// to 540 on a 1080-high screen maps to 0.5 to 1.
        /// </summary>
        public static Rect? ScreenFractions(Rect screenRect, Vector2 screen)
            => screen.x <= 0f || screen.y <= 0f ? null
                : Rect.MinMaxRect(screenRect.xMin / screen.x, 1f - screenRect.yMax / screen.y,
                    screenRect.xMax / screen.x, 1f - screenRect.yMin / screen.y);

        static void TapRects(StringBuilder sb, (string Label, Rect Rect)[] rects)
        {
            sb.Append(",\"tapRects\":{");
            // Counts repeated labels to keep keys unique: a second "ok" becomes ok#2 and a third
            // ok#3, while empty or null labels become "-".
            var seen = new System.Collections.Generic.Dictionary<string, int>();
            bool first = true;
            // A null array yields an empty tapRects object.
            foreach (var rect in rects ?? System.Array.Empty<(string, Rect)>())
            {
                string baseLabel = string.IsNullOrEmpty(rect.Label) ? "-" : rect.Label;
                seen[baseLabel] = seen.TryGetValue(baseLabel, out int n) ? n + 1 : 1;
                string label = seen[baseLabel] == 1 ? baseLabel : baseLabel + "#" + seen[baseLabel].ToString(CultureInfo.InvariantCulture);
                if (!first) sb.Append(','); first = false;
                sb.Append('"').Append(Escape(label)).Append("\":[")
                    .Append(F(rect.Rect.xMin, "0.####")).Append(',').Append(F(rect.Rect.yMin, "0.####")).Append(',')
                    .Append(F(rect.Rect.xMax, "0.####")).Append(',').Append(F(rect.Rect.yMax, "0.####")).Append(']');
            }
            sb.Append('}');
        }

        static void StrArray(StringBuilder sb, string key, string[] values)
        {
            sb.Append(",\"").Append(key).Append("\":[");
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0) sb.Append(',');
                // Null entries are written as empty strings.
                sb.Append('"').Append(Escape(values[i] ?? string.Empty)).Append('"');
            }
            sb.Append(']');
        }

        static void Str(StringBuilder sb, string key, string value)
            => sb.Append(",\"").Append(key).Append("\":\"").Append(Escape(value ?? string.Empty)).Append('"');

        /// <summary>
        /// NaN and infinities have no JSON form, so they are written as 0.
        /// </summary>
        static void Num(StringBuilder sb, string key, float value)
            => sb.Append(",\"").Append(key).Append("\":")
                .Append(float.IsNaN(value) || float.IsInfinity(value) ? "0" : F(value, "0.####"));

        static void Bool(StringBuilder sb, string key, bool value)
            => sb.Append(",\"").Append(key).Append("\":").Append(value ? "true" : "false");

        static string F(float v, string format) => v.ToString(format, CultureInfo.InvariantCulture);
        /// <summary>
        /// Backslashes are escaped first so those added before quotes are not doubled; line breaks
        /// become spaces to keep each record on one line.
        /// </summary>
        static string Escape(string s) => s.Replace("\\", "\\\\", System.StringComparison.Ordinal)
            .Replace("\"", "\\\"", System.StringComparison.Ordinal)
            .Replace("\r", " ", System.StringComparison.Ordinal)
            .Replace("\n", " ", System.StringComparison.Ordinal);
    }
}
