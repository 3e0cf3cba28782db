// Stand-in for the Unity engine's player loop: steps one frame at a time (Time, MonoBehaviour
// messages, coroutines, render events, deferred destruction), keeps the live objects, clones
// hierarchies and prints what a player would see or hear. Plain bodies that let the mod run here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<Coroutine> coroutines = new();
        internal static readonly List<(Object obj, double at)> pendingDestroy = new();
        internal static readonly List<Scene> scenes = new();
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
        static readonly Dictionary<Type, FieldInfo[]> Fields = new();
        internal static Scene active;
        static int _nextScene;

        static Engine() => Reset();

        public static void Print(string line) => Console.WriteLine(line);

        // Marks a GameObject hierarchy as an asset (a prefab): never awake, never found, only cloned.
        public static GameObject Asset(GameObject prefab)
        {
            prefab.asset = true;
            Refresh(prefab);
            return prefab;
        }

        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.now += Time.deltaTime;
            Time.real += deltaTime;
            foreach (var b in Behaviours())
                if (b.enabledCalled && !b.started)
                {
                    b.started = true;
                    Send(b, "Start");
                }
            foreach (var b in Behaviours()) if (b.enabledCalled && b.started) Send(b, "Update");
            Resume(false);
            foreach (var b in Behaviours()) if (b.enabledCalled && b.started) Send(b, "LateUpdate");
            RenderPipelineManager.Render(Object.FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).ToList());
            Resume(true);
            // Deferred destruction runs here, after rendering and the end-of-frame coroutines,
            // whereas Unity finishes a pending Destroy before rendering, so an object destroyed
            // this frame still takes part in this step's render.
            foreach (var item in pendingDestroy.ToArray())
                if (item.at <= Time.now)
                {
                    pendingDestroy.Remove(item);
                    DestroyNow(item.obj);
                }
        }

        public static void Reset()
        {
            try
            {
                foreach (var go in objects.ToArray())
                    if (go.transform.parent == null) DestroyNow(go);
            }
            finally
            {
                objects.Clear();
                coroutines.Clear();
                pendingDestroy.Clear();
                scenes.Clear();
                Time.now = Time.real = 0;
                Time.deltaTime = Time.unscaledDeltaTime = 0;
                Time.frameCount = 0;
                Time.timeScale = 1;
                active = Scene("Main");
                RenderPipelineManager.Reset();
                UnityEngine.Random.InitState(0);
            }
        }

        internal static Scene Scene(string name)
        {
            var scene = scenes.FirstOrDefault(s => s.name == name);
            if (scene.handle == 0) scenes.Add(scene = new Scene { name = name, handle = ++_nextScene });
            return scene;
        }

        internal static IEnumerable<GameObject> Find(bool includeInactive) =>
            objects.ToArray().Where(go => !go.transform.root.gameObject.asset && !go.destroyed && (includeInactive || go.activeInHierarchy));

        static MonoBehaviour[] Behaviours() => objects.ToArray().SelectMany(go => go.Components).OfType<MonoBehaviour>().ToArray();

        internal static void Send(Component c, string name)
        {
            var key = (c.GetType(), name);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var t = key.Item1; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            if (method == null) return;
            // The return value is dropped, so a message written as an IEnumerator, such as a
            // coroutine Start, only creates the iterator and its body never runs, whereas Unity
            // would start it as a coroutine.
            try { method.Invoke(c, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        // Brings the objects under go in line with their active state: Awake, OnEnable, OnDisable.
        internal static void Refresh(GameObject go)
        {
            foreach (var g in go.Tree().ToArray())
            {
                bool live = g.activeInHierarchy;
                if (live == g.live) continue;
                g.live = live;
                foreach (var c in g.Components.ToArray())
                    if (live) Wake(c);
                    else Refresh(c);
            }
        }

        internal static void Wake(Component c)
        {
            if (!c.awoken)
            {
                c.awoken = true;
                if (c is MonoBehaviour) Send(c, "Awake");
            }
            Refresh(c);
        }

        internal static void Refresh(Component c)
        {
            bool on = c.awoken && !c.destroyed && c.gameObject.live && (c is not Behaviour b || b.enabled);
            if (on == c.enabledCalled) return;
            c.enabledCalled = on;
            c.OnLive(on);
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (var g in go.Tree().ToArray())
                {
                    foreach (var c in g.Components.ToArray()) Kill(c);
                    g.destroyed = true;
                    g.live = false;
                    objects.Remove(g);
                }
                go.transform._parent?.children.Remove(go.transform);
            }
            else if (o is Component c)
            {
                // Destroying a Transform is silently ignored here, while Unity refuses it and logs
                // an error.
                if (c is Transform) return;
                Kill(c);
                c.gameObject.Components.Remove(c);
            }
            else o.destroyed = true;
        }

        static void Kill(Component c)
        {
            if (c.enabledCalled)
            {
                c.enabledCalled = false;
                c.OnLive(false);
            }
            if (c is MonoBehaviour && c.awoken) Send(c, "OnDestroy");
            c.destroyed = true;
        }

        internal static Coroutine Run(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        static void Advance(Coroutine c)
        {
            c.done = !c.routine.MoveNext();
            c.wait = c.routine.Current;
            c.frame = Time.frameCount;
        }

        static void Resume(bool endOfFrame)
        {
            foreach (var c in coroutines.ToArray())
            {
                if (c.owner == null || !c.owner.gameObject.activeInHierarchy) c.done = true;
                if (c.done) continue;
                // Only WaitForEndOfFrame is told apart, so any other yielded value, a
                // WaitForSeconds or a nested coroutine included, resumes the routine on the next
                // frame, whereas Unity waits out the time or the nested routine.
                bool ready = endOfFrame
                    ? c.wait is WaitForEndOfFrame
                    : c.frame < Time.frameCount && c.wait is not WaitForEndOfFrame;
                if (ready) Advance(c);
            }
            coroutines.RemoveAll(c => c.done);
        }

        // Instantiate: copies the hierarchy and points references inside it at the copies.
        internal static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation, bool worldSpace) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return (T)original.Copy();
            var map = new Dictionary<Object, Object>();
            foreach (var g in source.Tree())
            {
                map[g] = g.Copy();
                foreach (var c in g.Components) map[c] = c.Copy();
            }
            foreach (var copy in map.Values)
            {
                // Each non-null reference field of a copy, private and non-serialized ones too, is
                // remapped and kept, while Unity's Instantiate carries only serialized fields into
                // the clone.
                foreach (var field in FieldsOf(copy.GetType()))
                    if (field.GetValue(copy) is { } value)
                        field.SetValue(copy, Map(value, map));
                if (copy is GameObject g)
                {
                    g.live = g.asset = false;
                    g.ownScene = active;
                    objects.Add(g);
                }
                else if (copy is Component c)
                {
                    c.awoken = c.enabledCalled = c.started = false;
                    c.Cloned();
                }
            }
            var root = (GameObject)map[source];
            root.name = source.name + "(Clone)";
            var t = root.transform;
            t._parent = parent;
            parent?.children.Add(t);
            if (worldSpace)
                t.SetPositionAndRotation(position.Value, rotation.Value);
            else
                t.SetLocalPositionAndRotation(position.Value, rotation.Value);
            Refresh(root);
            return (T)map[original];
        }

        static object Map(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out var copy) ? copy : o;
                case Array array when typeof(Object).IsAssignableFrom(array.GetType().GetElementType()):
                    var newArray = (Array)array.Clone();
                    for (int i = 0; i < array.Length; i++) newArray.SetValue(Map(array.GetValue(i), map), i);
                    return newArray;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) newList.Add(item is null ? null : Map(item, map));
                    return newList;
                case IDictionary dictionary when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>):
                    var newDictionary = (IDictionary)Activator.CreateInstance(value.GetType());
                    // Dictionary entries are copied unmapped, so Objects in them still point into
                    // the source hierarchy, while Unity does not serialize dictionaries and its
                    // clones don't carry them over.
                    foreach (DictionaryEntry entry in dictionary) newDictionary[entry.Key] = entry.Value;
                    return newDictionary;
                default:
                    return value;
            }
        }

        static FieldInfo[] FieldsOf(Type type)
        {
            if (!Fields.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (var t = type; t != null; t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.FieldType.IsValueType && f.FieldType != typeof(string)));
                Fields[type] = fields = list.ToArray();
            }
            return fields;
        }
    }
}
