// Stand-in for the Unity engine (JsonUtility): JSON of a type's serialized fields (public fields and
// [SerializeField] ones; no properties, no dictionaries), enums as numbers. UnityEngine.Object fields are written
// as {"instanceID":n}; when read, a string value names a resource path loaded with Resources.Load.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using UnityEngine.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const BindingFlags kFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(w, obj, 0);
            return System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(MonoBehaviour).IsAssignableFrom(type) || typeof(ScriptableObject).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            // Malformed JSON throws System.Text.Json's JsonException from this stub, where Unity
            // throws ArgumentException with a JSON parse error message.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            return ReadValue(doc.RootElement, type, null, 0);
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            ReadFields(doc.RootElement, objectToOverwrite, 0);
        }

        // ---- which fields ----
        internal static FieldInfo[] SerializedFields(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out var f)) return f;
                var chain = new List<Type>();
                for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
                     && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
                return s_Fields[type] = chain.SelectMany(t => t.GetFields(kFields)).Where(IsSerialized).ToArray();
            }
        }
        internal static bool IsSerialized(FieldInfo fi)
        {
            if (fi.IsStatic || fi.IsInitOnly || fi.IsLiteral || fi.IsNotSerialized) return false;
            if (!fi.IsPublic && !fi.IsDefined(typeof(SerializeField)) && !fi.IsDefined(typeof(SerializeReference))) return false;
            return IsSerializableType(fi.FieldType, true);
        }
        static bool IsSerializableType(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsPointer || t.IsInterface || t.IsAbstract) return false;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType()!, false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowCollection && IsSerializableType(t.GetGenericArguments()[0], false);
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            if (t.Assembly == typeof(Object).Assembly && t.IsValueType) return true;
            return t.IsSerializable && !(t.IsGenericType && t.Namespace != null && t.Namespace.StartsWith("System"));
        }

        // ---- writing ----
        static void WriteObject(Utf8JsonWriter w, object obj, int depth)
        {
            w.WriteStartObject();
            foreach (var fi in SerializedFields(obj.GetType()))
            {
                w.WritePropertyName(fi.Name);
                WriteValue(w, fi.GetValue(obj), fi.FieldType, depth + 1);
            }
            w.WriteEndObject();
        }
        static void WriteValue(Utf8JsonWriter w, object v, Type type, int depth)
        {
            if (typeof(Object).IsAssignableFrom(type))
            {
                w.WriteStartObject(); w.WriteNumber("instanceID", v is Object o && o != null ? o.GetInstanceID() : 0); w.WriteEndObject();
                return;
            }
            if (type.IsEnum) { w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            switch (v)
            {
                case null when type == typeof(string): w.WriteStringValue(""); return;
                case null when type.IsArray || typeof(IList).IsAssignableFrom(type): w.WriteStartArray(); w.WriteEndArray(); return;
                case null:
                    if (depth > 10 || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) == null) { w.WriteNullValue(); return; }
                    WriteObject(w, Activator.CreateInstance(type, true)!, depth); return;
                case string s: w.WriteStringValue(s); return;
                case bool b: w.WriteBooleanValue(b); return;
                case float f: w.WriteNumberValue(f); return;
                case double d: w.WriteNumberValue(d); return;
                case char c: w.WriteNumberValue(c); return;
                case ulong ul: w.WriteNumberValue(ul); return;
                case decimal m: w.WriteNumberValue(m); return;
            }
            if (type.IsPrimitive) { w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            if (v is IList list)
            {
                var elem = type.IsArray ? type.GetElementType()! : type.GetGenericArguments()[0];
                w.WriteStartArray();
                foreach (var item in list) WriteValue(w, item, elem, depth + 1);
                w.WriteEndArray();
                return;
            }
            if (depth > 10) { w.WriteNullValue(); return; }
            WriteObject(w, v, depth);
        }

        // ---- reading ----
        static void ReadFields(JsonElement el, object target, int depth)
        {
            if (el.ValueKind != JsonValueKind.Object) return;
            foreach (var fi in SerializedFields(target.GetType()))
            {
                if (!el.TryGetProperty(fi.Name, out var v))
                {
                    var old = fi.GetCustomAttributes<FormerlySerializedAsAttribute>().FirstOrDefault(a => el.TryGetProperty(a.oldName, out _));
                    if (old == null) continue;
                    el.TryGetProperty(old.oldName, out v);
                }
                try { fi.SetValue(target, ReadValue(v, fi.FieldType, fi.GetValue(target), depth + 1)); }
                catch (Exception e) when (e is FormatException or InvalidOperationException or OverflowException) { }
            }
        }
        static object ReadValue(JsonElement el, Type type, object existing, int depth)
        {
            if (typeof(Object).IsAssignableFrom(type))
                return el.ValueKind == JsonValueKind.String ? Resources.Load(el.GetString(), type) : existing;
            if (el.ValueKind == JsonValueKind.Null) return type.IsValueType ? existing : null;
            if (type == typeof(string)) return el.ValueKind == JsonValueKind.String ? el.GetString() : el.GetRawText();
            if (type == typeof(bool)) return el.ValueKind == JsonValueKind.True || (el.ValueKind == JsonValueKind.Number && el.GetDouble() != 0);
            if (type.IsEnum)
                return el.ValueKind == JsonValueKind.String ? Enum.Parse(type, el.GetString()!, true) : Enum.ToObject(type, el.GetInt64());
            if (type.IsPrimitive || type == typeof(decimal))
            {
                if (el.ValueKind == JsonValueKind.String) return Convert.ChangeType(el.GetString(), type, CultureInfo.InvariantCulture);
                if (type == typeof(float)) return el.GetSingle();
                if (type == typeof(double)) return el.GetDouble();
                if (type == typeof(ulong)) return el.GetUInt64();
                if (type == typeof(decimal)) return el.GetDecimal();
                if (type == typeof(char)) return (char)el.GetInt32();
                return Convert.ChangeType(el.TryGetInt64(out long l) ? l : (long)el.GetDouble(), type, CultureInfo.InvariantCulture);
            }
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                if (el.ValueKind != JsonValueKind.Array) return existing;
                var elem = type.IsArray ? type.GetElementType()! : type.GetGenericArguments()[0];
                var items = el.EnumerateArray().Select(e => ReadValue(e, elem, null, depth + 1)).ToList();
                if (type.IsArray)
                {
                    var arr = Array.CreateInstance(elem, items.Count);
                    for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                    return arr;
                }
                var list = (IList)Activator.CreateInstance(type)!;
                foreach (var item in items) list.Add(item);
                return list;
            }
            if (el.ValueKind != JsonValueKind.Object || depth > 10) return existing;
            var target = existing ?? Activator.CreateInstance(type, true)!;
            ReadFields(el, target, depth);
            return target;
        }
    }
}
