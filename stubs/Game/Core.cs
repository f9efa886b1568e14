// Stands in for the game's core classes: the player and its interaction, the world and its chapter loads and save points, the menu and its buttons, the saves and the globals.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using static System.Runtime.CompilerServices.MethodImplOptions;

public static class GlobalGame
{
    public static int levelLoad { get; set; }
    public static string nameLoadedScene { get; set; } = "";
    public static bool playWorld { get; set; }
    public static bool canSkipDialogue { get; set; } = true;
}

public static class GlobalTag
{
    public static GameObject player { get; set; }
}

// Saves are files under persistentDataPath/Save named by their key; SaveFile writes a full path.
public static class GlobalAM
{
    static string Path(string key) => System.IO.Path.Combine(Application.persistentDataPath, "Save", key);
    static void Write(string path, string text)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        File.WriteAllText(path, text);
    }
    [MethodImpl(NoInlining)] public static void SaveData(string key, string data) => Write(Path(key), data);
    [MethodImpl(NoInlining)] public static string LoadData(string key) => File.Exists(Path(key)) ? File.ReadAllText(Path(key)) : "";
    [MethodImpl(NoInlining)] public static int LoadDataInt(string key) => int.TryParse(LoadData(key), out var value) ? value : 0;
    [MethodImpl(NoInlining)] public static bool LoadDataStringExists(string key, string value) => LoadData(key).Contains(value, StringComparison.Ordinal);
    [MethodImpl(NoInlining)] public static bool ExistsData(string key) => File.Exists(Path(key));
    [MethodImpl(NoInlining)] public static void DeleteData(string key) { if (File.Exists(Path(key))) File.Delete(Path(key)); }
    [MethodImpl(NoInlining)] public static void SaveFile(string path, string data) => Write(path, data);
}

public class PlayerMove : MonoBehaviour
{
    public PlayerMove(IntPtr pointer) : base(pointer) { }
    public Animator animPerson { get => GetField<Animator>(); set => SetField(value); }
    public bool dontMove { get => GetField<bool>(); set => SetField(value); }
    public bool stopMouseMove { get => GetField<bool>(); set => SetField(value); }
    public int blockInteractive { get => GetField<int>(); set => SetField(value); }
    public bool sit { get => GetField<bool>(); set => SetField(value); }
    public bool needRun { get => GetField<bool>(); set => SetField(value); }
    public bool animationRun { get => GetField<bool>(); set => SetField(value); }
    const float Reach = 2f;
    public void Awake() => GlobalTag.player = gameObject;
    // The host moves the player itself; the player's own input is E, which clicks the nearest interactive
    // object within reach unless interaction is blocked. These are the frame methods the input guard wraps.
    [MethodImpl(NoInlining)] public void Update()
    {
        if (blockInteractive > 0 || !Input.GetKeyDown(KeyCode.E)) return;
        var near = FindObjectsOfType<ObjectInteractive>().Where(i => i.active)
            .Select(i => (Native: i, Distance: ((i.objectInteractive ? i.objectInteractive.transform.position : i.transform.position) - transform.position).sqrMagnitude))
            .Where(x => x.Distance <= Reach * Reach).OrderBy(x => x.Distance).Select(x => x.Native).FirstOrDefault();
        if (near) near!.Click();
    }
    [MethodImpl(NoInlining)] public void FixedUpdate() { }
}

public class WorldPlayer : MonoBehaviour
{
    public WorldPlayer(IntPtr pointer) : base(pointer) { }
    public bool vignetteActive { get => GetField<bool>(); set => SetField(value); }
    public void CameraVignetteActive(bool active) => vignetteActive = active;
}

public class GameController : MonoBehaviour
{
    public GameController(IntPtr pointer) : base(pointer) { }
    public PlayerMove scrpm { get => GetField<PlayerMove>(); set => SetField(value); }
    public bool cutsceneRun { get => GetField<bool>(); set => SetField(value); }
    public AsyncOperation asyncLoadNextScene { get => GetField<AsyncOperation>(); set => SetField(value); }
}

public class World : MonoBehaviour
{
    public World(IntPtr pointer) : base(pointer) { }
    // Checkpoint 0 starts the chapter from its beginning; checkpoint n starts it through levelLoad[n - 1].
    public Il2CppReferenceArray<UnityEvent> levelLoad { get => GetField<Il2CppReferenceArray<UnityEvent>>(); set => SetField(value); }
    public Il2CppStringArray soundsVoiceFiles { get => GetField<Il2CppStringArray>(); set => SetField(value); }
    public bool voiceLoadReady { get => GetField<bool>(); set => SetField(value); }
    [MethodImpl(NoInlining)] public void Awake() { }
    [MethodImpl(NoInlining)] public void Start()
    {
        voiceLoadReady = true;
        var point = GlobalGame.levelLoad;
        if (levelLoad != null && point > 0 && point <= levelLoad.Length) levelLoad[point - 1]?.Invoke();
    }
}

