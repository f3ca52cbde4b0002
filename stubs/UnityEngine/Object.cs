/*
 * Engine stand-in: the object model. Objects, game objects and their components, the transform
 * hierarchy, and behaviours with the messages the engine sends them by name (Awake, Update,
 * LateUpdate, OnDisable, OnDestroy). A destroyed object compares equal to null, as in the engine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's object model: each new object joins a live list, and destroying it
    /// runs its teardown and drops it from that list. A game object keeps its transform as its
    /// first component, and its other components reach the hierarchy through that transform.
    /// Instantiate copies a tree in two passes: it first clones each object, then points every
    /// copied field that held an original at its copy.
    /// </summary>
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    public class Object
    {
        /// <summary>Every object not yet destroyed, in creation order.</summary>
        internal static readonly List<Object> Live = new List<Object>();
        private static int _nextId;
        private int _id;
        private bool _destroyed;

        public Object()
        {
            Register();
        }

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;
        /// <summary>
        /// Gives the short type name, while Unity writes the full type name with its namespace.
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Runs what goes with the object, then removes it: it compares equal to null from then on.</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }
            // Tears the object down at once, while Unity's Destroy waits until the end of the
            // current frame.
            obj.Teardown();
            obj._destroyed = true;
            Live.Remove(obj);
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        /// <summary>
        /// Copies the whole hierarchy of a game object: names, active flags and each component with
        /// its field values, with references inside the copy pointing at the copies.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            var copies = new Dictionary<Object, Object>();
            // Only a game object can be copied here, and instantiateInWorldSpace is ignored;
            // unlike Unity, the copy keeps the original's name without a (Clone) suffix and its
            // components get no Awake.
            var copy = ((GameObject)(Object)original).CopyTree(parent, copies);
            foreach (var made in copies.Values)
            {
                made.Remap(copies);
            }
            return (T)(Object)copy;
        }

        internal virtual void Teardown()
        {
        }

        internal Object Clone(Dictionary<Object, Object> copies)
        {
            var copy = (Object)MemberwiseClone();
            copy.Register();
            copies[this] = copy;
            return copy;
        }

        private void Register()
        {
            _id = ++_nextId;
            _destroyed = false;
            Live.Add(this);
        }

        private void Remap(Dictionary<Object, Object> copies)
        {
            for (var type = GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.GetValue(this) is Object value && copies.TryGetValue(value, out var copy))
                    {
                        field.SetValue(this, copy);
                    }
                }
            }
        }

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj._destroyed;
    }

    public sealed class GameObject : Object
    {
        private List<Component> _components = new List<Component>();
        private bool _active = true;

        /// <summary>A RectTransform among the types takes the place of the plain Transform.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components.Where(t => t != typeof(RectTransform)))
            {
                AddComponent(type);
            }
        }

        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag: unlike Unity, no OnEnable or OnDisable is sent to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>The new component's Awake runs at once.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // Awake is sent even when the object is inactive, where Unity waits until the object
            // first becomes active.
            component.Send("Awake");
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        /// <summary>In hierarchy order, this object first; inactive objects are skipped unless asked for.</summary>
        internal void Collect(Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            found.AddRange(_components.Where(type.IsInstanceOfType));
            foreach (Transform child in transform)
            {
                child.gameObject.Collect(type, includeInactive, found);
            }
        }

        internal GameObject CopyTree(Transform parent, Dictionary<Object, Object> copies)
        {
            var copy = (GameObject)Clone(copies);
            copy._components = new List<Component>();
            foreach (var component in _components)
            {
                copy.Attach((Component)component.Clone(copies));
            }
            copy.transform.Reparent(parent);
            foreach (Transform child in transform)
            {
                child.gameObject.CopyTree(copy.transform, copies);
            }
            return copy;
        }

        internal void Detach(Component component) => _components.Remove(component);

        internal override void Teardown()
        {
            foreach (Transform child in transform)
            {
                Destroy(child.gameObject);
            }
            transform.parent = null;
            // The transform goes last, as the other components reach the hierarchy through it.
            foreach (var component in _components.Skip(1).ToArray())
            {
                Destroy(component);
            }
            Destroy(transform);
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var found = new List<Component>();
            gameObject.Collect(type, includeInactive, found);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var component = t.GetComponent<T>();
                if (component != null)
                {
                    return component;
                }
            }
            return default(T);
        }

        /// <summary>Calls the message method of that name, private ones included, where the class has one.</summary>
        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);

        internal override void Teardown() => gameObject.Detach(this);
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        private List<Transform> _children = new List<Transform>();

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?._children.Remove(this);
                _parent = value;
                value?._children.Add(this);
            }
        }

        public int childCount => _children.Count;
        /// <summary>
        /// Fixed at one on each axis, where Unity works it out from the scales up the hierarchy.
        /// </summary>
        public Vector3 lossyScale => new Vector3(1f, 1f, 1f);

        public Transform GetChild(int index) => _children[index];
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null)
            {
                return;
            }
            _parent._children.Remove(this);
            _parent._children.Insert(Math.Max(0, Math.Min(index, _parent._children.Count)), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>Looks among the direct children only.</summary>
        public Transform Find(string name) => _children.FirstOrDefault(child => child.name == name);

        /// <summary>True for the transform itself and for any of its descendants.</summary>
        public bool IsChildOf(Transform ancestor)
        {
            for (var t = this; t != null; t = t._parent)
            {
                if (t == ancestor)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Walks a copy of the child list, so the children can be moved or destroyed meanwhile.</summary>
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        internal void Reparent(Transform newParent)
        {
            _children = new List<Transform>();
            _parent = null;
            parent = newParent;
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                // Only OnDisable is sent here; turning a behaviour back on sends no OnEnable,
                // unlike Unity.
                if (_enabled && !value)
                {
                    Send("OnDisable");
                }
                _enabled = value;
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => EngineLoop.StopCoroutine(routine);

        internal override void Teardown()
        {
            if (enabled && gameObject.activeInHierarchy)
            {
                Send("OnDisable");
            }
            Send("OnDestroy");
            base.Teardown();
        }
    }

    public sealed class Coroutine
    {
        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
        }

        internal MonoBehaviour Owner { get; }
        internal IEnumerator Routine { get; }
    }
}
