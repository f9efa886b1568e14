/*
 * Hooks the game's native story loading so that a cooperative host and its guests start the same
 * chapter, checkpoint and random seed. One loader is active at a time, and static Harmony hooks on
 * World.Awake, World.Start, BlackScreen.NextLevel and the Scene_Load methods reach it through that
 * shared reference. Load restores the captured save files, sets the GlobalGame fields and starts
 * BlackScreen.NextLevel inside its own approval depth. The World hooks then apply the requested
 * checkpoint and seed and clear Loading. On a host, transitions the player starts are raised as
 * events; on a guest, they are held back unless they run inside a GuestReplayScope. Public members
 * assert the Unity main thread, and Dispose only detaches the instance: the patches stay installed
 * and check the active reference instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MimeZa.GameIntegration;

/// <summary>Owns and restores the game's native story chapter loads.</summary>
public sealed class NativeChapterLoader : IDisposable
{
    /// <summary>
    /// One Harmony instance for the process; Install patches through it once, and nothing here
    /// unpatches, so every hook must tolerate having no live loader.
    /// </summary>
    static readonly Harmony patches = new("example.misidecoop.chapter-loader");
    /// <summary>
    /// The single live loader the static hooks forward to; the constructor refuses to run while it
    /// is set, and Dispose clears it only when it still refers to that loader.
    /// </summary>
    static NativeChapterLoader active;
    static bool installed;
    /// <summary>
    /// Survives loader instances, so a loader built where no menu exists still starts with the last
    /// menu scan for the same installed scene list.
    /// </summary>
    static readonly Dictionary<string, NativeCheckpointCase[]> cachedCatalogs = new(StringComparer.Ordinal);
    /// <summary>
    /// Captured during construction, so the loader must be created on the Unity main thread;
    /// AssertMainThread compares against this value.
    /// </summary>
    readonly int mainThread = Environment.CurrentManagedThreadId;
    readonly ProgressSaveIsolation saves;
    readonly HashSet<string> scenes = new(StringComparer.Ordinal);
    readonly List<NativeCheckpointCase> catalog = new();
    /// <summary>
    /// Maps "stableId:method" to the frame it was last reported, so ObserveLoad raises at most one
    /// event per key per frame.
    /// </summary>
    readonly Dictionary<string, int> intentFrames = new(StringComparer.Ordinal);
    /// <summary>
    /// Records which guest Scene_Load activations were approved as replays, so the Update hooks
    /// stop holding their pause state.
    /// </summary>
    readonly NativeSceneActivationApprovals approvedActivations = new();
    /// <summary>
    /// The checkpoint of the Load in flight; BeforeAwake and BeforeStart read it, and AfterStart, a
    /// failed Load and Dispose clear it.
    /// </summary>
    NativeStoryCheckpoint requested;
    bool host = true, disposed;
    /// <summary>
    /// Counts loader-driven native calls that are running; while it is above zero, host hooks treat
    /// transitions as the loader's own and do not report them.
    /// </summary>
    int approvedDepth;
    /// <summary>Fires immediately before the native story World starts.</summary>
    public event Action<World> WorldStarting;
    public event Action<string, int> TransitionRequested;
    public event Action<string, string> ReplayLoadStarted;
    public event Action<NativeSceneLoadIntent> NativeLoadObserved;
    /// <summary>True while a requested native story chapter is loading.</summary>
    public bool Loading { get; private set; }
    /// <summary>
    /// A recorded error wins over the loading state until the next Load clears it.
    /// </summary>
    public string Status
    {
        get
        {
            if (LastError.Length > 0) return LastError;
            return Loading ? "Loading cooperative chapter…" : "Cooperative chapter ready";
        }
    }
    public string LastError { get; private set; } = "";
    public string FirstStoryScene { get; private set; } = "";
    public IReadOnlyCollection<string> Scenes => scenes;
    public IReadOnlyList<NativeCheckpointCase> Catalog => catalog;
    public static int PatchFailures { get; private set; }
    public int Seed => seed;
    int seed;
    string catalogKey = "";

    /// <summary>
    /// Order matters: the active check comes first and BuildScenes may throw, so a failed
    /// construction leaves no static state set; catalogKey needs scenes, and Install runs before
    /// this loader becomes active.
    /// </summary>
    public NativeChapterLoader(ProgressSaveIsolation saves = null, int? seed = null)
    {
        if (active != null) throw new InvalidOperationException("A chapter loader is already active.");
        this.saves = saves;
        // Without a given seed, the value comes from the cryptographic RNG in the range 0 to
        // int.MaxValue − 1.
        this.seed = seed ?? RandomNumberGenerator.GetInt32(int.MaxValue);
        BuildScenes();
        // Sorting makes the key independent of build order, for example scenes {"B","A"} give
        // "A|B".
        catalogKey = string.Join("|", scenes.OrderBy(x => x, StringComparer.Ordinal));
        if (cachedCatalogs.TryGetValue(catalogKey, out var cached)) catalog.AddRange(cached);
        Install();
        active = this;
        ScanMenuCatalog();
    }

    /// <summary>
    /// Keeps build scenes whose path contains "/Game/", for example
    /// "Assets/Scenes/Game/Chapter1.unity" gives "Chapter1". FirstStoryScene is the first such
    /// scene by build index, and repeated names are added once.
    /// </summary>
    void BuildScenes()
    {
        for (var i = 0; i < SceneManager.sceneCountInBuildSettings; i++)
        {
            var path = SceneUtility.GetScenePathByBuildIndex(i);
            if (string.IsNullOrEmpty(path) || !path.Contains("/Game/", StringComparison.Ordinal)) continue;
            var name = Path.GetFileNameWithoutExtension(path);
            if (scenes.Add(name) && FirstStoryScene.Length == 0) FirstStoryScene = name;
        }
        // A game with no matching scenes fails construction here, before any patch is installed.
        if (scenes.Count == 0) throw new InvalidOperationException("The installed game has no story build scenes.");
    }

    public void SetHost(bool host)
    {
        AssertMainThread();
        // After Dispose the role is frozen.
        if (!disposed) this.host = host;
    }

    /// <summary>Must be called on the main thread while a native game menu/load UI is alive.</summary>
    public void ScanMenuCatalog()
    {
        AssertMainThread();
        if (disposed) return;
        var menu = UnityEngine.Object.FindObjectOfType<Menu>();
        if (!menu || menu.casesLoad == null) return;
        var discovered = new List<NativeCheckpointCase>();
        foreach (var value in menu.casesLoad)
        {
            // Rejects entries for unknown scenes, levels outside 0–1024, and blank save names or
            // names longer than 256 characters.
            if (value == null || !scenes.Contains(value.nameScene) || value.level < 0 || value.level > 1024 ||
                string.IsNullOrWhiteSpace(value.nameSave) || value.nameSave.Length > 256) continue;
            var next = new NativeCheckpointCase(value.nameScene, value.nameSave, value.level);
            // Duplicates are dropped as far as NativeCheckpointCase equality decides.
            if (!discovered.Contains(next)) discovered.Add(next);
        }
        if (discovered.Count > 0)
        {
            catalog.Clear();
            catalog.AddRange(discovered);
            cachedCatalogs[catalogKey] = discovered.ToArray();
        }
    }

    /// <summary>
    /// Without save isolation, the checkpoint resolves against an empty file set.
    /// </summary>
    public int GetCurrentCheckpoint(string scene) => GetCurrentCheckpoint(scene, saves?.Capture() ?? new Dictionary<string, string>());
    public int GetCurrentCheckpoint(string scene, IReadOnlyDictionary<string, string> files)
    {
        AssertMainThread();
        // The runtime GlobalGame level counts only when the queried scene is the active one;
        // otherwise 0 is passed.
        var runtime = SceneManager.GetActiveScene().name == scene ? GlobalGame.levelLoad : 0;
        return NativeCheckpointPolicy.ResolveContinue(scene, files, catalog, runtime);
    }

    /// <summary>Captures full persistent-save state beneath an originating scene that may be the menu or a factory room.</summary>
    public NativeStoryCheckpoint Capture()
    {
        AssertMainThread();
        if (disposed) throw new ObjectDisposedException(nameof(NativeChapterLoader));
        ScanMenuCatalog();
        var files = saves?.Capture() ?? new Dictionary<string, string>(StringComparer.Ordinal);
        var scene = SceneManager.GetActiveScene().name;
        var activeStory = scenes.Contains(scene);
        if (!scenes.Contains(scene)) scene = FirstStoryScene;
        if (!activeStory && files.TryGetValue("Continue", out var continueFile))
        {
            // Only the first line is used, with a trailing carriage return stripped so Windows
            // line endings still match scene names.
            var authored = continueFile.Split('\n')[0].TrimEnd('\r');
            if (scenes.Contains(authored)) scene = authored;
        }
        var checkpoint = new NativeStoryCheckpoint
        {
            Scene = scene,
            Checkpoint = activeStory ? GetCurrentCheckpoint(scene, files)
                : NativeCheckpointPolicy.ResolveContinue(scene, files, catalog, 0),
            Seed = seed,
            Files = files
        };
        if (!NativeCheckpointPolicy.Validate(checkpoint, scenes, out var invalid)) throw new InvalidDataException(invalid);
        return checkpoint;
    }

    /// <summary>
    /// Every refusal returns false with LastError set and happens before any state changes. A true
    /// result means the transition has started, not that the chapter is ready.
    /// </summary>
    public bool Load(NativeStoryCheckpoint checkpoint)
    {
        AssertMainThread();
        if (disposed) return false;
        LastError = "";
        var current = SceneManager.GetActiveScene().name;
        if (current != "SceneMenu" && !scenes.Contains(current))
        {
            LastError = "Waiting for the native menu or story scene to finish loading.";
            return false;
        }
        if (!NativePresentationReady(out var presentationReason))
        {
            LastError = presentationReason;
            return false;
        }
        if (!NativeCheckpointPolicy.Validate(checkpoint, scenes, out var invalid))
        {
            LastError = invalid;
            return false;
        }
        // The catalog check is skipped for checkpoint 0 or when no catalog was ever scanned.
        if (checkpoint.Checkpoint > 0 && catalog.Count > 0 && !catalog.Any(c =>
                c.Scene == checkpoint.Scene && c.Checkpoint == checkpoint.Checkpoint))
        {
            LastError = "Checkpoint is not in the installed menu catalogue.";
            return false;
        }
        var transition = FindNativeTransition();
        if (transition == null) { LastError = "Native chapter transition is not ready in this scene."; return false; }
        if (Loading) { LastError = "A cooperative chapter load is already in progress."; return false; }
        try
        {
            // Save files are restored before the transition so the native load reads them.
            saves?.Restore(checkpoint.Files);
            // Copies the file map, so later changes to the caller's dictionary do not reach the
            // stored request.
            requested = checkpoint with { Files = new(checkpoint.Files, StringComparer.Ordinal) };
            seed = checkpoint.Seed;
            Loading = true;
            GlobalGame.nameLoadedScene = checkpoint.Scene;
            GlobalGame.levelLoad = checkpoint.Checkpoint;
            // Raises approvedDepth so BlackScreenPrefix does not report this load as a host
            // transition. The GuestReplayScope is what lets NextLevel pass the prefix on a guest.
            approvedDepth++;
            try { using var guest = new GuestReplayScope(); transition.NextLevel(checkpoint.Scene); }
            finally { approvedDepth--; }
            // Loading stays true until SceneLoaded or AfterStart sees the requested scene.
            return true;
        }
        catch (Exception e)
        {
            // Failure resets the request so the World hooks fall back to GlobalGame values.
            requested = null;
            Loading = false;
            LastError = "Native chapter load failed: " + e.Message;
            return false;
        }
    }

    /// <summary>
    /// Prefers Interface/BlackScreen under the object tagged "Game"; lookup exceptions, such as an
    /// undefined tag, fall through to a search. That search returns the single enabled and active
    /// instance, else the single loaded one, else null; for example, two live instances give null.
    /// </summary>
    public static BlackScreen FindNativeTransition()
    {
        try
        {
            var namedGame = GameObject.FindGameObjectWithTag("Game");
            if (namedGame)
            {
                var named = namedGame.transform.Find("Interface/BlackScreen");
                if (named)
                {
                    var canonical = named.GetComponent<BlackScreen>();
                    if (canonical && canonical.gameObject.scene.IsValid() && canonical.gameObject.scene.isLoaded) return canonical;
                }
            }
        }
        catch (Exception) { }
        var all = UnityEngine.Object.FindObjectsOfType<BlackScreen>(true).Where(x => x && x.gameObject.scene.IsValid() && x.gameObject.scene.isLoaded).ToArray();
        var live = all.Where(x => x.enabled && x.gameObject.activeInHierarchy).ToArray();
        return live.Length == 1 ? live[0] : (all.Length == 1 ? all[0] : null);
    }

    /// <summary>
    /// Any active SceneLoading or SceneLoading_Preloading in a loaded scene means the native
    /// loading presentation is still running.
    /// </summary>
    public static bool NativePresentationReady(out string reason)
    {
        foreach (var actor in UnityEngine.Object.FindObjectsOfType<SceneLoading>(true))
            if (actor && actor.gameObject.scene.IsValid() && actor.gameObject.scene.isLoaded && actor.gameObject.activeInHierarchy) { reason = "Waiting for native scene activation."; return false; }
        foreach (var actor in UnityEngine.Object.FindObjectsOfType<SceneLoading_Preloading>(true))
            if (actor && actor.gameObject.scene.IsValid() && actor.gameObject.scene.isLoaded && actor.gameObject.activeInHierarchy) { reason = $"Waiting for the native loading screen ({actor.timeDelete:0.00}s remaining)."; return false; }
        reason = "";
        return true;
    }

    /// <summary>
    /// Passes in stages: the scene is known and loaded, no loading presentation is showing, a World
    /// exists in that scene, and every World with voice files has finished loading them.
    /// </summary>
    public bool IsSceneReady(string scene, out string reason)
    {
        AssertMainThread();
        if (disposed || !scenes.Contains(scene) || !SceneManager.GetSceneByName(scene).isLoaded)
        {
            reason = "Waiting for the native story scene.";
            return false;
        }
        if (!NativePresentationReady(out reason)) return false;
        var worlds = UnityEngine.Object.FindObjectsOfType<World>(true)
            .Where(w => w && w.gameObject.scene.name == scene).ToArray();
        if (worlds.Length == 0) { reason = "Waiting for the native chapter world."; return false; }
        if (worlds.Any(w => w.soundsVoiceFiles != null && w.soundsVoiceFiles.Length > 0 && !w.voiceLoadReady))
        {
            reason = "Waiting for native chapter audio."; return false;
        }
        reason = "";
        return true;
    }

    /// <summary>
    /// Clears Loading once the requested scene has a World, but keeps requested so the Awake and
    /// Start hooks can still apply it.
    /// </summary>
    public void SceneLoaded(string scene)
    {
        AssertMainThread();
        if (disposed) return;
        ScanMenuCatalog();
        if (requested != null && scene == requested.Scene &&
            UnityEngine.Object.FindObjectsOfType<World>(true).Any(w => w && w.gameObject.scene.name == scene))
            Loading = false;
    }

    /// <summary>
    /// Guest only. Finds the Scene_Load whose stable id matches the intent, and refuses it if the
    /// scene, unload scene or mode differ, instead of searching further. GoScene and
    /// GoSceneAfterPause also require an async load already started.
    /// </summary>
    public bool TryReplayLoad(NativeSceneLoadIntent intent)
    {
        AssertMainThread();
        if (disposed || host || intent == null || intent.ObjectId.Length > 512 || intent.Checkpoint < 0 || intent.Checkpoint > 1024 ||
            intent.Method is not ("StartLoad" or "GoScene" or "GoSceneAfterPause")) return false;
        foreach (var native in UnityEngine.Object.FindObjectsOfType<Scene_Load>(true))
        {
            if (!native || SceneReplication.StableId("storyLoad", native, native.gameObject.scene.name) != intent.ObjectId) continue;
            if (native.nameSceneLoad != intent.Scene || (native.nameSceneUnload ?? "") != intent.SceneToUnload ||
                (int)native.modeLoad != intent.Mode) return false;
            if (intent.Method != "StartLoad" && native.asyncLoad is null) return false;
            // Recorded before invoking, so NativeLoadUpdateFinalizer leaves this instance's pause
            // state as the replay sets it.
            approvedActivations.ObserveReplay(native.GetInstanceID(), intent.Method, true);
            using var guest = new GuestReplayScope();
            // Set inside the scope so the native load and World hooks read the host's checkpoint.
            GlobalGame.levelLoad = intent.Checkpoint;
            if (intent.Method == "StartLoad") native.StartLoad();
            else if (intent.Method == "GoScene") native.GoScene();
            else native.GoSceneAfterPause();
            return true;
        }
        return false;
    }


    /// <summary>Runs before the native World.Awake.</summary>
    static void WorldAwakePrefix(World __instance)
    {
        // Ignores Worlds when no live loader exists.
        if (active is { disposed: false } loader && __instance) loader.BeforeAwake(__instance);
    }

    /// <summary>
    /// For the requested scene, reapplies the request in case native code changed the GlobalGame
    /// fields during loading. Every story World then reseeds UnityEngine.Random, so peers sharing
    /// the seed start from the same random state.
    /// </summary>
    void BeforeAwake(World world)
    {
        var scene = world.gameObject.scene.name;
        if (!scenes.Contains(scene)) return;
        if (requested != null && requested.Scene == scene)
        {
            GlobalGame.nameLoadedScene = requested.Scene;
            GlobalGame.levelLoad = requested.Checkpoint;
            seed = requested.Seed;
        }
        UnityEngine.Random.InitState(seed);
    }

    /// <summary>Skips the native World.Start when story initialization fails; otherwise runs it inside a guest replay scope.</summary>
    static bool WorldStartPrefix(World __instance, out GuestReplayScope __state)
    {
        __state = null;
        if (active is not { disposed: false } loader || !__instance) return true;
        if (!loader.BeforeStart(__instance)) return false;
        __state = new GuestReplayScope();
        return true;
    }

    /// <summary>
    /// Uses the requested checkpoint for its own scene, otherwise the current GlobalGame level. A
    /// failed fit, for example checkpoint 5 against 3 authored entries, ends loading with
    /// "Checkpoint 5 is unavailable in … (3 authored checkpoints)". An exception from a
    /// WorldStarting handler also blocks Start.
    /// </summary>
    bool BeforeStart(World world)
    {
        var scene = world.gameObject.scene.name;
        if (!scenes.Contains(scene)) return true;
        var checkpoint = requested is { } r && r.Scene == scene ? r.Checkpoint : GlobalGame.levelLoad;
        var count = world.levelLoad?.Length ?? 0;
        if (!NativeCheckpointPolicy.FitsWorld(checkpoint, count, requested == null && GlobalGame.playWorld))
        {
            Loading = false;
            LastError = $"Checkpoint {checkpoint} is unavailable in {scene} ({count} authored checkpoints).";
            return false;
        }
        GlobalGame.levelLoad = checkpoint;
        try { WorldStarting?.Invoke(world); }
        catch (Exception e) { Loading = false; LastError = "Story initialization failed: " + e.Message; return false; }
        return true;
    }

    /// <summary>
    /// Disposes the scope even when Start throws, and returns the exception unchanged so it still
    /// propagates.
    /// </summary>
    static Exception WorldStartFinalizer(Exception __exception, GuestReplayScope __state)
    {
        __state?.Dispose();
        return __exception;
    }

    static void WorldStartPostfix(World __instance)
    {
        if (active is { disposed: false } loader && __instance) loader.AfterStart(__instance);
    }

    /// <summary>
    /// Only the requested scene's World ends the request; other Worlds starting meanwhile leave it
    /// pending.
    /// </summary>
    void AfterStart(World world)
    {
        if (requested != null && requested.Scene == world.gameObject.scene.name)
        {
            requested = null;
            Loading = false;
        }
    }

    /// <summary>Blocks guest-owned native transitions unless they are replays, and reports
    /// host-observed story transitions.</summary>
    static bool BlackScreenPrefix(string __0)
    {
        if (active is not { } loader || loader.disposed) return true;
        if (!loader.host && !GuestReplayScope.AllowsGuestReplay) return false;
        if (GuestReplayScope.AllowsGuestReplay && loader.scenes.Contains(__0))
            loader.ReplayLoadStarted?.Invoke(__0, nameof(BlackScreen) + "." + nameof(BlackScreen.NextLevel));
        if (loader.host && loader.approvedDepth == 0 && !GuestReplayScope.AllowsGuestReplay && loader.scenes.Contains(__0))
            loader.TransitionRequested?.Invoke(__0, loader.GetCurrentCheckpoint(__0));
        return true;
    }

    /// <summary>
    /// Holds approvedDepth up for one native Scene_Load call. The disposed flag keeps a second
    /// Dispose from decrementing again.
    /// </summary>
    sealed class NativeLoadLease : IDisposable
    {
        readonly NativeChapterLoader owner;
        bool disposed;
        internal NativeLoadLease(NativeChapterLoader owner) { this.owner = owner; owner.approvedDepth++; }
        public void Dispose() { if (!disposed) { disposed = true; owner.approvedDepth--; } }
    }

    /// <summary>Approves only this method invocation.</summary>
    static bool NativeLoadPrefix(Scene_Load __instance, System.Reflection.MethodBase __originalMethod, out NativeLoadLease __state)
    {
        __state = null;
        if (active is not { } loader || loader.disposed || !__instance) return true;
        if (!loader.host && !GuestReplayScope.AllowsGuestReplay) return false;
        if (GuestReplayScope.AllowsGuestReplay && __originalMethod.Name != nameof(Scene_Load.StartLoad))
        {
            loader.approvedActivations.ObserveReplay(__instance.GetInstanceID(), __originalMethod.Name, true);
            loader.ReplayLoadStarted?.Invoke(__instance.nameSceneLoad ?? "", __originalMethod.Name);
        }
        if (loader.host && loader.approvedDepth == 0 && !GuestReplayScope.AllowsGuestReplay)
            loader.ObserveLoad(__instance, __originalMethod.Name);
        __state = new NativeLoadLease(loader);
        return true;
    }

    /// <summary>
    /// Releases the lease even when the native method throws.
    /// </summary>
    static Exception NativeLoadFinalizer(Exception __exception, NativeLoadLease __state)
    {
        __state?.Dispose();
        return __exception;
    }

    /// <summary>Holds a guest's native scene activation pending unless it was approved as a replay.</summary>
    static void NativeLoadUpdatePrefix(Scene_Load __instance, out NativeLoadBefore __state)
    {
        var guard = active is { disposed: false, host: false } && GuestReplayScope.AllowsGuestReplay is false && __instance;
        __state = new(__instance.loadFinish, __instance.loadPause, __instance.nextOnReadyProgress, guard, __instance);
        if (guard && active is { } loader)
        {
            __instance.nextOnReadyProgress = false;
            __instance.loadPause = loader.approvedActivations.KeepPending(__instance.GetInstanceID(), __instance.loadPause);
        }
    }
    /// <summary>
    /// This reports only on the host. It reads the edges between the pre-Update and post-Update
    /// values. If loadFinish turns true while nextOnReadyProgress is on and no pause holds it, that
    /// counts as an automatic GoScene. If loadPause clears after the load has finished, that counts as
    /// GoSceneAfterPause. The host therefore reports activations that never call the patched
    /// methods.
    /// </summary>
    static void NativeLoadUpdatePostfix(Scene_Load __instance, NativeLoadBefore __state)
    {
        if (active is not { disposed: false, host: true } || !__instance) return;
        if (!__state.Finished && __instance.loadFinish && __instance.nextOnReadyProgress && !__instance.loadPause) active.ObserveLoad(__instance, nameof(Scene_Load.GoScene));
        if (__state.Pause && !__instance.loadPause && __instance.loadFinish) active.ObserveLoad(__instance, nameof(Scene_Load.GoSceneAfterPause));
    }

    /// <summary>
    /// Pre-Update snapshot: loadFinish, loadPause, nextOnReadyProgress, whether the guest guard
    /// applied, and the instance.
    /// </summary>
    sealed record NativeLoadBefore(bool Finished, bool Pause, bool Automatic, bool GuestGuard, Scene_Load Native);
    /// <summary>
    /// Restores automatic activation after the guarded Update. loadPause is restored only for
    /// activations not approved as replays, so an approved replay keeps its new pause state.
    /// </summary>
    static Exception NativeLoadUpdateFinalizer(Exception __exception, NativeLoadBefore __state)
    {
        if (__state?.GuestGuard == true && __state.Native)
        {
            __state.Native.nextOnReadyProgress = __state.Automatic;
            if (active is not { } loader || !loader.approvedActivations.Contains(__state.Native.GetInstanceID()))
                __state.Native.loadPause = __state.Pause;
        }
        return __exception;
    }

    /// <summary>
    /// A GoScene called from Update can be seen both by the Update postfix and by NativeLoadPrefix
    /// in the same frame; the frame check turns that into one event. Above 2048 keys, the whole map
    /// is cleared rather than trimmed.
    /// </summary>
    void ObserveLoad(Scene_Load native, string method)
    {
        var id = SceneReplication.StableId("storyLoad", native, native.gameObject.scene.name);
        var key = id + ":" + method;
        if (intentFrames.TryGetValue(key, out var f) && f == Time.frameCount) return;
        if (intentFrames.Count > 2048) intentFrames.Clear();
        intentFrames[key] = Time.frameCount;
        NativeLoadObserved?.Invoke(new(id, native.nameSceneLoad ?? "", native.nameSceneUnload ?? "",
            (int)native.modeLoad, method, GlobalGame.levelLoad));
    }

    /// <summary>
    /// Any missing method, unsafe body or patch exception only increments PatchFailures, leaving
    /// that hook absent.
    /// </summary>
    internal static void Patch(Type type, string method, string prefix, string postfix = null)
    {
        try
        {
            var m = AccessTools.DeclaredMethod(type, method);
            if (m is null || !NativePatchSafety.IsSafe(m)) { PatchFailures++; return; }
            patches.Patch(m,
                new HarmonyMethod(typeof(NativeChapterLoader), prefix),
                postfix is null ? null : new HarmonyMethod(typeof(NativeChapterLoader), postfix));
        }
        catch { PatchFailures++; }
    }

    /// <summary>
    /// installed is set before patching, so failed patches are counted once and never retried.
    /// World.Start and Scene_Load.Update need finalizers, so they are patched here directly, not
    /// through Patch.
    /// </summary>
    static void Install()
    {
        if (installed) return;
        installed = true;
        Patch(typeof(World), nameof(World.Awake), nameof(WorldAwakePrefix));
        try
        {
            var start = AccessTools.DeclaredMethod(typeof(World), nameof(World.Start));
            if (start is null || !NativePatchSafety.IsSafe(start)) throw new MissingMethodException("Unsafe World.Start native body.");
            patches.Patch(start, new(typeof(NativeChapterLoader), nameof(WorldStartPrefix)),
                new(typeof(NativeChapterLoader), nameof(WorldStartPostfix)), null,
                new(typeof(NativeChapterLoader), nameof(WorldStartFinalizer)));
        }
        catch { PatchFailures++; }
        Patch(typeof(BlackScreen), nameof(BlackScreen.NextLevel), nameof(BlackScreenPrefix));
        foreach (var method in new[] { nameof(Scene_Load.StartLoad), nameof(Scene_Load.GoScene),
            nameof(Scene_Load.GoSceneAfterPause) })
        {
            try
            {
                var native = AccessTools.DeclaredMethod(typeof(Scene_Load), method);
                if (native is null || !NativePatchSafety.IsSafe(native))
                {
                    PatchFailures++;
                    continue;
                }
                patches.Patch(native,
                    new(typeof(NativeChapterLoader), nameof(NativeLoadPrefix)), null, null,
                    new(typeof(NativeChapterLoader), nameof(NativeLoadFinalizer)));
            }
            catch { PatchFailures++; }
        }
        try
        {
            var update = AccessTools.DeclaredMethod(typeof(Scene_Load), nameof(Scene_Load.Update));
            if (update is null || !NativePatchSafety.IsSafe(update)) throw new MissingMethodException("Unsafe Scene_Load.Update native body.");
            patches.Patch(update,
                new(typeof(NativeChapterLoader), nameof(NativeLoadUpdatePrefix)),
                new(typeof(NativeChapterLoader), nameof(NativeLoadUpdatePostfix)), null,
                new(typeof(NativeChapterLoader), nameof(NativeLoadUpdateFinalizer)));
        }
        catch { PatchFailures++; }
    }

    /// <summary>
    /// Guards Unity APIs and unsynchronized state from calls on other threads.
    /// </summary>
    void AssertMainThread()
    {
        if (Environment.CurrentManagedThreadId != mainThread)
            throw new InvalidOperationException("Chapter loader requires its Unity main thread.");
    }

    /// <summary>
    /// Detaches only this instance; the Harmony patches stay installed and become inert through the
    /// active and disposed checks.
    /// </summary>
    public void Dispose()
    {
        AssertMainThread();
        if (disposed) return;
        disposed = true;
        if (ReferenceEquals(active, this)) active = null;
        requested = null;
        Loading = false;
    }
}