public class Menu : MonoBehaviour
{
    public Menu(IntPtr pointer) : base(pointer) { }
    public Il2CppReferenceArray<CaseLoad> casesLoad { get => GetField<Il2CppReferenceArray<CaseLoad>>(); set => SetField(value); }

    // One "load chapter" entry of the menu: the scene, the save marker it continues from and the checkpoint index.
    public class CaseLoad : Il2CppSystem.Object
    {
        public CaseLoad(IntPtr pointer) : base(pointer) { }
        public CaseLoad() { }
        public string nameScene { get => GetField(""); set => SetField(value); }
        public string nameSave { get => GetField(""); set => SetField(value); }
        public int level { get => GetField<int>(); set => SetField(value); }
    }
}

// A menu button: drawn at its place on screen, a click on it raises eventClick; a disabled one is neither drawn nor clicked.
public class ButtonMouseMenu : MonoBehaviour
{
    public ButtonMouseMenu(IntPtr pointer) : base(pointer) { }
    public string text { get => GetField(""); set => SetField(value); }
    public Rect place { get => GetField<Rect>(); set => SetField(value); }
    public UnityEvent eventClick { get => GetField<UnityEvent>() ?? (eventClick = new()); set => SetField(value); }
    public void OnGUI()
    {
        GUI.Box(place, text, GUI.skin.button);
        if (Input.GetMouseButtonDown(0) && place.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y))) eventClick.Invoke();
    }
}

public class BlackScreen : MonoBehaviour
{
    public BlackScreen(IntPtr pointer) : base(pointer) { }
    [MethodImpl(NoInlining)] public void NextLevel(string scene) => SceneManager.LoadScene(scene);
}

// Loads a scene in the background, then activates it when ready (unless paused) or when told to.
public class Scene_Load : MonoBehaviour
{
    public Scene_Load(IntPtr pointer) : base(pointer) { }
    public string nameSceneLoad { get => GetField(""); set => SetField(value); }
    public string nameSceneUnload { get => GetField(""); set => SetField(value); }
    public LoadSceneMode modeLoad { get => GetField<LoadSceneMode>(); set => SetField(value); }
    public AsyncOperation asyncLoad { get => GetField<AsyncOperation>(); set => SetField(value); }
    public bool loadFinish { get => GetField<bool>(); set => SetField(value); }
    public bool loadPause { get => GetField<bool>(); set => SetField(value); }
    public bool nextOnReadyProgress { get => GetField<bool>(); set => SetField(value); }
    [MethodImpl(NoInlining)] public void StartLoad()
    {
        if (asyncLoad != null) return;
        asyncLoad = SceneManager.LoadSceneAsync(nameSceneLoad, modeLoad);
        asyncLoad.allowSceneActivation = false;
    }
    [MethodImpl(NoInlining)] public void GoScene()
    {
        if (asyncLoad == null || asyncLoad.allowSceneActivation) return;
        asyncLoad.allowSceneActivation = true;
        if (!string.IsNullOrEmpty(nameSceneUnload)) SceneManager.UnloadSceneAsync(nameSceneUnload);
    }
    // A save point: the Continue entry names this scene on its first line and the checkpoint marker (the menu case's) on its fifth.
    [MethodImpl(NoInlining)] public void SaveGame(string marker) => GlobalAM.SaveData("Continue", string.Join("\n", gameObject.scene.name, "", "", "", marker));
    [MethodImpl(NoInlining)] public void GoSceneAfterPause()
    {
        loadPause = false;
        if (loadFinish) GoScene();
    }
    [MethodImpl(NoInlining)] public void Update()
    {
        if (asyncLoad == null) return;
        if (!loadFinish && asyncLoad.progress >= .9f) loadFinish = true;
        if (loadFinish && nextOnReadyProgress && !loadPause) GoScene();
    }
}

public class SceneLoading : MonoBehaviour
{
    public SceneLoading(IntPtr pointer) : base(pointer) { }
}

// A loading screen shown as its scene comes in: timeDelete counts down, then it removes itself.
public class SceneLoading_Preloading : MonoBehaviour
{
    public SceneLoading_Preloading(IntPtr pointer) : base(pointer) { }
    public float timeDelete { get => GetField<float>(); set => SetField(value); }
    [MethodImpl(NoInlining)] public void Update()
    {
        timeDelete = Math.Max(0, timeDelete - Time.deltaTime);
        if (timeDelete == 0) Destroy(gameObject);
    }
}
