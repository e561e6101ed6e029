// Stand-in for UnityEngine's object model (Object, GameObject, Component, MonoBehaviour), no renderer.
using System;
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

    public class Object
    {
        // Every component not yet destroyed, in the order it was added.
        internal static readonly List<Component> Live = new List<Component>();
        internal bool destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            return Clone(original, parent, new Dictionary<Object, Object>());
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            Clone(original as GameObject ?? ((Component)(Object)original).gameObject, null, map);
            return (T)map[original];
        }

        /// <summary>
        /// This stub destroys the object at once, children and OnDestroy included, while Unity
        /// waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                go.Kill();
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                c.Kill();
            }
            else
            {
                obj.destroyed = true;
            }
        }

        /// <summary>
        /// This stub also returns components of inactive objects, and never returns GameObjects or
        /// ScriptableObjects. Unity skips inactive objects and finds any loaded Object type.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Live.OfType<T>().ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => obj != null;

        public override string ToString() => name;

        // Clones the hierarchy, remaps references into it, then runs AfterClone and Awake.
        private static GameObject Clone(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject root = CopyTree(original, map);
            root.name += "(Clone)";
            if (parent != null)
            {
                root.transform.SetParent(parent, false);
            }
            List<Component> clones = map.Values.OfType<Component>().Where(c => !(c is Transform)).ToList();
            foreach (Component c in clones)
            {
                for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Only fields that hold an Object directly are remapped to the clone.
                        // References inside arrays and lists still point into the original, while
                        // Unity remaps them too.
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out Object m))
                        {
                            f.SetValue(c, m);
                        }
                    }
                }
            }
            foreach (Component c in clones)
            {
                c.AfterClone();
            }
            if (root.activeInHierarchy)
            {
                root.Wake();
            }
            return root;
        }

        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var dst = new GameObject(src.name) { activeSelfField = src.activeSelf };
            map[src] = dst;
            var from = (RectTransform)src.transform;
            var to = (RectTransform)dst.transform;
            to.CopyFrom(from);
            map[from] = to;
            foreach (Component c in src.components)
            {
                if (!(c is Transform))
                {
                    // MemberwiseClone copies every field, private ones included, and leaves lists
                    // and arrays shared with the original. Unity copies only serialized fields and
                    // gives the clone its own lists.
                    var copy = (Component)c.MemberwiseClone();
                    copy.destroyed = false;
                    if (copy is MonoBehaviour b)
                    {
                        b.awoken = false;
                    }
                    dst.Attach(copy);
                    map[c] = copy;
                }
            }
            foreach (Transform child in from.children)
            {
                CopyTree(child.gameObject, map).transform.SetParent(to, false);
            }
            return dst;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            // In this stub every object gets a RectTransform, while a new GameObject in Unity has
            // a plain Transform.
            transform = new RectTransform();
            Attach(transform);
        }

        public Transform transform { get; }
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => activeSelfField && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy && c is MonoBehaviour b)
            {
                b.Wake();
            }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            activeSelfField = value;
            if (activeInHierarchy)
            {
                Wake();
            }
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children)
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }

        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
            Live.Add(c);
        }

        // Runs Awake on every component in this active subtree that has not had it yet.
        internal void Wake()
        {
            foreach (MonoBehaviour b in components.OfType<MonoBehaviour>().ToArray())
            {
                b.Wake();
            }
            foreach (Transform child in transform.children.ToArray())
            {
                if (child.gameObject.activeSelf)
                {
                    child.gameObject.Wake();
                }
            }
        }

        internal void Kill()
        {
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.Kill();
            }
            foreach (Component c in components.ToArray())
            {
                c.Kill();
            }
            destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();

        // Called on each cloned component once references are remapped, before Awake.
        internal virtual void AfterClone()
        {
        }

        /// <summary>
        /// This stub sends OnDestroy even to a behaviour that never had Awake. Unity sends it only
        /// to objects that have been active.
        /// </summary>
        internal void Kill()
        {
            (this as MonoBehaviour)?.Call("OnDestroy");
            destroyed = true;
            Live.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    /// <summary>
    /// This stub only ever sends Awake and OnDestroy, while Unity also sends OnEnable, Start,
    /// Update and its other messages.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool awoken;

        internal void Wake()
        {
            if (!awoken && !destroyed)
            {
                awoken = true;
                Call("Awake");
            }
        }

        // Calls a parameterless message method of any visibility, declared here or on a base type.
        internal void Call(string message)
        {
            Type type = GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null; t = t.BaseType)
                {
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[(type, message)] = m;
            }
            if (m != null)
            {
                ((Action)Delegate.CreateDelegate(typeof(Action), this, m))();
            }
        }
    }
}
