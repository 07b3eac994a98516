// Stand-in for Unity's Input System actions (InputActionAsset/Map/Action, InputBinding, InputControlPath).
// Assets are read from Unity's .inputactions JSON (maps, actions, bindings with composites, groups, processors,
// interactions). Each frame, enabled actions read their bound controls (or a value the host set with
// InputHost.SetAction) and go through the Waiting/Started/Performed/Canceled phases, firing started/performed/canceled.
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public struct InputBinding : IEquatable<InputBinding>
    {
        public string name { get; set; }
        /// <summary>
        /// The id is kept as the raw JSON string, where Unity exposes a Guid.
        /// </summary>
        public string id { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string interactions { get; set; }
        public string processors { get; set; }
        public string groups { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
        public InputBinding(string path, string action = null, string groups = null, string processors = null, string interactions = null, string name = null)
        { this.path = path; this.action = action; this.groups = groups; this.processors = processors; this.interactions = interactions; this.name = name; id = null; overridePath = null; isComposite = false; isPartOfComposite = false; }
        public static InputBinding MaskByGroup(string group) => new InputBinding { groups = group };
        public static InputBinding MaskByGroups(params string[] groups) => new InputBinding { groups = string.Join(";", groups) };
        internal bool InGroups(string mask)
        {
            if (string.IsNullOrEmpty(mask)) return true;
            var mine = (groups ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries);
            return mask.Split(';', StringSplitOptions.RemoveEmptyEntries).Any(g => mine.Contains(g, StringComparer.OrdinalIgnoreCase));
        }
        public bool Equals(InputBinding o) => name == o.name && path == o.path && overridePath == o.overridePath && groups == o.groups && action == o.action
            && isComposite == o.isComposite && isPartOfComposite == o.isPartOfComposite && interactions == o.interactions && processors == o.processors;
        public override bool Equals(object o) => o is InputBinding b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(name, path, overridePath, groups, action);
        public static bool operator ==(InputBinding a, InputBinding b) => a.Equals(b);
        public static bool operator !=(InputBinding a, InputBinding b) => !a.Equals(b);
        public override string ToString() => $"{action}:{effectivePath}";
    }

    public sealed class InputActionAsset : ScriptableObject, IEnumerable<InputAction>
    {
        internal readonly List<InputActionMap> m_Maps = new List<InputActionMap>();
        internal readonly List<InputControlScheme> m_Schemes = new List<InputControlScheme>();
        public ReadOnlyArray<InputActionMap> actionMaps => new ReadOnlyArray<InputActionMap>(m_Maps.ToArray());
        public ReadOnlyArray<InputControlScheme> controlSchemes => new ReadOnlyArray<InputControlScheme>(m_Schemes.ToArray());
        public InputBinding? bindingMask { get; set; }
        public bool enabled => m_Maps.Any(m => m.enabled);
        public void Enable() { foreach (var m in m_Maps) m.Enable(); }
        public void Disable() { foreach (var m in m_Maps) m.Disable(); }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var map = m_Maps.FirstOrDefault(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase) || m.id.ToString() == nameOrId);
            if (map == null && throwIfNotFound) throw new ArgumentException($"Cannot find action map '{nameOrId}' in '{name}'");
            return map;
        }
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction action = null;
            int slash = actionNameOrId.IndexOf('/');
            if (slash > 0) action = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            else foreach (var m in m_Maps) { action = m.FindAction(actionNameOrId); if (action != null) break; }
            if (action == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'");
            return action;
        }
        public void AddActionMap(InputActionMap map) { map.m_Asset = this; m_Maps.Add(map); }
        public IEnumerator<InputAction> GetEnumerator() => m_Maps.SelectMany(m => m.m_Actions).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // ---- Unity's .inputactions JSON ----
        public static InputActionAsset FromJson(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            asset.LoadFromJson(json);
            return asset;
        }
        public void LoadFromJson(string json)
        {
            m_Maps.Clear(); m_Schemes.Clear();
            var root = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip })!.AsObject();
            if (root["name"] != null) name = (string)root["name"];
            foreach (var m in root["maps"]?.AsArray() ?? new JsonArray())
            {
                var map = new InputActionMap((string)m["name"]);
                if (Guid.TryParse((string)m["id"] ?? "", out var mid)) map.m_Id = mid;
                foreach (var a in m["actions"]?.AsArray() ?? new JsonArray())
                {
                    var type = Enum.TryParse<InputActionType>((string)a["type"] ?? "Value", true, out var t) ? t : InputActionType.Value;
                    var action = map.AddAction((string)a["name"], type, null, (string)a["interactions"], (string)a["processors"], null, (string)a["expectedControlType"]);
                    if (Guid.TryParse((string)a["id"] ?? "", out var aid)) action.m_Id = aid;
                }
                foreach (var b in m["bindings"]?.AsArray() ?? new JsonArray())
                {
                    var binding = new InputBinding
                    {
                        name = (string)b["name"] ?? "", id = (string)b["id"], path = (string)b["path"] ?? "", interactions = (string)b["interactions"] ?? "",
                        processors = (string)b["processors"] ?? "", groups = (string)b["groups"] ?? "", action = (string)b["action"] ?? "",
                        isComposite = (bool?)b["isComposite"] ?? false, isPartOfComposite = (bool?)b["isPartOfComposite"] ?? false,
                    };
                    map.m_Bindings.Add(binding);
                }
                AddActionMap(map);
            }
            // Only each scheme's name and binding group are read. ToJson writes an empty devices
            // list, so device requirements are lost, where Unity keeps them.
            foreach (var s in root["controlSchemes"]?.AsArray() ?? new JsonArray())
                m_Schemes.Add(new InputControlScheme((string)s["name"], (string)s["bindingGroup"]));
        }
        public string ToJson()
        {
            var root = new JsonObject { ["name"] = name };
            var maps = new JsonArray();
            foreach (var m in m_Maps)
            {
                var actions = new JsonArray();
                foreach (var a in m.m_Actions)
                    actions.Add(new JsonObject
                    {
                        ["name"] = a.name, ["type"] = a.type.ToString(), ["id"] = a.m_Id.ToString(), ["expectedControlType"] = a.expectedControlType ?? "",
                        ["processors"] = a.processors ?? "", ["interactions"] = a.interactions ?? "",
                    });
                var bindings = new JsonArray();
                foreach (var b in m.m_Bindings)
                    bindings.Add(new JsonObject
                    {
                        ["name"] = b.name ?? "", ["id"] = b.id ?? "", ["path"] = b.path ?? "", ["interactions"] = b.interactions ?? "", ["processors"] = b.processors ?? "",
                        ["groups"] = b.groups ?? "", ["action"] = b.action ?? "", ["isComposite"] = b.isComposite, ["isPartOfComposite"] = b.isPartOfComposite,
                    });
                maps.Add(new JsonObject { ["name"] = m.name, ["id"] = m.m_Id.ToString(), ["actions"] = actions, ["bindings"] = bindings });
            }
            root["maps"] = maps;
            var schemes = new JsonArray();
            foreach (var s in m_Schemes) schemes.Add(new JsonObject { ["name"] = s.name, ["bindingGroup"] = s.bindingGroup, ["devices"] = new JsonArray() });
            root["controlSchemes"] = schemes;
            return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }
        // Instantiate(asset): a separate copy with its own state (maps start disabled, overrides kept).
        internal InputActionAsset CloneAsset()
        {
            var copy = FromJson(ToJson());
            copy.name = name + "(Clone)";
            copy.bindingMask = bindingMask;
            for (int i = 0; i < m_Maps.Count; i++)
                for (int j = 0; j < m_Maps[i].m_Bindings.Count; j++)
                {
                    var b = copy.m_Maps[i].m_Bindings[j]; b.overridePath = m_Maps[i].m_Bindings[j].overridePath; copy.m_Maps[i].m_Bindings[j] = b;
                }
            return copy;
        }
    }

    public struct InputControlScheme
    {
        public string name { get; }
        public string bindingGroup { get; }
        public InputControlScheme(string name, string bindingGroup = null) { this.name = name; this.bindingGroup = bindingGroup ?? name; }
    }

    public sealed class InputActionMap : IEnumerable<InputAction>, IDisposable
    {
        internal InputActionAsset m_Asset;
        internal Guid m_Id = Guid.NewGuid();
        internal readonly List<InputAction> m_Actions = new List<InputAction>();
        internal readonly List<InputBinding> m_Bindings = new List<InputBinding>();
        public InputActionMap() : this(null) { }
        public InputActionMap(string name) => this.name = name;
        public string name { get; }
        public Guid id => m_Id;
        public InputActionAsset asset => m_Asset;
        public ReadOnlyArray<InputAction> actions => new ReadOnlyArray<InputAction>(m_Actions.ToArray());
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(m_Bindings.ToArray());
        public InputBinding? bindingMask { get; set; }
        public bool enabled => m_Actions.Any(a => a.enabled);
        public event Action<InputAction.CallbackContext> actionTriggered;
        internal void RaiseTriggered(InputAction.CallbackContext ctx) => actionTriggered?.Invoke(ctx);
        public void Enable() { foreach (var a in m_Actions) a.Enable(); }
        public void Disable() { foreach (var a in m_Actions) a.Disable(); }
        public InputAction FindAction(string nameOrId, bool throwIfNotFound = false)
        {
            var a = m_Actions.FirstOrDefault(x => string.Equals(x.name, nameOrId, StringComparison.OrdinalIgnoreCase) || x.m_Id.ToString() == nameOrId);
            if (a == null && throwIfNotFound) throw new ArgumentException($"No action '{nameOrId}' in map '{name}'");
            return a;
        }
        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null, string interactions = null, string processors = null, string groups = null, string expectedControlLayout = null)
        {
            var a = new InputAction(name, type) { m_Map = this, interactions = interactions ?? "", processors = processors ?? "", expectedControlType = expectedControlLayout };
            m_Actions.Add(a);
            if (!string.IsNullOrEmpty(binding)) m_Bindings.Add(new InputBinding(binding, name, groups));
            return a;
        }
        public IEnumerator<InputAction> GetEnumerator() => m_Actions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() => Disable();
    }

    public sealed class InputAction : IDisposable
    {
        internal InputActionMap m_Map;
        internal Guid m_Id = Guid.NewGuid();
        readonly List<InputBinding> m_OwnBindings = new List<InputBinding>();
        // Evaluation state.
        internal object m_Value;
        internal float m_Magnitude;
        internal bool m_Actuated, m_PressedThisFrame, m_ReleasedThisFrame, m_PerformedThisFrame;
        internal double m_StartTime;
        internal InputControl m_ActiveControl;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name; this.type = type; this.interactions = interactions ?? ""; this.processors = processors ?? ""; this.expectedControlType = expectedControlType;
            if (!string.IsNullOrEmpty(binding)) m_OwnBindings.Add(new InputBinding(binding, name));
        }
        public string name { get; }
        public Guid id => m_Id;
        public InputActionType type { get; }
        public string expectedControlType { get; set; }
        public string interactions { get; internal set; }
        public string processors { get; internal set; }
        public InputActionMap actionMap => m_Map;
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; internal set; } = InputActionPhase.Disabled;
        public bool triggered => m_PerformedThisFrame;
        public bool inProgress => phase == InputActionPhase.Started || phase == InputActionPhase.Performed;
        public InputControl activeControl => m_ActiveControl;
        public InputBinding? bindingMask { get; set; }
        internal string EffectiveMask => (bindingMask ?? m_Map?.bindingMask ?? m_Map?.m_Asset?.bindingMask)?.groups;

        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(AllBindings().ToArray());
        internal IEnumerable<InputBinding> AllBindings()
        {
            if (m_Map == null) return m_OwnBindings;
            // Composite parts name their action on the composite; keep them together in order.
            var list = new List<InputBinding>();
            bool inMine = false;
            foreach (var b in m_Map.m_Bindings)
            {
                if (b.isPartOfComposite) { if (inMine) list.Add(b); continue; }
                inMine = string.Equals(b.action, name, StringComparison.OrdinalIgnoreCase) || b.action == m_Id.ToString();
                if (inMine) list.Add(b);
            }
            return list;
        }
        public ReadOnlyArray<InputControl> controls => new ReadOnlyArray<InputControl>(InputRuntime.Controls(this).ToArray());

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;
        internal void Raise(InputActionPhase p)
        {
            phase = p;
            var ctx = new CallbackContext(this, p);
            var handler = p switch { InputActionPhase.Started => started, InputActionPhase.Performed => performed, InputActionPhase.Canceled => canceled, _ => null };
            if (p == InputActionPhase.Performed) m_PerformedThisFrame = true;
            try { handler?.Invoke(ctx); m_Map?.RaiseTriggered(ctx); }
            catch (Exception e) { Debug.LogException(e); }
        }

        public void Enable()
        {
            if (enabled) return;
            enabled = true; phase = InputActionPhase.Waiting;
            InputRuntime.Register(this);
        }
        public void Disable()
        {
            if (!enabled) return;
            if (inProgress) Raise(InputActionPhase.Canceled);
            enabled = false; phase = InputActionPhase.Disabled;
            m_Value = null; m_Magnitude = 0; m_Actuated = false; m_ActiveControl = null;
            InputRuntime.Unregister(this);
        }
        public void Dispose() => Disable();

        public TValue ReadValue<TValue>() where TValue : struct => InputRuntime.Convert<TValue>(enabled ? m_Value : null);
        public object ReadValueAsObject() => enabled ? m_Value : null;
        public bool IsPressed() => enabled && m_Actuated;
        public bool IsInProgress() => inProgress;
        public bool WasPressedThisFrame() => enabled && m_PressedThisFrame;
        public bool WasReleasedThisFrame() => enabled && m_ReleasedThisFrame;
        public bool WasPerformedThisFrame() => enabled && m_PerformedThisFrame;
        public float GetControlMagnitude() => enabled ? m_Magnitude : 0f;

        public BindingSyntax AddBinding(string path, string interactions = null, string processors = null, string groups = null)
        {
            var b = new InputBinding(path, name, groups, processors, interactions);
            if (m_Map != null) m_Map.m_Bindings.Add(b); else m_OwnBindings.Add(b);
            return new BindingSyntax(this);
        }
        public CompositeSyntax AddCompositeBinding(string composite, string interactions = null, string processors = null)
        {
            var b = new InputBinding(composite, name, null, processors, interactions) { isComposite = true, name = composite };
            if (m_Map != null) m_Map.m_Bindings.Add(b); else m_OwnBindings.Add(b);
            return new CompositeSyntax(this);
        }
        internal void AddPart(InputBinding part) { if (m_Map != null) m_Map.m_Bindings.Add(part); else m_OwnBindings.Add(part); }
        public void ApplyBindingOverride(int bindingIndex, string path)
        {
            var all = AllBindings().ToList(); var target = all[bindingIndex];
            var list = m_Map != null ? m_Map.m_Bindings : m_OwnBindings;
            int i = list.IndexOf(target); target.overridePath = path; list[i] = target;
        }
        public void RemoveAllBindingOverrides()
        {
            var list = m_Map != null ? m_Map.m_Bindings : m_OwnBindings;
            var mine = AllBindings().ToList();
            for (int i = 0; i < list.Count; i++) if (mine.Contains(list[i])) { var b = list[i]; b.overridePath = null; list[i] = b; }
        }
        /// <summary>
        /// A composite binding shows its own path made readable, where Unity joins the display
        /// strings of its parts. For example, "2DVector" has no "&lt;", so Pretty capitalises it
        /// and puts a space before each upper-case letter and each first digit, giving "2 D Vector"
        /// where Unity would give something like "W/A/S/D". An index past the end gives an empty
        /// string.
        /// </summary>
        public string GetBindingDisplayString(int bindingIndex = 0)
        {
            var all = AllBindings().ToList();
            return bindingIndex < all.Count ? InputControlPath.ToHumanReadableString(all[bindingIndex].effectivePath, InputControlPath.HumanReadableStringOptions.OmitDevice) : "";
        }
        public override string ToString() => m_Map != null ? $"{m_Map.name}/{name}" : name;

        public struct BindingSyntax
        {
            readonly InputAction m_Action;
            internal BindingSyntax(InputAction a) => m_Action = a;
            /// <summary>
            /// These three return the syntax unchanged and ignore their argument, where Unity sets
            /// the group, processor or interaction on the binding just added. So groups given this
            /// way never reach InGroups.
            /// </summary>
            public BindingSyntax WithGroup(string group) => this;
            public BindingSyntax WithProcessor(string processor) => this;
            public BindingSyntax WithInteraction(string interaction) => this;
        }
        public struct CompositeSyntax
        {
            readonly InputAction m_Action;
            internal CompositeSyntax(InputAction a) => m_Action = a;
            public CompositeSyntax With(string partName, string path, string groups = null, string processors = null)
            {
                m_Action.AddPart(new InputBinding(path, m_Action.name, groups, processors) { name = partName, isPartOfComposite = true });
                return this;
            }
        }

        public readonly struct CallbackContext
        {
            readonly InputAction m_Action;
            readonly InputActionPhase m_Phase;
            internal CallbackContext(InputAction action, InputActionPhase phase) { m_Action = action; m_Phase = phase; }
            public InputAction action => m_Action;
            public InputActionPhase phase => m_Phase;
            public bool started => m_Phase == InputActionPhase.Started;
            public bool performed => m_Phase == InputActionPhase.Performed;
            public bool canceled => m_Phase == InputActionPhase.Canceled;
            public InputControl control => m_Action?.m_ActiveControl;
            /// <summary>
            /// Gives the real time at the moment it is read, where Unity gives the time of the
            /// input event that caused the callback. The duration below therefore grows the longer
            /// a handler waits before reading it.
            /// </summary>
            public double time => Time.realtimeSinceStartupAsDouble;
            public double startTime => m_Action?.m_StartTime ?? 0;
            public double duration => time - startTime;
            public TValue ReadValue<TValue>() where TValue : struct => m_Phase == InputActionPhase.Canceled ? default : m_Action.ReadValue<TValue>();
            public object ReadValueAsObject() => m_Phase == InputActionPhase.Canceled ? null : m_Action.ReadValueAsObject();
            /// <summary>
            /// The threshold is fixed at 0.5, where Unity uses the button press point from the
            /// input settings.
            /// </summary>
            public bool ReadValueAsButton() => m_Phase != InputActionPhase.Canceled && m_Action.m_Magnitude >= 0.5f;
        }
    }

    public static class InputControlPath
    {
        [Flags]
        public enum HumanReadableStringOptions { None = 0, OmitDevice = 2, UseShortNames = 4 }

        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None, InputControl control = null)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            string device = null, rest = path;
            if (path.StartsWith("<"))
            {
                int close = path.IndexOf('>');
                if (close < 0) return path;
                device = path.Substring(1, close - 1);
                rest = path.Substring(close + 1);
            }
            else if (path.StartsWith("*")) rest = path.Substring(1);
            var parts = rest.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return device ?? path;
            bool shortNames = (options & HumanReadableStringOptions.UseShortNames) != 0;
            string text;
            if (device == "Keyboard" && parts.Length == 1 && Enum.TryParse<Key>(KeyNameFromControl(parts[0]), true, out var key)) text = KeyDisplay(key);
            else text = string.Join("/", parts.Select(p => Pretty(p, shortNames)));
            if ((options & HumanReadableStringOptions.OmitDevice) == 0 && device != null) text += " [" + device + "]";
            return text;
        }
        static string KeyNameFromControl(string c) => c.Length == 1 && char.IsDigit(c[0]) ? "Digit" + c : c;

        /// <summary>
        /// The symbols are fixed (a US layout), where Unity takes key display names from the
        /// current keyboard layout.
        /// </summary>
        internal static string KeyDisplay(Key k)
        {
            string s = k.ToString();
            if (s.Length == 1) return s;
            if (s.StartsWith("Digit")) return s.Substring(5);
            return k switch
            {
                Key.Backquote => "`", Key.Quote => "'", Key.Semicolon => ";", Key.Comma => ",", Key.Period => ".", Key.Slash => "/", Key.Backslash => "\\",
                Key.LeftBracket => "[", Key.RightBracket => "]", Key.Minus => "-", Key.Equals => "=",
                _ => Pretty(s, false),
            };
        }
        // "leftShift" -> "Left Shift"; with short names the mouse buttons read LMB/RMB/MMB.
        internal static string Pretty(string control, bool shortNames)
        {
            if (string.IsNullOrEmpty(control)) return control;
            if (control.StartsWith("{") && control.EndsWith("}")) control = control.Substring(1, control.Length - 2);
            if (shortNames)
                switch (control)
                {
                    case "leftButton": return "LMB";
                    case "rightButton": return "RMB";
                    case "middleButton": return "MMB";
                }
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < control.Length; i++)
            {
                char c = control[i];
                if (i == 0) sb.Append(char.ToUpperInvariant(c));
                else if (char.IsUpper(c) || (char.IsDigit(c) && !char.IsDigit(control[i - 1]))) sb.Append(' ').Append(c);
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] m_Array;
        public ReadOnlyArray(TValue[] array) => m_Array = array ?? Array.Empty<TValue>();
        public int Count => m_Array?.Length ?? 0;
        public TValue this[int index] => m_Array[index];
        public int IndexOf(Predicate<TValue> predicate) => Array.FindIndex(m_Array ?? Array.Empty<TValue>(), predicate);
        public TValue[] ToArray() => (TValue[])(m_Array ?? Array.Empty<TValue>()).Clone();
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(m_Array ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
