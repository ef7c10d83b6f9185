// Stand-in for UnityEngine.GameObject, Component, Behaviour and MonoBehaviour: a real hierarchy of objects
// with components, activation (Awake, OnEnable, OnDisable, OnDestroy as Unity calls them) and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Mimics a Unity object hierarchy: each object keeps its components in a list whose first
    /// entry is its Transform, and adding components, SetActive and enabled bring every behaviour's
    /// Awake, OnEnable and OnDisable up to date through UpdateActivation, with messages found by
    /// reflection on the behaviour's class and its bases below MonoBehaviour.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        /// <summary>
        /// Only one required type can be given here; Unity's attribute also has constructors taking
        /// two or three types.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteInEditMode : Attribute { }

    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> s_all = new List<GameObject>();
        internal static IEnumerable<GameObject> All { get { return s_all; } }

        internal readonly List<Component> ComponentList = new List<Component>();
        private bool m_ActiveSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            s_all.Add(this);
            var t = new Transform();
            t.Attach(this);
            ComponentList.Add(t);
            foreach (Type c in components) AddComponent(c);
        }

        // a bare copy, without running the hierarchy's callbacks yet (Instantiate does that once all is copied)
        private GameObject(GameObject source)
        {
            name = source.name;
            layer = source.layer;
            tag = source.tag;
            m_ActiveSelf = source.m_ActiveSelf;
            s_all.Add(this);
        }

        public Transform transform { get { return (Transform)ComponentList[0]; } }
        public GameObject gameObject { get { return this; } }
        /// <summary>
        /// Any value is kept in this stub, while Unity reports an error for a layer outside 0 to
        /// 31.
        /// </summary>
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return m_ActiveSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !m_ActiveSelf) return false;
                Transform parent = transform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        /// <summary>
        /// A plain string comparison, so a tag that is not defined just gives false here, unlike
        /// Unity, which reports an error for an undefined tag.
        /// </summary>
        public bool CompareTag(string tag) { return this.tag == tag; }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            ActivateHierarchy();
        }

        // brings Awake/OnEnable/OnDisable up to date with the activation of this object and its children
        internal void ActivateHierarchy()
        {
            bool active = activeInHierarchy;
            foreach (Component c in ComponentList.ToArray())
                if (c is Behaviour b) b.UpdateActivation(active);
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.ActivateHierarchy();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.Attach(this);
            ComponentList.Add(c);
            if (c is Behaviour b) b.UpdateActivation(activeInHierarchy);
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return ComponentList.FirstOrDefault(c => c && type.IsInstanceOfType(c)); }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !component.Equals(null);
        }
        public T[] GetComponents<T>() { return ComponentList.Where(c => c && c is T).Cast<T>().ToArray(); }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            return Walk(includeInactive).SelectMany(g => g.ComponentList).FirstOrDefault(c => c && type.IsInstanceOfType(c));
        }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return Walk(includeInactive).SelectMany(g => g.ComponentList).Where(c => c && c is T).Cast<T>().ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }
        public void GetComponentsInChildren<T>(List<T> results) { GetComponentsInChildren(false, results); }

        public T GetComponentInParent<T>() { return GetComponentsInParent<T>(false).FirstOrDefault(); }
        public T GetComponentInParent<T>(bool includeInactive) { return GetComponentsInParent<T>(includeInactive).FirstOrDefault(); }
        /// <summary>
        /// Inactive objects are searched too in this stub, unlike Unity, whose GetComponentInParent
        /// returns only components found on active objects.
        /// </summary>
        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                Component c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }

        // this object and its descendants, depth first; inactive ones only when asked
        private IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.Children.ToArray())
                foreach (GameObject g in child.gameObject.Walk(includeInactive))
                    yield return g;
        }

        /// <summary>
        /// The options are ignored: a message that no method receives is dropped silently, where
        /// Unity with RequireReceiver logs an error. Given a value, only one-parameter methods are
        /// called, while Unity also calls a receiver that takes no parameters.
        /// </summary>
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (Component c in ComponentList.ToArray())
                if (c is MonoBehaviour m) m.Message(methodName, value);
        }

        internal GameObject CloneHierarchy(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(this);
            map[this] = copy;
            foreach (Component c in ComponentList)
            {
                if (!c) continue;
                Component cc;
                if (c is Transform t)
                {
                    var tt = new Transform();
                    tt.CopyPose(t);
                    cc = tt;
                }
                else
                {
                    cc = (Component)Activator.CreateInstance(c.GetType(), true);
                    if (c is Behaviour b) ((Behaviour)cc).SetEnabledQuietly(b.enabled);
                }
                cc.Attach(copy);
                copy.ComponentList.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in transform.Children)
            {
                GameObject childCopy = child.gameObject.CloneHierarchy(map);
                childCopy.transform.AttachTo(copy.transform);
            }
            return copy;
        }

        internal void RemoveComponent(Component c)
        {
            ComponentList.Remove(c);
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in ComponentList.ToArray().Reverse())
                if (c is Behaviour b) b.TearDown();
            foreach (Component c in ComponentList) c.m_Destroyed = true;
            transform.AttachTo(null);
            m_Destroyed = true;
            s_all.Remove(this);
        }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Component : Object
    {
        private GameObject m_GameObject;

        internal void Attach(GameObject owner) { m_GameObject = owner; }

        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return m_GameObject != null ? m_GameObject.transform : null; } }

        public override string name
        {
            get { return m_GameObject != null ? m_GameObject.name : base.name; }
            set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; }
        }

        public bool CompareTag(string tag) { return gameObject.CompareTag(tag); }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public bool TryGetComponent<T>(out T component) { return gameObject.TryGetComponent(out component); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public void GetComponents<T>(List<T> results) { gameObject.GetComponents(results); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type type) { return gameObject.GetComponentInChildren(type); }
        public T[] GetComponentsInChildren<T>() { return gameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { gameObject.GetComponentsInChildren(includeInactive, results); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
        public T GetComponentInParent<T>(bool includeInactive) { return gameObject.GetComponentInParent<T>(includeInactive); }
        public Component GetComponentInParent(Type type) { return gameObject.GetComponentInParent(type); }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            if (this is Transform)
            {
                gameObject.DestroyNow();
                return;
            }
            if (this is Behaviour b) b.TearDown();
            m_Destroyed = true;
            gameObject?.RemoveComponent(this);
        }
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;
        internal bool m_Awoken;
        internal bool m_OnEnabled;
        internal bool m_Started;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (gameObject != null) UpdateActivation(gameObject.activeInHierarchy);
            }
        }

        public bool isActiveAndEnabled { get { return m_OnEnabled; } }

        internal void SetEnabledQuietly(bool value) { m_Enabled = value; }

        internal void UpdateActivation(bool goActive)
        {
            if (m_Destroyed) return;
            if (goActive && !m_Awoken)
            {
                m_Awoken = true;
                PlayerLoopRunner.Register(this);
                Message("Awake", null);
                if (m_Destroyed) return;
            }
            bool want = goActive && m_Enabled && m_Awoken;
            if (want && !m_OnEnabled)
            {
                m_OnEnabled = true;
                Message("OnEnable", null);
            }
            else if (!want && m_OnEnabled)
            {
                m_OnEnabled = false;
                Message("OnDisable", null);
            }
        }

        internal void TearDown()
        {
            if (m_OnEnabled)
            {
                m_OnEnabled = false;
                Message("OnDisable", null);
            }
            if (m_Awoken) Message("OnDestroy", null);
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
            PlayerLoopRunner.Unregister(this);
        }

        // calls a Unity message (Awake, Update, ...) if this behaviour's class declares it; exceptions are
        // logged, as Unity logs them, and do not stop the loop
        internal void Message(string method, object arg)
        {
            var m = MessageCache.Find(GetType(), method, arg != null);
            if (m == null) return;
            try { m.Invoke(this, arg != null ? new[] { arg } : null); }
            catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); }
        }
    }

    internal static class MessageCache
    {
        private static readonly Dictionary<(Type, string, bool), System.Reflection.MethodInfo> s_methods =
            new Dictionary<(Type, string, bool), System.Reflection.MethodInfo>();

        internal static System.Reflection.MethodInfo Find(Type type, string name, bool withArg)
        {
            var key = (type, name, withArg);
            if (s_methods.TryGetValue(key, out var found)) return found;
            const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethods(flags).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == (withArg ? 1 : 0)
                    && !m.IsGenericMethodDefinition);
            return s_methods[key] = found;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private readonly List<Coroutine> m_Coroutines = new List<Coroutine>();
        private readonly List<(string name, float at, float repeat)> m_Invokes = new List<(string, float, float)>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Activation is not checked here: Unity refuses to start a coroutine on an inactive
            // object and logs an error, while this stub starts it and runs its first step at once.
            if (routine == null) throw new NullReferenceException("routine is null");
            var co = new Coroutine(this, routine);
            m_Coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in m_Coroutines) co.Done = true;
            m_Coroutines.Clear();
        }

        public void Invoke(string methodName, float time) { m_Invokes.Add((methodName, Time.time + time, -1f)); }
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            m_Invokes.Add((methodName, Time.time + time, repeatRate));
        }
        public void CancelInvoke() { m_Invokes.Clear(); }
        public void CancelInvoke(string methodName) { m_Invokes.RemoveAll(i => i.name == methodName); }
        public bool IsInvoking(string methodName) { return m_Invokes.Any(i => i.name == methodName); }
        public bool IsInvoking() { return m_Invokes.Count > 0; }

        // one pass of this behaviour's coroutines and Invoke timers, after Update
        internal void RunDelayed()
        {
            for (int i = 0; i < m_Invokes.Count; i++)
            {
                var inv = m_Invokes[i];
                if (inv.at > Time.time) continue;
                if (inv.repeat > 0f) m_Invokes[i] = (inv.name, inv.at + inv.repeat, inv.repeat);
                else m_Invokes.RemoveAt(i--);
                Message(inv.name, null);
                if (!isActiveAndEnabled) return;
            }
            foreach (Coroutine co in m_Coroutines.ToArray())
            {
                if (co.Done) continue;
                if (co.Ready(false)) co.Step();
            }
            m_Coroutines.RemoveAll(c => c.Done);
        }

        internal void RunEndOfFrame()
        {
            foreach (Coroutine co in m_Coroutines.ToArray())
                if (!co.Done && co.Ready(true)) co.Step();
            m_Coroutines.RemoveAll(c => c.Done);
        }
    }
}
