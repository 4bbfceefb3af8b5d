// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour):
// the engine can't be had here. Objects, components and their lifecycle work as Unity documents
// them; there is no scene file, renderer or physics behind them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        private string m_name = "";

        public virtual string name
        {
            get => m_name;
            set => m_name = value ?? "";
        }

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => !IsNull(obj);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public override string ToString() => name;

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.m_destroyed;

        /// <summary>
        /// Runs OnDestroy of every behaviour on the object and its children, then marks them
        /// destroyed and takes the object out of the scene.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Destruction happens at once here, so the object reads as null straight after the
            // call; Unity delays it until after the current Update loop.
            if (IsNull(obj))
            {
                return;
            }

            if (obj is GameObject go)
            {
                List<GameObject> tree = go.transform.Hierarchy().Select(t => t.gameObject).ToList();
                foreach (MonoBehaviour mb in tree.SelectMany(g => g.m_components.OfType<MonoBehaviour>()).ToList())
                {
                    Lifecycle.Destroyed(mb);
                }

                go.transform.SetParent(null, true);
                foreach (GameObject g in tree)
                {
                    foreach (Component c in g.m_components)
                    {
                        c.m_destroyed = true;
                    }
                    g.m_destroyed = true;
                    GameObject.s_live.Remove(g);
                }
            }
            else if (obj is Component component)
            {
                if (component is Transform)
                {
                    // Unity logs an error and keeps the Transform instead of throwing.
                    throw new InvalidOperationException("A Transform can't be destroyed alone.");
                }

                if (component is MonoBehaviour mb)
                {
                    Lifecycle.Destroyed(mb);
                }
                component.gameObject.m_components.Remove(component);
                component.m_destroyed = true;
            }
            else
            {
                obj.m_destroyed = true;
            }
        }

        /// <summary>There is only one scene here, so every object already survives scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>
        /// Copies the GameObject (or the GameObject of the component), its children and its
        /// components' serialized fields, with references inside the copy pointed at the copy.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Any other Object, such as a ScriptableObject, fails this cast with an
            // InvalidCastException; Unity copies such an object.
            GameObject source = original is Component c ? c.gameObject : (GameObject)(Object)original;
            if (IsNull(source))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            var map = new Dictionary<Object, Object>();
            GameObject copy = Cloner.CloneTree(source, map);
            Cloner.CopyFields(map);
            copy.name = source.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            Lifecycle.Activate(copy);
            return (T)map[original];
        }

        /// <summary>Every live object of the type in the scene, inactive ones only when asked for.</summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            IEnumerable<GameObject> active = GameObject.s_live.Where(g => includeInactive || g.activeInHierarchy).ToList();
            if (typeof(T) == typeof(GameObject))
            {
                return active.Cast<T>().ToArray();
            }
            return active.SelectMany(g => g.m_components.OfType<T>()).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            var transform = new Transform();
            transform.m_gameObject = this;
            m_components.Add(transform);
            s_live.Add(this);
        }

        public Transform transform => (Transform)m_components[0];

        public GameObject gameObject => this;

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Activating runs the pending Awake calls of the object and its children.</summary>
        public void SetActive(bool value)
        {
            if (m_activeSelf == value)
            {
                return;
            }
            m_activeSelf = value;
            // Deactivating only clears the flag, and no OnEnable or OnDisable is ever sent here;
            // Unity sends OnDisable on deactivation and OnEnable after Awake on activation.
            if (value)
            {
                Lifecycle.Activate(this);
            }
        }

        internal void SetActiveSilently(bool value) => m_activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Awake runs at once on an active object, on an inactive one when it is activated.</summary>
        public Component AddComponent(Type type)
        {
            // RequireComponent attributes on the type add nothing here, while Unity adds the
            // required components first.
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is MonoBehaviour mb && activeInHierarchy)
            {
                Lifecycle.Awake(mb);
            }
            return component;
        }

        internal void Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
            if (component is MonoBehaviour mb)
            {
                Lifecycle.Register(mb);
            }
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return transform.Hierarchy()
                .Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.m_components.OfType<T>())
                .ToArray();
        }

        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched too here; Unity's GetComponentInParent without
            // includeInactive skips components on inactive objects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject.transform;

        public override string name
        {
            get => m_gameObject.name;
            set => m_gameObject.name = value;
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;
    }

    /// <summary>
    /// Runs the messages Unity sends to behaviours. They are found by name, private or not, on
    /// the behaviour's own type and its bases, so Harmony patches on them run.
    /// </summary>
    internal static class Lifecycle
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(MonoBehaviour mb) => s_behaviours.Add(mb);

        internal static void Awake(MonoBehaviour mb)
        {
            if (mb.m_awoken)
            {
                return;
            }
            mb.m_awoken = true;
            Send(mb, "Awake");
        }

        /// <summary>Runs Awake, in hierarchy order, on every behaviour the activation woke.</summary>
        internal static void Activate(GameObject go)
        {
            if (!go.activeInHierarchy)
            {
                return;
            }
            foreach (Transform t in go.transform.Hierarchy().ToList())
            {
                if (!t.gameObject.activeInHierarchy)
                {
                    continue;
                }
                foreach (MonoBehaviour mb in t.gameObject.m_components.OfType<MonoBehaviour>().ToList())
                {
                    if (mb)
                    {
                        Awake(mb);
                    }
                }
            }
        }

        internal static void Destroyed(MonoBehaviour mb)
        {
            s_behaviours.Remove(mb);
            if (mb.m_awoken)
            {
                Send(mb, "OnDestroy");
            }
        }

        /// <summary>Starts what has not started yet, then updates every live, enabled behaviour of an active object.</summary>
        internal static void RunFrame()
        {
            foreach (MonoBehaviour mb in Runnable())
            {
                if (!mb.m_started && Runs(mb))
                {
                    mb.m_started = true;
                    Send(mb, "Start");
                }
            }
            foreach (MonoBehaviour mb in Runnable())
            {
                if (mb.m_started && Runs(mb))
                {
                    Send(mb, "Update");
                }
            }
        }

        private static List<MonoBehaviour> Runnable() => s_behaviours.Where(Runs).ToList();

        private static bool Runs(MonoBehaviour mb) => mb && mb.m_awoken && mb.enabled && mb.gameObject.activeInHierarchy;

        private static void Send(MonoBehaviour mb, string message)
        {
            MethodInfo method = Find(mb.GetType(), message);
            if (method == null)
            {
                return;
            }
            try
            {
                // Invoking a Start declared as IEnumerator only builds the enumerator, so its body
                // never runs here; Unity runs such a Start as a coroutine.
                method.Invoke(mb, null);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (s_methods.TryGetValue((type, message), out MethodInfo found))
            {
                return found;
            }
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null)
                {
                    break;
                }
            }
            s_methods[(type, message)] = found;
            return found;
        }
    }

    /// <summary>
    /// Instantiate's copy: serialized fields (public ones, and every field of the engine's own
    /// components) are copied; lists, arrays and [Serializable] classes are copied deeply; a
    /// reference to an object inside the original points at its copy.
    /// </summary>
    internal static class Cloner
    {
        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.SetActiveSilently(source.activeSelf);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;

            foreach (Component component in source.m_components.Skip(1))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(clone);
                map[component] = clone;
            }

            foreach (Transform child in source.transform.Children())
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        internal static void CopyFields(Dictionary<Object, Object> map)
        {
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
            {
                if (!(pair.Key is Component) || pair.Key is Transform)
                {
                    continue;
                }
                for (Type t = pair.Key.GetType(); t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
                {
                    bool engineType = t.Assembly == typeof(Object).Assembly;
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Unity also copies private fields marked SerializeField and skips public
                        // ones marked NonSerialized; here a script's field is copied exactly when
                        // it is public.
                        if (engineType || field.IsPublic)
                        {
                            field.SetValue(pair.Value, Copy(field.GetValue(pair.Key), map));
                        }
                    }
                }
            }
        }

        private static object Copy(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object obj:
                    return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    for (int i = 0; i < arrayCopy.Length; i++)
                    {
                        arrayCopy.SetValue(Copy(array.GetValue(i), map), i);
                    }
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list)
                    {
                        listCopy.Add(Copy(item, map));
                    }
                    return listCopy;
            }

            Type type = value.GetType();
            // A field holding a class not marked Serializable keeps the original's reference here;
            // Unity does not serialize such a field, so its clone gets the value its constructor
            // sets.
            if (type.IsPrimitive || type.IsEnum || value is string || !type.IsSerializable || typeof(Delegate).IsAssignableFrom(type))
            {
                return value;
            }

            object copy = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(copy, Copy(field.GetValue(value), map));
                }
            }
            return copy;
        }
    }
}
