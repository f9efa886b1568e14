// Stands in for the engine's runtime services (player loop, Time, Input, Application, Screen, Cursor, Debug, scenes).
using System.Collections.Concurrent;
using System.Reflection;

namespace UnityEngine
{
    // The engine side of the player loop: lifecycle calls go through the behaviours' real methods, so patches see them.
    internal static class PlayerLoop
    {
        static readonly ConcurrentDictionary<(Type, string), MethodInfo?> methods = new();
        static readonly List<(float At, Action Run)> later = [];

        static MethodInfo? Find(Type type, string name) => methods.GetOrAdd((type, name), k =>
        {
            for (var t = k.Item1; t != null && t != typeof(Object); t = t.BaseType)
                if (t.GetMethod(k.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) is { } m)
                    return m;
            return null;
        });

        internal static void Call(Component c, string name)
        {
            var target = c.Primary;
            if (Find(target.GetType(), name) is not { } m) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Awake(Component c)
        {
            if (c.N.Awoken) return;
            c.N.Awoken = true;
            Call(c, "Awake");
        }

        internal static void Later(float delay, Action run) { lock (later) later.Add((Time.time + delay, run)); }

        static readonly List<Coroutine> coroutines = [];

        // As in the engine, the body runs to its first yield at once, then once a frame after Update.
        internal static Coroutine StartCoroutine(MonoBehaviour owner, Il2CppSystem.Collections.IEnumerator body)
        {
            var c = new Coroutine(owner, body);
            if (Step(c)) lock (coroutines) coroutines.Add(c);
            return c;
        }
        internal static void StopCoroutines(Predicate<Coroutine> which) { lock (coroutines) coroutines.RemoveAll(which); }

        static bool Step(Coroutine c)
        {
            try { return c.Body.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); return false; }
        }

        static void StepCoroutines()
        {
            Coroutine[] all;
            lock (coroutines) all = coroutines.ToArray();
            foreach (var c in all)
            {
                if (!c.Owner.Alive || !c.Owner.gameObject.activeInHierarchy) { StopCoroutines(x => x == c); continue; }
                if (!Step(c)) StopCoroutines(x => x == c);
            }
        }

        internal static void Frame(float dt)
        {
            Time.Advance(dt);
            SceneManagement.SceneManager.LoadPending();
            (float At, Action Run)[] due;
            lock (later) { due = later.Where(l => l.At <= Time.time).ToArray(); later.RemoveAll(l => l.At <= Time.time); }
            foreach (var d in due) d.Run();
            foreach (var b in Running()) if (!b.N.Started && b.isActiveAndEnabled) { b.N.Started = true; Call(b, "Start"); }
            // FixedUpdate runs exactly once per frame here, however long dt is. Unity runs it zero
            // or more times per frame, once for each fixed timestep that has elapsed.
            foreach (var b in Running()) if (b.N.Started && b.isActiveAndEnabled) Call(b, "FixedUpdate");
            foreach (var b in Running()) if (b.N.Started && b.isActiveAndEnabled) Call(b, "Update");
            StepCoroutines();
            foreach (var b in Running()) if (b.N.Started && b.isActiveAndEnabled) Call(b, "LateUpdate");
            GUI.BeginFrame();
            // OnGUI gets one call per frame in this stub. Unity calls it several times per frame,
            // once for each GUI event, such as layout, repaint and input.
            foreach (var b in Running()) if (b.isActiveAndEnabled) Call(b, "OnGUI");
            GUI.EndFrame();
            Input.EndFrame();
        }

        static MonoBehaviour[] Running() => Object.Live().OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToArray();

        internal static void Quit()
        {
            foreach (var b in Object.Live().OfType<MonoBehaviour>()) Call(b, "OnApplicationQuit");
            Application.RaiseQuitting();
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float timeScale { get; set; } = 1;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            // realtimeSinceStartup here is the sum of the fed dt values, so it ignores the
            // timescale but does not follow the wall clock, unlike Unity's, which counts real
            // elapsed time.
            unscaledDeltaTime = dt; unscaledTime += dt; realtimeSinceStartup += dt;
            deltaTime = dt * timeScale; time += deltaTime;
        }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, KeypadEnter,
        Mouse0, Mouse1, Mouse2,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> down = [];
        static readonly bool[] mouseDown = new bool[3];

