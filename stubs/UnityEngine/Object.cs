// Stand-in for the Unity engine's object model (Object, GameObject, Component, MonoBehaviour,
// coroutines), written from how src/ calls it. The scene lives in Engine's registry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private string objectName;
        internal bool destroyed;

        public virtual string name { get { return objectName; } set { objectName = value; } }

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (!Alive(a) && !Alive(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => base.Equals(o);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Takes effect at the end of the current frame.</summary>
        public static void Destroy(Object o)
        {
            if (Alive(o)) Engine.doomed.Add(o);
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            return Engine.objects.Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => new Object[] { g }.Concat(g.components)).OfType<T>().ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.objects.Add(this);
        }

        public Transform transform { get; private set; }
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only flips the flag: no OnEnable or OnDisable is called, unlike Unity, which sends them
        /// when the active state changes.
        /// </summary>
        public void SetActive(bool value) { active = value; }
        public bool CompareTag(string t) => tag == t;

        public static GameObject Find(string name)
        {
            // Matches the whole name only, unlike Unity, which also accepts a slash-separated path
            // through the hierarchy.
            return Engine.objects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.type) == null) AddComponent(r.type);

            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            if (c is Transform t) { TakeOver(t); return t; }
            components.Add(c);
            // Awake runs at once even when the object is inactive, unlike Unity, which holds Awake
            // back until the object is first activated.
            Engine.Call(c, "Awake", null);
            return c;
        }

        // A RectTransform replaces the plain Transform and keeps its place in the hierarchy.
        private void TakeOver(Transform t)
        {
            Transform old = transform;
            t.localPosition = old.localPosition;
            t.localRotation = old.localRotation;
            t.localScale = old.localScale;
            t.parentTransform = old.parentTransform;
            t.children.AddRange(old.children);
            foreach (var child in t.children) child.parentTransform = t;
            if (t.parentTransform != null) t.parentTransform.children[t.parentTransform.children.IndexOf(old)] = t;
            components[components.IndexOf(old)] = t;
            transform = t;
        }

        internal Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>(components.OfType<T>());
            foreach (var child in transform.children) found.AddRange(child.gameObject.GetComponentsInChildren<T>());
            return found.ToArray();
        }

        /// <summary>Calls the named method on every component that has it.</summary>
        public void SendMessage(string methodName, object value)
        {
            // A message that no component takes is dropped silently, unlike Unity, whose default
            // option logs an error when there is no receiver.
            foreach (var c in components.ToArray()) Engine.Call(c, methodName, value);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            Engine.routines.Add(c);
            c.Advance();
            return c;
        }

        public void StopCoroutine(Coroutine c)
        {
            if (c != null) c.Stop();
        }

        public void StopAllCoroutines()
        {
            foreach (var c in Engine.routines.Where(r => r.owner == this).ToArray()) c.Stop();
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        internal bool done;
        private int wakeFrame;
        private float wakeTime;
        private Coroutine waitingFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        // yield null resumes next frame, WaitForSeconds once its time has passed, a Coroutine once it ends.
        internal bool Ready => !done && (waitingFor != null ? waitingFor.done : Engine.Frame >= wakeFrame && Time.time >= wakeTime);

        internal void Advance()
        {
            if (!routine.MoveNext()) { Stop(); return; }
            object current = routine.Current;
            waitingFor = current as Coroutine;
            wakeFrame = Engine.Frame + 1;
            wakeTime = current is WaitForSeconds w ? Time.time + w.seconds : 0f;
        }

        internal void Stop()
        {
            done = true;
            Engine.routines.Remove(this);
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type type;
        public RequireComponent(Type type) { this.type = type; }
    }
}
