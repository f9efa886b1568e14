/*
 * Tracks the dialogue and cutscene behaviours of one scene under stable string ids. On the host it
 * records their progress and reports it; on a guest it replays what the host reported. A shared
 * static hook registry maps native instance ids and UnityEvent pointers back to the owning
 * StoryPresentation, so Harmony-patched native methods can find their tracked record. On the host,
 * Tick and Capture turn each record into an encoded state keyed by id, and EventOccurred reports
 * completions and cutscene starts and stops as they happen. On a guest, Apply and PlayEvent
 * reproduce that state inside a GuestReplayScope, while the prefixes block guest-side skips and
 * cutscene calls made outside such a scope. Scan must run first, and the mutating public methods
 * throw unless called on the thread that created the instance.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Playables;
using Object = UnityEngine.Object;

namespace MimeZa.GameIntegration;

/// <summary>
/// Scan registers the instance in the shared hook set, and Dispose removes it through Clear. After
/// Dispose, every public method returns early, and OwnsEvent returns false.
/// </summary>
public sealed class StoryPresentation : IDisposable
{
    /// <summary>
    /// Both maps are keyed by the id from StablePresentationId, compared ordinally, so the host and
    /// guest must derive identical strings for the same object.
    /// </summary>
    private readonly Dictionary<string, Dialogue> dialogues = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Cutscene> cutscenes = new(StringComparer.Ordinal);
    private readonly DialogueReplayLedger completionLedger = new();
    /// <summary>
    /// Captured at construction; AssertMainThread compares the current thread against it.
    /// </summary>
    private readonly int mainThread = Environment.CurrentManagedThreadId;
    private bool disposed;
    private string scene = "";
    private bool host = true;
    /// <summary>
    /// Raised around every local replay. ObserveDialogue, BeforeCutscene and OwnedEventPrefix then
    /// ignore activity this class triggered itself instead of reporting it as new.
    /// </summary>
    int replayDepth;
    int errors;
    /// <summary>
    /// Frame number of the last hook-triggered Discover, so RefreshUnknown rescans at most once per
    /// frame; -1 means no rescan yet.
    /// </summary>
    int lastUnknownRefresh = -1;
    public string ReplayError { get; private set; } = "";
    public event Action<string, string>? EventOccurred;

    /// <summary>True only for story events recognized by this presentation graph. All other events stay with the existing owner.</summary>
    public bool OwnsEvent(UnityEvent value)
    {
        if (value == null || disposed) return false;
        // An unrecognised event may belong to an object created after the last scan, so the scene
        // is rescanned (at most once per frame) before answering again.
        if (!PresentationHooks.IsOwned(value, this)) RefreshUnknown();
        return PresentationHooks.IsOwned(value, this);
    }

    /// <summary>
    /// Generation starts at 1 while CompletedGeneration and EmittedGeneration start at 0, so a
    /// fresh record is neither completed nor reported. WasActive and Finished are seeded from the
    /// native object at tracking time. CoupledCompletion selects the completion method name that
    /// ObserveDialogue reports, and whether a separate FinishPrint is held back.
    /// </summary>
    sealed class Dialogue(string id, Dialogue_3DText native)
    {
        internal readonly string Id = id;
        internal readonly Dialogue_3DText Native = native;
        internal readonly int InstanceId = native.GetInstanceID();
        internal int Generation = 1;
        internal int CompletedGeneration;
        internal int EmittedGeneration;
        internal bool WasActive = native.gameObject.activeInHierarchy;
        internal bool Finished = native.eventFinishOk;
        internal bool CoupledCompletion;
    }
    /// <summary>
    /// CompletedGeneration starts at -1, so CompleteCutscene still runs for generation 0 (-1 &lt;
    /// 0).
    /// </summary>
    sealed class Cutscene(string id, Playable_Animation native)
    {
        internal readonly string Id = id;
        internal readonly Playable_Animation Native = native;
        internal readonly int InstanceId = native.GetInstanceID();
        internal int Generation;
        internal int CompletedGeneration = -1;
        internal bool Started;
        internal bool Finished;
        internal string Asset = "";
    }

    /// <summary>
    /// Static state shared by all StoryPresentation instances, because Harmony patches are
    /// process-wide and must resolve any native object to its owner.
    /// </summary>
    private static class PresentationHooks
    {
        static readonly Dictionary<int, StoryPresentation> owners = [];
        static readonly HashSet<StoryPresentation> instances = [];
        /// <summary>
        /// Keyed by the native pointer of each tracked UnityEvent, which is what
        /// UnityEvent.Invoke's prefix receives.
        /// </summary>
        static readonly Dictionary<nint, OwnedEvent> events = [];
        /// <summary>
        /// Pointers already resolved to no owner, so repeated Invoke calls on unrelated events skip
        /// the rescan.
        /// </summary>
        static readonly HashSet<nint> unknownEvents = [];
        static bool installed;
        static readonly Harmony harmony = new("dev.example.misidecoop.story-presentation");
        /// <summary>
        /// Counts patches skipped by NativePatchSafety or failed with an exception; it is shown in
        /// Status.
        /// </summary>
        internal static int PatchFailures { get; private set; }
        internal static void Add(StoryPresentation owner) => instances.Add(owner);
        internal static void RemoveOwner(StoryPresentation owner)
        {
            instances.Remove(owner);
            /* Retired workspaces must not retain state merely to answer weak native event queries. */
            if (instances.Count == 0) unknownEvents.Clear();
        }
        /// <summary>
        /// Method is the name reported to peers. Cutscene events are registered with an empty
        /// Method, so OwnedEventPrefix never reports them itself.
        /// </summary>
        private sealed record OwnedEvent(StoryPresentation Owner, int InstanceId, string Id, string Method);
        /// <summary>
        /// Re-registering overwrites earlier entries, which refreshes event pointers if the
        /// object's event fields were replaced. Each tracked pointer also leaves unknownEvents, so
        /// an event once judged unknown becomes recognised.
        /// </summary>
        internal static void Register(Behaviour native, StoryPresentation owner, string id)
        {
            var key = native.GetInstanceID();
            void Track(UnityEvent? value, string method)
            {
                if (value != null)
                {
                    events[value.Pointer] = new(owner, key, id, method);
                    unknownEvents.Remove(value.Pointer);
                }
            }
            owners[key] = owner;
            switch (native)
            {
                case Dialogue_3DText t:
                    // eventFinish is tracked under the SkipDialogue name, so OwnedEventPrefix
                    // treats its invocation as a dialogue completion.
                    Track(t.eventFinish, nameof(Dialogue_3DText.SkipDialogue));
                    Track(t.eventFinishPrint, "FinishPrint");
                    Track(t.eventDontVoice, "DontVoice");
                    break;
                case Playable_Animation pa:
                    Track(pa.eventStart, "");
                    Track(pa.eventStop, "");
                    break;
            }
        }
        /// <summary>
        /// Ownership is compared by reference, so an event tracked by another instance is not owned
        /// by this one.
        /// </summary>
        internal static bool IsOwned(UnityEvent value, StoryPresentation owner)
            => events.TryGetValue(value.Pointer, out var e) && e.Owner == owner;
        /// <summary>
        /// The pointer keys are copied with ToArray before removal, because a Dictionary cannot be
        /// modified while it is being enumerated.
        /// </summary>
        internal static void Remove(int instanceId, StoryPresentation owner)
        {
            owners.Remove(instanceId);
            foreach (var pointer in events.Where(x => x.Value.Owner == owner && x.Value.InstanceId == instanceId).Select(x => x.Key).ToArray())
                events.Remove(pointer);
        }

        /// <summary>
        /// The fast path uses the instance-id map when its owner is still live. Otherwise, every
        /// live instance whose scene contains the object is asked to track it, and the map is
        /// checked again after each attempt. Destroyed objects return null.
        /// </summary>
        static StoryPresentation? Owner(Behaviour native)
        {
            if (!native) return null;
            if (owners.TryGetValue(native.GetInstanceID(), out var owner) && !owner.disposed) return owner;
            foreach (var candidate in instances.ToArray().Where(x => !x.disposed && SceneReplication.InScene(native, x.scene)))
            {
                if (native is Dialogue_3DText dialog) candidate.TrackDialogue(dialog);
                else if (native is Playable_Animation animation) candidate.TrackCutscene(animation);
                if (owners.TryGetValue(native.GetInstanceID(), out owner)) return owner;
            }
            return null;
        }
        /// <summary>
        /// The flag is set before patching, so failed patches are counted once and never retried.
        /// </summary>
        internal static void Install()
        {
            if (installed) return;
            installed = true;
            Patch(typeof(Dialogue_3DText), nameof(Dialogue_3DText.Update), nameof(DialogueUpdatePrefix), nameof(DialoguePostfix), nameof(DialogueFinalizer));
            Patch(typeof(Dialogue_3DText), nameof(Dialogue_3DText.Start), nameof(NativeStartPrefix), null, null);
            Patch(typeof(Dialogue_3DText), nameof(Dialogue_3DText.SkipDialogue), nameof(DialogueSkipPrefix), nameof(DialoguePostfix), null);
            Patch(typeof(Playable_Animation), nameof(Playable_Animation.Play), nameof(CutscenePrefix), null, null);
            Patch(typeof(Playable_Animation), nameof(Playable_Animation.Start), nameof(NativeStartPrefix), null, null);
            Patch(typeof(Playable_Animation), nameof(Playable_Animation.OnPlayableDirectorStopped), nameof(CutscenePrefix), null, null);
            Patch(typeof(UnityEvent), nameof(UnityEvent.Invoke), nameof(OwnedEventPrefix), null, nameof(OwnedEventFinalizer));
        }
        /// <summary>
        /// A method that cannot be found is thrown as MissingMethodException and, like any other
        /// exception, only increments PatchFailures.
        /// </summary>
        static void Patch(Type type, string method, string prefix, string? postfix, string? finalizer)
        {
            try
            {
                var original = AccessTools.DeclaredMethod(type, method) ?? throw new MissingMethodException(type.Name, method);
                if (!NativePatchSafety.IsSafe(original)) { PatchFailures++; return; }
                harmony.Patch(original, prefix: Hook(prefix), postfix: Hook(postfix), finalizer: Hook(finalizer));
            }
            catch { PatchFailures++; }
        }
        static HarmonyMethod? Hook(string? name) => name == null ? null : new HarmonyMethod(typeof(PresentationHooks), name);
        /// <summary>
        /// On the host, this advances the dialogue cycle and records whether this frame's
        /// completion counts as a manual skip, using time scale, finish flag, timeShow, the global
        /// skip flag and the Space key. On a guest outside replay, Update still runs, but it
        /// receives a DialogueAdvanceLease over timeFinish and GlobalGame.canSkipDialogue.
        /// DialogueFinalizer disposes the lease afterwards, even when Update throws.
        /// </summary>
        static bool DialogueUpdatePrefix(Dialogue_3DText __instance, out DialogueAdvanceLease? __state)
        {
            __state = null;
            var owner = Owner(__instance);
            if (owner?.host == true)
            {
                var dialogue = owner.dialogues.Values.FirstOrDefault(x => x.InstanceId == __instance.GetInstanceID());
                if (dialogue != null)
                {
                    owner.PrepareDialogueCycle(dialogue);
                    dialogue.CoupledCompletion = StoryPresentationPolicy.CapturesManualSkip(Time.timeScale > 0f, __instance.eventFinishOk,
                        __instance.timeShow, GlobalGame.canSkipDialogue, Input.GetKeyDown(KeyCode.Space));
                }
            }
            // Every path returns true, so the native Update always runs; only the lease differs by
            // role.
            if (owner == null || owner.host || GuestReplayScope.AllowsGuestReplay) return true;
            /* The Unity object owns these fields. Do not cache a token across Update: Il2CppInterop can hand
               a pointer-equal managed wrapper a different behaviour if the object is destroyed concurrently. */
            __state = new DialogueAdvanceLease(() => __instance.timeFinish, x =>
            {
                if (__instance) __instance.timeFinish = x;
            }, () => GlobalGame.canSkipDialogue, x => GlobalGame.canSkipDialogue = x);
            return true;
        }
        /// <summary>
        /// Used only for its side effect: Owner tracks objects that start after the last scan.
        /// </summary>
        static void NativeStartPrefix(Behaviour __instance) => Owner(__instance);
        static Exception? DialogueFinalizer(Exception? __exception, DialogueAdvanceLease? __state)
        {
            __state?.Dispose();
            return __exception;
        }
        /// <summary>
        /// On the host, an explicit SkipDialogue always marks the completion as coupled. On a
        /// guest, the native skip is blocked unless it runs inside a replay scope.
        /// </summary>
        static bool DialogueSkipPrefix(Dialogue_3DText __instance)
        {
            var owner = Owner(__instance);
            if (owner?.host == true)
            {
                var dialogue = owner.dialogues.Values.FirstOrDefault(x => x.InstanceId == __instance.GetInstanceID());
                if (dialogue != null)
                {
                    owner.PrepareDialogueCycle(dialogue);
                    dialogue.CoupledCompletion = true;
                }
            }
            return owner == null || owner.host || GuestReplayScope.AllowsGuestReplay;
        }
        /// <summary>
        /// Shared by Update and SkipDialogue; AfterDialogue reports the completion once the native
        /// finish flag is set.
        /// </summary>
        static void DialoguePostfix(Dialogue_3DText __instance) => Owner(__instance)?.AfterDialogue(__instance);
        /// <summary>
        /// Patched onto both Play and OnPlayableDirectorStopped; BeforeCutscene uses the original
        /// method's name to tell a start from a stop.
        /// </summary>
        static bool CutscenePrefix(Playable_Animation __instance, MethodBase __originalMethod)
        {
            var owner = Owner(__instance);
            if (owner == null) return true;
            if (!owner.host && !GuestReplayScope.AllowsGuestReplay) return false;
            owner.BeforeCutscene(__instance, __originalMethod.Name);
            return true;
        }
        static Exception? OwnedEventFinalizer(Exception? __exception, IDisposable? __state)
        {
            __state?.Dispose();
            return __exception;
        }
        /// <summary>
        /// Runs for every UnityEvent.Invoke in the game, so the common cases are answered by
        /// dictionary lookups. An unseen pointer triggers one rescan by each live owner; if it is
        /// still unknown, it is cached as unknown.
        /// </summary>
        static bool OwnedEventPrefix(UnityEvent __instance, out IDisposable? __state)
        {
            __state = null;
            if (__instance == null) return true;
            if (!events.TryGetValue(__instance.Pointer, out var e))
            {
                if (unknownEvents.Contains(__instance.Pointer)) return true;
                foreach (var owner in instances.ToArray().Where(x => !x.disposed)) owner.RefreshUnknown();
                if (!events.TryGetValue(__instance.Pointer, out e))
                {
                    // Clearing the whole set at 8192 entries keeps it bounded; a cleared pointer
                    // only costs one more rescan attempt later.
                    if (unknownEvents.Count >= 8192) unknownEvents.Clear();
                    unknownEvents.Add(__instance.Pointer);
                    return true;
                }
            }
            if (e.Owner.disposed) return true;
            /* A story event is false only during guest local presentation; host-originated direct listeners
               must keep using their original UnityEvent. */
            if (!StoryPresentationPolicy.AllowOwnedEvent(e.Owner.host, GuestReplayScope.AllowsGuestReplay)) return false;
            /* Host-observed direct activations are presented remotely, so return true after observing. */
            if (e.Owner.host && e.Owner.replayDepth == 0 && e.Method.Length > 0)
            {
                // ObserveDialogue reports at most once per generation. When it does report, a
                // semantic dispatch scope covers the listeners, so nested observations record the
                // generation without reporting it again.
                if (e.Method == nameof(Dialogue_3DText.SkipDialogue) && e.Owner.dialogues.TryGetValue(e.Id, out var d))
                {
                    if (e.Owner.ObserveDialogue(d)) __state = NativeEventRegistry.EnterSemanticDispatch();
                }
                else if (!GuestReplayScope.AllowsGuestReplay && !NativeEventRegistry.IsDispatching)
                {
                    // A FinishPrint is withheld when the policy says the coupled completion of the
                    // same cycle will carry it. Otherwise it is reported, and the completion no
                    // longer carries it.
                    if (!(e.Method == "FinishPrint" && e.Owner.dialogues.TryGetValue(e.Id, out var printed)
                        && printed.CoupledCompletion && StoryPresentationPolicy.CoupledPrint(printed.Finished, printed.EmittedGeneration, printed.Generation)))
                    {
                        e.Owner.EventOccurred?.Invoke(e.Id, e.Method);
                        // A print reported on its own is not carried again by its cycle's completion.
                        if (e.Method == "FinishPrint" && e.Owner.dialogues.TryGetValue(e.Id, out var alone)) alone.CoupledCompletion = false;
                    }
                    // The dispatch scope is entered whether or not the event was reported;
                    // OwnedEventFinalizer closes it after Invoke returns or throws.
                    __state = NativeEventRegistry.EnterSemanticDispatch();
                }
            }
            return true;
        }
    }
    /// <summary>
    /// Safe to call twice; Clear unregisters every hook entry before the flag is set.
    /// </summary>
    public void Dispose()
    {
        AssertMainThread();
        if (disposed) return;
        Clear();
        disposed = true;
    }

    void AssertMainThread()
    {
        if (Environment.CurrentManagedThreadId != mainThread)
            throw new InvalidOperationException("Story presentation requires its Unity main thread.");
    }
    public string Status => $"Story presentation: {dialogues.Count} dialogues, {cutscenes.Count} cutscenes; {PresentationHooks.PatchFailures} guard failures, {errors} errors";
    /// <summary>
    /// Clear drops the previous scene's records and hook entries, then the instance is re-added to
    /// the shared set. Install runs only once per process.
    /// </summary>
    public void Scan(string scene)
    {
        AssertMainThread();
        if (disposed) return;
        Clear();
        this.scene = scene ?? "";
        errors = 0;
        PresentationHooks.Install();
        PresentationHooks.Add(this);
        Discover();
    }
    /// <summary>
    /// Tracked records are kept when the role changes; only later Tick, Capture, Apply and hook
    /// behaviour differ.
    /// </summary>
    public void SetHost(bool host)
    {
        AssertMainThread();
        if (!disposed) this.host = host;
    }
    public void Refresh()
    {
        AssertMainThread();
        if (!disposed) Discover();
    }
    /// <summary>
    /// Throttled by frame number, because hooks can call it many times per frame.
    /// </summary>
    void RefreshUnknown()
    {
        if (disposed || lastUnknownRefresh == Time.frameCount) return;
        lastUnknownRefresh = Time.frameCount;
        Discover();
    }
    /// <summary>
    /// The true argument includes inactive objects, so dialogues that are hidden at scan time are
    /// tracked too.
    /// </summary>
    void Discover()
    {
        foreach (var d in Object.FindObjectsOfType<Dialogue_3DText>(true).Where(x => SceneReplication.InScene(x, scene))) TrackDialogue(d);
        foreach (var c in Object.FindObjectsOfType<Playable_Animation>(true).Where(x => SceneReplication.InScene(x, scene))) TrackCutscene(c);
    }
    /// <summary>
    /// There are three cases. A live record with the same instance id keeps its id and only
    /// re-registers hooks. A live record already holding the derived id makes the newcomer ignored.
    /// A record whose native was destroyed is replaced with Generation + 1 (3 becomes 4), and its
    /// old hooks are removed so peers see a new cycle.
    /// </summary>
    void TrackDialogue(Dialogue_3DText native)
    {
        /* Native instance ids can be reused after a scene is unloaded. An identity match may
           therefore be revalidated whenever this live native object is encountered again. */
        var existing = dialogues.Values.FirstOrDefault(x => x.InstanceId == native.GetInstanceID());
        if (existing != null && existing.Native)
        {
            PresentationHooks.Register(native, this, existing.Id);
            return;
        }
        var id = StablePresentationId("storyDialogue", native);
        var generation = 1;
        if (dialogues.TryGetValue(id, out var current))
        {
            if (current.Native) return;
            generation = current.Generation + 1;
            PresentationHooks.Remove(current.InstanceId, this);
        }
        dialogues[id] = new(id, native) { Generation = generation };
        PresentationHooks.Register(native, this, id);
    }
    /// <summary>
    /// Mirrors TrackDialogue, but generations start at 0. A director already playing on the host
    /// marks the cutscene Started and raises Generation to 1, so Capture reports it as an active
    /// cycle.
    /// </summary>
    void TrackCutscene(Playable_Animation native)
    {
        var existing = cutscenes.Values.FirstOrDefault(x => x.InstanceId == native.GetInstanceID());
        if (existing != null && existing.Native)
        {
            PresentationHooks.Register(native, this, existing.Id);
            return;
        }
        var id = StablePresentationId("storyCutscene", native);
        var generation = 0;
        if (cutscenes.TryGetValue(id, out var current))
        {
            if (current.Native) return;
            generation = current.Generation + 1;
            PresentationHooks.Remove(current.InstanceId, this);
        }
        var tracked = new Cutscene(id, native) { Generation = generation };
        cutscenes[id] = tracked;
        if (host && native.scrpd && native.scrpd.state == PlayState.Playing) { tracked.Started = true; tracked.Generation++; }
        tracked.Asset = AssetName(native);
        PresentationHooks.Register(native, this, id);
    }
    /// <summary>
    /// Records whose native was destroyed are skipped. An exception in one record is counted and
    /// does not stop the others. Guests only refresh WasActive.
    /// </summary>
    public void Tick()
    {
        AssertMainThread();
        if (disposed) return;
        foreach (var d in dialogues.Values.ToArray()) if (d.Native) try
        {
            var active = d.Native.gameObject.activeInHierarchy;
            if (host) PrepareDialogueCycle(d);
            d.WasActive = active;
            if (host) ObserveDialogue(d);
        }
        catch { errors++; }
    }
    /// <summary>
    /// Host only. Tick runs first so generations and finish flags are current. Existing entries for
    /// the same id in the caller's dictionary are overwritten.
    /// </summary>
    public void Capture(Dictionary<string, string> values)
    {
        AssertMainThread();
        if (disposed || !host) return;
        Tick();
        foreach (var d in dialogues.Values.ToArray()) try
        {
            values[d.Id] = new StoryPresentationState(d.Generation, d.Native && d.Native.gameObject.activeInHierarchy,
                d.Finished, 0, "").Encode();
        }
        catch { errors++; }
        foreach (var c in cutscenes.Values.ToArray()) try
        {
            // A non-finite time becomes 0 and the result is clamped to [0, 86400] seconds: NaN
            // gives 0 and 100000 gives 86400.
            double time = c.Native && c.Native.scrpd ? c.Native.scrpd.time : 0;
            values[c.Id] = new StoryPresentationState(c.Generation, c.Started && !c.Finished,
                c.Finished, Math.Clamp(double.IsFinite(time) ? time : 0, 0, 86_400), c.Asset).Encode();
        }
        catch { errors++; }
    }
    /// <summary>
    /// Guest only. A dialogue is activated before completion so SkipDialogue acts on a live object,
    /// and it is deactivated only when the host reports it neither active nor finished. The
    /// accepted generation is stored even if the native object is gone.
    /// </summary>
    public void Apply(IReadOnlyDictionary<string, string> values)
    {
        AssertMainThread();
        if (disposed || host || values == null) return;
        foreach (var d in dialogues.Values.ToArray()) if (values.TryGetValue(d.Id, out var raw) && StoryPresentationState.TryParse(raw, out var state) && StoryPresentationPolicy.Accept(d.Generation, state.Generation)) try
        {
            d.Generation = state.Generation;
            if (!d.Native) continue;
            if (state.Active && !d.Native.gameObject.activeSelf) using (new GuestReplayScope()) d.Native.gameObject.SetActive(true);
            if (StoryPresentationPolicy.ShouldComplete(host, state.Generation, d.CompletedGeneration, state.Finished)) CompleteDialogue(d);
            if (!state.Active && !state.Finished && d.Native.gameObject.activeSelf) using (new GuestReplayScope()) d.Native.gameObject.SetActive(false);
        }
        catch { errors++; }
        foreach (var c in cutscenes.Values.ToArray()) if (values.TryGetValue(c.Id, out var raw) && StoryPresentationState.TryParse(raw, out var state) && StoryPresentationPolicy.Accept(c.Generation, state.Generation) && c.Native) try
        {
            // A nonempty asset name from the host that differs from the local one counts as an
            // error, and that cutscene's state is not adopted.
            if (state.Asset.Length > 0 && AssetName(c.Native) != state.Asset) { errors++; continue; }
            // A cutscene replays when it is active and either has not started locally or the
            // host's generation is newer.
            bool replay = state.Active && (!c.Started || state.Generation > c.Generation);
            c.Generation = state.Generation;
            if (replay) PlayCutscene(c, restart: true);
            // The playhead is corrected only when it drifts more than 0.25 s: local 10.0 against
            // host 10.3 seeks to 10.3 and re-evaluates.
            if (state.Active && c.Native.scrpd && Math.Abs(c.Native.scrpd.time - state.Time) > .25)
            {
                c.Native.scrpd.time = state.Time;
                c.Native.scrpd.Evaluate();
            }
            if (StoryPresentationPolicy.ShouldComplete(host, state.Generation, c.CompletedGeneration, state.Finished)) CompleteCutscene(c);
        }
        catch { errors++; }
    }
    /// <summary>
    /// Guest only. Returns true when a matching signal was dispatched, and false for unknown ids,
    /// destroyed objects or unrecognised methods.
    /// </summary>
    public bool PlayEvent(string objectId, string method)
    {
        AssertMainThread();
        if (disposed || host) return false;
        ReplayError = "";
        if (StoryPresentationPolicy.UnsupportedDevelopmentMethod(method))
        {
            ReplayError = "Unsupported old development story history. Start a new private profile.";
            return false;
        }
        try
        {
            // A rescan runs only when the id is tracked but its native was destroyed; an untracked
            // id does not trigger one.
            if ((dialogues.TryGetValue(objectId, out var missingDialogue) && !missingDialogue.Native) ||
                (cutscenes.TryGetValue(objectId, out var missingCutscene) && !missingCutscene.Native)) Refresh();
            if (method is "SkipDialogueAtomic" or "FinishDialogueAtomic")
            {
                if (dialogues.TryGetValue(objectId, out var d))
                {
                    // If this generation already completed but the native dialogue is not
                    // finished, a new cycle is started so the completion can run again.
                    if (d.Native && d.CompletedGeneration >= d.Generation && !d.Native.eventFinishOk)
                        d.Generation = StoryPresentationPolicy.BeginReplayCycle(d.Generation);
                    return CompleteDialogue(d, StoryPresentationPolicy.IncludesCompletionPrint(method));
                }
            }
            else if (method is "FinishPrint" or "DontVoice"
                && dialogues.TryGetValue(objectId, out var d) && d.Native)
                using (new GuestReplayScope())
                {
                    if (method == "FinishPrint") d.Native.eventFinishPrint.Invoke(); else d.Native.eventDontVoice.Invoke();
                    return true;
                }
            /* Object ids are also used directly by ordered cutscene activations. Dispatch the
               corresponding signal against one locally resolved native object. */
            if (!cutscenes.TryGetValue(objectId, out var c) || !c.Native) return false;
            if (method == nameof(Playable_Animation.Play))
            {
                c.Generation = StoryPresentationPolicy.BeginReplayCycle(c.Generation);
                PlayCutscene(c, restart: true);
                return true;
            }
            if (method == "FinishCutscene") { CompleteCutscene(c); return true; }
        }
        catch { errors++; }
        return false;
    }
    /// <summary>
    /// The ledger decides whether the completion action runs, and its result is returned. Without
    /// includePrint, eventFinishPrint is swapped for an empty event during SkipDialogue so print
    /// listeners stay silent. The original is restored in finally if the object still exists.
    /// </summary>
    bool CompleteDialogue(Dialogue d, bool includePrint = false)
    {
        var native = d.Native;
        var print = native ? native.eventFinishPrint : null;
        return completionLedger.Complete(d.Id, d.Generation, native, () =>
        {
            d.CompletedGeneration = d.Generation;
            d.Finished = true;
            try
            {
                replayDepth++;
                using (new GuestReplayScope())
                {
                    if (!includePrint) native.eventFinishPrint = new UnityEvent();
                    native.SkipDialogue();
                }
            }
            finally { if (!includePrint && native) native.eventFinishPrint = print; replayDepth--; }
        });
    }
    /// <summary>
    /// Without restart, a cutscene already running is left alone. replayDepth makes BeforeCutscene
    /// ignore the patched Play.
    /// </summary>
    void PlayCutscene(Cutscene c, bool restart = false)
    {
        if (!c.Native || (!restart && c.Started && !c.Finished)) return;
        replayDepth++;
        try { using (new GuestReplayScope()) { c.Native.Play(); c.Started = true; c.Finished = false; } }
        finally { replayDepth--; }
    }
    /// <summary>
    /// Runs once per generation. The director is paused, then the native stop handler is called
    /// directly with that director.
    /// </summary>
    void CompleteCutscene(Cutscene c)
    {
        if (!c.Native || c.CompletedGeneration >= c.Generation) return;
        c.CompletedGeneration = c.Generation;
        c.Finished = true;
        replayDepth++;
        try
        {
            using (new GuestReplayScope())
            {
                if (c.Native.scrpd) c.Native.scrpd.Pause();
                c.Native.OnPlayableDirectorStopped(c.Native.scrpd);
            }
        }
        finally { replayDepth--; }
    }
    /// <summary>
    /// Host only, and only once the native finish flag is set. Inside a replay or dispatch scope,
    /// the generation is consumed silently. Otherwise, Generation 2 with EmittedGeneration 1
    /// reports and sets it to 2, and later calls return false.
    /// </summary>
    bool ObserveDialogue(Dialogue d)
    {
        if (!host || replayDepth != 0 || !d.Native || !d.Native.eventFinishOk) return false;
        d.Finished = true;
        if (GuestReplayScope.AllowsGuestReplay || NativeEventRegistry.IsDispatching) { d.EmittedGeneration = d.Generation; return false; }
        if (d.EmittedGeneration >= d.Generation) return false;
        d.EmittedGeneration = d.Generation;
        EventOccurred?.Invoke(d.Id, StoryPresentationPolicy.CompletionMethod(d.CoupledCompletion));
        return true;
    }
    /// <summary>
    /// Must run before anything else updates WasActive, because the policy compares the current
    /// activity against the previous value.
    /// </summary>
    void PrepareDialogueCycle(Dialogue d)
    {
        if (!host || !d.Native) return;
        var active = d.Native.gameObject.activeInHierarchy;
        if (StoryPresentationPolicy.BeginsCaptureCycle(active, d.WasActive, d.Finished, d.Native.eventFinishOk))
        {
            d.Generation = StoryPresentationPolicy.BeginReplayCycle(d.Generation);
            d.Finished = false;
        }
        d.WasActive = active;
    }
    void AfterDialogue(Dialogue_3DText native)
    {
        var d = dialogues.Values.FirstOrDefault(x => x.Native && x.Native.GetInstanceID() == native.GetInstanceID());
        if (d != null) ObserveDialogue(d);
    }
    /// <summary>
    /// Play starts a new generation. A stop marks the current one finished and completed, and it is
    /// reported unless replay or dispatch is active.
    /// </summary>
    void BeforeCutscene(Playable_Animation native, string method)
    {
        if (replayDepth > 0) return;
        var c = cutscenes.Values.FirstOrDefault(x => x.Native && x.Native.GetInstanceID() == native.GetInstanceID());
        if (c == null) return;
        // Each host Play starts a new generation, which is what tells guests to replay. A guest's
        // replayed Play starts it too, so Apply does not play the same cycle again.
        if (method == nameof(Playable_Animation.Play)) { c.Generation++; c.Started = true; c.Finished = false; c.Asset = AssetName(native); }
        else { c.Finished = true; c.CompletedGeneration = c.Generation; }
        if (GuestReplayScope.AllowsGuestReplay || NativeEventRegistry.IsDispatching) return;
        EventOccurred?.Invoke(c.Id, method == nameof(Playable_Animation.Play) ? "Play" : "FinishCutscene");
    }
    /// <summary>
    /// Prefers scrpd and falls back to the PlayableDirector component; it yields empty when neither
    /// has a playable asset.
    /// </summary>
    static string AssetName(Playable_Animation native) => (native.scrpd ? native.scrpd : native.GetComponent<PlayableDirector>()) is { } d && d && d.playableAsset ? d.playableAsset.name : "";

    /// <summary>
    /// Ids longer than 512 characters are replaced by a deterministic SHA-256 form, such as
    /// "storyDialogue:sha256:" followed by 64 hex digits, so peers deriving the same long id still
    /// agree.
    /// </summary>
    string StablePresentationId(string kind, Component native)
    {
        var id = SceneReplication.StableId(kind, native, scene);
        /* The result still travels inside one bounded capture command. Hash only a pathological name. */
        return id.Length <= 512 ? id : kind + ":sha256:" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(id)));
    }
    /// <summary>
    /// Scene, role and error count are kept, so Scan sets or resets them itself.
    /// </summary>
    void Clear()
    {
        foreach (var d in dialogues.Values) PresentationHooks.Remove(d.InstanceId, this);
        foreach (var c in cutscenes.Values) PresentationHooks.Remove(c.InstanceId, this);
        PresentationHooks.RemoveOwner(this);
        dialogues.Clear(); cutscenes.Clear(); completionLedger.Clear();
        ReplayError = "";
        lastUnknownRefresh = -1;
    }
}
