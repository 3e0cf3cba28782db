// Stand-in for the Unity engine's object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour, coroutines, Time, scenes): plain bodies that let the mod run here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        static int _nextId;
        int _id = ++_nextId;
        string _name = "";
        internal bool destroyed;

        public string name
        {
            get => this is Component c ? c.gameObject.name : _name;
            set { if (this is Component c) c.gameObject.name = value; else _name = value; }
        }
        static bool Alive(Object o) => o is not null && !o.destroyed;
        /// <summary>
        /// Here any two objects that are each null or destroyed compare equal, so two distinct
        /// destroyed objects are ==; Unity compares two non-null references by instance ID, so
        /// those two are unequal there, though each still equals null.
        /// </summary>
        public static bool operator ==(Object a, Object b) => Alive(a) && Alive(b) ? ReferenceEquals(a, b) : !Alive(a) && !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => this == o as Object;
        public override int GetHashCode() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        internal Object Copy() { var o = (Object)MemberwiseClone(); o._id = ++_nextId; return o; }

        // Destruction happens at the end of the frame, as in Unity.
        public static void Destroy(Object obj, float t = 0) { if (obj is not null) Engine.pendingDestroy.Add((obj, Time.now + t)); }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            var source = (original as GameObject ?? (original as Component)?.gameObject)?.transform;
            return Engine.Clone(original, parent, instantiateInWorldSpace ? source?.position : source?.localPosition,
                instantiateInWorldSpace ? source?.rotation : source?.localRotation, instantiateInWorldSpace);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Engine.Clone(original, null, position, rotation, true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Engine.Clone(original, parent, position, rotation, true);

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            Engine.Find(includeInactive).SelectMany(go => go.Components.Cast<Object>().Prepend(go)).OfType<T>().ToArray();
        /// <summary>
        /// The sort mode is ignored, so InstanceID gives the same order as None, while Unity sorts
        /// the results by instance ID in that mode.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal List<Component> Components = new();
        internal bool live, asset;
        internal Scene ownScene;
        bool _active = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("GameObject") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Engine.objects.Add(this);
            ownScene = SceneManager.GetActiveScene();
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            Engine.Refresh(this);
        }

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
            return c;
        }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !asset && !destroyed && (transform.parent is not { } p || p.gameObject.activeInHierarchy);
        public Scene scene => transform.root.gameObject.ownScene;

        public void SetActive(bool value)
        {
            _active = value;
            Engine.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type, true));
            if (live) Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(go => go.Components.OfType<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.TryGetComponent(out T found)) return found;
            return default;
        }

        internal IEnumerable<GameObject> Tree(bool includeInactive = true)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children.ToArray())
                foreach (var go in child.gameObject.Tree(includeInactive)) yield return go;
        }

        public static GameObject Find(string name)
        {
            var parts = name.Split('/');
            bool rooted = name.StartsWith("/");
            var start = rooted ? parts[1] : parts[0];
            var rest = string.Join("/", parts.Skip(rooted ? 2 : 1));
            foreach (var go in Engine.Find(false))
                if (go.name == start && (!rooted || go.transform.parent == null))
                {
                    var t = rest.Length == 0 ? go.transform : go.transform.Find(rest);
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
            return null;
        }
        /// <summary>
        /// A tag that is not defined simply gives null in this stub, unlike Unity, which throws.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => Engine.Find(false).FirstOrDefault(go => go.tag == tag);

        /// <summary>
        /// Every primitive type gets the cube mesh and a BoxCollider here, while Unity gives each
        /// type its own mesh and a matching collider, such as a SphereCollider for Sphere.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube;
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        internal bool awoken, enabledCalled, started;
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);

        // Called when the component starts or stops being enabled on an active object.
        internal virtual void OnLive(bool live) { }
        internal virtual void Cloned() { }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set { _enabled = value; Engine.Refresh(this); }
        }
        public bool isActiveAndEnabled => _enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal override void OnLive(bool live) => Engine.Send(this, live ? "OnEnable" : "OnDisable");
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Run(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object wait;
        internal int frame;
        internal bool done;
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    // Values advance only through StandIn.Engine.Step, so realtime is simulated too.
    public static class Time
    {
        internal static double now, real;
        public static float time => (float)now;
        public static double timeAsDouble => now;
        public static float deltaTime { get; internal set; }
        public static float unscaledTime => (float)real;
        public static float unscaledDeltaTime { get; internal set; }
        public static double realtimeSinceStartupAsDouble => real;
        public static float timeScale { get; set; } = 1;
        public static int frameCount { get; internal set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        internal int handle;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => StandIn.Engine.active;
        // Makes an empty scene with the name, as a moon's scene.
        public static Scene CreateScene(string sceneName) => StandIn.Engine.Scene(sceneName);
        /// <summary>
        /// This sets the scene on any object, but scene is read from the root, so on a child it has
        /// no effect; Unity accepts only root objects here.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.ownScene = scene;
    }
}
