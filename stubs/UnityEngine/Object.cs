// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// MonoBehaviour, ScriptableObject, Resources). Plain: it keeps every live object findable, starts a
// component with Awake when it is added, calls OnDestroy when it is destroyed, and copies hierarchies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> Live = new List<Object>();
        private static int _nextInstanceId;
        private int _instanceId;
        private bool _destroyed;
        private string _name;

        public Object() => Register();

        public virtual string name { get => _name; set => _name = value; }

        public int GetInstanceID() => _instanceId;

        private void Register()
        {
            _instanceId = ++_nextInstanceId;
            Live.Add(this);
        }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed, bNull = b is null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Plain reference equality, unlike Unity, where a destroyed object's Equals(null) is true,
        /// just as with ==.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        internal static T[] FindAll<T>() => Live.OfType<T>().ToArray();

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform) Destroy(child.gameObject);
                go.transform.parent = null;
                foreach (Component c in Enumerable.Reverse(go.components.ToArray())) Destroy(c);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                (component as MonoBehaviour)?.SendEngineMessage("OnDestroy");
            }
            // The object dies at once, unlike Unity's Destroy, which waits until the end of the
            // current frame.
            obj._destroyed = true;
            Live.Remove(obj);
        }

        /// <summary>
        /// Copies the object with its components (their fields, with references into the copied
        /// hierarchy pointing at the copies) and its children, as the parent's last child.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (Object clone in map.Values)
            {
                for (Type t = clone.GetType(); t != typeof(Object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.GetValue(clone) is Object target && map.TryGetValue(target, out Object mapped))
                            f.SetValue(clone, mapped);
                    }
                }
            }
            // No Awake or OnEnable reaches the copies, unlike Unity's Instantiate, which wakes the
            // components of an active clone.
            copy.transform.parent = parent;
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = (GameObject)source.ShallowCopy(map);
            go.components = source.components.Select(c => (Component)c.ShallowCopy(map)).ToList();
            foreach (Component c in go.components) c.gameObject = go;
            go.transform.ResetHierarchy();
            foreach (Transform child in source.transform)
                CopyTree(child.gameObject, map).transform.parent = go.transform;
            return go;
        }

        private Object ShallowCopy(Dictionary<Object, Object> map)
        {
            // MemberwiseClone copies every field, private and unserialized ones included, while
            // Unity's Instantiate copies only serialized fields.
            var copy = (Object)MemberwiseClone();
            copy.Register();
            map[this] = copy;
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here, while Unity's SetActive also sends OnEnable or OnDisable to
        /// the components.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        /// <summary>
        /// Adds the component and calls its Awake, as the engine does. Adding a RectTransform
        /// replaces the object's Transform in place.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            // Below, Awake is sent even on an inactive object and OnEnable never is, unlike Unity.
            var component = new T { gameObject = this };
            if (component is Transform replacement)
            {
                Transform old = transform;
                components[0] = replacement;
                replacement.TakeOver(old);
            }
            else components.Add(component);
            (component as MonoBehaviour)?.SendEngineMessage("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>
        /// This object's components first, then its children's, depth-first in sibling order.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform) Collect(child.gameObject, found, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal void SendEngineMessage(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(this, null);
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object, unlike Unity, which also calls the new instance's Awake and
        /// OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>();
    }
}
