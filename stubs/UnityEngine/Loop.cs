// Stand-in for Unity's player loop, time, input and screen. One PlayerLoop.Frame() plays one frame of
// 0.02 game seconds; the host sets the input that the frame sees.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode { S = 115, RightAlt = 307, LeftAlt = 308 }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Screen
    {
        public static int width { get { return 1280; } }
        public static int height { get { return 720; } }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), heldBefore = new HashSet<KeyCode>();
        static readonly bool[] buttons = new bool[3], buttonsBefore = new bool[3];
        /// <summary>Set by the host: pixels, origin bottom-left.</summary>
        public static Vector3 mousePosition { get; set; }
        /// <summary>Set by the host: whether a key is held in the coming frames.</summary>
        public static void SetKey(KeyCode key, bool down) { if (down) held.Add(key); else held.Remove(key); }
        /// <summary>Set by the host: whether a mouse button is held in the coming frames.</summary>
        public static void SetMouseButton(int button, bool down) { buttons[button] = down; }
        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return held.Contains(key) && !heldBefore.Contains(key); }
        public static bool GetMouseButton(int button) { return buttons[button]; }
        public static bool GetMouseButtonDown(int button) { return buttons[button] && !buttonsBefore[button]; }
        public static bool GetMouseButtonUp(int button) { return !buttons[button] && buttonsBefore[button]; }
        internal static void EndFrame() { heldBefore.Clear(); heldBefore.UnionWith(held); Array.Copy(buttons, buttonsBefore, 3); }
        internal static void Clear() { held.Clear(); Array.Clear(buttons, 0, 3); EndFrame(); }
    }

    /// <summary>The host's handle on the engine: frames, focus and a clean start.</summary>
    public static class PlayerLoop
    {
        public const float FrameTime = .02f;
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        /// <summary>Calls a parameterless message method of that name, private ones included.</summary>
        internal static void Call(object target, string message, params object[] args)
        {
            var type = target.GetType(); MethodInfo method;
            if (!methods.TryGetValue((type, message), out method)) {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args.Length);
                methods[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, args); } catch (TargetInvocationException e) { Console.WriteLine("Exception in " + type.Name + "." + message + ": " + e.InnerException); }
        }
        static void Send(string message, params object[] args)
        { foreach (var behaviour in Object.Live.OfType<MonoBehaviour>().ToArray()) if (behaviour != null && behaviour.enabled && behaviour.gameObject.activeInHierarchy) Call(behaviour, message, args); }
        /// <summary>One frame: time advances, then FixedUpdate, Update, LateUpdate and OnGUI on every running MonoBehaviour in creation order.</summary>
        public static void Frame()
        {
            Time.deltaTime = FrameTime; Time.time += FrameTime * Time.timeScale; Time.unscaledTime += FrameTime; Time.frameCount++;
            Send("FixedUpdate"); Send("Update"); Send("LateUpdate");
            GUI.BeginFrame(); Send("OnGUI"); GUI.EndFrame();
            Input.EndFrame();
        }
        public static void Focus(bool focused) { Send("OnApplicationFocus", focused); }
        /// <summary>Destroys every object and resets time and input, for a fresh run in the same process.</summary>
        public static void Reset()
        {
            foreach (var go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray()) Object.Destroy(go);
            Object.Live.Clear(); Input.Clear(); GUI.Reset();
            Time.time = Time.unscaledTime = Time.deltaTime = 0; Time.frameCount = 0; Time.timeScale = 1;
        }
    }
}
