// Stand-in for the Unity engine (UnityEngine): objects, game objects, components and their lifecycle
// (Awake, OnDisable, FixedUpdate, Update), Instantiate, Destroy and scenes. It is not the engine; it
// does only what src/ and the host's part call. EngineLoop is the host's side of it: frames and
// scene unloading.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        private string objectName;
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Returns only the name, unlike Unity, whose Object.ToString also appends the type in
        /// parentheses.
        /// </summary>
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        // A GameObject is copied under `parent`, keeping its local transform.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
            if (original is GameObject source)
            {
                GameObject copy = CopyTree(source, parent, copies);
                copy.name = source.name + "(Clone)";
                // Fields are copied once every copy exists, so references inside the tree point at
                // the copies.
                foreach (KeyValuePair<Object, Object> pair in copies)
                {
                    if (pair.Key is Component && !(pair.Key is Transform))
                    {
                        CopyFields(pair.Key, pair.Value, typeof(Component), copies);
                    }
                }
                if (copy.activeInHierarchy)
                {
                    EngineLoop.Visit(copy, true);
                }
                return (T)(Object)copy;
            }

            // A component original is copied alone into a bare object that still points at the
            // same gameObject and is not added to its components, unlike Unity, which clones the
            // component's whole GameObject and returns the copy's component.
            Object clone = (Object)RuntimeHelpers.GetUninitializedObject(original.GetType());
            CopyFields(original, clone, null, copies);
            clone.name = original.name + "(Clone)";
            return (T)clone;
        }

        private static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> copies)
        {
            GameObject copy = new GameObject(source.name) { active = source.active, hideFlags = source.hideFlags };
            copies[source] = copy;
            copies[source.transform] = copy.transform;
            copy.transform.Attach(parent);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source.components)
            {
                if (!(component is Transform))
                {
                    Component made = (Component)RuntimeHelpers.GetUninitializedObject(component.GetType());
                    made.gameObject = copy;
                    copy.components.Add(made);
                    copies[component] = made;
                }
            }
            foreach (Transform child in source.transform.children)
            {
                CopyTree(child.gameObject, copy.transform, copies);
            }
            return copy;
        }

        // Copies the fields declared below `stop`; lists, dictionaries and arrays are copied too.
        private static void CopyFields(object from, object to, Type stop, Dictionary<Object, Object> copies)
        {
            for (Type type = from.GetType(); type != stop && type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(to, CopyValue(field.GetValue(from), copies));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> copies)
        {
            switch (value)
            {
                case Object unityObject:
                    return copies.TryGetValue(unityObject, out Object copy) ? copy : unityObject;
                case Array array:
                    Array newArray = (Array)array.Clone();
                    for (int i = 0; i < newArray.Length; i++)
                    {
                        newArray.SetValue(CopyValue(array.GetValue(i), copies), i);
                    }
                    return newArray;
                case IList list:
                    IList newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list)
                    {
                        newList.Add(CopyValue(item, copies));
                    }
                    return newList;
                case IDictionary dictionary:
                    IDictionary newDictionary = (IDictionary)Activator.CreateInstance(value.GetType());
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        newDictionary[entry.Key] = CopyValue(entry.Value, copies);
                    }
                    return newDictionary;
                default:
                    return value;
            }
        }

        /// <summary>
        /// Destruction takes effect at once, so the object compares equal to null right after the
        /// call, unlike Unity, which waits until after the current frame's update loop; no
        /// OnDestroy is sent either.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            if (obj is GameObject gameObject)
            {
                gameObject.DestroyTree();
            }
            else if (obj is Component component && !(component is Transform))
            {
                if (component.gameObject.activeInHierarchy)
                {
                    EngineLoop.Disable(component);
                }
                component.gameObject.components.Remove(component);
                component.destroyed = true;
            }
            else
            {
                // A Transform also lands here and is only marked destroyed while its object stays,
                // whereas Unity refuses to destroy a Transform and logs an error.
                obj.destroyed = true;
            }
        }

        // The root object (and so its children) is kept when the scene unloads.
        public static void DontDestroyOnLoad(Object target)
        {
            // For a child object this marks its root as kept, unlike Unity, which only accepts
            // root objects and warns about others instead.
            GameObject gameObject = target as GameObject ?? (target as Component)?.gameObject;
            gameObject.transform.root.gameObject.kept = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return GameObject.all.Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<T>()).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        internal bool kept;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            all.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => Transition(() => active = value);

        // Runs a change of activity and sends Awake or OnDisable to what it switched on or off.
        internal void Transition(Action change)
        {
            bool was = activeInHierarchy;
            change();
            if (was != activeInHierarchy)
            {
                EngineLoop.Visit(this, !was);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy)
            {
                EngineLoop.Awaken(component);
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject gameObject, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy)
            {
                return;
            }
            found.AddRange(gameObject.components.OfType<T>());
            foreach (Transform child in gameObject.transform.children)
            {
                Collect(child.gameObject, found, includeInactive);
            }
        }

        // OnDisable reaches the whole tree once, from its top, before the tree is dropped.
        internal void DestroyTree()
        {
            if (activeInHierarchy)
            {
                EngineLoop.Visit(this, false);
            }
            transform.Attach(null);
            Drop();
        }

        private void Drop()
        {
            foreach (Transform child in transform.children)
            {
                child.gameObject.Drop();
            }
            foreach (Component component in components)
            {
                component.destroyed = true;
            }
            destroyed = true;
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        internal bool awoken;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; !(t is null); t = t.parent)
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

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled && !value && gameObject.activeInHierarchy)
                {
                    EngineLoop.Disable(this);
                }
                isEnabled = value;
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Resources
    {
        // Asset path -> asset; the game's part fills it.
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out Object asset) ? asset as T : null;

        public static T[] LoadAll<T>(string folder) where T : Object
        {
            return assets.Where(a => a.Key.StartsWith(folder + "/")).Select(a => a.Value).OfType<T>().ToArray();
        }
    }

    /// <summary>
    /// The host's side of the engine: one frame is FixedUpdate then Update on every enabled
    /// behaviour of an active object, lower DefaultExecutionOrder first.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        /// <summary>
        /// Each step sends FixedUpdate once and Update once with the same deltaTime, unlike Unity,
        /// which runs FixedUpdate on its own fixed timestep, possibly several times or not at all
        /// in a frame; Start is never sent here, though Unity sends it before a behaviour's first
        /// Update.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (string message in new[] { "FixedUpdate", "Update" })
            {
                List<MonoBehaviour> running = Object.FindObjectsOfType<MonoBehaviour>()
                    .OrderBy(b => Order(b.GetType())).ToList();
                foreach (MonoBehaviour behaviour in running)
                {
                    if (!behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                    {
                        Send(behaviour, message);
                    }
                }
            }
        }

        private static int Order(Type type)
        {
            if (!orders.TryGetValue(type, out int order))
            {
                order = orders[type] = type.GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0;
            }
            return order;
        }

        // Destroys every root object that DontDestroyOnLoad did not keep, as loading a scene does.
        public static void UnloadScene()
        {
            foreach (GameObject gameObject in GameObject.all.Where(g => g.transform.parent is null && !g.kept).ToList())
            {
                gameObject.DestroyTree();
            }
        }

        internal static void Visit(GameObject gameObject, bool activating)
        {
            foreach (Component component in gameObject.components.ToArray())
            {
                if (activating)
                {
                    Awaken(component);
                }
                else
                {
                    Disable(component);
                }
            }
            foreach (Transform child in gameObject.transform.children.ToArray())
            {
                if (child.gameObject.active)
                {
                    Visit(child.gameObject, activating);
                }
            }
        }

        /// <summary>
        /// Only Awake is sent, and only the first time a component becomes active; unlike Unity, no
        /// OnEnable follows, so reactivating an object or re-enabling a behaviour sends nothing.
        /// </summary>
        internal static void Awaken(Component component)
        {
            if (!component.awoken)
            {
                component.awoken = true;
                Send(component, "Awake");
            }
        }

        internal static void Disable(Component component)
        {
            if (component.awoken && component is Behaviour behaviour && behaviour.enabled)
            {
                Send(component, "OnDisable");
            }
        }

        private static void Send(Component component, string message)
        {
            if (!messages.TryGetValue((component.GetType(), message), out MethodInfo method))
            {
                for (Type type = component.GetType(); method is null && type != null; type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[(component.GetType(), message)] = method;
            }
            method?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }
}
