// Stand-in for the Unity engine's player loop, Time, Debug and Application, written from the
// plug-in's calls, plus EngineHost: the host's hook to drive frames (not part of Unity).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public const float Step = 1f / 60f;
        /// <summary>
        /// Every frame lasts exactly 1/60 s whatever the real time, and deltaTime, fixedDeltaTime
        /// and unscaledDeltaTime all return that same step.
        /// </summary>
        public static float deltaTime => Step;
        public static float fixedDeltaTime => Step;
        public static float unscaledDeltaTime => Step;
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        /// <summary>
        /// This returns the simulated clock, not the wall clock that Unity uses.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void Log(object message, Object context) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception e) => LogError(e);
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f) { }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f) { }
    }

    public static class Application
    {
        public static bool isPlaying => true;
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is always 1920 by 1080, never the real display.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    // Finds and calls the engine messages (Awake, Start, Update...) through reflection,
    // private ones included, so that patches on those methods run.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string, int), MethodInfo> cache = new Dictionary<(Type, string, int), MethodInfo>();
        static readonly Dictionary<Type, int> order = new Dictionary<Type, int>();

        internal static MethodInfo Find(Type type, string name, int argc)
        {
            if (cache.TryGetValue((type, name, argc), out var found)) return found;
            const BindingFlags bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; t != null && found == null && t != typeof(MonoBehaviour); t = t.BaseType)
                found = t.GetMethods(bf).FirstOrDefault(m => m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length == argc);
            return cache[(type, name, argc)] = found;
        }

        internal static void Call(MonoBehaviour b, string name)
        {
            var m = Find(b.GetType(), name, 0);
            if (m != null) Invoke(b, m, null);
        }

        internal static void Invoke(Object target, MethodInfo m, object[] args)
        {
            try { m.Invoke(target, args); }
            catch (Exception e)
            {
                var ex = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Debug.LogError($"{target.GetType().Name}.{m.Name}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        internal static object Convert(object value, Type to)
        {
            if (value == null || to.IsInstanceOfType(value)) return value;
            try { return to.IsEnum ? Enum.ToObject(to, value) : System.Convert.ChangeType(value, to); }
            catch { return value; }
        }

        internal static int Order(Type t)
        {
            if (!order.TryGetValue(t, out int o))
                order[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }
    }

    // The host's hook into the engine stand-in; not part of Unity.
    public static class EngineHost
    {
        public static int FrameCount => Time.frameCount;
        public static IReadOnlyList<string> GuiTexts => GUI.drawn.ToArray();

        public static void SetInput(IEnumerable<KeyCode> held, float mouseX, float mouseY) => Input.Set(held, mouseX, mouseY);
        public static void Click(string text) => GUI.clicks.Add(text);

        public static void Reset()
        {
            foreach (var go in World.objects.ToArray()) World.MarkDestroyed(go);
            World.Flush();
            World.objects.Clear();
            World.pending.Clear();
            World.delayed.Clear();
            Time.time = 0f;
            Time.frameCount = 0;
            Input.Reset();
            GUI.ResetState();
            Camera.cachedMain = null;
            Physics.gravity = new Vector3(0f, -9.81f, 0f);
            Random.Reseed();
        }

        public static void Frame()
        {
            foreach (var b in Live())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Messages.Call(b, "Start"); }
            // FixedUpdate runs exactly once per frame, whereas Unity runs it zero or more times
            // depending on the time that has passed.
            Pass("FixedUpdate");
            Physics.Simulate(Time.fixedDeltaTime);
            Pass("Update");
            AI.NavMeshAgent.Simulate(Time.deltaTime);
            Pass("LateUpdate");
            GUI.BeginPass();
            // OnGUI runs once per frame, while Unity calls it several times per frame, once for
            // each GUI event.
            Pass("OnGUI");
            GUI.EndPass();
            World.Flush();
            Time.time += Time.deltaTime;
            Time.frameCount++;
            Input.EndFrame();
        }

        static List<MonoBehaviour> Live()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in World.objects.ToArray())
                if (!go.destroyed && go.activeInHierarchy)
                    foreach (var c in go.components)
                        if (c is MonoBehaviour mb && !mb.destroyed && mb.enabled) list.Add(mb);
            return list.OrderBy(b => Messages.Order(b.GetType())).ThenBy(b => b.instanceId).ToList();
        }

        static void Pass(string message)
        {
            foreach (var b in Live())
                if (b.started && b.isActiveAndEnabled) Messages.Call(b, message);
        }
    }
}
