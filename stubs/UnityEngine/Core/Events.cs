// Stand-in for the Unity engine (UnityEngine.Events): UnityAction delegates and UnityEvent listener lists.
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    [Serializable]
    public abstract class UnityEventBase
    {
        /// <summary>
        /// Always 0 in this stub, since it keeps no Inspector-set listeners; in Unity this counts
        /// the persistent listeners saved with the event.
        /// </summary>
        public int GetPersistentEventCount() => 0;
        public abstract void RemoveAllListeners();
    }

    // Listeners are called in the order they were added; a throwing listener is logged and the rest still run.
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        [NonSerialized] readonly List<UnityAction> m_Calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_Calls.Add(call);
        /// <summary>
        /// List.Remove drops only the first matching entry, here and in the generic versions below;
        /// Unity's RemoveListener removes every occurrence of a listener added more than once.
        /// </summary>
        public void RemoveListener(UnityAction call) => m_Calls.Remove(call);
        public override void RemoveAllListeners() => m_Calls.Clear();
        public void Invoke() { foreach (var c in m_Calls.ToArray()) try { c(); } catch (Exception e) { Debug.LogException(e); } }
    }
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        [NonSerialized] readonly List<UnityAction<T0>> m_Calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_Calls.Remove(call);
        public override void RemoveAllListeners() => m_Calls.Clear();
        public void Invoke(T0 a0) { foreach (var c in m_Calls.ToArray()) try { c(a0); } catch (Exception e) { Debug.LogException(e); } }
    }
    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        [NonSerialized] readonly List<UnityAction<T0, T1>> m_Calls = new List<UnityAction<T0, T1>>();
        public void AddListener(UnityAction<T0, T1> call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => m_Calls.Remove(call);
        public override void RemoveAllListeners() => m_Calls.Clear();
        public void Invoke(T0 a0, T1 a1) { foreach (var c in m_Calls.ToArray()) try { c(a0, a1); } catch (Exception e) { Debug.LogException(e); } }
    }
    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        [NonSerialized] readonly List<UnityAction<T0, T1, T2>> m_Calls = new List<UnityAction<T0, T1, T2>>();
        public void AddListener(UnityAction<T0, T1, T2> call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => m_Calls.Remove(call);
        public override void RemoveAllListeners() => m_Calls.Clear();
        public void Invoke(T0 a0, T1 a1, T2 a2) { foreach (var c in m_Calls.ToArray()) try { c(a0, a1, a2); } catch (Exception e) { Debug.LogException(e); } }
    }
}