        public static Vector3 mousePosition { get; private set; }
        public static string inputString { get; private set; } = "";
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        /// <summary>
        /// GetKey is true only in the frame after Press, exactly like GetKeyDown, because EndFrame
        /// clears the set. In Unity, GetKey stays true on every frame the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => down.Contains(key);
        public static bool GetMouseButtonDown(int button) => button is >= 0 and < 3 && mouseDown[button];

        // As in the engine, Backspace and Return also reach inputString.
        internal static void Press(KeyCode key)
        {
            down.Add(key);
            if (key == KeyCode.Backspace) inputString += "\b";
            else if (key is KeyCode.Return or KeyCode.KeypadEnter) inputString += "\n";
        }
        internal static void Type(string text) => inputString += text;
        internal static void Mouse(Vector3 screen, int button)
        {
            mousePosition = screen;
            mouseDown[button] = true;
        }
        internal static void EndFrame() { down.Clear(); Array.Clear(mouseDown); inputString = ""; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1920 by 1080 until the host changes it, rather than taken
        /// from a real window or display as in Unity.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Application
    {
        public static string persistentDataPath { get; internal set; } = Path.Combine(Path.GetTempPath(), "standin-data");
        public static bool runInBackground { get; set; }
        public static string unityVersion => "2021.3.standin";
        public static event Action? quitting;
        internal static void RaiseQuitting() => quitting?.Invoke();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Unity error] " + message);
        public static void LogException(Exception e) => Console.Error.WriteLine("[Unity exception] " + e);
    }

