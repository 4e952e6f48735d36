// Stand-in for UnityEngine.Object, GameObject, Component, Behaviour, Transform, MonoBehaviour,
// ScriptableObject and Resources: a registry of live objects with Unity's null rules, components
// with their messages (Awake, Update, OnDestroy) and coroutines run by FrameLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> live = new List<Object>();
        private static int lastId;
        private readonly int id = ++lastId;
        private bool destroyed;

        public Object()
        {
            live.Add(this);
        }

        public virtual string name { get; set; } = string.Empty;

        public int GetInstanceID() => id;

        /// <summary>
        /// Destruction takes effect at once here: the object compares equal to null on the very
        /// next line. In Unity, Destroy takes effect only after the current frame's Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj != null)
                obj.OnDestroyed();
        }

        // A destroyed object leaves the registry and compares equal to null from then on.
        internal virtual void OnDestroyed()
        {
            destroyed = true;
            live.Remove(this);
        }

        internal static Object[] FindAll(Type type) => live.Where(type.IsInstanceOfType).ToArray();

        public static implicit operator bool(Object obj) => !IsNull(obj);

        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b))
                return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object obj ? this == obj : other == null && IsNull(this);

        public override int GetHashCode() => id;

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.destroyed;
    }

    public class ScriptableObject : Object
    {
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindAll(type);
    }

    public struct Scene
    {
        private readonly bool valid;

        internal Scene(bool valid)
        {
            this.valid = valid;
        }

        public bool IsValid() => valid;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        // Every GameObject lives in the one loaded scene.
        public Scene scene => new Scene(true);

        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake is sent even when the GameObject is inactive, and Start is never sent. Unity
            // delays Awake until the object is active and calls Start before the first Update.
            if (component is MonoBehaviour behaviour)
                behaviour.SendMessage("Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        internal override void OnDestroyed()
        {
            foreach (var child in transform.children.ToArray())
                Destroy(child.gameObject);
            foreach (var component in components.ToArray())
                Destroy(component);
            base.OnDestroyed();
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

        public T GetComponentInParent<T>(bool includeInactive) where T : Component
        {
            for (var current = transform; current != null; current = current.parent)
            {
                var found = current.gameObject.GetComponent<T>();
                if (found != null && (includeInactive || current.gameObject.activeInHierarchy))
                    return found;
            }
            return null;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            // Runs at once up to the first yield, as Unity does.
            if (coroutine.Step())
                FrameLoop.Running.Add(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine != null)
                coroutine.Stopped = true;
        }

        // Unity finds its messages by name, private ones included, on the class and its bases.
        internal void SendMessage(string message)
        {
            for (var type = GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null)
                    continue;
                try
                {
                    method.Invoke(this, null);
                }
                catch (TargetInvocationException ex)
                {
                    Console.WriteLine(ex.InnerException);
                }
                return;
            }
        }

        internal override void OnDestroyed()
        {
            SendMessage("OnDestroy");
            base.OnDestroyed();
        }
    }

    public sealed class Coroutine
    {
        private readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        private float resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal bool Stopped { get; set; }

        // Advances the coroutine when it is due; returns false once it has ended.
        internal bool Step()
        {
            // Only destruction of the owner ends a coroutine here. Deactivating the owner's
            // GameObject, which stops coroutines in Unity, leaves them running.
            if (Stopped || owner == null)
                return false;
            if (Time.realtimeSinceStartup < resumeAt)
                return true;
            try
            {
                if (!routine.MoveNext())
                    return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return false;
            }
            // Any other yielded value, including a nested IEnumerator or Coroutine, waits for one
            // frame only. Unity would wait for a nested routine to finish.
            if (routine.Current is WaitForSecondsRealtime wait)
                resumeAt = Time.realtimeSinceStartup + wait.Seconds;
            return !Stopped;
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time)
        {
            Seconds = time;
        }

        internal float Seconds { get; }
    }

    public static class Time
    {
        /// <summary>
        /// Unlike Unity's wall clock, this time moves only when FrameLoop.RunFrame adds its fixed
        /// 1/60 second step.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }

        public static float unscaledDeltaTime => FrameLoop.FrameTime;
    }

    // Named by a using alias in NaninovelScriptDumper; nothing calls it.
    public static class Debug
    {
    }

    /// <summary>
    /// Stand-in for Unity's player loop: each RunFrame advances time by a fixed step, calls Update
    /// on every enabled MonoBehaviour, then steps each running coroutine once.
    /// </summary>
    public static class FrameLoop
    {
        internal const float FrameTime = 1f / 60f;
        internal static readonly List<Coroutine> Running = new List<Coroutine>();

        public static int RunningCoroutines => Running.Count;

        public static void RunFrame()
        {
            Time.realtimeSinceStartup += FrameTime;
            foreach (MonoBehaviour behaviour in Object.FindAll(typeof(MonoBehaviour)))
            {
                if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                    behaviour.SendMessage("Update");
            }
            // Coroutines started during this step wait for the next frame.
            foreach (var coroutine in Running.ToArray())
            {
                if (!coroutine.Step())
                    Running.Remove(coroutine);
            }
        }
    }
}
