// Stand-in for the Unity player loop: the host's entry point. One Step() runs one frame in Unity's order.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal enum Phase { Update, EndOfFrame }

        // ── Host settings ───────────────────────────────────────
        public static float FrameTime = 1f / 60f;
        public static bool EditMode;
        public static bool QuitRequested;
        public static int ScreenWidth = 1920, ScreenHeight = 1080;
        public static readonly List<Exception> Exceptions = new List<Exception>();

        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<Coroutine> s_Routines = new List<Coroutine>();
        static readonly List<(Object obj, float due)> s_Destroys = new List<(Object, float)>();
        static readonly List<MonoBehaviour> s_Deferred = new List<MonoBehaviour>();
        static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();
        static int s_DeferDepth;
        static float s_FixedAccumulator;
        internal static bool InFixed;

        internal static void Register(GameObject go) => s_GameObjects.Add(go);
        internal static IEnumerable<GameObject> AllGameObjects() => s_GameObjects.Where(g => !g.m_Destroyed).ToArray();

        // ── Deferred Awake: a scene or a clone is built whole before its scripts wake ──
        sealed class DeferScope : IDisposable { public void Dispose() => EndDefer(); }
        internal static IDisposable DeferAwake() { s_DeferDepth++; return new DeferScope(); }
        internal static bool IsDeferred(MonoBehaviour mb) => s_DeferDepth > 0 && s_Deferred.Contains(mb);
        internal static void Awaken(MonoBehaviour mb) { if (s_DeferDepth > 0) s_Deferred.Add(mb); else mb.RefreshState(); }
        static void EndDefer()
        {
            if (--s_DeferDepth > 0) return;
            var pending = s_Deferred.OrderBy(m => OrderOf(m.GetType())).ToList();
            s_Deferred.Clear();
            foreach (var mb in pending) mb.RefreshState();
        }

        // Builds objects as one scene would hold them: every Awake runs after the build.
        public static void Build(Action build) { using (DeferAwake()) build(); }

        static int OrderOf(Type t)
        {
            if (!s_Order.TryGetValue(t, out int o))
                s_Order[t] = o = (t.GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault() as DefaultExecutionOrder)?.order ?? 0;
            return o;
        }

        // ── Frame ───────────────────────────────────────────────
        public static void Step(int frames)
        {
            for (int i = 0; i < frames; i++) Step();
        }
        public static void Run(float seconds) => Step(Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime)));

        public static void Step()
        {
            SceneManagement.SceneManager.ProcessPending();
            Time.BeginFrame(FrameTime);
            InputSystem.InputHost.BeginFrame();
            foreach (var mb in Behaviours()) if (mb.m_On && !mb.m_Started && !mb.m_Destroyed) { mb.m_Started = true; mb.CallMessage("Start"); }

            s_FixedAccumulator += Time.deltaTime;
            while (s_FixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                s_FixedAccumulator -= Time.fixedDeltaTime;
                InFixed = true;
                Time.AdvanceFixed();
                Broadcast("FixedUpdate");
                Physics.FixedStep(Time.fixedDeltaTime);
                InFixed = false;
            }
            Broadcast("Update");
            RunRoutines(Phase.Update);
            foreach (var go in s_GameObjects.ToArray())
                if (go.activeInHierarchy)
                    foreach (var c in go.m_Components.ToArray())
                        if (c is IEngineTick tick && !c.m_Destroyed && (!(c is Behaviour b) || b.enabled)) tick.EngineTick();
            Broadcast("LateUpdate");
            Rendering.RenderPipelineManager.RenderFrame();
            RunRoutines(Phase.EndOfFrame);
            // Destroys due this frame run last here, after rendering and end-of-frame coroutines,
            // while Unity destroys objects after the Update loop but before rendering.
            ProcessDestroys();
        }

        static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in s_GameObjects.ToArray())
                if (!go.m_Destroyed) foreach (var c in go.m_Components) if (c is MonoBehaviour mb) list.Add(mb);
            return list.OrderBy(m => OrderOf(m.GetType())).ToList();
        }

        static void Broadcast(string message)
        {
            foreach (var mb in Behaviours())
                if (mb.m_On && mb.m_Started && !mb.m_Destroyed && mb.HasMessage(message)) mb.CallMessage(message);
        }

        // ── Coroutines ──────────────────────────────────────────
        internal static void StartRoutine(Coroutine co) { s_Routines.Add(co); co.Step(); }

        static void RunRoutines(Phase phase)
        {
            s_Routines.RemoveAll(c => c.m_Done);
            foreach (var co in s_Routines.ToArray())
                if (!co.m_Done && co.Ready(phase)) co.Step();
            s_Routines.RemoveAll(c => c.m_Done);
        }

        // ── Destroy ─────────────────────────────────────────────
        internal static void ScheduleDestroy(Object obj, float t) => s_Destroys.Add((obj, Time.time + Mathf.Max(0f, t)));

        static void ProcessDestroys()
        {
            var due = s_Destroys.Where(d => d.due <= Time.time + 1e-5f).ToList();
            s_Destroys.RemoveAll(d => d.due <= Time.time + 1e-5f);
            foreach (var d in due) if (!Object.IsNull(d.obj)) DestroyNow(d.obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is Transform) { Debug.LogError("Can't destroy Transform component."); return; }
            if (obj is GameObject go)
            {
                var all = go.GetComponentsInChildren<Component>(true);
                var gos = go.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToArray();
                foreach (var mb in all.OfType<MonoBehaviour>()) if (mb.m_On) { mb.m_On = false; mb.CallMessage("OnDisable"); }
                foreach (var mb in all.OfType<MonoBehaviour>()) { mb.StopAllCoroutines(); if (mb.m_Awoken) mb.CallMessage("OnDestroy"); }
                go.transform.SetParent(null, true);
                foreach (var c in all) { c.m_Destroyed = true; c.OnDestroyed(); }
                foreach (var g in gos) { g.m_Destroyed = true; g.OnDestroyed(); s_GameObjects.Remove(g); }
                return;
            }
            if (obj is Component comp)
            {
                if (comp is MonoBehaviour mb)
                {
                    if (mb.m_On) { mb.m_On = false; mb.CallMessage("OnDisable"); }
                    mb.StopAllCoroutines();
                    if (mb.m_Awoken) mb.CallMessage("OnDestroy");
                }
                comp.m_Destroyed = true;
                comp.gameObject?.m_Components.Remove(comp);
                comp.OnDestroyed();
                return;
            }
            obj.m_Destroyed = true;
            obj.OnDestroyed();
        }

        internal static void ReportException(Exception e, Object context)
        {
            Exceptions.Add(e);
            Console.Error.WriteLine($"[Exception] {e.GetType().Name}: {e.Message} ({context?.name})\n{e.StackTrace}");
        }

        // ── Reset (between tests) ───────────────────────────────
        public static void Reset()
        {
            foreach (var go in s_GameObjects.ToArray()) if (!go.m_Destroyed && go.transform.parent == null) DestroyNow(go);
            s_GameObjects.Clear(); s_Routines.Clear(); s_Destroys.Clear(); s_Deferred.Clear();
            s_DeferDepth = 0; s_FixedAccumulator = 0f; InFixed = false;
            Exceptions.Clear(); QuitRequested = false; EditMode = false; FrameTime = 1f / 60f;
            Time.ResetState();
            Random.ResetState();
            SceneManagement.SceneManager.ResetState();
            InputSystem.InputHost.ResetState();
            Physics.ResetState();
            Shader.ResetState();
            AudioListener.ResetState();
            Rendering.RenderPipelineManager.ResetState();
            Unity.Cinemachine.CinemachineCore.ResetState();
        }
    }

    public static class Time
    {
        static float s_Delta, s_Unscaled, s_Time, s_UnscaledTime, s_FixedTime;
        public static float deltaTime => EngineLoop.InFixed ? fixedDeltaTime : s_Delta;
        public static float unscaledDeltaTime => EngineLoop.InFixed ? fixedDeltaTime : s_Unscaled;
        public static float time => EngineLoop.InFixed ? s_FixedTime : s_Time;
        public static float unscaledTime => s_UnscaledTime;
        /// <summary>
        /// This is the sum of the simulated frame times, not wall-clock time as in Unity, so a
        /// WaitForSecondsRealtime ends only as frames are stepped.
        /// </summary>
        public static float realtimeSinceStartup => s_UnscaledTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void BeginFrame(float frame)
        {
            frameCount++;
            s_Unscaled = frame;
            s_Delta = frame * timeScale;
            s_Time += s_Delta;
            s_UnscaledTime += frame;
        }
        internal static void AdvanceFixed() => s_FixedTime += fixedDeltaTime;
        internal static void ResetState()
        {
            s_Delta = s_Unscaled = s_Time = s_UnscaledTime = s_FixedTime = 0f;
            fixedDeltaTime = 0.02f; timeScale = 1f; frameCount = 0;
        }
    }

    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }

    public static class Application
    {
        public static bool isPlaying => !EngineLoop.EditMode;
        /// <summary>
        /// Always false in this stub; Unity returns true when running inside the Editor.
        /// </summary>
        public static bool isEditor => false;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;
        /// <summary>
        /// Here this only sets QuitRequested and prints a line; Unity's Quit shuts down the player
        /// and is ignored in the Editor.
        /// </summary>
        public static void Quit() { EngineLoop.QuitRequested = true; Console.WriteLine("[Application] Quit requested"); }
    }

    public static class Screen
    {
        public static int width => EngineLoop.ScreenWidth;
        public static int height => EngineLoop.ScreenHeight;
    }
}