    // What the stand-in host uses to drive the engine.
    public static class StandInPlayerLoop
    {
        /// <summary>Runs one frame of dt seconds: scene load, Start, FixedUpdate, Update, LateUpdate, OnGUI; then clears the fed input.</summary>
        public static void Frame(float dt) => PlayerLoop.Frame(dt);
        /// <summary>Registers the builder that SceneManager.LoadScene calls (with the scene's name) after clearing the old scene.</summary>
        public static void SetSceneBuilder(Action<string> build) => SceneManagement.SceneManager.Builder = build;
        /// <summary>Sets the build settings: scene paths by build index.</summary>
        public static void SetBuildSettings(params string[] scenePaths) => SceneManagement.SceneManager.BuildPaths = [.. scenePaths];
        /// <summary>Presses a key (KeyCode name, e.g. "F8") for the next frame.</summary>
        public static void PressKey(string name) => Input.Press(Enum.Parse<KeyCode>(name, true));
        /// <summary>Types text into Input.inputString for the next frame.</summary>
        public static void TypeText(string text) => Input.Type(text);
        /// <summary>What GUI drew last frame, in drawing order, with on-screen rectangles.</summary>
        public static IReadOnlyList<GuiItem> GuiItems => GUI.LastFrame;
        /// <summary>Clicks the centre of the last frame's GUI item at index in the next frame.</summary>
        public static void Click(int index) => GUI.Click(GUI.LastFrame[index].Screen.center);
        /// <summary>The clipboard (GUIUtility.systemCopyBuffer).</summary>
        public static string Clipboard { get => GUIUtility.systemCopyBuffer; set => GUIUtility.systemCopyBuffer = value; }
        /// <summary>Sets the screen size that GUI and Screen report.</summary>
        public static void SetScreen(int width, int height) { Screen.width = width; Screen.height = height; }
        /// <summary>Sets Application.persistentDataPath.</summary>
        public static void SetPersistentDataPath(string path) => Application.persistentDataPath = path;
        /// <summary>Sets the loader's Paths.GameRootPath and Paths.ConfigPath.</summary>
        public static void SetLoaderPaths(string gameRoot, string config) { BepInEx.Paths.GameRootPath = gameRoot; BepInEx.Paths.ConfigPath = config; }
        /// <summary>Adds a persistent call (scene data) to an event: the target's method by name, with the argument its mode names.</summary>
        public static void AddPersistentCall(Events.UnityEventBase e, Object target, string method, Events.PersistentListenerMode mode = Events.PersistentListenerMode.Void, object? argument = null)
        {
            var a = new Events.ArgumentCache();
            switch (argument)
            {
                case bool b: a.boolArgument = b; break;
                case int i: a.intArgument = i; break;
                case float f: a.floatArgument = f; break;
                case string s: a.stringArgument = s; break;
                case Object o: a.unityObjectArgument = o; break;
            }
            e.m_PersistentCalls.m_Calls.Add(new() { target = target, methodName = method, mode = mode, arguments = a });
        }
        /// <summary>The state each of the animator's layers plays, as "Layer.State".</summary>
        public static IEnumerable<string> AnimatorStates(Animator animator) => animator.StateNames;
        /// <summary>Sends OnApplicationQuit to every behaviour and raises Application.quitting.</summary>
        public static void Quit() => PlayerLoop.Quit();
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public readonly struct Scene(int handle) : IEquatable<Scene>
    {
        public int handle { get; } = handle;
        internal SceneManager.Info? Info => SceneManager.Scenes.TryGetValue(handle, out var i) ? i : null;
        public string name => Info?.Name ?? "";
        public string path => Info?.Path ?? "";
        public int buildIndex => Info?.BuildIndex ?? -1;
        public bool isLoaded => Info is { Loaded: true };
        public bool IsValid() => Info != null;
        public GameObject[] GetRootGameObjects()
        {
            var h = handle;
            return Object.FindObjectsOfType<GameObject>(true).Where(g => g.transform.parent == null && g.Data.scene == h).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object? o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal sealed record Info(string Name, string Path, int BuildIndex) { public bool Loaded = true; }
        internal static readonly Dictionary<int, Info> Scenes = new() { [DontDestroyHandle] = new("DontDestroyOnLoad", "", -1), [1] = new("", "", -1) };
        internal const int DontDestroyHandle = -1;
        internal static int ActiveHandle = 1;
        internal static Action<string>? Builder;
        internal static List<string> BuildPaths = [];
        static int nextHandle = 2;
        static (string Name, AsyncOperation Op)? pending;

        public static int sceneCountInBuildSettings => BuildPaths.Count;
        public static Scene GetActiveScene() => new(ActiveHandle);
        public static Scene GetSceneByName(string name) => new(Scenes.Where(s => s.Key >= 0 && s.Value.Loaded && (s.Value.Name == name || s.Value.Path == name)).Select(s => s.Key).FirstOrDefault());

        // Loading happens at the start of the next frame, as in the engine; a later request replaces an earlier one.
        public static void LoadScene(string name) => LoadSceneAsync(name);
        public static void LoadScene(int buildIndex) => LoadSceneAsync(SceneUtility.NameOf(SceneUtility.GetScenePathByBuildIndex(buildIndex)));
        public static AsyncOperation LoadSceneAsync(string name) { var op = new AsyncOperation(); pending = (name, op); return op; }
        /// <summary>
        /// The mode is ignored, so an Additive load still unloads the active scene and replaces it,
        /// unlike Unity, where an additive load keeps the scenes already loaded.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode) => LoadSceneAsync(name);

        // Unloads a loaded scene other than the active one, at the next frame start.
        public static AsyncOperation UnloadSceneAsync(string name)
        {
            var op = new AsyncOperation();
            PlayerLoop.Later(0, () =>
            {
                var s = GetSceneByName(name);
                if (s.IsValid() && s.handle != ActiveHandle)
                {
                    foreach (var root in s.GetRootGameObjects()) Object.Destroy(root);
                    Scenes[s.handle].Loaded = false;
                }
                op.progress = 1;
            });
            return op;
        }

        internal static void LoadPending()
        {
            if (pending is not { } p) return;
            var (name, op) = p;
            if (!op.allowSceneActivation) { op.progress = 0.9f; return; }
            pending = null;
            var old = GetActiveScene();
            foreach (var root in old.GetRootGameObjects()) Object.Destroy(root);
            Scenes[old.handle].Loaded = false;
            var path = BuildPaths.FirstOrDefault(p => SceneUtility.NameOf(p) == name || p == name) ?? name;
            var handle = nextHandle++;
            Scenes[handle] = new(SceneUtility.NameOf(path), path, BuildPaths.IndexOf(path));
            ActiveHandle = handle;
            Builder?.Invoke(SceneUtility.NameOf(path));
            op.progress = 1;
        }
    }

    public static class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int buildIndex) =>
            buildIndex >= 0 && buildIndex < SceneManager.BuildPaths.Count ? SceneManager.BuildPaths[buildIndex] : "";
        internal static string NameOf(string path) => Path.GetFileNameWithoutExtension(path);
    }
}
