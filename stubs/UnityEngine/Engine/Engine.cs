// Stand-in for the Unity engine: the internal side of the player loop. It keeps every live GameObject and
// MonoBehaviour, sends the script messages in Unity's order, runs coroutines and Invoke calls, and destroys objects.
// The host drives it through EngineHost (EngineHost.cs).
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    internal static class Engine
    {
        internal static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>(); // sorted by execution order
        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float time)> s_PendingDestroy = new List<(Object, float)>();
        static readonly List<InvokeCall> s_Invokes = new List<InvokeCall>();
        static int s_DeferDepth;
        static readonly List<MonoBehaviour> s_Deferred = new List<MonoBehaviour>();
        internal static int s_Phase; // 0 before update, 1 update/coroutines, 2 end of frame
        const BindingFlags kInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static void Register(GameObject go) => s_GameObjects.Add(go);

        // ---- message lookup ----
        sealed class Messages
        {
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnDisable, OnDestroy;
            public int Order;
        }
        static readonly Dictionary<Type, Messages> s_Messages = new Dictionary<Type, Messages>();
        static Messages MessagesOf(Type t)
        {
            if (s_Messages.TryGetValue(t, out var m)) return m;
            m = new Messages
            {
                Awake = FindMethod(t, "Awake"), OnEnable = FindMethod(t, "OnEnable"), Start = FindMethod(t, "Start"),
                Update = FindMethod(t, "Update"), LateUpdate = FindMethod(t, "LateUpdate"), FixedUpdate = FindMethod(t, "FixedUpdate"),
                OnGUI = FindMethod(t, "OnGUI"),
                OnDisable = FindMethod(t, "OnDisable"), OnDestroy = FindMethod(t, "OnDestroy"),
                Order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
            };
            return s_Messages[t] = m;
        }
        internal static MethodInfo FindMethod(Type t, string name, int paramCount = 0)
        {
            for (; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                foreach (var mi in t.GetMethods(kInstance))
                    if (mi.Name == name && mi.GetParameters().Length == paramCount && !mi.IsAbstract) return mi;
            return null;
        }
        internal static int OrderOf(MonoBehaviour mb) => MessagesOf(mb.GetType()).Order;

        static object Call(Object target, MethodInfo mi, params object[] args)
        {
            if (mi == null) return null;
            try { return mi.Invoke(target, args.Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            return null;
        }
        internal static void Invoke(Object target, string message) => Call(target, FindMethod(target.GetType(), message));
        internal static void SendMessage(GameObject go, string name, object value)
        {
            foreach (var mb in go.m_Components.OfType<MonoBehaviour>().ToArray())
            {
                // When no script on the object has the method, nothing happens; Unity's
                // SendMessage, with its default RequireReceiver option, logs an error instead.
                var mi = FindMethod(mb.GetType(), name, value == null ? 0 : 1) ?? FindMethod(mb.GetType(), name, 0);
                if (mi != null) Call(mb, mi, mi.GetParameters().Length == 0 ? Array.Empty<object>() : new[] { value });
            }
        }
        internal static void SendToTree(GameObject go, string name)
        {
            foreach (var g in go.Walk(false).ToArray()) SendMessage(g, name, null);
        }
        internal static void Broadcast(string name, object arg)
        {
            foreach (var mb in s_Behaviours.ToArray())
            {
                if (!mb.isActiveAndEnabled) continue;
                var mi = FindMethod(mb.GetType(), name, arg == null ? 0 : 1);
                if (mi != null) Call(mb, mi, arg == null ? Array.Empty<object>() : new[] { arg });
            }
        }

        // ---- lifecycle ----
        static void AddBehaviour(MonoBehaviour mb)
        {
            if (s_Behaviours.Contains(mb)) return;
            int order = OrderOf(mb), i = s_Behaviours.Count;
            while (i > 0 && OrderOf(s_Behaviours[i - 1]) > order) i--;
            s_Behaviours.Insert(i, mb);
        }

        // Awake then OnEnable, script by script, in execution order (deferred while a scene is being set up).
        internal static void Activate(List<MonoBehaviour> list)
        {
            foreach (var mb in list) AddBehaviour(mb);
            if (s_DeferDepth > 0) { s_Deferred.AddRange(list); return; }
            foreach (var mb in list.OrderBy(OrderOf).ToArray())
            {
                if (mb.m_Destroyed || !mb.gameObject.activeInHierarchy) continue;
                if (!mb.m_Awoken) { mb.m_Awoken = true; Call(mb, MessagesOf(mb.GetType()).Awake); }
                if (mb.m_Enabled && !mb.m_OnEnableCalled && !mb.m_Destroyed && mb.gameObject.activeInHierarchy)
                {
                    mb.m_OnEnableCalled = true;
                    Call(mb, MessagesOf(mb.GetType()).OnEnable);
                }
            }
        }
        internal static void BeginDefer() => s_DeferDepth++;
        internal static void EndDefer()
        {
            if (--s_DeferDepth > 0) return;
            var list = s_Deferred.ToList();
            s_Deferred.Clear();
            Activate(list);
        }

        static void Disable(MonoBehaviour mb)
        {
            if (!mb.m_OnEnableCalled) return;
            mb.m_OnEnableCalled = false;
            Call(mb, MessagesOf(mb.GetType()).OnDisable);
        }

        internal static void HierarchyActiveChanged(GameObject go, bool active)
        {
            if (active)
            {
                Activate(go.Walk(false).SelectMany(g => g.m_Components.OfType<MonoBehaviour>()).ToList());
                return;
            }
            foreach (var g in WalkActiveSelf(go).ToArray())
                foreach (var mb in g.m_Components.OfType<MonoBehaviour>().ToArray())
                {
                    Disable(mb);
                    foreach (var c in mb.m_Coroutines) c.m_Stopped = true;
                }
        }
        static IEnumerable<GameObject> WalkActiveSelf(GameObject go)
        {
            yield return go;
            foreach (var child in go.transform.m_Children.ToArray())
                if (child.gameObject.m_ActiveSelf)
                    foreach (var g in WalkActiveSelf(child.gameObject)) yield return g;
        }
        static IEnumerable<GameObject> WalkAll(GameObject go)
        {
            yield return go;
            foreach (var child in go.transform.m_Children.ToArray())
                foreach (var g in WalkAll(child.gameObject)) yield return g;
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (mb.m_Enabled) { if (mb.gameObject != null && mb.gameObject.activeInHierarchy) Activate(new List<MonoBehaviour> { mb }); }
            else Disable(mb);
        }

        // ---- destruction ----
        internal static void ScheduleDestroy(Object obj, float delay) => s_PendingDestroy.Add((obj, Time.time + delay));

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go:
                {
                    var tree = WalkAll(go).ToArray();
                    var mbs = tree.SelectMany(g => g.m_Components.OfType<MonoBehaviour>()).ToArray();
                    foreach (var mb in mbs) Disable(mb);
                    foreach (var mb in mbs) if (mb.m_Awoken && !mb.m_Destroyed) Call(mb, MessagesOf(mb.GetType()).OnDestroy);
                    go.transform.m_Parent?.m_Children.Remove(go.transform);
                    go.transform.m_Parent = null;
                    foreach (var g in tree)
                    {
                        foreach (var c in g.m_Components) Kill(c);
                        g.m_Destroyed = true;
                        s_GameObjects.Remove(g);
                    }
                    break;
                }
                case Transform:
                    Debug.LogError("Destroying the Transform component is not allowed.");
                    break;
                case MonoBehaviour mb:
                    Disable(mb);
                    if (mb.m_Awoken) Call(mb, MessagesOf(mb.GetType()).OnDestroy);
                    mb.gameObject?.m_Components.Remove(mb);
                    Kill(mb);
                    break;
                case Component c:
                    c.gameObject?.m_Components.Remove(c);
                    Kill(c);
                    break;
                case ScriptableObject so:
                    Invoke(so, "OnDisable");
                    Invoke(so, "OnDestroy");
                    so.m_Destroyed = true;
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }
        static void Kill(Component c)
        {
            c.m_Destroyed = true;
            if (c is MonoBehaviour mb)
            {
                s_Behaviours.Remove(mb);
                foreach (var co in mb.m_Coroutines) co.m_Stopped = true;
                mb.m_DestroyCts?.Cancel();
                s_Invokes.RemoveAll(i => i.Target == mb);
            }
        }
        internal static void FlushDestroys(bool all)
        {
            var due = s_PendingDestroy.Where(p => all || p.time <= Time.time).ToList();
            s_PendingDestroy.RemoveAll(p => due.Contains(p));
            foreach (var (obj, _) in due) DestroyNow(obj);
        }

        // ---- finding ----
        internal static IEnumerable<T> FindObjects<T>(bool includeInactive) where T : Object
        {
            foreach (var go in s_GameObjects.ToArray())
            {
                if (go.m_Destroyed || go.IsAssetTree) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T tg) yield return tg;
                foreach (var c in go.m_Components.ToArray())
                    if (c is T t && !c.m_Destroyed) yield return t;
            }
        }

        // ---- transform replacement (AddComponent<RectTransform>) ----
        internal static Transform ReplaceTransform(GameObject go, Type type)
        {
            var old = go.transform;
            var tr = (Transform)Activator.CreateInstance(type, true);
            tr.m_GameObject = go;
            tr.m_LocalPosition = old.m_LocalPosition; tr.m_LocalRotation = old.m_LocalRotation; tr.m_LocalScale = old.m_LocalScale;
            tr.m_Parent = old.m_Parent;
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = tr;
            foreach (var child in old.m_Children) { child.m_Parent = tr; tr.m_Children.Add(child); }
            old.m_Destroyed = true;
            go.m_Components[0] = tr;
            return tr;
        }

        // ---- instantiate ----
        internal static GameObject CloneGameObject(GameObject original, Transform parent, Vector3? pos, Quaternion? rot, bool worldSpace)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component src, Component dst)>();
            var clone = CloneTree(original, map, pairs);
            clone.name = original.name + "(Clone)";
            foreach (var (src, dst) in pairs) CopyFields(src, dst, map);
            clone.m_SceneHandle = parent != null ? 0 : SceneManagement.SceneManager.ActiveHandle;
            var t = clone.transform;
            if (parent != null)
            {
                t.m_Parent = parent; parent.m_Children.Add(t);
                if (worldSpace && pos == null)
                {
                    // Keep the original's world pose under the new parent.
                    t.position = original.transform.position; t.rotation = original.transform.rotation;
                }
            }
            if (pos.HasValue) t.position = pos.Value;
            if (rot.HasValue) t.rotation = rot.Value;
            if (clone.activeInHierarchy)
                Activate(clone.Walk(false).SelectMany(g => g.m_Components.OfType<MonoBehaviour>()).ToList());
            return clone;
        }
        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, src.transform.GetType()) { layer = src.layer, tag = src.tag };
            go.m_ActiveSelf = src.m_ActiveSelf;
            map[src] = go;
            foreach (var c in src.m_Components)
            {
                if (c.m_Destroyed) continue;
                Component dst;
                if (c is Transform) dst = go.transform;
                else
                {
                    dst = (Component)Activator.CreateInstance(c.GetType(), true);
                    dst.m_GameObject = go;
                    go.m_Components.Add(dst);
                    if (dst is Behaviour b) b.m_Enabled = ((Behaviour)c).m_Enabled;
                }
                map[c] = dst;
                pairs.Add((c, dst));
            }
            foreach (var child in src.transform.m_Children)
            {
                var cg = CloneTree(child.gameObject, map, pairs);
                cg.transform.m_Parent = go.transform;
                go.transform.m_Children.Add(cg.transform);
            }
            return go;
        }

        static readonly HashSet<Type> s_EngineBases = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject) };
        static readonly Dictionary<Type, FieldInfo[]> s_CopyFields = new Dictionary<Type, FieldInfo[]>();

        // Fields Instantiate copies: the serialized ones of script types (as Unity does), every field of the
        // stand-in's own engine types (their state lives on the native side in Unity).
        static FieldInfo[] FieldsToCopy(Type type)
        {
            if (s_CopyFields.TryGetValue(type, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && !s_EngineBases.Contains(t); t = t.BaseType)
            {
                bool engineType = t.Assembly == typeof(Engine).Assembly;
                foreach (var fi in t.GetFields(kInstance))
                {
                    if (t == typeof(Transform) && (fi.Name == nameof(Transform.m_Parent) || fi.Name == nameof(Transform.m_Children))) continue;
                    if (engineType || JsonUtility.IsSerialized(fi)) list.Add(fi);
                }
            }
            return s_CopyFields[type] = list.ToArray();
        }
        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (var fi in FieldsToCopy(src.GetType()))
                fi.SetValue(dst, CopyValue(fi.GetValue(src), map, depth));
        }
        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map != null && map.TryGetValue(o, out var m) ? m : o;
                case string: return value;
                case Delegate: return value;
                case Array arr:
                {
                    var copy = Array.CreateInstance(arr.GetType().GetElementType()!, arr.Length);
                    for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), map, depth + 1), i);
                    return copy;
                }
            }
            var type = value.GetType();
            if (type.IsValueType) return value;
            if (depth > 10) return value;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type)!;
                foreach (var item in (IList)value) list.Add(CopyValue(item, map, depth + 1));
                return list;
            }
            if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Dictionary<,>) || type.GetGenericTypeDefinition() == typeof(HashSet<>)))
                return Activator.CreateInstance(type, value);
            if (type.IsSerializable && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null)
            {
                var copy = Activator.CreateInstance(type, true)!;
                foreach (var fi in JsonUtility.SerializedFields(type)) fi.SetValue(copy, CopyValue(fi.GetValue(value), map, depth + 1));
                return copy;
            }
            return value;
        }
        internal static Object CloneAsset(Object original)
        {
            if (original is InputSystem.InputActionAsset actions) return actions.CloneAsset();
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, null);
            copy.name = original.name + "(Clone)";
            copy.hideFlags = original.hideFlags;
            if (copy is ScriptableObject so) { Invoke(so, "Awake"); Invoke(so, "OnEnable"); }
            return copy;
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName = null)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.m_Destroyed || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine(owner, routine, methodName);
            owner.m_Coroutines.Add(co);
            s_Coroutines.Add(co);
            Step(co);
            return co;
        }
        // Runs the routine until it yields something to wait for (nested IEnumerators run inline).
        static void Step(Coroutine co)
        {
            co.m_Wait = null; co.m_HasWait = false;
            while (!co.m_Stopped)
            {
                var top = co.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, co.m_Owner); Finish(co); return; }
                if (!moved)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                var cur = top.Current;
                if (cur is IEnumerator nested && cur is not CustomYieldInstruction) { co.m_Stack.Push(nested); continue; }
                co.m_Wait = cur; co.m_HasWait = true;
                co.m_WaitFrame = Time.frameCount; co.m_WaitPhase = s_Phase;
                co.m_ResumeAt = cur is WaitForSeconds w ? Time.time + w.m_Seconds : 0f;
                return;
            }
            Finish(co);
        }
        static void Finish(Coroutine co)
        {
            co.m_Done = true;
            co.m_Owner.m_Coroutines.Remove(co);
            s_Coroutines.Remove(co);
        }
        static bool Ready(Coroutine co, bool endOfFrame)
        {
            var w = co.m_Wait;
            if (w is WaitForEndOfFrame) return endOfFrame && (co.m_WaitFrame < Time.frameCount || co.m_WaitPhase < 2);
            if (endOfFrame) return false;
            // A yielded Task holds the coroutine until it completes, whereas Unity does not
            // recognise Task and resumes one frame later. WaitForFixedUpdate has no arm of its
            // own, so it falls to the last arm and resumes on the next frame's Update-phase pass,
            // not after a FixedUpdate step as in Unity.
            return w switch
            {
                null => co.m_WaitFrame < Time.frameCount,
                WaitForSeconds => Time.time >= co.m_ResumeAt,
                Coroutine c => c.m_Done,
                AsyncOperation op => op.isDone,
                CustomYieldInstruction cy => !cy.keepWaiting,
                System.Threading.Tasks.Task t => t.IsCompleted,
                _ => co.m_WaitFrame < Time.frameCount,
            };
        }
        internal static void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in s_Coroutines.ToArray())
            {
                if (co.m_Stopped || co.m_Owner.m_Destroyed) { Finish(co); continue; }
                if (Ready(co, endOfFrame)) Step(co);
            }
        }

        // ---- Invoke / InvokeRepeating ----
        sealed class InvokeCall { public MonoBehaviour Target; public string Method; public float Time; public float Repeat; }
        internal static void Invoke(MonoBehaviour mb, string method, float delay, float repeat)
            => s_Invokes.Add(new InvokeCall { Target = mb, Method = method, Time = Time.time + delay, Repeat = repeat });
        internal static void CancelInvoke(MonoBehaviour mb, string method) => s_Invokes.RemoveAll(i => i.Target == mb && (method == null || i.Method == method));
        internal static bool IsInvoking(MonoBehaviour mb, string method) => s_Invokes.Any(i => i.Target == mb && i.Method == method);
        static void RunInvokes()
        {
            foreach (var call in s_Invokes.ToArray())
            {
                if (call.Time > Time.time || !s_Invokes.Contains(call)) continue;
                if (call.Repeat > 0f) call.Time += call.Repeat; else s_Invokes.Remove(call);
                if (call.Target.m_Destroyed) { s_Invokes.Remove(call); continue; }
                if (call.Target.gameObject.activeInHierarchy) Invoke(call.Target, call.Method);
            }
        }

        // ---- one frame ----
        internal static void RunStarts()
        {
            for (int pass = 0; pass < 8; pass++)
            {
                var pending = s_Behaviours.Where(mb => !mb.m_Started && mb.m_OnEnableCalled && mb.isActiveAndEnabled).ToArray();
                if (pending.Length == 0) return;
                foreach (var mb in pending)
                {
                    if (mb.m_Started || !mb.isActiveAndEnabled) continue;
                    mb.m_Started = true;
                    var r = Call(mb, MessagesOf(mb.GetType()).Start);
                    if (r is IEnumerator routine) StartCoroutine(mb, routine, "Start");
                }
            }
        }
        static void RunMessage(Func<Messages, MethodInfo> pick)
        {
            foreach (var mb in s_Behaviours.ToArray())
            {
                var mi = pick(MessagesOf(mb.GetType()));
                if (mi != null && mb.m_Started && mb.isActiveAndEnabled) Call(mb, mi);
            }
        }
        static float s_FixedAccumulator;
        internal static void RunFrame()
        {
            s_Phase = 0;
            RunStarts();
            s_FixedAccumulator += Time.deltaTime;
            int steps = 0;
            // At most 8 fixed steps run per frame, and any backlog left after the eighth is
            // dropped by zeroing the accumulator; Unity instead bounds catch-up through
            // Time.maximumDeltaTime.
            while (s_FixedAccumulator >= Time.fixedDeltaTime && steps++ < 8)
            {
                s_FixedAccumulator -= Time.fixedDeltaTime;
                Time.s_FixedTime += Time.fixedDeltaTime;
                RunMessage(m => m.FixedUpdate);
            }
            if (steps >= 8) s_FixedAccumulator = 0f;
            s_Phase = 1;
            RunMessage(m => m.Update);
            RunInvokes();
            RunCoroutines(false);
            RunStarts();
            RunMessage(m => m.LateUpdate);
            s_Phase = 2;
            EngineHost.RaiseLateFrame();
            // OnGUI after rendering: one pass a frame (Unity's Layout/Repaint/input events in one).
            GUI.BeginPass();
            RunMessage(m => m.OnGUI);
            GUI.EndPass();
            RunCoroutines(true);
            FlushDestroys(false);
        }
    }
}
