/*
 * Mirrors two native minigames, hammer buttons and door lamps, between a host and guests. On the
 * host, Harmony prefixes around the native methods open a FrameScope. The scope records the
 * encoded state before the call, each top-level action code with the state at that moment, and the
 * state after. It then raises EventOccurred with the serialized MiniGameFrame. On a guest the
 * native Update and command methods are suppressed, except inside a GuestReplayScope, where
 * PlayEvent writes each recorded state, reruns its action and then writes the final state. Capture
 * and Apply carry whole-state snapshots, gated by a per-object revision that every frame raises;
 * most public methods throw unless called on the thread that created the instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MimeZa.GameIntegration;

public sealed class MiniGameAuthority : IDisposable
{
    /// <summary>
    /// Per-button tracking entry: stable id, native component, revision, and the sprites and
    /// animation components needed to rebuild and replay its state.
    /// </summary>
    private sealed class Hammer
    {
        internal readonly string Id;
        internal readonly Location7_HammerButton Native;
        /// <summary>
        /// Maps codes 20 to 24 and 30 to 35 to this button's animation components; ActionPrefix
        /// finds an entry here by instance id to record the code, and Run looks the code up to
        /// replay it.
        /// </summary>
        internal readonly Dictionary<int, Component> Actions = [];
        /// <summary>
        /// Heart sprites as they were when the button was first tracked; RestoreHearts puts these
        /// back on any heart whose broken bit is clear.
        /// </summary>
        internal readonly Sprite[] SpritesP;
        internal readonly Sprite[] SpritesM;
        /// <summary>
        /// Raised by every frame or correction scope and taken to the max of incoming snapshots, so
        /// AcceptSnapshot can compare it with a snapshot's revision.
        /// </summary>
        internal int Revision;
        /// <summary>
        /// Unscaled time of the last accepted press request, used for TryRequest's 0.15 second
        /// spacing; negative infinity lets the first request through.
        /// </summary>
        internal float LastRequest = float.NegativeInfinity;

        internal Hammer(string id, Location7_HammerButton native)
        {
            Id = id;
            Native = native;
            SpritesP = native.heartsPlayer?.Select(x => x ? x.sprite : null).ToArray() ?? [];
            SpritesM = native.heartsMita?.Select(x => x ? x.sprite : null).ToArray() ?? [];
            var a = native.animations;
            if (a != null)
            {
                // Codes 20 to 24 must be Time_Events and 30 to 35 ObjectAnimationPlayer
                // components, because Run casts them to those types when replaying.
                Add(20, a.mitaButtonDown);
                Add(21, a.mitaButtonDownStop);
                Add(22, a.mitaButtonTakeHammer);
                Add(23, a.mitaButtonTakeHammerPlayerBed);
                Add(24, a.mitaStartHold);
                Add(30, a.playerButtonDown);
                Add(31, a.playerButtonDownStop);
                Add(32, a.playerButtonTakeHammer);
                Add(33, a.playerButtonCancel);
                Add(34, a.playerStartHold);
                Add(35, a.playerKickMe);
            }
        }
        private void Add(int code, Component value)
        {
            // Destroyed or missing components get no entry, so replaying such a code makes Run
            // return false.
            if (value) Actions[code] = value;
        }
    }

    private sealed class Lamp(string id, Location17_DoorLamp native)
    {
        internal readonly string Id = id;
        internal readonly Location17_DoorLamp Native = native;
        internal int Revision;
    }

    /// <summary>
    /// Collects one published frame: a prefix creates it when a native call starts with no frame
    /// open, it records actions until the Harmony finalizer disposes it, then compares before and
    /// after and raises EventOccurred.
    /// </summary>
    private sealed class FrameScope : IDisposable
    {
        internal readonly MiniGameAuthority Owner;
        internal readonly Hammer Hammer;
        internal readonly Lamp Lamp;
        internal readonly List<MiniGameAction> Actions = [];
        internal readonly string Before;
        internal readonly string Phase;
        IDisposable dispatch;
        /// <summary>
        /// Depth of recorded actions still running; only calls made at depth zero are recorded,
        /// because nested native calls happen again when their outer action is rerun on replay.
        /// </summary>
        internal int Nested;
        bool done;

        internal FrameScope(MiniGameAuthority owner, Hammer hammer)
        {
            Owner = owner;
            Hammer = hammer;
            // Revision is raised before the before state is read, so Before and the after state
            // both carry the new revision; Dispose lowers it again if the frame is dropped.
            hammer.Revision++;
            var s = Read(hammer);
            Before = s.Encode();
            Phase = s.Phase;
            // The handle from EnterSemanticDispatch is held until Dispose, covering every native
            // call made while the frame is open.
            dispatch = NativeEventRegistry.EnterSemanticDispatch();
        }

        internal FrameScope(MiniGameAuthority owner, Lamp lamp)
        {
            Owner = owner;
            Lamp = lamp;
            lamp.Revision++;
            var s = Read(lamp);
            Before = s.Encode();
            Phase = s.Phase;
            dispatch = NativeEventRegistry.EnterSemanticDispatch();
        }

        internal string State() => Hammer == null ? Read(Lamp).Encode() : Read(Hammer).Encode();

        internal IDisposable Record(int code)
        {
            // Each recorded action stores the state at the moment its call begins; PlayEvent
            // writes that state back just before rerunning the code.
            if (Nested == 0) Actions.Add(new(code, State()));
            Nested++;
            return new ActionLease(this);
        }

        public void Dispose()
        {
            if (done) return;
            done = true;
            // Dispatch and Current are released before any early return, so a frame for a disposed
            // owner or destroyed native still frees them.
            dispatch?.Dispose();
            dispatch = null;
            if (Hooks.Current == this) Hooks.Current = null;
            if (Owner.disposed) return;
            string after; string phase;
            if (Hammer != null)
            {
                if (!Hammer.Native) return;
                var s = Read(Hammer); after = s.Encode(); phase = s.Phase;
                // A fade that reached full alpha adds code 50, whose replay destroys
                // objectsDestroy and the button itself; PlayEvent then skips the final write.
                if (s.Smooth && s.Alpha >= 1) Actions.Add(new(50, after));
            }
            else
            {
                if (!Lamp.Native) return;
                var s = Read(Lamp); after = s.Encode(); phase = s.Phase;
                // A lamp that was active before and is not now gets code 4 with the before state;
                // the guest replays it by playing a lamp sound.
                if (!s.Active && LampGameState.TryParse(Before, out var old) && old.Active)
                    Actions.Add(new(4, Before));
            }
            // ShouldJournal decides from the action count and the phases before and after whether
            // a frame is published. Updates where nothing changed are dropped here, with the
            // revision the frame raised, so an idle minigame leaves the world unchanged.
            if (!MiniGamePolicy.ShouldJournal(Actions.Count, Phase, phase)) { if (Hammer != null) Hammer.Revision--; else Lamp.Revision--; return; }
            var value = JsonSerializer.Serialize(new MiniGameFrame(Before, after, [.. Actions]));
            // TryFrame checks the serialized frame; a rejected frame is counted in errors and not
            // raised, while the revision stays raised.
            if (!MiniGamePolicy.TryFrame(value, Hammer != null, out _)) { Owner.errors++; return; }
            Owner.EventOccurred?.Invoke(Hammer?.Id ?? Lamp.Id, Hammer != null ? "HammerFrame" : "LampFrame", value);
        }
    }

    /// <summary>
    /// Returned by Record and disposed by the finalizer once the native call ends; clearing frame
    /// makes a second Dispose do nothing, so Nested drops once per lease.
    /// </summary>
    private sealed class ActionLease(FrameScope frame) : IDisposable
    {
        FrameScope frame = frame;
        public void Dispose()
        {
            var f = frame; frame = null;
            if (f != null) f.Nested--;
        }
    }

    /// <summary>
    /// Used on the host when a command runs but publishing is refused; it still raises a frame with
    /// no actions, so guests get the result as a plain before and after pair.
    /// </summary>
    private sealed class CorrectionScope : IDisposable
    {
        MiniGameAuthority owner;
        readonly Hammer hammer;
        readonly Lamp lamp;
        readonly string before;

        internal CorrectionScope(MiniGameAuthority owner, Hammer hammer)
        {
            this.owner = owner; this.hammer = hammer; hammer.Revision++;
            before = Read(hammer).Encode();
        }
        internal CorrectionScope(MiniGameAuthority owner, Lamp lamp)
        {
            this.owner = owner; this.lamp = lamp; lamp.Revision++;
            before = Read(lamp).Encode();
        }

        public void Dispose()
        {
            var o = owner; owner = null;
            // As in FrameScope, nothing is raised when the owner is disposed or the native
            // component was destroyed during the call.
            if (o == null || o.disposed || hammer != null && !hammer.Native || lamp != null && !lamp.Native) return;
            var value = JsonSerializer.Serialize(new MiniGameFrame(before,
                hammer != null ? Read(hammer).Encode() : Read(lamp).Encode(), []));
            if (!MiniGamePolicy.TryFrame(value, hammer != null, out _)) { o.errors++; return; }
            o.EventOccurred?.Invoke(hammer?.Id ?? lamp.Id, hammer != null ? "HammerFrame" : "LampFrame", value);
        }
    }

    /// <summary>
    /// Static prefixes shared by every authority: installed once, they find which authority owns a
    /// native object and keep Current, the single frame open across all instances.
    /// </summary>
    private static class Hooks
    {
        static readonly Harmony harmony = new("dev.vamps.misidecoop.native-minigames");
        static bool installed;
        static readonly List<MiniGameAuthority> instances = [];
        static readonly Dictionary<int, MiniGameAuthority> owners = [];
        /// <summary>
        /// Counts methods that could not be found, were refused by NativePatchSafety or threw while
        /// patching; shown in Status.
        /// </summary>
        internal static int Failures;
        internal static FrameScope Current;

        internal static void Add(MiniGameAuthority owner)
        {
            if (!installed)
            {
                installed = true;
                // The empty slots in commands are skipped, so only the ten named hammer methods
                // are patched.
                foreach (var name in commands.Where(x => x.Length > 0))
                    Patch(typeof(Location7_HammerButton), name, nameof(HammerCommand));
                Patch(typeof(Location7_HammerButton), "Update", nameof(HammerUpdate));
                Patch(typeof(Location7_HammerButton), "AudioPlay", nameof(AudioPrefix));
                foreach (var name in new[] { "Update", "SwitchLeft", "SwitchRight", "MitaSwitchReady" })
                    Patch(typeof(Location17_DoorLamp), name, nameof(LampPrefix));
                Patch(typeof(Time_Events), nameof(Time_Events.YieldRestartFull), nameof(ActionPrefix));
                Patch(typeof(ObjectAnimationPlayer), nameof(ObjectAnimationPlayer.AnimationPlay), nameof(ActionPrefix));
                // UnityEvent.Invoke is patched for every event in the game; OwnedEventPrefix lets
                // through any event no authority owns.
                Patch(typeof(UnityEvent), nameof(UnityEvent.Invoke), nameof(OwnedEventPrefix));
            }
            // Patching happens once, but each authority is listed so Owner can match objects to it
            // by scene later.
            if (!instances.Contains(owner)) instances.Add(owner);
        }

        private static void Patch(Type type, string method, string prefix)
        {
            try
            {
                var target = AccessTools.DeclaredMethod(type, method);
                if (target == null || !NativePatchSafety.IsSafe(target)) { Failures++; return; }
                // Every patch gets the same finalizer, which disposes whatever scope or lease the
                // prefix put in __state after the original returns or throws.
                harmony.Patch(target, prefix: new(typeof(Hooks), prefix), finalizer: new(typeof(Hooks), nameof(Finalizer)));
            }
            catch { Failures++; }
        }
        internal static void Own(Component native, MiniGameAuthority owner) => owners[native.GetInstanceID()] = owner;
        internal static void Remove(MiniGameAuthority owner)
        {
            instances.Remove(owner);
            // Ownership entries are removed by value, so other authorities' objects stay mapped.
            foreach (int key in owners.Where(x => x.Value == owner).Select(x => x.Key).ToArray()) owners.Remove(key);
        }
        private static MiniGameAuthority Owner(Component native)
        {
            if (!native) return null;
            // A mapped instance id resolves at once; an unmapped object is claimed by the first
            // live authority whose scene contains it and tracked immediately, so objects that
            // appear after Scan are picked up on their first patched call.
            if (owners.TryGetValue(native.GetInstanceID(), out var value) && !value.disposed) return value;
            var owner = instances.FirstOrDefault(x => !x.disposed && SceneReplication.InScene(native, x.scene));
            if (owner != null)
            {
                if (native is Location7_HammerButton h) owner.Track(h);
                else if (native is Location17_DoorLamp l) owner.Track(l);
            }
            return owner;
        }

        private static bool HammerUpdate(Location7_HammerButton __instance, out IDisposable __state)
        {
            __state = null;
            var owner = Owner(__instance);
            // Objects outside every tracked scene run unchanged.
            if (owner == null) return true;
            // Returning false skips the native Update on guests, so their button state changes
            // only through snapshots and replays.
            if (!owner.host) return false;
            // On the host, Update opens a frame so commands it calls are recorded as its actions.
            if (MiniGamePolicy.Publish(true, GuestReplayScope.AllowsGuestReplay, NativeEventRegistry.IsDispatching) &&
                Current == null)
                __state = Current = new(owner, owner.Track(__instance));
            return true;
        }

        private static bool HammerCommand(Location7_HammerButton __instance, System.Reflection.MethodBase __originalMethod, out IDisposable __state)
        {
            __state = null;
            var owner = Owner(__instance);
            if (owner == null) return true;
            if (!owner.host && !GuestReplayScope.AllowsGuestReplay) return false;
            // The method name's index in commands is the action code, so StartTimer is 1 and
            // SmoothDestroy is 10.
            int code = Array.IndexOf(commands, __originalMethod.Name);
            // Inside an open frame for this button, the call is recorded as an action, or left
            // unrecorded if another recorded action is still running.
            if (Current?.Hammer?.Native == __instance) { __state = Current.Record(code); return true; }
            if (MiniGamePolicy.Publish(owner.host, GuestReplayScope.AllowsGuestReplay,
                    NativeEventRegistry.IsDispatching) && Current == null)
            {
                var scope = Current = new FrameScope(owner, owner.Track(__instance));
                // The starting command is recorded with the before state and Nested is raised, so
                // calls it makes are not recorded again; the scope itself goes in __state, so the
                // finalizer closes the frame when this call ends.
                scope.Actions.Add(new(code, scope.Before));
                scope.Nested++;
                __state = scope;
            }
            else if (owner.host && !GuestReplayScope.AllowsGuestReplay && Current == null)
                __state = new CorrectionScope(owner, owner.Track(__instance));
            return true;
        }

        private static bool LampPrefix(Location17_DoorLamp __instance, System.Reflection.MethodBase __originalMethod, out IDisposable __state)
        {
            __state = null;
            var owner = Owner(__instance);
            if (owner == null) return true;
            bool update = __originalMethod.Name == "Update";
            // Guests never run the lamp Update, and they run switch methods only during replay.
            if (!owner.host && (update || !GuestReplayScope.AllowsGuestReplay)) return false;
            // SwitchLeft is 1, SwitchRight 2 and MitaSwitchReady 3; Update also maps to 3 but is
            // never recorded as an action.
            int code = __originalMethod.Name switch { "SwitchLeft" => 1, "SwitchRight" => 2, _ => 3 };
            if (Current?.Lamp?.Native == __instance) { if (!update) __state = Current.Record(code); return true; }
            if (MiniGamePolicy.Publish(owner.host, GuestReplayScope.AllowsGuestReplay,
                    NativeEventRegistry.IsDispatching) && Current == null)
            {
                var scope = Current = new FrameScope(owner, owner.Track(__instance));
                // An Update frame starts with no action, so ShouldJournal decides at dispose from
                // the states alone.
                if (!update) { scope.Actions.Add(new(code, scope.Before)); scope.Nested++; }
                __state = scope;
            }
            else if (!update && owner.host && !GuestReplayScope.AllowsGuestReplay && Current == null)
                __state = new CorrectionScope(owner, owner.Track(__instance));
            return true;
        }

        private static void AudioPrefix(Location7_HammerButton __instance, AudioClip __0, out IDisposable __state)
        {
            __state = null;
            // Sounds are recorded only at depth zero of an open frame for this button; clips other
            // than tik, stop and go map to 0 and are not recorded.
            if (Current?.Hammer?.Native != __instance || Current.Nested > 0) return;
            int code = __0 == __instance.soundTik ? 40 : __0 == __instance.soundStop ? 41 :
                __0 == __instance.soundGo ? 42 : 0;
            if (code != 0) __state = Current.Record(code);
        }
        private static void ActionPrefix(Component __instance, out IDisposable __state)
        {
            __state = null;
            var scope = Current;
            // Only hammer frames record animation calls, and the component must be one stored in
            // that button's Actions.
            if (scope?.Hammer == null || scope.Nested > 0 || !__instance) return;
            var entry = scope.Hammer.Actions.FirstOrDefault(x => x.Value && x.Value.GetInstanceID() == __instance.GetInstanceID());
            if (entry.Value) __state = scope.Record(entry.Key);
        }
        private static bool OwnedEventPrefix(UnityEvent __instance, out IDisposable __state)
        {
            __state = null;
            // During guest replay the key event runs unchanged, so a replayed code 43 reaches its
            // listeners.
            if (__instance == null || GuestReplayScope.AllowsGuestReplay) return true;
            foreach (var owner in instances.ToArray())
            {
                if (owner.disposed) continue;
                var hammer = owner.hammers.Values.FirstOrDefault(x => x.Native && x.Native.keyDownButton &&
                    Same(__instance, x.Native.keyDownButton.eventKeyDown));
                if (hammer != null)
                {
                    // A guest does not press locally: it raises ActionRequested with the id plus
                    // /press, which the host can pass to TryRequest, and suppresses the invoke.
                    if (!owner.host) { owner.ActionRequested?.Invoke(hammer.Id + "/press"); return false; }
                    if (ReferenceEquals(Current?.Hammer, hammer)) { __state = Current.Record(43); return true; }
                    if (!NativeEventRegistry.IsDispatching && Current == null)
                    {
                        var scope = Current = new FrameScope(owner, hammer);
                        // Code 43 records the key press with the same depth rule as command
                        // frames.
                        scope.Actions.Add(new(43, scope.Before)); scope.Nested++; __state = scope;
                    }
                    return true;
                }
                // Lamp events owned by a guest's authority are suppressed outside replay.
                if (!owner.host && owner.OwnsEvent(__instance)) return false;
            }
            return true;
        }
        /// <summary>
        /// Returning __exception lets any exception from the native method propagate unchanged. If
        /// disposing the state throws, the error is charged to the frame's owner and Current is
        /// cleared, so later calls can open a new frame.
        /// </summary>
        private static Exception Finalizer(Exception __exception, IDisposable __state)
        {
            try { __state?.Dispose(); }
            catch
            {
                var scope = __state as FrameScope ?? Current;
                if (scope != null) scope.Owner.errors++;
                Current = null;
            }
            return __exception;
        }
    }

    readonly Dictionary<string, Hammer> hammers = new(StringComparer.Ordinal);
    readonly Dictionary<string, Lamp> lamps = new(StringComparer.Ordinal);
    /// <summary>
    /// Empty until Scan; Refresh does nothing while it is empty.
    /// </summary>
    string scene = "";
    bool host = true;
    bool disposed;
    int errors;
    /// <summary>
    /// Thread that created the authority; AssertThread compares against it.
    /// </summary>
    readonly int thread = Environment.CurrentManagedThreadId;

    public event Action<string, string, string> EventOccurred;
    public string Status => $"Native minigames: {hammers.Count} hammers, {lamps.Count} lamps; {Hooks.Failures} guard failures, {errors} errors";
    /// <summary>
    /// Raised on a guest with a hammer id plus /press when that hammer's key event fires locally.
    /// </summary>
    public event Action<string> ActionRequested;

    /// <summary>
    /// Hammer command codes are indices into this array; the empty first entry makes codes start at
    /// 1.
    /// </summary>
    static readonly string[] commands =
    [
        "", nameof(Location7_HammerButton.StartTimer), nameof(Location7_HammerButton.ButtonOn),
        nameof(Location7_HammerButton.PlayGame), nameof(Location7_HammerButton.ButtonDownPlayer),
        nameof(Location7_HammerButton.ButtonDownMita), nameof(Location7_HammerButton.PlayerDamage),
        nameof(Location7_HammerButton.MitaDamage), nameof(Location7_HammerButton.MitaHammerDrop),
        nameof(Location7_HammerButton.PlayerHammerDrop), nameof(Location7_HammerButton.SmoothDestroy), ""
    ];

    public void Scan(string scene)
    {
        AssertThread(); if (disposed) return;
        // Clear drops all tracked entries and their revisions before the new scene is registered
        // and scanned.
        Clear(); this.scene = scene; Hooks.Add(this); Refresh();
    }
    public void SetHost(bool host) { AssertThread(); if (!disposed) this.host = host; }
    public void Refresh()
    {
        AssertThread(); if (disposed || scene.Length == 0) return;
        // Inactive objects are included, but only those in the current scene are tracked.
        foreach (var b in UnityEngine.Object.FindObjectsOfType<Location7_HammerButton>(true))
            if (SceneReplication.InScene(b, scene)) Track(b);
        foreach (var d in UnityEngine.Object.FindObjectsOfType<Location17_DoorLamp>(true))
            if (SceneReplication.InScene(d, scene)) Track(d);
    }
    /// <summary>
    /// Tick only checks the thread; recording happens in the hooks.
    /// </summary>
    public void Tick() => AssertThread();

    private string Id(string prefix, Component native)
    {
        var raw = SceneReplication.StableId("minigame", native, scene);
        var id = prefix + raw;
        // Ids over 480 characters become the prefix plus sha256: plus the 64 hex digits of the raw
        // id's hash.
        return id.Length <= 480 ? id : prefix + "sha256:" + Convert.ToHexString(
            SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw)));
    }
    private Hammer Track(Location7_HammerButton native)
    {
        // An already tracked native returns its entry, so ids and revisions persist across
        // Refresh; matching is by Unity instance id.
        var existing = hammers.Values.FirstOrDefault(x => x.Native && x.Native.GetInstanceID() == native.GetInstanceID());
        if (existing != null) return existing;
        var id = Id("hammer:", native); var h = new Hammer(id, native); hammers[id] = h;
        // Mapping the instance id lets later hook calls skip the scene search.
        Hooks.Own(native, this); return h;
    }
    private Lamp Track(Location17_DoorLamp native)
    {
        var existing = lamps.Values.FirstOrDefault(x => x.Native && x.Native.GetInstanceID() == native.GetInstanceID());
        if (existing != null) return existing;
        var id = Id("doorLamp:", native); var l = new Lamp(id, native); lamps[id] = l;
        Hooks.Own(native, this); return l;
    }
    public bool OwnsEvent(UnityEvent value)
    {
        return value != null && !disposed && (
            hammers.Values.Any(x => x.Native && x.Native.keyDownButton && Same(value, x.Native.keyDownButton.eventKeyDown)) ||
            lamps.Values.Any(x => x.Native && (Same(value, x.Native.eventReady) ||
                Same(value, x.Native.eventPlayerLose) || Same(value, x.Native.eventSwitchPlayerLose))));
    }
    /// <summary>
    /// Compares the native pointers behind the wrappers, not the wrapper references.
    /// </summary>
    private static bool Same(UnityEvent a, UnityEvent b) =>
        b != null && a.Pointer == b.Pointer;
    public bool TryRequest(string actionId)
    {
        AssertThread(); if (!host || disposed || actionId == null) return false;
        var hammer = hammers.Values.FirstOrDefault(x => actionId == x.Id + "/press");
        if (hammer == null || !hammer.Native) return false;
        var native = hammer.Native; var key = native.keyDownButton;
        // The press is refused while the button or key is disabled or inactive, the key is already
        // down, the player already wants the button, time is paused, or under 0.15 seconds of
        // unscaled time have passed since the last accepted request.
        if (!native.enabled || !native.gameObject.activeInHierarchy || !key || !key.enabled ||
            !key.gameObject.activeInHierarchy || key.keyDown || native.playerWantButtonDown ||
            Time.timeScale <= 0 || Time.unscaledTime - hammer.LastRequest < .15f) return false;
        hammer.LastRequest = Time.unscaledTime; key.KeyDown(); return true;
    }

    public void Capture(Dictionary<string, string> values)
    {
        AssertThread(); if (disposed) return;
        foreach (var item in hammers.Values)
            if (item.Native) values[item.Id] = Read(item).Encode();
        foreach (var item in lamps.Values)
            if (item.Native) values[item.Id] = Read(item).Encode();
    }
    public void Apply(IReadOnlyDictionary<string, string> values)
    {
        // Only guests apply snapshots.
        AssertThread(); if (disposed || host) return;
        foreach (var item in hammers.Values)
            if (item.Native && values.TryGetValue(item.Id, out var encoded) &&
                HammerGameState.TryParse(encoded, out var s) && MiniGamePolicy.AcceptSnapshot(item.Revision, s.Revision))
                Write(item, s);
        foreach (var item in lamps.Values)
            if (item.Native && values.TryGetValue(item.Id, out var encoded) &&
                LampGameState.TryParse(encoded, out var s) && MiniGamePolicy.AcceptSnapshot(item.Revision, s.Revision))
                Write(item, s);
    }

    static uint Pack(Color32 color) =>
        (uint)color.r << 24 | (uint)color.g << 16 | (uint)color.b << 8 | color.a;

    static Color Unpack(uint color) => new Color32((byte)(color >> 24), (byte)(color >> 16), (byte)(color >> 8), (byte)color);

    internal static string EncodeColors(Il2CppReferenceArray<Image> images) => images == null
        ? string.Empty
        : string.Concat(images.Take(32).Select(x => x == null ? "00000000" : Pack(x.color).ToString("X8", CultureInfo.InvariantCulture)));
    static uint BrokenMask(Il2CppReferenceArray<Image> images, Sprite brokenSprite) => images == null
        ? 0u
        : Enumerable.Range(0, Math.Min(32, images.Length))
            .Where(i => images[i] && images[i].sprite == brokenSprite).Aggregate(0u, (m, i) => m | 1u << i);
    static void ShowFlag(Component c, int flag, int ui)
    {
        if (c && c.gameObject.activeSelf != ((ui & flag) != 0)) c.gameObject.SetActive((ui & flag) != 0);
    }
    static void RestoreHearts(Il2CppReferenceArray<Image> images, Sprite[] originals, uint broken, string colors,
        Sprite brokenSprite)
    {
        if (images == null) return;
        for (int i = 0; i < Math.Min(32, images.Length); i++)
        {
            var image = images[i];
            if (!image) continue;
            // A set bit forces the broken sprite; a clear bit restores the sprite captured when
            // the button was tracked, if one exists.
            if (((int)broken & 1 << i) != 0) image.sprite = brokenSprite;
            else if (i < originals.Length && originals[i]) image.sprite = originals[i];
            // A heart is recolored only when the string holds its eight digits; a 16-character
            // string recolors hearts 0 and 1 only.
            if (colors.Length >= (i + 1) * 8 && uint.TryParse(colors.AsSpan(i * 8, 8), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out uint color))
                image.color = Unpack(color);
        }
    }

    static bool Active(Component component) => component && component.gameObject.activeSelf;
    static HammerGameState Read(Hammer entry)
    {
        var h = entry.Native;
        // Six visibility bits: timer 1, can 2, cant 4, sad 8, smile 16, smooth destroy 32; Write's
        // ShowFlag calls use the same bits.
        int ui = (Active(h.timer) ? 1 : 0) | (Active(h.imgCanButton) ? 2 : 0) |
            (Active(h.imgCantButton) ? 4 : 0) | (Active(h.imgSad) ? 8 : 0) |
            (Active(h.imgSmile) ? 16 : 0) | (Active(h.imgSmoothDestroy) ? 32 : 0);
        // Fade alpha is clamped to 0..2, and is 0 when there is no fade image.
        return new(entry.Revision, h.hpPlayer, h.hpMita, h.canButtonDown, h.timeTimerMili, h.timeTimer,
            h.reactionTimeMita, h.playerWantButtonDown, h.playerWantButtonDownBed, h.timeStartPlay,
            h.timePlayerWin, h.timeMitaWin, h.playerDialogueActive, h.MitaDialogueActive, h.smoothDestroy,
            h.imgSmoothDestroy ? Math.Clamp(h.imgSmoothDestroy.color.a, 0, 2) : 0, ui,
            BrokenMask(h.heartsPlayer, h.spriteHeartBroke), BrokenMask(h.heartsMita, h.spriteHeartBroke),
            EncodeColors(h.heartsPlayer), EncodeColors(h.heartsMita),
            h.animButton && h.animButton.GetBool("Down"), h.keyDownButton && h.keyDownButton.keyDown);
    }
    static LampGameState Read(Lamp entry)
    {
        var l = entry.Native;
        // Switch timers are clamped to 0..0.5 before encoding.
        return new(entry.Revision, l.withMita, l.lampActive, Math.Clamp(l.timeRightSwitch, 0, .5f),
            Math.Clamp(l.timeLeftSwitch, 0, .5f), l.ready, l.playerUseSwitch, l.indexLoseEvent);
    }
    static bool Write(Hammer entry, HammerGameState s)
    {
        var h = entry.Native;
        // A snapshot whose heart counters are not below the heart array lengths is refused before
        // anything is written; a missing array counts as length zero.
        if (!h || s.HpP >= (h.heartsPlayer?.Length ?? 0) || s.HpM >= (h.heartsMita?.Length ?? 0)) return false;
        h.hpPlayer = s.HpP; h.hpMita = s.HpM; h.canButtonDown = s.Can; h.timeTimerMili = s.Fraction;
        h.timeTimer = s.Timer; h.reactionTimeMita = s.Reaction; h.playerWantButtonDown = s.Want;
        h.playerWantButtonDownBed = s.WantBed; h.timeStartPlay = s.Start; h.timePlayerWin = s.WinP;
        h.timeMitaWin = s.WinM; h.playerDialogueActive = s.DialogueP; h.MitaDialogueActive = s.DialogueM;
        h.smoothDestroy = s.Smooth;
        ShowFlag(h.timer, 1, s.Ui); ShowFlag(h.imgCanButton, 2, s.Ui); ShowFlag(h.imgCantButton, 4, s.Ui);
        ShowFlag(h.imgSad, 8, s.Ui); ShowFlag(h.imgSmile, 16, s.Ui); ShowFlag(h.imgSmoothDestroy, 32, s.Ui);
        if (h.timer) h.timer.text = s.Timer.ToString(CultureInfo.InvariantCulture);
        if (h.imgSmoothDestroy) { var c = h.imgSmoothDestroy.color; c.a = s.Alpha; h.imgSmoothDestroy.color = c; }
        RestoreHearts(h.heartsPlayer, entry.SpritesP, s.BrokenP, s.ColorsP, h.spriteHeartBroke);
        RestoreHearts(h.heartsMita, entry.SpritesM, s.BrokenM, s.ColorsM, h.spriteHeartBroke);
        if (h.animButton) h.animButton.SetBool("Down", s.Down);
        if (h.keyDownButton) h.keyDownButton.keyDown = s.Key;
        // Revision never goes down, so writing an older snapshot keeps the local counter.
        entry.Revision = Math.Max(entry.Revision, s.Revision);
        return true;
    }
    static bool Write(Lamp entry, LampGameState s)
    {
        var l = entry.Native;
        // LoseIndex must be below the length of playerLoseEvent, except that 0 is always accepted,
        // even with no array.
        if (!l || s.LoseIndex >= (l.playerLoseEvent?.Length ?? 0) && s.LoseIndex != 0) return false;
        l.withMita = s.WithMita; l.lampActive = s.Active; l.timeRightSwitch = s.Right;
        l.timeLeftSwitch = s.Left; l.ready = s.Ready; l.playerUseSwitch = s.PlayerUsed;
        l.indexLoseEvent = s.LoseIndex;
        // The lamp's emission shows colorLampLight while active and black otherwise.
        if (l.meshLamp) l.meshLamp.material.SetColor("_EmissionColor", s.Active ? l.colorLampLight : Color.black);
        entry.Revision = Math.Max(entry.Revision, s.Revision);
        return true;
    }
    static bool Run(Hammer entry, int code)
    {
        static bool InRange(int value, int count) => value >= 0 && value < count;
        var a = entry.Native;
        if (!a) return false;
        // Heart and dialogue indices are checked before the native call, so an out-of-range value
        // fails the replay here; code 4 checks hpPlayer when canButtonDown is false or
        // playerWantButtonDownBed is set, and hpMita otherwise.
        if ((code is 5 or 6 || code == 4 && (!a.canButtonDown || a.playerWantButtonDownBed)) &&
            !InRange(a.hpPlayer, a.heartsPlayer?.Length ?? 0)) return false;
        if ((code == 7 || code == 4 && a.canButtonDown && !a.playerWantButtonDownBed) &&
            !InRange(a.hpMita, a.heartsMita?.Length ?? 0)) return false;
        if (code == 8 && !InRange(a.MitaDialogueActive, a.mitaDialogueWin?.Length ?? 0) ||
            code == 9 && !InRange(a.playerDialogueActive, a.playerDialogueWin?.Length ?? 0)) return false;
        switch (code)
        {
            case 1: a.StartTimer(); break; case 2: a.ButtonOn(); break; case 3: a.PlayGame(); break;
            case 4: a.ButtonDownPlayer(); break; case 5: a.ButtonDownMita(); break;
            case 6: a.PlayerDamage(); break; case 7: a.MitaDamage(); break;
            case 8: a.MitaHammerDrop(); break; case 9: a.PlayerHammerDrop(); break; case 10: a.SmoothDestroy(); break;
            // Animation codes rerun the component stored for that code, which must still exist and
            // have the expected type.
            case 20 or 21 or 22 or 23 or 24:
                if (!entry.Actions.TryGetValue(code, out var events) || events is not Time_Events timeEvents || !timeEvents)
                    return false;
                timeEvents.YieldRestartFull(); break;
            case 30 or 31 or 32 or 33 or 34 or 35:
                if (!entry.Actions.TryGetValue(code, out var target) || target is not ObjectAnimationPlayer anim || !anim)
                    return false;
                anim.AnimationPlay(); break;
            case 40: a.AudioPlay(a.soundTik); break; case 41: a.AudioPlay(a.soundStop); break;
            case 42: a.AudioPlay(a.soundGo); break;
            case 43: if (!a.keyDownButton || a.keyDownButton.eventKeyDown == null) return false;
                a.keyDownButton.eventKeyDown.Invoke(); break;
            // Code 50 destroys every live object in objectsDestroy, then the button component.
            case 50:
                if (a.objectsDestroy != null)
                    foreach (var o in a.objectsDestroy) if (o) UnityEngine.Object.Destroy(o);
                UnityEngine.Object.Destroy(a); break;
            // Code 0 and any unknown code fail the replay.
            default: return false;
        }
        return true;
    }
    public bool PlayEvent(string id, string method, string payload)
    {
        AssertThread();
        // Only guests replay, and only frames that TryFrame accepts for the method's kind.
        if (disposed || host || method is not ("HammerFrame" or "LampFrame") ||
            !MiniGamePolicy.TryFrame(payload, method == "HammerFrame", out var frame)) return false;
        // Refresh tracks newly spawned objects first; the guest scope lasts until return, so the
        // hooks allow the native calls made below.
        Refresh(); using var guest = new GuestReplayScope();
        if (method == "HammerFrame" && hammers.TryGetValue(id, out var entry) && entry.Native)
        {
            // For each action the recorded state is written before its code is rerun; the first
            // failure stops the replay with false and leaves earlier steps applied.
            foreach (var a in frame.X)
                if (!HammerGameState.TryParse(a.S, out var next) || !Write(entry, next) || !Run(entry, a.C)) return false;
            // After code 50 the button is being destroyed, so no final state is written.
            if (frame.X.LastOrDefault()?.C == 50) return true;
            return HammerGameState.TryParse(frame.A, out var final) && Write(entry, final);
        }
        if (method == "LampFrame" && lamps.TryGetValue(id, out var lamp) && lamp.Native)
        {
            foreach (var a in frame.X)
            {
                if (!LampGameState.TryParse(a.S, out var next) || !Write(lamp, next)) return false;
                // MitaSwitchReady is not replayed while not ready unless indexLoseEvent lies
                // within playerLoseEvent.
                if (a.C == 3 && !lamp.Native.ready && (lamp.Native.playerLoseEvent == null ||
                        lamp.Native.indexLoseEvent >= lamp.Native.playerLoseEvent.Length)) return false;
                if (a.C == 1) lamp.Native.SwitchLeft();
                else if (a.C == 2) lamp.Native.SwitchRight();
                else if (a.C == 3) lamp.Native.MitaSwitchReady();
                else if (lamp.Native.audioLamp && lamp.Native.soundsLamp != null && lamp.Native.soundsLamp.Length > 1)
                {
                    lamp.Native.audioLamp.clip = lamp.Native.soundsLamp[1]; lamp.Native.audioLamp.Play();
                }
            }
            return LampGameState.TryParse(frame.A, out var final) && Write(lamp, final);
        }
        return false;
    }
    void AssertThread()
    {
        if (Environment.CurrentManagedThreadId != thread) throw new InvalidOperationException("Minigames require Unity's main thread.");
    }
    void Clear()
    {
        Hooks.Remove(this); hammers.Clear(); lamps.Clear();
    }
    public void Dispose()
    {
        // Afterwards, scopes still open for this owner publish nothing, and the hooks no longer
        // route objects to it.
        AssertThread(); if (disposed) return; Clear(); disposed = true;
    }
}
