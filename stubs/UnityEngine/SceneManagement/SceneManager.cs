// Stand-in for Unity's SceneManagement: the build's scene list, whose content the host registers as code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal SceneData m_Data;
        public string name => m_Data?.name;
        public int buildIndex => m_Data?.buildIndex ?? -1;
        public bool isLoaded => m_Data != null && m_Data.loaded;
        public static bool operator ==(Scene a, Scene b) => a.m_Data == b.m_Data;
        public static bool operator !=(Scene a, Scene b) => a.m_Data != b.m_Data;
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => m_Data?.GetHashCode() ?? 0;
    }

    internal sealed class SceneData { public string name; public int buildIndex; public bool loaded; }

    public static class SceneManager
    {
        static readonly List<string> s_Build = new List<string>();
        static readonly Dictionary<string, Action> s_Content = new Dictionary<string, Action>();
        static readonly List<SceneData> s_Loaded = new List<SceneData>();
        static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> s_Pending = new List<(string, LoadSceneMode, AsyncOperation)>();
        static SceneData s_Active, s_Building;
        static readonly SceneData s_DontDestroy = new SceneData { name = "DontDestroyOnLoad", buildIndex = -1, loaded = true };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        // ── Host API ────────────────────────────────────────────
        public static void SetBuildScenes(params string[] names) { s_Build.Clear(); s_Build.AddRange(names); }
        public static void RegisterScene(string name, Action build) => s_Content[name] = build;

        internal static Scene DontDestroyScene => new Scene { m_Data = s_DontDestroy };
        internal static Scene CreationScene
        {
            get
            {
                if (s_Building == null && s_Active == null) { s_Active = new SceneData { name = "Untitled", buildIndex = -1, loaded = true }; s_Loaded.Add(s_Active); }
                return new Scene { m_Data = s_Building ?? s_Active };
            }
        }

        // ── Queries ─────────────────────────────────────────────
        public static int sceneCount => s_Loaded.Count;
        public static int sceneCountInBuildSettings => s_Build.Count;
        public static Scene GetSceneAt(int index) => new Scene { m_Data = s_Loaded[index] };
        public static Scene GetActiveScene() => new Scene { m_Data = s_Active };

        // ── Loading (takes effect at the start of the next frame, as in Unity) ──
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Queue(sceneName, mode);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => Queue(NameAt(sceneBuildIndex), mode);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Queue(sceneName, mode);

        static string NameAt(int index) => index >= 0 && index < s_Build.Count ? s_Build[index] : null;

        static AsyncOperation Queue(string name, LoadSceneMode mode)
        {
            if (name == null || !s_Build.Contains(name))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            // Progress is fixed at 0.9 from the start here, whereas Unity's progress climbs toward
            // 0.9 over several frames while loading.
            var op = new AsyncOperation { m_Progress = 0.9f };
            s_Pending.Add((name, mode, op));
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => Unload(s_Loaded.FirstOrDefault(s => s.name == sceneName));

        /// <summary>
        /// Unloading happens at once here, with objects destroyed and the operation complete before
        /// it returns, whereas Unity unloads over later frames and refuses to unload the only
        /// loaded scene.
        /// </summary>
        static AsyncOperation Unload(SceneData data)
        {
            if (data == null || !s_Loaded.Contains(data)) return null;
            foreach (var go in Object.FindAll<GameObject>(true).Where(g => g.transform.parent == null && g.m_Scene.m_Data == data).ToArray())
                EngineLoop.DestroyNow(go);
            s_Loaded.Remove(data);
            data.loaded = false;
            if (s_Active == data) s_Active = s_Loaded.FirstOrDefault();
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }

        internal static void ProcessPending()
        {
            var ready = s_Pending.Where(p => p.op.allowSceneActivation).ToList();
            s_Pending.RemoveAll(p => p.op.allowSceneActivation);
            foreach (var (name, mode, op) in ready)
            {
                if (mode == LoadSceneMode.Single)
                    foreach (var s in s_Loaded.ToArray()) Unload(s);
                var data = new SceneData { name = name, buildIndex = s_Build.IndexOf(name), loaded = true };
                s_Loaded.Add(data);
                if (mode == LoadSceneMode.Single || s_Active == null) s_Active = data;
                s_Building = data;
                try { EngineLoop.Build(() => { if (s_Content.TryGetValue(name, out var build)) build(); }); }
                finally { s_Building = null; }
                op.Complete();
                sceneLoaded?.Invoke(new Scene { m_Data = data }, mode);
            }
        }

        internal static void ResetState()
        {
            s_Loaded.Clear(); s_Pending.Clear(); s_Active = null; s_Building = null;
            sceneLoaded = null;
        }
    }
}
