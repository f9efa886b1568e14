/*
 * Keeps mobile quest dialogue players in step between host and guests by patching the native
 * dialogue commands, the side-change button and UnityEvent.Invoke. The static Hooks layer routes
 * each patched call to the MobileQuestAuthority that tracks the player or owns the event. On the
 * host the call runs and may be published through EventOccurred. On a guest the call is blocked,
 * and advance and side changes become ActionRequested ids that the host runs through TryRequest,
 * while guests apply received commands through PlayEvent inside a GuestReplayScope. Scan must run
 * first to bind a scene and install the hooks, and state-changing members assert they run on the
 * thread that created the instance.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Events;

namespace MimeZa.GameIntegration;

/// <summary>Mobile-quest command/event authority. Only typed commands cross the wire; native callbacks stay local.</summary>
public static class MobileQuestPolicy
{
    /// <summary>
    /// Accepts a non-null payload of at most 512 characters whose shape fits the method:
    /// DialoguePlay needs any non-empty id, ChangeDialogue "0" or "1", DialogueNext "print" or
    /// "advance", DialogueStop an empty string, and FinishLine a speaker:line pair. Any other
    /// method name is rejected, and so is ("ChangeDialogue", "2").
    /// </summary>
    public static bool ValidCommand(string method, string payload) => payload != null && payload.Length <= 512 && method switch
    {
        "DialoguePlay" => payload.Length > 0, "ChangeDialogue" => payload is "0" or "1", "DialogueNext" => payload is "print" or "advance",
        "DialogueStop" => payload.Length == 0, "FinishLine" => TryLine(payload, out _, out _), _ => false
    };
    /// <summary>
    /// Only the host publishes, and only for a call that is not a replay, not inside a
    /// NativeEventRegistry semantic dispatch and not nested in another command lease (depth 0), so
    /// nested native calls are not broadcast again.
    /// </summary>
    public static bool Publish(bool host, bool replay, bool dispatched, int depth) => host && !replay && !dispatched && depth == 0;
    /// <summary>
    /// A guest outside replay may only ask the host for dialogue advance and side changes; play,
    /// stop and line completion are never requested.
    /// </summary>
    public static bool Request(bool host, bool replay, string method) => !host && !replay && method is "DialogueNext" or "ChangeDialogue";
    public static bool TryLine(string payload, out int speaker, out int line)
    {
        // Both outputs start at -1; callers read them only when the method returns true.
        speaker = line = -1;
        // The 16-character cap bounds the work before splitting; the largest valid pair,
        // "4096:4096", is 9 characters.
        if (payload == null || payload.Length > 16) return false;
        var p = payload.Split(':');
        return p.Length == 2 && p[0].Length > 0 && p[1].Length > 0 && Array.TrueForAll(p, s => s.All(c => c >= '0' && c <= '9')) &&
               int.TryParse(p[0], out speaker) && int.TryParse(p[1], out line) && speaker is >= 0 and <= 4096 && line is >= 0 and <= 4096;
    }
}

/// <summary>Host-scene mobile quest owner; guests replay approved typed events and request dialogue advancement.</summary>
public sealed class MobileQuestAuthority : IDisposable
{
    /// <summary>
    /// Pairs the replicated id with its native player. LastRequest throttles TryRequest in unscaled
    /// time and starts at negative infinity, so the first request always clears the 0.15 s gap.
    /// </summary>
    private sealed class Entry { internal readonly string Id; internal readonly Location14_GameQuestPlayer Native; internal float LastRequest = float.NegativeInfinity; internal Entry(string id, Location14_GameQuestPlayer native) { Id = id; Native = native; } }
    /// <summary>
    /// Raises the global Hooks.CommandDepth on creation and lowers both it and the owner's depth on
    /// the first Dispose only; callers raise the owner's depth themselves before creating the
    /// lease. The Interlocked exchange turns a second Dispose into a no-op, so the counters drop
    /// only once per lease.
    /// </summary>
    private sealed class DepthLease : IDisposable { private MobileQuestAuthority? owner; internal DepthLease(MobileQuestAuthority owner) { this.owner = owner; ++Hooks.CommandDepth; } public void Dispose() { var o = Interlocked.Exchange(ref owner, null); if (o != null) { --o.depth; --Hooks.CommandDepth; } } }
    private static class Hooks
    {
        private static readonly HarmonyLib.Harmony harmony = new("dev.vamps.misidecoop.mobile-quest");
        /// <summary>
        /// Live authorities in registration order; used for event ownership checks and for the
        /// scene fallback in Owner.
        /// </summary>
        private static readonly List<MobileQuestAuthority> instances = new();
        /// <summary>
        /// Maps a native quest player's instance id to the authority that tracks it.
        /// </summary>
        private static readonly Dictionary<int, MobileQuestAuthority> owners = new();
        /// <summary>
        /// Set on the first Add only, so every later authority shares the patches installed then.
        /// </summary>
        private static bool installed;
        /// <summary>
        /// PatchFailures counts missing or rejected targets and Harmony errors. CommandDepth counts
        /// open DepthLeases across all instances and feeds Publish.
        /// </summary>
        internal static int PatchFailures, CommandDepth;
        internal static void Add(MobileQuestAuthority owner)
        {
            if (!installed)
            {
                installed = true;
                // The four dialogue commands share one prefix, which tells the calls apart by the
                // original method name.
                foreach (string m in new[] { "DialogueNext", "DialogueStop", "DialoguePlay", "ChangeDialogue" })
                    Patch(typeof(Location14_GameQuestPlayer), m, nameof(CommandPrefix), nameof(CommandFinalizer));
                // The button needs no finalizer because its prefix never opens a lease.
                Patch(typeof(Location14_ButtonChangeDialogue), nameof(Location14_ButtonChangeDialogue.OnPointerDown), nameof(ButtonPrefix));
                // Invoke is patched so the dialogues' own events are caught; the finalizer closes
                // the lease that OwnedEventPrefix opens for a FinishLine publication.
                Patch(typeof(UnityEvent), nameof(UnityEvent.Invoke), nameof(OwnedEventPrefix), nameof(CommandFinalizer));
            }
            // Each Scan calls Add again; the Contains check keeps one list entry per authority.
            if (!instances.Contains(owner)) instances.Add(owner);
        }
        private static void Patch(Type type, string method, string prefix, string? finalizer = null)
        {
            try
            {
                var target = HarmonyLib.AccessTools.DeclaredMethod(type, method);
                // A missing method, or one that NativePatchSafety.IsSafe rejects, is counted and
                // left unpatched.
                if (target == null || !NativePatchSafety.IsSafe(target)) { ++PatchFailures; return; }
                harmony.Patch(target, prefix: new(typeof(Hooks), prefix), finalizer: finalizer == null ? null : new(typeof(Hooks), finalizer));
            }
            catch { ++PatchFailures; }
        }
        /// <summary>
        /// Keyed by instance id, so any wrapper of the same native object finds its owner; a newer
        /// authority tracking the player overwrites the older mapping.
        /// </summary>
        internal static void Own(Location14_GameQuestPlayer native, MobileQuestAuthority owner) => owners[native.GetInstanceID()] = owner;
        internal static void Remove(MobileQuestAuthority owner)
        {
            instances.Remove(owner);
            // Keys are copied to an array first because the dictionary cannot change while it is
            // being enumerated.
            foreach (int id in owners.Where(x => x.Value == owner).Select(x => x.Key).ToArray()) owners.Remove(id);
        }
        private static MobileQuestAuthority? Owner(Location14_GameQuestPlayer? native)
        {
            // Unity's overloaded bool test treats destroyed objects as null, so a dead player has
            // no owner.
            if (!native) return null;
            if (owners.TryGetValue(native.GetInstanceID(), out var value) && !value.disposed) return value;
            // A player not yet tracked is adopted by the first live authority whose scene contains
            // it, so players spawned after Scan are still handled.
            var fallback = instances.FirstOrDefault(x => !x.disposed && SceneReplication.InScene(native, x.scene));
            fallback?.Track(native);
            return fallback;
        }
        private static bool CommandPrefix(Location14_GameQuestPlayer __instance, MethodBase __originalMethod, object[] __args, out IDisposable? __state)
        {
            __state = null;
            var owner = Owner(__instance);
            // Players outside every bound scene run natively, untouched.
            if (owner == null) return true;
            var entry = owner.Track(__instance);
            // The payload defaults to empty, which is what DialogueStop carries.
            string method = __originalMethod.Name, payload = "";
            if (method == "DialoguePlay")
            {
                // DialoguePlay is suppressed (the original is skipped) when its argument is
                // missing, destroyed or from another scene, so only dialogues of the owner's scene
                // are played and given ids.
                if (__args.Length != 1 || __args[0] is not Location14_Dialogue dialogue || !dialogue || !SceneReplication.InScene(dialogue, owner.scene)) return false;
                // The payload is the dialogue's replicated id; tracking it also registers the
                // dialogue's events for ownership.
                payload = owner.TrackDialogue(dialogue);
            }
            else if (method == "ChangeDialogue")
            {
                // Any argument other than boolean true maps to "0", the left side.
                payload = __args.Length == 1 && __args[0] is bool b && b ? "1" : "0";
            }
            else if (method == "DialogueNext") payload = __instance.dialoguePrint ? "print" : "advance";
            // Before decides whether the original runs; a lease it returns is closed by
            // CommandFinalizer even if the original throws.
            return owner.Before(entry, method, payload, out __state);
        }
        /// <summary>
        /// Returning the exception unchanged keeps native errors visible while the depth counters
        /// still unwind.
        /// </summary>
        private static Exception? CommandFinalizer(Exception? __exception, IDisposable? __state) { __state?.Dispose(); return __exception; }
        private static bool ButtonPrefix(Location14_ButtonChangeDialogue __instance)
        {
            // Buttons whose dialogue player has no owner keep their native behaviour.
            if (!__instance || !__instance.main || Owner(__instance.main) == null) return true;
            // The press is routed through ChangeDialogue, so CommandPrefix decides whether to run,
            // publish or request it; for owned players the original handler is always skipped.
            if (__instance.active && __instance.main.componentDialogue) __instance.main.ChangeDialogue(__instance.sideChange);
            return false;
        }
        private static bool OwnedEventPrefix(UnityEvent __instance, out IDisposable? __state)
        {
            __state = null;
            // Replayed events pass through without an ownership check.
            if (__instance == null || GuestReplayScope.AllowsGuestReplay) return true;
            foreach (var candidate in instances)
            {
                // The first live authority that owns the event decides, and later instances are
                // not consulted.
                if (candidate.disposed || !candidate.OwnsEvent(__instance)) continue;
                // A guest suppresses owned dialogue events, so only replayed commands drive them.
                if (!candidate.host) return false;
                // A line-finish event is published only at top level, outside semantic dispatch
                // and outside any command lease.
                if (MobileQuestPolicy.Publish(true, false, NativeEventRegistry.IsDispatching, CommandDepth) &&
                    candidate.lineEvents.TryGetValue(__instance.Pointer, out var line))
                {
                    // Matches the event to the player now showing that dialogue at the same
                    // speaker and line indices; if no player matches, nothing is published.
                    var entry = candidate.quests.Values.FirstOrDefault(x => x.Native && x.Native.componentDialogue &&
                        x.Native.componentDialogue.GetInstanceID() == line.Dialogue.GetInstanceID() && x.Native.indexDialogueSpeaker == line.Speaker && x.Native.indexDialogue == line.Line);
                    // The lease keeps CommandDepth above zero while the event's listeners run, so
                    // commands they trigger are not published a second time.
                    if (entry != null) { ++candidate.depth; __state = new DepthLease(candidate); candidate.EventOccurred?.Invoke(entry.Id, "FinishLine", $"{line.Speaker}:{line.Line}"); }
                }
                // Owned events on the host always run, whether or not they were published.
                return true;
            }
            return true;
        }
    }
    /// <summary>
    /// Replicated player id to entry; ordinal comparison matches ids exactly, whatever the culture.
    /// </summary>
    private readonly Dictionary<string, Entry> quests = new(StringComparer.Ordinal);
    /// <summary>
    /// Dialogue id to native dialogue, used to resolve DialoguePlay payloads.
    /// </summary>
    private readonly Dictionary<string, Location14_Dialogue> dialogues = new(StringComparer.Ordinal);
    /// <summary>
    /// Native pointers of every UnityEvent belonging to a tracked dialogue.
    /// </summary>
    private readonly HashSet<nint> ownedEvents = new();
    /// <summary>
    /// Per-line finish events mapped back to their dialogue, speaker and line index for FinishLine
    /// publication.
    /// </summary>
    private readonly Dictionary<nint, (Location14_Dialogue Dialogue, int Speaker, int Line)> lineEvents = new();
    /// <summary>
    /// mainThread is captured at construction, host stays true until SetHost changes it, and depth
    /// counts this instance's open leases.
    /// </summary>
    private readonly int mainThread = Environment.CurrentManagedThreadId; private string scene = ""; private bool host = true, disposed; private int depth;
    public event Action<string, string, string> EventOccurred = null!;
    public event Action<string> ActionRequested = null!;
    public string Status => $"Mobile quest dialogue: {quests.Count} players, {dialogues.Count} authored dialogues; {Hooks.PatchFailures} guard failures";
    /// <summary>
    /// Clear drops all tracking and ownership before the new scene is recorded, so nothing from the
    /// previous scene survives a rescan.
    /// </summary>
    public void Scan(string scene) { AssertMainThread(); if (disposed) return; Clear(); this.scene = scene ?? ""; Hooks.Add(this); Refresh(); }
    public void SetHost(bool host) { AssertMainThread(); if (!disposed) this.host = host; }
    public void Refresh()
    {
        // Does nothing before the first Scan, because an empty scene name means no scene is bound.
        AssertMainThread(); if (disposed || scene.Length == 0) return;
        // Inactive objects are included (true), so players and dialogues that are disabled at scan
        // time still get ids.
        foreach (var native in UnityEngine.Object.FindObjectsOfType<Location14_GameQuestPlayer>(true))
            if (SceneReplication.InScene(native, scene)) Track(native);
        foreach (var dialogue in UnityEngine.Object.FindObjectsOfType<Location14_Dialogue>(true))
            if (SceneReplication.InScene(dialogue, scene)) TrackDialogue(dialogue);
    }
    public void Tick() => AssertMainThread();
    private Entry Track(Location14_GameQuestPlayer native)
    {
        // Matches by instance id first, so repeated calls for the same player return one entry
        // even when the wrapper differs.
        var existing = quests.Values.FirstOrDefault(x => x.Native && x.Native.GetInstanceID() == native.GetInstanceID());
        if (existing != null) return existing;
        string id = Id("mobileQuest:", native);
        // If the id already belongs to a live entry, that entry is returned; otherwise a new entry
        // replaces any dead one and ownership is recorded.
        if (quests.TryGetValue(id, out var value) && value.Native) return value;
        value = new Entry(id, native); quests[id] = value; Hooks.Own(native, this); return value;
    }
    private string TrackDialogue(Location14_Dialogue native)
    {
        // Registering the same dialogue again overwrites its mappings, so this can run on every
        // DialoguePlay.
        string id = Id("mobileDialogue:", native);
        dialogues[id] = native; Own(native.eventFinish); Own(native.eventLeft); Own(native.eventRight);
        if (native.dialogue != null)
        {
            for (int speaker = 0; speaker < native.dialogue.Length; ++speaker)
            {
                // Null speaker blocks and null text arrays are skipped, while the indices keep
                // following the authored array positions.
                var lines = native.dialogue[speaker]; if (lines?.text == null) continue;
                for (int line = 0; line < lines.text.Length; ++line)
                {
                    var ev = lines.text[line]?.eventFinishText; Own(ev);
                    // Keyed by native pointer so OwnedEventPrefix can recover the line from the
                    // invoked event.
                    if (ev != null) lineEvents[ev.Pointer] = (native, speaker, line);
                }
            }
        }
        return id;
    }
    /// <summary>
    /// Ownership is by native pointer, so any managed wrapper of the same event matches.
    /// </summary>
    private void Own(UnityEvent? value) { if (value != null) ownedEvents.Add(value.Pointer); }
    public bool OwnsEvent(UnityEvent value) => !disposed && value != null && ownedEvents.Contains(value.Pointer);
    private string Id(string prefix, Component native)
    {
        string core = SceneReplication.StableId("mobile", native, scene), value = prefix + core;
        // An id longer than 480 characters becomes the prefix plus "sha256:" and the uppercase
        // 64-digit hex SHA-256 of the core. Even a 480-character id plus "/right" (486) stays
        // under TryRequest's 520 limit.
        return value.Length <= 480 ? value : prefix + "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(core)));
    }
    private string ActionId(Entry entry, string method, string payload) =>
        entry.Id + (method == "DialogueNext" ? "/next" : payload == "1" ? "/right" : "/left");
    public bool TryRequest(string actionId)
    {
        // Only the host executes requests, and overlong ids are rejected before any comparison.
        AssertMainThread(); if (disposed || !host || actionId == null || actionId.Length > 520) return false;
        foreach (var entry in quests.Values)
        {
            string method, payload;
            // The action id is compared exactly against each entry's id plus a suffix, and the
            // suffix selects the command.
            if (actionId == entry.Id + "/next") { method = "DialogueNext"; payload = "advance"; }
            else if (actionId == entry.Id + "/left") { method = "ChangeDialogue"; payload = "0"; }
            else if (actionId == entry.Id + "/right") { method = "ChangeDialogue"; payload = "1"; }
            else continue;
            var player = entry.Native;
            // Refused unless the player and its dialogue frame are active, time is not paused, the
            // native skip cooldown is zero, and at least 0.15 s of unscaled time has passed since
            // the last accepted request; requests at 10.00 and 10.10 accept only the first.
            if (!player || !player.enabled || !player.gameObject.activeInHierarchy || !player.componentDialogue || !player.frameDialogue ||
                !player.frameDialogue.gameObject.activeInHierarchy || Time.timeScale <= 0f || player.timeDontClickSkip != 0f ||
                Time.unscaledTime - entry.LastRequest < 0.15f) return false;
            // Advance is refused while the player waits for a quest.
            if (method == "DialogueNext" && player.waitQuest) return false;
            if (method == "ChangeDialogue")
            {
                // A side change needs the matching side button to be active and visible, like the
                // button's own active check.
                var button = payload == "1" ? player.changeDialogueRight : player.changeDialogueLeft;
                if (!button || !button.active || !button.gameObject.activeInHierarchy) return false;
            }
            // The throttle timestamp moves only for accepted requests.
            entry.LastRequest = Time.unscaledTime;
            // These calls pass through CommandPrefix on the host, so the action can be published
            // to guests like a local one.
            if (method == "DialogueNext") player.DialogueNext(); else player.ChangeDialogue(payload == "1");
            return true;
        }
        return false;
    }
    public bool PlayEvent(string id, string method, string payload)
    {
        // The payload is validated before any lookup.
        AssertMainThread(); if (disposed || !MobileQuestPolicy.ValidCommand(method, payload)) return false;
        // An unknown or dead id triggers one Refresh and a second lookup, which covers players
        // created since the last scan.
        if (!quests.TryGetValue(id, out var entry) || !entry.Native) { Refresh(); if (!quests.TryGetValue(id, out entry) || !entry.Native) return false; }
        var player = entry.Native; Location14_Dialogue? dialogue = null;
        if (method == "DialoguePlay")
        {
            // The payload is a dialogue id, and an unknown one gets the same single-refresh retry.
            if (!dialogues.TryGetValue(payload, out dialogue) || !dialogue) { Refresh(); if (!dialogues.TryGetValue(payload, out dialogue) || !dialogue) return false; }
            // A dialogue bound to a different player is refused; one with no main player is
            // allowed.
            if (dialogue.main && dialogue.main.GetInstanceID() != player.GetInstanceID()) return false;
        }
        else if ((method == "DialogueNext" || method == "ChangeDialogue" || method == "FinishLine") && !player.componentDialogue) return false;
        // FinishLine applies only when the guest sits on the exact speaker and line the host
        // finished, so a late or repeated message is dropped.
        if (method == "FinishLine" && (!MobileQuestPolicy.TryLine(payload, out int speaker, out int line) || player.indexDialogueSpeaker != speaker || player.indexDialogue != line)) return false;
        // The scope marks the native calls below as replay, so CommandPrefix lets them run on a
        // guest without requesting or publishing.
        using var _ = new GuestReplayScope();
        if (method == "DialoguePlay") player.DialoguePlay(dialogue);
        else if (method == "DialogueNext" || method == "FinishLine")
        {
            // FinishLine and "print" set the flag and "advance" clears it, so DialogueNext takes
            // the same branch as it did on the host.
            player.dialoguePrint = method == "FinishLine" || payload == "print";
            player.DialogueNext();
        }
        else if (method == "DialogueStop") player.DialogueStop();
        else player.ChangeDialogue(payload == "1");
        return true;
    }
    public void Capture(Dictionary<string, string> values)
    {
        AssertMainThread(); if (disposed) return;
        foreach (var entry in quests.Values)
            if (entry.Native) values[entry.Id] = $"{entry.Native.indexDialogueSpeaker}:{entry.Native.indexDialogue}:{(entry.Native.componentDialogue ? Id("mobileDialogue:", entry.Native.componentDialogue) : "")}";
    }
    public void Apply(IReadOnlyDictionary<string, string> values) => AssertMainThread();
    private bool Before(Entry entry, string method, string payload, out IDisposable? state)
    {
        // On a guest outside replay the original never runs: advance and side changes become host
        // requests, and every other command is dropped.
        state = null; if (!host && !GuestReplayScope.AllowsGuestReplay)
        {
            if (MobileQuestPolicy.Request(host, false, method)) ActionRequested?.Invoke(ActionId(entry, method, payload));
            return false;
        }
        // Reaching here means host or replay; a replay is never published, and a host call is
        // published only at top level.
        bool publish = MobileQuestPolicy.Publish(host, GuestReplayScope.AllowsGuestReplay, NativeEventRegistry.IsDispatching, Hooks.CommandDepth);
        // A lease is taken even when nothing is published, so commands nested inside this one see
        // a non-zero depth.
        ++depth; state = new DepthLease(this); if (publish) EventOccurred?.Invoke(entry.Id, method, payload); return true;
    }
    private void AssertMainThread() { if (Environment.CurrentManagedThreadId != mainThread) throw new InvalidOperationException("Mobile quests require Unity's main thread."); }
    /// <summary>
    /// Unregistering from the shared hooks first stops them routing calls to this instance.
    /// </summary>
    private void Clear() { Hooks.Remove(this); quests.Clear(); dialogues.Clear(); ownedEvents.Clear(); lineEvents.Clear(); depth = 0; }
    /// <summary>
    /// After Dispose, every method that checks disposed returns early.
    /// </summary>
    public void Dispose() { AssertMainThread(); if (disposed) return; Clear(); disposed = true; }
}
