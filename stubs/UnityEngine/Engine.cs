// Stand-in for the Unity engine's player loop, time, input, IMGUI, logging, camera and canvas.
// Engine is the host's side of it: it holds the scene and advances the frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        internal static readonly List<Object> doomed = new List<Object>();
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> keysPressed = new HashSet<KeyCode>();
        private static float fixedTime;

        public static int Frame { get; private set; }
        /// <summary>The labels GUI.Label drew in the latest frame.</summary>
        public static readonly List<string> Labels = new List<string>();

        /// <summary>The key reads as down in the next frame.</summary>
        public static void PressKey(KeyCode key) { keysPressed.Add(key); }

        public static void Step(float deltaTime)
        {
            Frame++;
            keysDown.UnionWith(keysPressed);
            keysPressed.Clear();
            float frameTime = Time.time + deltaTime;
            Time.deltaTime = deltaTime;
            while (fixedTime + Time.fixedDeltaTime <= frameTime)
            {
                fixedTime += Time.fixedDeltaTime;
                Time.time = fixedTime;
                Broadcast("FixedUpdate");
                foreach (var go in objects.ToArray()) go.GetComponent<Rigidbody>()?.ApplyForces();
            }
            Time.time = frameTime;
            // Update is broadcast with no Start call before it, since this stub never calls Start,
            // unlike Unity, which calls Start once before a component's first Update.
            Broadcast("Update");
            foreach (var c in routines.ToArray())
                if (c.Ready) c.Advance();
            Broadcast("LateUpdate");
            Labels.Clear();
            // OnGUI runs once per frame here, unlike Unity, which calls it once for each GUI
            // event, so at least a layout and a repaint pass each frame.
            Broadcast("OnGUI");
            keysDown.Clear();
            DestroyDoomed();
        }

        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (int i = (int)Math.Ceiling(seconds / deltaTime); i > 0; i--) Step(deltaTime);
        }

        /// <summary>Destroys every object at once and starts the clock again.</summary>
        public static void Reset()
        {
            doomed.AddRange(objects);
            DestroyDoomed();
            routines.Clear();
            Labels.Clear();
            Physics.ignored.Clear();
            Time.time = fixedTime = 0f;
        }

        private static void Broadcast(string message)
        {
            foreach (var go in objects.ToArray())
                if (go.activeInHierarchy)
                    foreach (var c in go.components.ToArray()) Call(c, message, null);
        }

        internal static void Call(Component c, string message, object arg)
        {
            if (!(c is MonoBehaviour)) return;
            MethodInfo m = c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m == null) return;
            m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { arg });
        }

        private static void DestroyDoomed()
        {
            while (doomed.Count > 0)
            {
                Object o = doomed[0];
                doomed.RemoveAt(0);
                if (o is GameObject go) DestroyObject(go);
                else if (o is Component c && !c.destroyed) DestroyComponent(c);
            }
        }

        private static void DestroyObject(GameObject go)
        {
            if (go.destroyed) return;
            foreach (var child in go.transform.children.ToArray()) DestroyObject(child.gameObject);
            foreach (var c in go.components.ToArray()) DestroyComponent(c);
            go.transform.parent?.children.Remove(go.transform);
            go.destroyed = true;
            objects.Remove(go);
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour b) b.StopAllCoroutines();
            Call(c, "OnDestroy", null);
            c.destroyed = true;
            c.gameObject.components.Remove(c);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime = 0.02f;
    }

    public enum KeyCode { None, B }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.keysDown.Contains(key);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
    }

    public static class GUI
    {
        /// <summary>
        /// Only records the text: the position is ignored and nothing is drawn, unlike Unity, which
        /// renders the label on screen.
        /// </summary>
        public static void Label(Rect position, string text) { Engine.Labels.Add(text); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
    }

    public class Camera : MonoBehaviour
    {
        /// <summary>The first active camera tagged MainCamera.</summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.gameObject.CompareTag("MainCamera"));
    }

    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Component
    {
        public RenderMode renderMode;
        public Camera worldCamera;
    }
}
