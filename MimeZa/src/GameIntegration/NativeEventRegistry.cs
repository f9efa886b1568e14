/*
 * Catalogues the UnityEvents, clickable objects, trigger volumes and timers of one game scene and
 * controls how they run on the host and on guests through global Harmony patches. Scan binds a
 * scene, and Discover rebinds matching native components to their managed proxy types and gives
 * each tracked action a deterministic id. The shared Hooks class maps event pointers and component
 * instance ids back to their registry. On the host, patched calls run and may be published through
 * EventOccurred; on a guest they are suppressed, clicks become ActionRequested ids, and host
 * messages are replayed by TryReplay inside a GuestReplayScope. Thread-static depth counters stop
 * nested calls from publishing twice, and the patches are removed when the last registry
 * unregisters.
 */
namespace MimeZa.GameIntegration;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

/// <summary>
/// Tracks native scene events, interactions, triggers and timers through Harmony patches on the
/// Unity main thread. Patches are global, while every entry is scoped by the current native scene
/// and explicitly disposed on scene exit.
/// </summary>
public sealed partial class NativeEventRegistry : IDisposable
{
    /// <summary>
    /// Keyed by event id; EventCount, EventIds and TryReplay read it.
    /// </summary>
    private readonly Dictionary<string, EventEntry> events = new Dictionary<string, EventEntry>(StringComparer.Ordinal);
    /// <summary>
    /// Id to the native action that TryReplay runs; Discover registers the click and
    /// trigger-transition actions here.
    /// </summary>
    private readonly Dictionary<string, Action> replay = new Dictionary<string, Action>(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by instance id, so each interactive component has one entry.
    /// </summary>
    private readonly Dictionary<int, ClickEntry> clicks = new Dictionary<int, ClickEntry>();
    private readonly Dictionary<int, TriggerEntry> triggers = new Dictionary<int, TriggerEntry>();
    /// <summary>
    /// Timer behaviours whose own ticks a guest suppresses.
    /// </summary>
    private readonly Dictionary<int, Behaviour> timers = new Dictionary<int, Behaviour>();
    /// <summary>
    /// Instance ids of the components this registry has claimed.
    /// </summary>
    private readonly HashSet<int> components = new HashSet<int>();
    private readonly NativeEventIdentityCache identities = new NativeEventIdentityCache();
    /// <summary>
    /// Maps each issued id to the component instance that holds it, which Id uses to resolve
    /// collisions.
    /// </summary>
    private readonly Dictionary<string, int> idInstances = new Dictionary<string, int>(StringComparer.Ordinal);
    private readonly int mainThread = Environment.CurrentManagedThreadId;
    private string scene = "";
    private bool disposed;
    /// <summary>
    /// Blocks a re-entrant Refresh while a discovery pass is still running.
    /// </summary>
    private bool refreshing;
    private bool host = true;
    /// <summary>
    /// Counts swallowed exceptions; Scan resets it and Status reports it.
    /// </summary>
    private int errors;

    public event Action<string>? EventOccurred;
    public event Action<string>? ActionRequested;
    /// <summary>
    /// Optional predicate whose result reaches the event policy as the excluded flag; a predicate
    /// that throws counts as excluding.
    /// </summary>
    public Func<UnityEvent, bool>? ExcludeEvent { get; set; }

    /// <summary>True only while a native method intentionally runs the semantic domain effect.</summary>
    public static bool IsDispatching => Hooks.PublishedDepth > 0;

    public static IDisposable EnterSemanticDispatch()
        => new SemanticDispatchScope();

    /// <summary>
    /// One tracked UnityEvent. Visibility and VisibilityEntering describe events that come from a
    /// visibility source, and Appearance names the Location18 Mita that must be active before a
    /// replay.
    /// </summary>
    private sealed class EventEntry
    {
        internal readonly NativeEventRegistry Owner;
        internal readonly string Id;
        internal readonly UnityEvent Event;
        internal readonly Mesh_VisibleEvents? Visibility;
        internal readonly Location18_Mita? Appearance;
        internal readonly bool VisibilityEntering;
        internal EventEntry(
            NativeEventRegistry owner,
            string id,
            UnityEvent value,
            Mesh_VisibleEvents? visibility,
            bool visibilityEntering,
            Location18_Mita? appearance)
        {
            Owner = owner;
            Id = id;
            Event = value;
            Visibility = visibility;
            VisibilityEntering = visibilityEntering;
            Appearance = appearance;
        }
    }
    /// <summary>
    /// LastRequest starts at negative infinity, so no earlier request exists at the first
    /// interaction.
    /// </summary>
    private sealed class ClickEntry
    {
        internal readonly string Id;
        internal readonly ObjectInteractive Native;
        internal float LastRequest = float.NegativeInfinity;
        internal ClickEntry(string id, ObjectInteractive native)
        {
            Id = id;
            Native = native;
        }
    }
    /// <summary>
    /// WasInside holds the last combined occupancy of the local player or any remote peer,
    /// Initialized tells whether it has been set, and RemoteInside lists the peers found inside on
    /// the last tick.
    /// </summary>
    private sealed class TriggerEntry
    {
        internal readonly Trigger_Event Native;
        internal readonly string EnterId;
        internal readonly string ExitId;
        internal readonly HashSet<string> RemoteInside = new HashSet<string>(StringComparer.Ordinal);
        internal bool WasInside;
        internal bool Initialized;
        internal TriggerEntry(string enter, string exit, Trigger_Event native)
        {
            EnterId = enter;
            ExitId = exit;
            Native = native;
        }
    }
    private sealed class SemanticDispatchScope : IDisposable
    {
        /// <summary>
        /// Makes Dispose idempotent, so one scope cannot release depth twice.
        /// </summary>
        private bool disposed;

        internal SemanticDispatchScope()
        {
            // Replicated intents are also native dispatches. Keep guest replay active so nested
            // native callbacks cannot invert authorship and forward the same command again.
            Hooks.Depth++;
            Hooks.PublishedDepth++;
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            // Clamped at zero so that an unbalanced release cannot leave the counters negative.
            Hooks.Depth = Math.Max(0, Hooks.Depth - 1);
            Hooks.PublishedDepth = Math.Max(0, Hooks.PublishedDepth - 1);
        }
    }

    public void Scan(string scene)
    {
        AssertMainThread();
        if (disposed)
        {
            return;
        }

        // Clear also unregisters from Hooks, so ownership from the previous scene is dropped
        // before rediscovery.
        Clear();
        this.scene = scene ?? "";
        errors = 0;
        // Add installs the global patches when the first registry arrives.
        Hooks.Add(this);
        Refresh();
    }

    public void Refresh()
    {
        AssertMainThread();
        // Skips before Scan, after Dispose, and while a discovery pass is already running.
        if (disposed || refreshing || scene.Length == 0)
        {
            return;
        }

        refreshing = true;
        // A failure anywhere in discovery is counted, and whatever was already tracked stays in
        // place.
        try { Discover(); }
        catch { errors++; }
        finally { refreshing = false; }
    }

    private void Discover()
    {
        // Native component types are resolved in the game assembly that declares MitaPerson.
        var assembly = typeof(MitaPerson).Assembly;
        var native = new List<Component>();
        foreach (var component in UnityEngine.Object.FindObjectsOfType<Component>(true))
        {
            if (component == null || !SceneReplication.InScene(component, scene))
            {
                continue;
            }
            try
            {
                // The IL2CPP type name is looked up as a managed proxy type, and components
                // without a proxy are skipped.
                string name = component.GetIl2CppType().FullName!;
                var type = assembly.GetType(name);
                if (type != null && typeof(Component).IsAssignableFrom(type) && !type.IsAbstract && Included(component, name))
                {
                    // The proxy is constructed on the same native pointer, so the rebound wrapper
                    // exposes the concrete type's members for the type checks below.
                    if (Activator.CreateInstance(type, component.Pointer) is Component rebound)
                    {
                        native.Add(rebound);
                    }
                }
            }
            catch { errors++; }
        }

        // Sorting by stable identity fixes the processing order, so the collision suffixes that Id
        // assigns come out the same on each discovery.
        foreach (var source in native.OrderBy(Identity, StringComparer.Ordinal))
        {
            try
            {
                components.Add(source.GetInstanceID());
                Hooks.Own(source, this);
                // Known clickables are not registered again, so a Refresh keeps their ids and
                // throttle state.
                if (source is ObjectInteractive clickable && !clicks.ContainsKey(clickable.GetInstanceID()))
                {
                    string id = Id("nativeClick:", clickable, "Click");
                    clicks[clickable.GetInstanceID()] = new ClickEntry(id, clickable);
                    // The replay closure checks that the object is still alive before clicking.
                    replay[id] = () => { if (clickable) { clickable.Click(); } };
                }
                if (source is Trigger_Event trigger)
                {
                    // Trigger ids and replay actions are created once per instance, while the
                    // trigger's events are tracked again on every refresh.
                    if (!triggers.TryGetValue(trigger.GetInstanceID(), out var entry))
                    {
                        string enter = Id("nativeTrigger:", trigger, "TargetEnter");
                        string exit = Id("nativeTrigger:", trigger, "TargetExit");
                        triggers[trigger.GetInstanceID()] = entry = new TriggerEntry(enter, exit, trigger);
                        replay[enter] = () => { if (trigger) { trigger.TargetEnter(); } };
                        replay[exit] = () => { if (trigger) { trigger.TargetExit(); } };
                    }
                    Track(trigger, "eventEnter", trigger.eventEnter, entry.EnterId);
                    Track(trigger, "eventExit", trigger.eventExit, entry.ExitId);
                }
                // Public UnityEvent properties declared on the concrete type are tracked in name
                // order, skipping indexers and the trigger events already tracked under the enter
                // and exit ids.
                foreach (var property in source.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
                    .OrderBy(x => x.Name, StringComparer.Ordinal))
                {
                    if (property.PropertyType != typeof(UnityEvent) || !property.CanRead || property.GetIndexParameters().Length != 0
                        || source is Trigger_Event && property.Name is "eventEnter" or "eventExit")
                    {
                        continue;
                    }
                    try
                    {
                        // Each getter is guarded on its own, so one failing property does not stop
                        // the rest.
                        if (property.GetValue(source) is UnityEvent value)
                        {
                            Track(source, property.Name, value, null);
                        }
                    }
                    catch { errors++; }
                }
                TrackKnownNested(source);
                // These timer types are recorded so that a guest suppresses their own ticks.
                if (source is Time_Events or Time_EventsInt or Time_UpdateEvents or Time_SimpleEvent)
                {
                    timers[source.GetInstanceID()] = (Behaviour)source;
                }
            }
            catch { errors++; }
        }
    }

    public void SetHost(bool host)
    {
        AssertMainThread();
        if (!disposed)
        {
            this.host = host;
        }
    }

    // True only for an event that this registry tracks.
    public bool OwnsEvent(UnityEvent? value)
        => value is not null && Hooks.TryEvent(value, out var entry) && ReferenceEquals(entry.Owner, this);

    public string Status => $"Native events: {events.Count} events, {clicks.Count} interactions, {triggers.Count} triggers, {timers.Count} timers; {Hooks.LocalVisibilityCalls} local visibility calls, {Hooks.NoopTriggerCalls} no-op trigger calls, {Hooks.EmptyEvents} empty callbacks omitted, {Hooks.SkippedSharedMethods} shared bodies excluded, {Hooks.PatchFailures} guard failures, {Hooks.PausedTicks} paused timer ticks, {errors} errors";
    public int EventCount => events.Count;
    /// <summary>
    /// Returned as an ordered copy, so callers can keep it while the registry changes.
    /// </summary>
    public IReadOnlyList<string> EventIds => events.Keys.OrderBy(x => x, StringComparer.Ordinal).ToArray();

    public bool TryReplay(string eventId)
    {
        AssertMainThread();
        // Only a guest replays, and only identities its own scan has discovered.
        if (disposed || host || eventId == null || eventId.Length > NativeEventRegistryPolicy.MaxIdLength)
        {
            return false;
        }
        if (!replay.TryGetValue(eventId, out var action))
        {
            // An unknown id triggers one Refresh, which covers objects the guest has not
            // discovered yet.
            Refresh();
            if (!replay.TryGetValue(eventId, out action))
            {
                return false;
            }
        }
        try
        {
            // The scope marks the native calls as replay, so the patched prefixes let them run on
            // a guest without publishing.
            using var scope = new GuestReplayScope();
            // Appearance events need their Mita prepared first; a failed preparation aborts the
            // replay, and a throwing one is counted as an error.
            if (events.TryGetValue(eventId, out var entry) && entry.Appearance != null
                && !PrepareAppearance(entry))
            {
                return false;
            }
            action();
            return true;
        }
        catch { errors++; return false; }
    }

    public bool TryInteraction(string interactionId, Vector3 requesterPosition)
    {
        AssertMainThread();
        // Only the host executes interactions, and only for a finite requester position.
        if (disposed || !host || !SceneReplication.IsFinite(requesterPosition))
        {
            return false;
        }
        var entry = clicks.Values.FirstOrDefault(x => x.Id == interactionId);
        if (entry == null || !entry.Native)
        {
            return false;
        }
        var native = entry.Native;
        // Distance is measured from the interactive sub-object when one is set, and otherwise from
        // the component's own transform.
        var nativePosition = native.objectInteractive ? native.objectInteractive.transform.position : native.transform.position;
        // The policy decides from the object's activity, the squared distance to the requester,
        // the current time and the time of the previous accepted request.
        if (!NativeEventRegistryPolicy.Interaction(
            native.active && native.enabled && native.gameObject.activeInHierarchy,
            (nativePosition - requesterPosition).sqrMagnitude,
            Time.unscaledTime,
            entry.LastRequest))
        {
            return false;
        }
        // Stamped before Click, so a click that throws still counts as the last request.
        entry.LastRequest = Time.unscaledTime;
        // On the host the click passes through ClickPrefix, so it can be published like a local
        // click.
        try { native.Click(); return true; }
        catch { errors++; return false; }
    }

    public void TickPlayerTriggers(Transform? localPlayer, IReadOnlyList<MitaPeerPosition> peers, string localPeerId, float now)
    {
        AssertMainThread();
        // Trigger occupancy is computed on the host only.
        if (disposed || !host || !localPlayer || peers == null)
        {
            return;
        }
        foreach (var entry in triggers.Values)
        {
            var native = entry.Native;
            // Only triggers whose target is the local player's GameObject are driven by positions.
            if (!native || !native.objectTarget || native.objectTarget.GetInstanceID() != localPlayer.gameObject.GetInstanceID())
            {
                continue;
            }
            var collider = native.GetComponent<Collider>();
            // A missing, disabled or non-trigger collider clears remote occupancy and skips the
            // tick, leaving WasInside unchanged.
            if (!collider || !collider.enabled || !collider.isTrigger || !native.enabled || !native.gameObject.activeInHierarchy)
            {
                entry.RemoteInside.Clear();
                continue;
            }
            var bounds = collider.bounds;
            bool local = bounds.Contains(localPlayer.position);
            // The first tick adopts the local state as the previous state, so local presence alone
            // at that point is not a change.
            if (!entry.Initialized)
            {
                entry.WasInside = local;
                entry.Initialized = true;
            }
            entry.RemoteInside.Clear();
            foreach (var peer in peers)
            {
                // A peer is ignored if it is the local player, disconnected, in another scene, or
                // last seen at a non-finite time, in the future, or more than 2 s ago; at now =
                // 10, a peer last seen at 7.5 is skipped.
                if (peer.PlayerId == localPeerId || !peer.Connected || peer.Scene != scene || !float.IsFinite(peer.LastSeen) || peer.LastSeen > now || now - peer.LastSeen > 2f)
                {
                    continue;
                }
                var p = new Vector3(peer.X, peer.Y, peer.Z);
                if (SceneReplication.IsFinite(p) && bounds.Contains(p))
                {
                    entry.RemoteInside.Add(peer.PlayerId);
                }
            }
            // The policy compares the previous combined occupancy with the new local and remote
            // state: a positive result enters, a negative one exits and zero does nothing.
            int transition = NativeEventRegistryPolicy.TriggerTransition(entry.WasInside, local, entry.RemoteInside.Count > 0);
            // WasInside stores the union of local and remote presence, which the next tick
            // compares against.
            entry.WasInside = local || entry.RemoteInside.Count > 0;
            try
            {
                // These calls enter TriggerPrefix, which updates occupancy again and may publish
                // the transition.
                if (transition > 0) { native.TargetEnter(); }
                else if (transition < 0) { native.TargetExit(); }
            }
            catch { errors++; }
        }
    }

    // Nested UnityEvents are tracked under their parent component with a member path.
    private void TrackKnownNested(Component native)
    {
        // Member paths embed the array indices, for example dialogue[2].text[5].eventFinishText,
        // so each nested event gets its own id.
        if (native is Location14_Dialogue dialog && dialog.dialogue != null)
        {
            for (int i = 0; i < dialog.dialogue.Length; i++)
            {
                var branch = dialog.dialogue[i];
                if (branch?.text == null) { continue; }
                for (int j = 0; j < branch.text.Length; j++)
                {
                    // Null entries are skipped but keep their index, so later paths stay aligned
                    // with the authored positions.
                    if (branch.text[j] != null)
                    {
                        Track(native, "dialogue[" + i + "].text[" + j + "].eventFinishText", branch.text[j].eventFinishText, null);
                    }
                }
            }
        }
        if (native is Time_Events timed && timed.EventsOnTime != null)
        {
            for (int i = 0; i < timed.EventsOnTime.Length; i++)
            {
                if (timed.EventsOnTime[i] != null)
                {
                    Track(native, "EventsOnTime[" + i + "]._event", timed.EventsOnTime[i]._event, null);
                }
            }
        }
        if (native is Time_EventsInt timedInt && timedInt.events != null)
        {
            for (int i = 0; i < timedInt.events.Length; i++)
            {
                if (timedInt.events[i] != null)
                {
                    Track(native, "events[" + i + "]._event", timedInt.events[i]._event, null);
                }
            }
        }
        if (native is Time_UpdateEvents update && update.eventsOnTime != null)
        {
            for (int i = 0; i < update.eventsOnTime.Length; i++)
            {
                if (update.eventsOnTime[i] != null)
                {
                    Track(native, "eventsOnTime[" + i + "]._event", update.eventsOnTime[i]._event, null);
                }
            }
        }
        if (native is Events_Data data && data._event != null)
        {
            for (int i = 0; i < data._event.Length; i++)
            {
                Track(native, "_event[" + i + "]", data._event[i], null);
            }
        }
        // MitaEvent holds lists, so Count rather than Length bounds these loops.
        if (native is MitaEvent mita)
        {
            if (mita.timePoints != null)
            {
                for (int i = 0; i < mita.timePoints.Count; i++)
                {
                    if (mita.timePoints[i] != null)
                    {
                        Track(native, "timePoints[" + i + "]._event", mita.timePoints[i]._event, null);
                    }
                }
            }
            if (mita.eventsMitaAnimation != null)
            {
                for (int i = 0; i < mita.eventsMitaAnimation.Count; i++)
                {
                    Track(native, "eventsMitaAnimation[" + i + "]", mita.eventsMitaAnimation[i], null);
                }
            }
        }
    }

    // Players, menus, UI (except the Location14 dialogue) and the mod's own objects are
    // intentionally outside the semantic catalogue.
    private bool Included(Component native, string typeName)
    {
        if (typeName.StartsWith("Menu", StringComparison.Ordinal) || typeName.StartsWith("Player", StringComparison.Ordinal)
            || typeName == "WorldPlayer")
        {
            return false;
        }
        // Anything below a Canvas, including under inactive parents, counts as UI; only
        // Location14_Dialogue is kept despite that.
        if (typeName != "Location14_Dialogue" && native.GetComponentInParent<Canvas>(true))
        {
            return false;
        }
        // Components on or below a PlayerMove object are excluded.
        if (native.GetComponentInParent<PlayerMove>(true))
        {
            return false;
        }
        // Walks up to the root so anything under an PrinoTia_ object is excluded at any depth.
        for (var current = native.transform; current; current = current.parent)
        {
            if (current.name.StartsWith("PrinoTia_", StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }
    // Stable identities are cached per instance id.
    private string Identity(Component native)
    {
        // Clear empties the cache, so identities are computed again after each Scan.
        int source = native.GetInstanceID();
        return identities.TryGet(source, out var value)
            ? value
            : identities.Get(source, SceneReplication.StableId("native", native, scene));
    }
    private string Id(string prefix, Component native, string member)
    {
        int attempt = 0;
        int source = native.GetInstanceID();
        // Attempt 0 comes first, and while the id already belongs to another instance the attempt
        // number rises and MemberId is asked again. Two objects with the same identity therefore
        // get distinct ids in discovery order.
        string value = NativeEventRegistryPolicy.MemberId(prefix, Identity(native), member, attempt);
        while (idInstances.TryGetValue(value, out int existing) && existing != source)
        {
            value = NativeEventRegistryPolicy.MemberId(prefix, Identity(native), member, ++attempt);
        }
        // Recording the holder means the same instance gets the same id on later refreshes: its
        // own entry ends the loop.
        idInstances[value] = source;
        return value;
    }
    // Observer exceptions are counted and never propagate into native code.
    private void Emit(string id)
    {
        try { EventOccurred?.Invoke(id); }
        catch { errors++; }
    }
    private void Request(string id)
    {
        try { ActionRequested?.Invoke(id); }
        catch { errors++; }
    }
    private bool Excluded(UnityEvent value)
    {
        // A throwing predicate counts as excluding the event.
        try { return ExcludeEvent?.Invoke(value) == true; }
        catch { errors++; return true; }
    }

    // An event without listeners produces no broadcast. Errors while counting fail open.
    private bool HasCallbacks(UnityEvent value)
    {
        try
        {
            // Persistent listeners come from serialized data and runtime listeners from the
            // invocation list, which counts as 0 when absent.
            int persistent = value.GetPersistentEventCount();
            var runtime = value.m_Calls?.m_RuntimeCalls;
            return NativeEventRegistryPolicy.HasCallbacks(persistent, runtime == null ? 0 : runtime.Count);
        }
        catch { errors++; return true; }
    }

    private bool IsLocalVisibilitySource(Mesh_VisibleEvents source)
    {
        // One-time and destroy-on-enter sources change their own state, so they are never
        // local-only.
        if (!source || source.oneTime || source.destroyEnter)
        {
            return false;
        }
        try
        {
            var enter = source.eventVisibleEnter;
            var exit = source.eventVisibleExit;
            // Both callbacks are classified, and the policy decides whether the pair affects only
            // local presentation.
            return enter is not null && exit is not null && NativeEventRegistryPolicy.LocalVisibilityPair(source.oneTime, source.destroyEnter,
                VisibilityBinding(source, enter), VisibilityBinding(source, exit));
        }
        catch { errors++; return false; }
    }

    private void RegisterVisibility(Mesh_VisibleEvents source)
    {
        // Claims the component the way Discover does, limited to its two visibility events.
        components.Add(source.GetInstanceID());
        Hooks.Own(source, this);
        Track(source, "eventVisibleEnter", source.eventVisibleEnter, null);
        Track(source, "eventVisibleExit", source.eventVisibleExit, null);
    }

    // Replays a visibility callback with the use and time state the native source would record.
    private static void ReplayVisibility(EventEntry entry)
    {
        var native = entry.Visibility;
        if (native != null && native)
        {
            // The policy computes the use flags and times the source stores for this transition,
            // so its state matches a native visibility change.
            var state = NativeEventRegistryPolicy.ReplayVisibility(
                entry.VisibilityEntering, native.oneTime, native.enterUse, native.exitUse,
                native.timeVisible);
            native.enterUse = state.EnterUsed;
            native.exitUse = state.ExitUsed;
            native.timeVisible = state.VisibleTime;
            native.timeStartActive = state.StartTime;
        }
        // The event is invoked even when its source is gone.
        entry.Event.Invoke();
        // A destroy-on-enter source loses its GameObject after the enter callback.
        if (entry.VisibilityEntering && native != null && native && native.destroyEnter)
        {
            UnityEngine.Object.Destroy(native.gameObject);
        }
    }

    // Activates the exact Location18 Mita before replay and verifies that animator listeners
    // are bound to her animator.
    private static bool PrepareAppearance(EventEntry entry)
    {
        var appearance = entry.Appearance!;
        if (!appearance || !appearance.mita)
        {
            return false;
        }
        GameObject mita = appearance.mita;
        // The policy gets the current activation state and a callback that activates her; a false
        // result aborts the replay.
        if (!NativeEventRegistryPolicy.PrepareAppearance(
            mita.activeSelf, mita.activeInHierarchy, () => mita.SetActive(true)))
        {
            return false;
        }

        var person = mita.GetComponent<MitaPerson>();
        var mitaAnimator = person ? person.animMita : null;
        // Only enabled persistent listeners that target Animator_FunctionsOverride are checked,
        // and all others are ignored.
        for (int listener = 0; listener < entry.Event.GetPersistentEventCount(); listener++)
        {
            if (entry.Event.GetPersistentListenerState(listener) == UnityEventCallState.Off)
            {
                continue;
            }
            var target = entry.Event.GetPersistentTarget(listener);
            if (!target || target.GetIl2CppType().Name != "Animator_FunctionsOverride")
            {
                continue;
            }
            var functions = new Animator_FunctionsOverride(target.Pointer);
            if (!functions.anim || !mitaAnimator)
            {
                // A missing animator on either side aborts, while a different animator throws,
                // which TryReplay counts as an error.
                return false;
            }
            if (functions.anim.GetInstanceID() != mitaAnimator.GetInstanceID())
            {
                throw new InvalidOperationException("Novella appearance animator is not bound to its exact Mita.");
            }
        }
        return true;
    }

    private static VisibilityCallbackBinding VisibilityBinding(Mesh_VisibleEvents source, UnityEvent value)
    {
        int persistent = value.GetPersistentEventCount();
        int runtime = value.m_Calls?.m_RuntimeCalls?.Count ?? 0;
        // Only one persistent listener with no runtime listeners can be classified; anything else
        // yields a binding with no method name and no target.
        if (persistent != 1 || runtime != 0)
        {
            return new VisibilityCallbackBinding(persistent, runtime, "", false, 0, false);
        }
        var listener = value.m_PersistentCalls?.GetListener(0);
        var persistentTarget = value.GetPersistentTarget(0);
        // The target must be a GameObject; a component target fails the cast and yields the empty
        // binding.
        var target = persistentTarget == null ? null : persistentTarget.TryCast<GameObject>();
        if (listener == null || target == null || !target)
        {
            return new VisibilityCallbackBinding(persistent, runtime, "", false, 0, false);
        }

        var camera = target.GetComponent<Camera>();
        // A presentation-only target is a render-texture Camera in the same scene and hierarchy,
        // without colliders and with only known presentation helpers.
        bool cameraOnly = camera && camera.targetTexture && !target.CompareTag("MainCamera")
            && target.scene.handle == source.gameObject.scene.handle
            && target.transform.root.GetInstanceID() == source.transform.root.GetInstanceID();
        // Any collider below the camera, or any behaviour that is not a known presentation helper,
        // disqualifies it.
        if (cameraOnly)
        {
            if (target.GetComponentsInChildren<Collider>(true).Length > 0)
            {
                cameraOnly = false;
            }
            foreach (var behaviour in target.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour && !NativeEventRegistryPolicy.PresentationCameraHelper(
                    behaviour.GetIl2CppType().FullName!))
                {
                    cameraOnly = false;
                    break;
                }
            }
        }
        // The binding carries the counts, the method name, whether the listener takes a bool
        // argument, the target id and the camera-only result.
        return new VisibilityCallbackBinding(
            persistent, runtime, value.GetPersistentMethodName(0),
            listener.mode == PersistentListenerMode.Bool, target.GetInstanceID(), cameraOnly);
    }
    private void Clear()
    {
        // Unregistering first removes this registry's pointers and components from the shared
        // maps.
        Hooks.Remove(this);
        events.Clear(); replay.Clear(); clicks.Clear(); triggers.Clear();
        timers.Clear(); components.Clear(); identities.Clear(); idInstances.Clear();
    }
    private void AssertMainThread()
    {
        if (Environment.CurrentManagedThreadId != mainThread)
        {
            throw new InvalidOperationException("Native scene events require their Unity main thread.");
        }
    }

    public void Dispose()
    {
        AssertMainThread();
        if (disposed)
        {
            return;
        }
        Clear();
        disposed = true;
    }

    /// <summary>
    /// Patches are shared by live registries and removed with the final Dispose.
    /// Guard state is thread-local because native dispatch happens on the main thread.
    /// </summary>
    private static class Hooks
    {
        private static readonly Harmony harmony = new Harmony("dev.vamps.misidecoop.native-events");
        /// <summary>
        /// Registries that have been added and not yet removed; the patches stay installed while
        /// any remain.
        /// </summary>
        private static readonly HashSet<NativeEventRegistry> registries = new HashSet<NativeEventRegistry>();
        /// <summary>
        /// Native event pointer to its entry, so each pointer has one owner: the entry tracked
        /// last.
        /// </summary>
        private static readonly Dictionary<nint, EventEntry> eventOwners = new Dictionary<nint, EventEntry>();
        /// <summary>
        /// Component instance id to the registry that claimed it.
        /// </summary>
        private static readonly Dictionary<int, NativeEventRegistry> componentOwners = new Dictionary<int, NativeEventRegistry>();
        // Generated timer coroutines expose their owning behaviour and state through properties;
        // the owner is looked up again in the component owner map.
        private static readonly Dictionary<Type, PropertyInfo> iteratorOwners = new Dictionary<Type, PropertyInfo>();
        private static readonly Dictionary<Type, PropertyInfo> iteratorStates = new Dictionary<Type, PropertyInfo>();
        /// <summary>
        /// Pointers of invoked events that stayed unknown after an auto-refresh, so they do not
        /// start another scan.
        /// </summary>
        private static readonly HashSet<nint> unknownEvents = new HashSet<nint>();
        private static bool installed;
        /// <summary>
        /// Together with lastAutoRefreshFrame, limits automatic discovery to one non-reentrant pass
        /// per frame.
        /// </summary>
        private static bool autoRefreshing;
        private static int lastAutoRefreshFrame = -1;
        /// <summary>
        /// Depth counts the open patched dispatches on this thread, and PublishedDepth the
        /// published ones, which IsDispatching reads.
        /// </summary>
        [ThreadStatic] internal static int Depth;
        [ThreadStatic] internal static int PublishedDepth;
        internal static int PatchFailures { get; private set; }
        internal static int SkippedSharedMethods { get; private set; }
        internal static long PausedTicks { get; private set; }
        internal static long NoopTriggerCalls { get; private set; }
        internal static long EmptyEvents { get; private set; }
        internal static long LocalVisibilityCalls { get; private set; }

        internal static void Add(NativeEventRegistry owner)
        {
            // The set keeps repeated Scan calls from adding a registry twice.
            registries.Add(owner);
            Install();
        }

        internal static void Own(Component native, NativeEventRegistry owner)
        {
            componentOwners[native.GetInstanceID()] = owner;
        }

        internal static void Track(EventEntry value)
        {
            eventOwners[value.Event.Pointer] = value;
            // An event that becomes tracked leaves the unknown set, so later invokes are handled
            // normally.
            unknownEvents.Remove(value.Event.Pointer);
        }

        internal static bool TryEvent(UnityEvent value, out EventEntry entry) => eventOwners.TryGetValue(value.Pointer, out entry);

        internal static void Remove(NativeEventRegistry owner)
        {
            foreach (var key in eventOwners.Where(x => ReferenceEquals(x.Value.Owner, owner)).Select(x => x.Key).ToArray())
            {
                eventOwners.Remove(key);
            }
            foreach (var key in componentOwners.Where(x => ReferenceEquals(x.Value, owner)).Select(x => x.Key).ToArray())
            {
                componentOwners.Remove(key);
            }
            registries.Remove(owner);
            // Patches are removed only when the last registry leaves, and the next Add installs
            // them again.
            if (registries.Count == 0 && installed)
            {
                harmony.UnpatchAll(harmony.Id);
                installed = false;
                // Drop reflection and identity caches tied to the removed patch set.
                iteratorOwners.Clear();
                iteratorStates.Clear();
                unknownEvents.Clear();
                lastAutoRefreshFrame = -1;
            }
        }

        /// <summary>
        /// A disposed owner counts as no owner.
        /// </summary>
        private static NativeEventRegistry? Owner(Component? native) =>
            native && componentOwners.TryGetValue(native.GetInstanceID(), out var owner) && !owner.disposed ? owner : null;

        private static void Install()
        {
            if (installed)
            {
                return;
            }
            installed = true;
            // The failure counters restart with each fresh installation.
            PatchFailures = 0;
            SkippedSharedMethods = 0;
            Patch(typeof(UnityEvent), "Invoke", nameof(EventPrefix), nameof(DispatchFinalizer));
            Patch(typeof(ObjectInteractive), "Click", nameof(ClickPrefix), nameof(DispatchFinalizer));
            // Update needs no finalizer because its prefix never changes the depth counters.
            Patch(typeof(Mesh_VisibleEvents), "Update", nameof(VisibilityUpdatePrefix), null);
            foreach (string name in new[] { "FixedUpdate", "OnTriggerEnter", "OnTriggerExit", "TargetEnter", "TargetExit" })
            {
                // All five trigger methods share TriggerPrefix, which tells them apart by the
                // original method name.
                Patch(typeof(Trigger_Event), name, nameof(TriggerPrefix), nameof(DispatchFinalizer));
            }
            // Only methods declared by the Time_* types themselves are patched.
            foreach (var type in new[] { typeof(Time_Events), typeof(Time_EventsInt), typeof(Time_UpdateEvents), typeof(Time_SimpleEvent) })
            {
                // Property accessors are excluded, and only void methods are patched.
                foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (!method.IsSpecialName && method.ReturnType == typeof(void))
                    {
                        PatchMethod(method, nameof(TimerPrefix), null);
                    }
                }
            }
            foreach (var (owner, nested) in new[]
            {
                (typeof(Time_Events), "_OneYieldStart_d__11"),
                (typeof(Time_SimpleEvent), "_TimerStart_d__4"),
            })
            {
                var iterator = owner.GetNestedType(nested, BindingFlags.Public | BindingFlags.NonPublic);
                var member = iterator?.GetProperty("__4__this");
                var state = iterator?.GetProperty("__1__state");
                var move = iterator?.GetMethod("MoveNext");
                // Each named coroutine class must expose its owner property, an int state property
                // and a bool MoveNext; otherwise it is counted as a failure and left unpatched.
                if (iterator == null || member?.PropertyType != owner || state?.PropertyType != typeof(int)
                    || move?.ReturnType != typeof(bool))
                {
                    PatchFailures++;
                    continue;
                }
                iteratorOwners[iterator] = member;
                iteratorStates[iterator] = state;
                // MoveNext is patched so a guest can hold the coroutine at chosen states.
                PatchMethod(move, nameof(TimerCoroutinePrefix), null);
            }
        }

        private static void Patch(Type type, string method, string prefix, string? finalizer)
        {
            var target = AccessTools.DeclaredMethod(type, method);
            if (target == null)
            {
                PatchFailures++;
                return;
            }
            PatchMethod(target, prefix, finalizer);
        }

        private static void PatchMethod(MethodInfo method, string prefix, string? finalizer)
        {
            // Methods that NativePatchSafety.IsSafe rejects are counted as skipped shared bodies
            // instead of being patched.
            if (!NativePatchSafety.IsSafe(method))
            {
                SkippedSharedMethods++;
                return;
            }
            try
            {
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(Hooks), prefix),
                    finalizer: finalizer == null ? null : new HarmonyMethod(typeof(Hooks), finalizer));
            }
            catch { PatchFailures++; }
        }

        /// <summary>
        /// Records which counters the prefix raised, so the finalizer lowers exactly those.
        /// </summary>
        private readonly record struct DispatchState(bool Entered, bool Published);

        private static bool EventPrefix(UnityEvent __instance, out DispatchState __state)
        {
            __state = default;
            if (__instance == null)
            {
                return true;
            }
            // An unknown event may trigger one refresh; if it is still unknown afterwards, it runs
            // untouched.
            if (!eventOwners.TryGetValue(__instance.Pointer, out var entry))
            {
                AutoDiscover(__instance);
                if (!eventOwners.TryGetValue(__instance.Pointer, out entry))
                {
                    return true;
                }
            }
            // Entries whose registry is disposed run natively.
            if (entry.Owner.disposed)
            {
                return true;
            }
            var owner = entry.Owner;
            // Local-only visibility events run natively without publishing or touching the depth
            // counters.
            if (owner.IsLocalVisibility(entry))
            {
                LocalVisibilityCalls++;
                return true;
            }
            // The policy decides from role, replay state, exclusion and nesting depth whether the
            // event runs and whether it is published.
            var decision = NativeEventRegistryPolicy.Event(owner.host, GuestReplayScope.AllowsGuestReplay,
                true, owner.Excluded(__instance), Depth);
            if (!decision.Allow)
            {
                // Returning false skips the native Invoke entirely.
                return false;
            }
            bool publish = decision.Publish;
            // Visibility events that change their source's state are published even without
            // listeners.
            bool visibilityState = entry.Visibility != null && entry.Visibility
                && NativeEventRegistryPolicy.VisibilityHasStateEffect(
                    entry.VisibilityEntering, entry.Visibility.oneTime, entry.Visibility.destroyEnter);
            // An event without listeners is not broadcast and is counted among the omitted
            // callbacks.
            if (publish && !visibilityState && !owner.HasCallbacks(__instance))
            {
                publish = false;
                EmptyEvents++;
            }
            // Depth rises for every allowed invoke, published or not, so listeners running inside
            // it are treated as nested.
            Depth++;
            if (publish)
            {
                PublishedDepth++;
            }
            __state = new DispatchState { Entered = true, Published = publish };
            // Publication happens before the native listeners run.
            if (publish)
            {
                owner.Emit(entry.Id);
            }
            return true;
        }

        private static bool VisibilityUpdatePrefix(Mesh_VisibleEvents __instance)
        {
            var owner = Owner(__instance);
            if (owner == null && __instance)
            {
                // Visibility sources missed by discovery are registered on their first Update.
                owner = registries.FirstOrDefault(x => !x.disposed && SceneReplication.InScene(__instance, x.scene)
                    && x.Included(__instance, nameof(Mesh_VisibleEvents)));
                owner?.RegisterVisibility(__instance);
            }
            // Unowned sources update natively; for owned ones the policy decides from role, replay
            // state and local-only classification.
            return owner == null || NativeEventRegistryPolicy.RunVisibilityUpdate(
                owner.host, GuestReplayScope.AllowsGuestReplay, owner.IsLocalVisibilitySource(__instance));
        }

        private static void AutoDiscover(UnityEvent value)
        {
            // Skipped during a refresh, inside any dispatch, for pointers already marked unknown,
            // and after one attempt in the current frame.
            if (autoRefreshing || Depth > 0 || unknownEvents.Contains(value.Pointer) || lastAutoRefreshFrame == Time.frameCount)
            {
                return;
            }
            var active = SceneManager.GetActiveScene();
            // Only game scenes are refreshed; menus stay outside this semantic discovery path.
            if (active.buildIndex < 0 || !SceneUtility.GetScenePathByBuildIndex(active.buildIndex).Contains("/Game/", StringComparison.Ordinal))
            {
                return;
            }
            // The frame is stamped before refreshing, so a failing refresh still uses up this
            // frame's attempt.
            lastAutoRefreshFrame = Time.frameCount;
            autoRefreshing = true;
            try
            {
                // Only live registries bound to the active scene's name are refreshed.
                foreach (var owner in registries.Where(x => !x.disposed && x.scene == active.name).ToArray())
                {
                    owner.Refresh();
                }
                if (!eventOwners.ContainsKey(value.Pointer))
                {
                    // Do not reflect and scan forever when a volatile script invokes an unknown event.
                    if (unknownEvents.Count >= 8192) { unknownEvents.Clear(); }
                    unknownEvents.Add(value.Pointer);
                }
            }
            finally { autoRefreshing = false; }
        }

        private static bool ClickPrefix(ObjectInteractive __instance, out DispatchState __state)
        {
            __state = default;
            var owner = Owner(__instance);
            // Clicks on components that the registry has not catalogued pass through.
            if (owner == null || !owner.clicks.TryGetValue(__instance.GetInstanceID(), out var entry))
            {
                return true;
            }
            var decision = NativeEventRegistryPolicy.Click(
                owner.host, GuestReplayScope.AllowsGuestReplay, Depth);
            // The request goes out before the allow check, so a guest click can be forwarded while
            // the local click is suppressed.
            if (decision.Request)
            {
                owner.Request(entry.Id);
            }
            if (!decision.Allow)
            {
                return false;
            }
            Depth++;
            if (decision.Publish)
            {
                PublishedDepth++;
            }
            __state = new DispatchState { Entered = true, Published = decision.Publish };
            if (decision.Publish)
            {
                owner.Emit(entry.Id);
            }
            return true;
        }

        private static bool TriggerPrefix(Trigger_Event __instance, MethodBase __originalMethod, object[] __args, out DispatchState __state)
        {
            __state = default;
            var owner = Owner(__instance);
            if (owner == null || !owner.triggers.TryGetValue(__instance.GetInstanceID(), out var entry))
            {
                return true;
            }
            bool guest = GuestReplayScope.AllowsGuestReplay;
            // A guest's trigger calls outside replay are suppressed.
            if (!owner.host && !guest)
            {
                return false;
            }
            bool host = owner.host && !guest;
            string method = __originalMethod.Name;
            // While a remote peer is still inside, the host ignores native exits, so the trigger
            // stays entered for the remaining players.
            if (host && entry.RemoteInside.Count > 0 && (method == "TargetExit" || method == "OnTriggerExit"))
            {
                return false;
            }
            if (method == "OnTriggerEnter")
            {
                // A physics enter from anything other than the trigger's target runs natively
                // without tracking.
                if (__args.Length != 1 || __args[0] is not Collider collider || !__instance.objectTarget
                    || collider.gameObject.GetInstanceID() != __instance.objectTarget.GetInstanceID())
                {
                    return true;
                }
                // A matching physics enter marks the volume occupied even if no transition is
                // published.
                entry.WasInside = true;
                entry.Initialized = true;
            }
            else if (method != "TargetEnter" && method != "TargetExit")
            {
                return true;
            }

            // Calls that the native guards would turn into no-ops are not published.
            if (!NativeEventRegistryPolicy.TriggerWillMutate(
                method, __instance.triggerActive, __instance.enterTime, __instance.exitTime))
            {
                if (host)
                {
                    NoopTriggerCalls++;
                }
                return true;
            }

            // Triggers reuse the click decision for publishing, but unlike a click they never
            // raise a guest request.
            var decision = NativeEventRegistryPolicy.Click(owner.host, guest, Depth);
            Depth++;
            if (decision.Publish)
            {
                PublishedDepth++;
            }
            __state = new DispatchState { Entered = true, Published = decision.Publish };
            bool enter = method == "TargetEnter" || method == "OnTriggerEnter";
            // Every conclusive callback establishes occupancy.
            entry.WasInside = enter;
            entry.Initialized = true;
            if (decision.Publish)
            {
                owner.Emit(enter ? entry.EnterId : entry.ExitId);
            }
            return true;
        }

        private static bool TimerPrefix(Behaviour __instance)
        {
            var owner = Owner(__instance);
            // A guest skips the timer methods of catalogued timers unless it is replaying.
            return owner == null || !owner.timers.ContainsKey(__instance.GetInstanceID()) || owner.host || GuestReplayScope.AllowsGuestReplay;
        }

        private static bool TimerCoroutinePrefix(Il2CppSystem.Object __instance, MethodBase __originalMethod, ref bool __result)
        {
            var type = __originalMethod.DeclaringType;
            // The coroutine's owner is read through the recorded property; unknown coroutines, or
            // ones without a Behaviour owner, run natively.
            if (type == null || !iteratorOwners.TryGetValue(type, out var member)
                || member.GetValue(__instance) is not Behaviour native)
            {
                return true;
            }
            var owner = Owner(native);
            if (owner == null || owner.host || !owner.timers.ContainsKey(native.GetInstanceID()))
            {
                return true;
            }
            // A missing state property maps to -1.
            int state = iteratorStates.TryGetValue(type, out var stateProperty)
                && stateProperty.GetValue(__instance) is int value ? value : -1;
            // When the policy pauses, MoveNext is skipped and reports true, so Unity keeps the
            // coroutine alive without advancing it.
            if (!MitaAuthorityPolicy.PauseStoryCoroutine(true, false, GuestReplayScope.AllowsGuestReplay, state))
            {
                return true;
            }
            PausedTicks++;
            __result = true;
            return false;
        }

        private static Exception? DispatchFinalizer(Exception? __exception, DispatchState __state)
        {
            if (__state.Entered)
            {
                // Clamped at zero so that the counters never go negative.
                Depth = Math.Max(0, Depth - 1);
            }
            if (__state.Published)
            {
                PublishedDepth = Math.Max(0, PublishedDepth - 1);
            }
            // The original exception is preserved while observation still unwinds.
            return __exception;
        }
    }
}
