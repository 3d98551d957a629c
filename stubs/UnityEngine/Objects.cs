// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Transform,
// Resources, scenes), in memory, one scene at a time. Not Unity: just enough for the plug-in to run.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        internal static readonly List<Object> Live = new List<Object>();
        int id = ++nextId;
        internal bool destroyed;
        public string name { get; set; }
        public Object() { Live.Add(this); }
        public int GetInstanceID() { return id; }
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed, bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        /// <summary>
        /// Plain reference equality, so a destroyed object does not Equals null here, whereas
        /// Unity's Equals compares the way == does.
        /// </summary>
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return id; }
        /// <summary>Destroys at once: a GameObject takes its children and components with it, and each MonoBehaviour gets OnDestroy.</summary>
        public static void Destroy(Object target)
        {
            // Unity only marks the object and removes it after the current frame's updates; here
            // it reads as null through == as soon as this call returns.
            if (target == null) return;
            if (target is GameObject go) {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var component in go.components.ToArray()) Destroy(component);
                if (go.transform.parent != null) go.transform.parent.children.Remove(go.transform);
            } else if (target is Component component) {
                if (component is MonoBehaviour) PlayerLoop.Call(component, "OnDestroy");
                component.gameObject.components.Remove(component);
            }
            target.destroyed = true; Live.Remove(target);
        }
        public static void DontDestroyOnLoad(Object target)
        { var go = target as GameObject ?? (target as Component)?.gameObject; if (go != null) go.sceneHandle = SceneManager.DontDestroyHandle; }
        /// <summary>A copy with its own identity; a type copies the data it owns in CopyOwnedData.</summary>
        public static T Instantiate<T>(T original) where T : Object
        { var copy = (T)original.MemberwiseClone(); copy.id = ++nextId; copy.CopyOwnedData(); Live.Add(copy); return copy; }
        /// <summary>
        /// GameObject does not override this, so an instantiated GameObject shares its component
        /// list and Transform with the original, where Unity clones the whole hierarchy.
        /// </summary>
        protected virtual void CopyOwnedData() { }
        public static T[] FindObjectsOfType<T>() where T : Object
        { return Live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).Where(o => !(o is GameObject g) || g.activeInHierarchy).ToArray(); }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal int sceneHandle = SceneManager.GetActiveScene().handle;
        bool active = true;
        public Transform transform { get; }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (var type in types) if (type != typeof(Transform) && type != typeof(RectTransform)) AddComponent(type);
        }
        public Scene scene { get { return new Scene(sceneHandle); } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// Activation only runs Awake, once per behaviour; Unity also sends OnEnable and OnDisable,
        /// which SetActive here does not.
        /// </summary>
        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            if (activeInHierarchy) foreach (var behaviour in GetComponentsInChildren<MonoBehaviour>(false)) behaviour.AwakeOnce();
        }
        void Attach(Component component) { component.gameObject = this; component.name = name; components.Add(component); }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.AwakeOnce();
            return component;
        }
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T GetComponentInParent<T>()
        { for (var t = transform; t != null; t = t.parent) { var found = t.gameObject.GetComponent<T>(); if (found != null) return found; } return default(T); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            if (includeInactive || activeInHierarchy) { result.AddRange(components.OfType<T>()); foreach (var child in transform.children) result.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive)); }
            return result.ToArray();
        }
        /// <summary>Every primitive gets a unit box collider and a renderer.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<BoxCollider>(); go.AddComponent<Renderer>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }

    public class MonoBehaviour : Behaviour
    {
        bool awoken;
        internal void AwakeOnce() { if (awoken) return; awoken = true; PlayerLoop.Call(this, "Awake"); }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>
        /// Parent rotation and scale are ignored: world position is the plain sum of local
        /// positions up the chain, unlike Unity's Transform.
        /// </summary>
        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.position + localPosition; }
            set { localPosition = parent == null ? value : value - parent.position; }
        }
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            var world = position;
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (parent != null) { parent.children.Add(this); gameObject.sceneHandle = parent.gameObject.sceneHandle; }
            if (worldPositionStays) position = world;
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones included.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type) { return Object.Live.Where(type.IsInstanceOfType).ToArray(); }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public Scene(int handle) { this.handle = handle; }
        public int handle { get; }
        public bool IsValid() { return handle != 0; }
        public bool isLoaded { get { return handle == SceneManager.DontDestroyHandle || handle == SceneManager.GetActiveScene().handle; } }
    }

    public static class SceneManager
    {
        internal const int DontDestroyHandle = -1;
        static int active = 1;
        public static Scene GetActiveScene() { return new Scene(active); }
        /// <summary>Loads a fresh scene: every object not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void LoadScene(string sceneName)
        {
            // The scene name is ignored and the load happens at once, taking the next handle;
            // Unity finishes LoadScene in the next frame.
            foreach (var go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && g.sceneHandle != DontDestroyHandle).ToArray()) Object.Destroy(go);
            active++;
        }
    }
}
