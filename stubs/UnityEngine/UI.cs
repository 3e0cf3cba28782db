// Stand-in for the Unity engine's UI (Canvas, CanvasGroup, UnityEngine.UI graphics) and
// UnityEngine.Events (UnityEvent and its listeners): plain data and bodies that let the mod run here.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates these UI and event types as plain stored values; events call a copy of their
    /// listener list, so a listener may add or remove listeners during Invoke.
    /// </summary>
    public sealed class Canvas : Behaviour
    {
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.TryGetComponent(out Canvas canvas)) root = canvas;
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = new(1, 1, 1);
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventCalls<T> where T : System.Delegate
    {
        internal readonly List<T> calls = new();
        public void AddListener(T call) => calls.Add(call);
        public void RemoveListener(T call) => calls.Remove(call);
    }

    public class UnityEvent<T0> : UnityEventCalls<UnityAction<T0>>
    {
        public void Invoke(T0 arg0) { foreach (var call in calls.ToArray()) call(arg0); }
    }

    public class UnityEvent<T0, T1> : UnityEventCalls<UnityAction<T0, T1>>
    {
        public void Invoke(T0 arg0, T1 arg1) { foreach (var call in calls.ToArray()) call(arg0, arg1); }
    }
}
