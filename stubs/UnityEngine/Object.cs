// Stand-in for UnityEngine.Object: identity, names, the "destroyed equals null" rule, Destroy (at the end
// of the frame), Instantiate (a deep copy of a GameObject hierarchy, references inside it remapped) and
// FindObjectsOfType over the live objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int s_nextId;
        private static readonly List<Object> s_pendingDestroy = new List<Object>();
        private static readonly List<KeyValuePair<float, Object>> s_delayedDestroy = new List<KeyValuePair<float, Object>>();

        private int m_InstanceID;
        private string m_Name = "";
        internal bool m_Destroyed;

        public Object() { m_InstanceID = System.Threading.Interlocked.Increment(ref s_nextId); }

        public virtual string name { get { return m_Name; } set { m_Name = value ?? ""; } }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return m_InstanceID; }

        public override int GetHashCode() { return m_InstanceID; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && !this; }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null) || x.m_Destroyed;
            bool yNull = ReferenceEquals(y, null) || y.m_Destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }
        public static implicit operator bool(Object exists) { return !ReferenceEquals(exists, null) && !exists.m_Destroyed; }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        // ---- destruction ----

        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        public static void Destroy(Object obj, float t)
        {
            if (ReferenceEquals(obj, null) || obj.m_Destroyed) return;
            if (t > 0f) s_delayedDestroy.Add(new KeyValuePair<float, Object>(Time.time + t, obj));
            else if (!s_pendingDestroy.Contains(obj)) s_pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }
        /// <summary>
        /// allowDestroyingAssets is ignored and any object is destroyed at once, where Unity
        /// refuses to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (ReferenceEquals(obj, null) || obj.m_Destroyed) return;
            obj.DestroyNow();
        }

        /// <summary>
        /// Does nothing, where Unity moves the object's root into a scene that survives scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Runs the destructions that are due: called by the player loop at the end of each frame.</summary>
        internal static void ProcessDestroys()
        {
            for (int i = s_delayedDestroy.Count - 1; i >= 0; i--)
                if (s_delayedDestroy[i].Key <= Time.time)
                {
                    s_pendingDestroy.Add(s_delayedDestroy[i].Value);
                    s_delayedDestroy.RemoveAt(i);
                }
            while (s_pendingDestroy.Count > 0)
            {
                Object[] batch = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (Object o in batch)
                    if (!o.m_Destroyed) o.DestroyNow();
            }
        }

        internal virtual void DestroyNow() { m_Destroyed = true; }

        // ---- instantiation ----

        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Instantiate((Object)original, parent, false); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation);
        }

        public static Object Instantiate(Object original) { return Clone(original, null, false, null, null); }
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            return Clone(original, parent, instantiateInWorldSpace, null, null);
        }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return Clone(original, null, true, position, rotation);
        }

        private static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                // An object that is neither a GameObject nor a Component is copied field by field,
                // so arrays, lists and other reference fields stay shared with the original, where
                // Unity copies its serialized data.
                Object copy = (Object)original.MemberwiseCloneObject();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject clone = sourceGo.CloneHierarchy(map);
            clone.name = sourceGo.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
                if (pair.Key is Component && !(pair.Key is Transform)) CopySerialized(pair.Key, pair.Value, map);

            Transform t = clone.transform;
            if (parent != null) t.SetParent(parent, worldStays);
            if (position.HasValue) t.SetPositionAndRotation(position.Value, rotation.Value);
            clone.ActivateHierarchy();
            return original is GameObject ? clone : map[original];
        }

        internal object MemberwiseCloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceID = System.Threading.Interlocked.Increment(ref s_nextId);
            return copy;
        }

        private static readonly Dictionary<Type, FieldInfo[]> s_serialized = new Dictionary<Type, FieldInfo[]>();

        // as Unity serializes: public or [SerializeField] instance fields, not readonly, not [NonSerialized]; and what
        // is set on a built-in component (its properties, kept in this stand-in's own types)
        private static FieldInfo[] SerializedFields(Type type)
        {
            if (s_serialized.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false)
                        && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)
                            || t.Assembly == typeof(Object).Assembly && f.Name.EndsWith(">k__BackingField"))));
            return s_serialized[type] = list.ToArray();
        }

        private static bool IsList(Type type) { return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>); }

        // the copy gets the original's serialized values; references into the copied hierarchy point at
        // their copies, arrays and lists are copied
        private static void CopySerialized(Object source, Object copy, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in SerializedFields(source.GetType()))
                f.SetValue(copy, CopyValue(f.GetValue(source), map));
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (value is Array array)
            {
                var copied = (Array)array.Clone();
                for (int i = 0; i < copied.Length; i++)
                    if (copied.GetValue(i) is Object e && map.TryGetValue(e, out Object m)) copied.SetValue(m, i);
                return copied;
            }
            if (value is IList list && IsList(value.GetType()))
            {
                var copied = (IList)Activator.CreateInstance(value.GetType());
                foreach (object e in list)
                    copied.Add(e is Object eo && map.TryGetValue(eo, out Object m) ? m : e);
                return copied;
            }
            return value;
        }

        // ---- finding ----

        public static T FindObjectOfType<T>() where T : Object { return FindObjectsOfType<T>().FirstOrDefault(); }
        public static T FindFirstObjectByType<T>() where T : Object { return FindObjectsOfType<T>(false).FirstOrDefault(); }
        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType<T>(false); }
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        }
        /// <summary>
        /// sortMode is ignored: the objects come in the order of GameObject.All, where Unity sorts
        /// them by instance ID when asked to.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object { return FindObjectsOfType<T>(false); }
        public static Object FindObjectOfType(Type type) { return FindObjectsOfType(type).FirstOrDefault(); }
        public static Object[] FindObjectsOfType(Type type) { return FindObjectsOfType(type, false); }

        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (GameObject go in GameObject.All)
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (Component c in go.ComponentList)
                    if (type.IsInstanceOfType(c)) found.Add(c);
            }
            return found.ToArray();
        }
    }
}
