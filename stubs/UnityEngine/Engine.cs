// Stand-in for Unity's player loop, driven by a host program: Engine (frame driver and registries), Time, Input, Screen, Application, Debug, RenderSettings, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        public static readonly List<string> GuiRecords = new List<string>();
        public static readonly List<string> UnusedClicks = new List<string>();
        public static readonly List<string> Log = new List<string>();
        public static bool QuitRequested;

        internal static readonly List<Object> objects = new List<Object>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<KeyValuePair<Object, double>> pendingDestroy = new List<KeyValuePair<Object, double>>();
        internal static readonly List<string> pendingClicks = new List<string>();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        static int nextId;

        internal static void Register(Object o)
        {
            o.id = ++nextId;
            objects.Add(o);
            if (o is MonoBehaviour b) behaviours.Add(b);
        }

        /// <summary>
        /// Sends only Start, Update, LateUpdate and OnGUI, with OnGUI once per frame; unlike
        /// Unity's player loop, there is no FixedUpdate step (fixedDeltaTime is never used to drive
        /// one), and Unity calls OnGUI several times per frame, once per GUI event.
        /// </summary>
        public static void RunFrame(float realSeconds)
        {
            Time.Advance(realSeconds);
            Input.BeginFrame();
            AudioSource.Advance(Time.unscaledDeltaTime);
            var snapshot = behaviours.ToArray();
            foreach (var b in snapshot)
            {
                if (!Runs(b)) continue;
                // A behaviour whose object was destroyed before it started (e.g. in its own Awake) never starts.
                if (!b.started && pendingDestroy.Any(p => p.Value <= Time.timeD && (p.Key == b || p.Key == b.go))) continue;
                if (!b.started) { b.started = true; Send(b, "Start"); }
                if (Runs(b)) Send(b, "Update");
            }
            RunCoroutines();
            Animation.Advance(Time.deltaTime);
            foreach (var b in snapshot) if (b.started && Runs(b)) Send(b, "LateUpdate");
            GUI.BeginPass();
            foreach (var b in behaviours.ToArray()) if (b.started && Runs(b)) Send(b, "OnGUI");
            GUI.EndPass();
            FlushDestroyed();
        }
        static bool Runs(MonoBehaviour b) => !b.destroyed && b.awoken && b.enabled && b.go != null && b.go.activeInHierarchy;

        public static void FlushDestroyed()
        {
            while (true)
            {
                var due = pendingDestroy.Where(p => p.Value <= Time.timeD).ToList();
                if (due.Count == 0) break;
                pendingDestroy.RemoveAll(p => p.Value <= Time.timeD);
                foreach (var p in due) Object.DestroyNow(p.Key);
            }
            objects.RemoveAll(o => o.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
            coroutines.RemoveAll(c => c.done);
        }

        public static void DestroySceneObjects(Func<GameObject, bool> keep = null)
        {
            foreach (var g in objects.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parentT == null && !g.dontDestroy && (keep == null || !keep(g))).ToArray())
                Object.DestroyNow(g);
            objects.RemoveAll(o => o.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
        }

        public static void Reset()
        {
            foreach (var g in objects.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parentT == null).ToArray()) Object.DestroyNow(g);
            foreach (var o in objects) o.destroyed = true;
            objects.Clear(); behaviours.Clear(); coroutines.Clear(); pendingDestroy.Clear(); pendingClicks.Clear();
            nextId = 0;
            Time.Reset(); Input.Reset(); GUI.Reset(); Shader.Reset(); AudioSource.Reset(); Animation.Reset(); Screen.Reset();
            GuiRecords.Clear(); UnusedClicks.Clear(); Log.Clear();
            QuitRequested = false;
            RenderSettings.fog = true;
            GUIUtility.keyboardControl = 0;
            Random.InitState(0);
        }

        public static void PressKey(KeyCode key) => Input.pending.Add(key);
        public static void Click(string text) => pendingClicks.Add(text);

        // Calls a parameterless Unity message (public or private, found on the type or a base type); exceptions go to the log.
        internal static void Send(MonoBehaviour b, string message)
        {
            var type = b.GetType();
            if (!messages.TryGetValue(type, out var table)) messages[type] = table = new Dictionary<string, MethodInfo>();
            if (!table.TryGetValue(message, out var m))
            {
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                table[message] = m;
            }
            if (m == null) return;
            try
            {
                var result = m.Invoke(b, null);
                if (result is IEnumerator routine) StartCoroutine(b, routine);
            }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e, type.Name + "." + message); }
        }

        internal static void Report(Exception e, string where)
        {
            var first = (e.StackTrace ?? "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
            Log.Add("Exception: " + e.Message + " in " + where + (first != null ? " | " + first : ""));
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (Object.IsNull(owner) || owner.go == null || !owner.go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + (owner?.go?.name ?? "") + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner, root = routine };
            c.stack.Push(routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        static void Step(Coroutine c)
        {
            while (!c.done)
            {
                if (c.stack.Count == 0) { c.done = true; return; }
                var e = c.stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Report(ex, c.owner.GetType().Name + "." + RoutineName(c.root)); c.done = true; return; }
                if (!more) { c.stack.Pop(); continue; }
                object y = e.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { c.stack.Push(nested); continue; }
                c.wait = y;
                c.waitFrame = Time.frameCount;
                c.waitUntil = y is WaitForSeconds w ? Time.timeD + w.seconds : 0;
                return;
            }
        }
        static string RoutineName(IEnumerator e)
        {
            var n = e.GetType().Name;
            int a = n.IndexOf('<'), b = n.IndexOf('>');
            return a >= 0 && b > a ? n.Substring(a + 1, b - a - 1) : n;
        }

        static void RunCoroutines()
        {
            foreach (var c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (Object.IsNull(c.owner) || c.owner.go == null || !c.owner.go.activeInHierarchy) { c.done = true; continue; }
                if (Time.frameCount <= c.waitFrame) continue;
                bool ready;
                try
                {
                    switch (c.wait)
                    {
                        case CustomYieldInstruction y: ready = !y.keepWaiting; break;
                        case AsyncOperation op: ready = op.isDone; break;
                        case WaitForSeconds _: ready = Time.timeD >= c.waitUntil; break;
                        case Coroutine other: ready = other.done; break;
                        default: ready = true; break;
                    }
                }
                catch (Exception ex) { Report(ex, c.owner.GetType().Name + "." + RoutineName(c.root)); c.done = true; continue; }
                if (ready) Step(c);
            }
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int waitFrame;
        internal double waitUntil;
        internal bool done;
        internal Coroutine() { }
    }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly double until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeD + time; }
        public override bool keepWaiting => Time.realtimeD < until;
    }
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        /// <summary>
        /// Jumps straight from 0 to 1 here, while Unity reports fractional progress as an operation
        /// runs.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
    }

    public static class Time
    {
        internal static double timeD, unscaledD, realtimeD;
        static float scale = 1f;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time => (float)timeD;
        public static float unscaledTime => (float)unscaledD;
        public static float realtimeSinceStartup => (float)realtimeD;
        public static int frameCount { get; private set; }
        public static float timeScale { get => scale; set => scale = Math.Max(0f, value); }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        internal static void Advance(float s)
        {
            realtimeD += s; unscaledD += s; unscaledDeltaTime = s;
            deltaTime = s * scale; timeD += deltaTime;
            frameCount++;
        }
        internal static void Reset() { timeD = unscaledD = realtimeD = 0; deltaTime = unscaledDeltaTime = 0; frameCount = 0; scale = 1f; fixedDeltaTime = 0.02f; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    // A key pressed by the host counts as down (and held) for exactly the next frame.
    public static class Input
    {
        internal static readonly HashSet<KeyCode> pending = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => down.Contains(key);
        /// <summary>
        /// Always false in this stub, so a key release is never reported; in Unity it is true in
        /// the frame the key is let go.
        /// </summary>
        public static bool GetKeyUp(KeyCode key) => false;
        internal static void BeginFrame() { down.Clear(); down.UnionWith(pending); pending.Clear(); }
        internal static void Reset() { down.Clear(); pending.Clear(); }
    }

    public static class Screen
    {
        /// <summary>
        /// Plain writable fields fixed at 1920x1080 unless the host changes them; in Unity these
        /// are read-only and report the actual window size.
        /// </summary>
        public static int width = 1920, height = 1080;
        public static bool fullScreen;
        internal static void Reset() { width = 1920; height = 1080; fullScreen = false; }
    }

    public static class Application
    {
        /// <summary>
        /// Always true here; in Unity it is false while the editor is not in play mode.
        /// </summary>
        public static bool isPlaying => true;
        /// <summary>
        /// Only logs the URL; Unity opens it in the system's handler, such as a browser.
        /// </summary>
        public static void OpenURL(string url) => Engine.Log.Add("OpenURL: " + url);
        /// <summary>
        /// Only sets a flag and logs for the host to read, and frame running carries on; Unity's
        /// Quit shuts the player down.
        /// </summary>
        public static void Quit() { Engine.QuitRequested = true; Engine.Log.Add("Application.Quit"); }
    }

    public static class Debug
    {
        public static void Log(object message) => Engine.Log.Add(message?.ToString() ?? "Null");
        /// <summary>
        /// Warnings and errors go into the same log as plain messages with no severity mark, unlike
        /// Unity, which tags them by level.
        /// </summary>
        public static void LogWarning(object message) => Log(message);
        public static void LogError(object message) => Log(message);
    }

    public static class RenderSettings
    {
        public static bool fog = true;
    }
}
