/*
 * Keeps the host in charge of NPC scripts in a shared scene and makes guests copy its results.
 * Scan and Refresh find the scripts in the scene and group them into actors keyed by stable ids.
 * Each script gets a guard that asks Allow before a guarded native method runs. On the host, Tick
 * picks a target peer for each actor and points its scripts at the local player or at a hidden
 * proxy object, and Capture writes pose, animator and brain records. On a guest, Apply reads those
 * records and keeps the replicas suppressed. Encounter methods become EncounterEvent calls on the
 * host and are replayed on guests through TryReplayEvent, with a per-controller lease tracking the
 * victim and phase.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.Playables;

namespace MimeZa.GameIntegration;

public sealed class AuthoritativeMitaController : IDisposable
{
    /// <summary>
    /// One NPC body: its root, animator and the replica that captures and applies its pose, plus
    /// the setters that TickCore calls to point its scripts at a target.
    /// </summary>
    private sealed class Actor
    {
        /// <summary>
        /// Stable id from StableId. It keys the actors dictionary and prefixes every capture key
        /// for this actor, such as id + ":target".
        /// </summary>
        internal readonly string Id;
        internal readonly Transform Root;
        /// <summary>
        /// Not readonly because the first pass of RefreshCore reassigns it from mita.animMita on
        /// every refresh. MatchAnimator compares instance ids against it.
        /// </summary>
        internal Animator Animator;
        internal readonly MitaReplica Replica;
        /// <summary>
        /// Peer id chosen by TickCore on the host, or copied from the host's ":target" record on a
        /// guest. Null means no target.
        /// </summary>
        internal string? TargetId;
        /// <summary>
        /// Each setter receives the target body transform and its eyes transform, and checks its
        /// own script for destruction before writing.
        /// </summary>
        internal readonly List<Action<Transform, Transform>> Targets = [];

        internal Actor(string id, Transform root, Animator animator, MitaReplica replica)
        {
            Id = id;
            Root = root;
            Animator = animator;
            Replica = replica;
        }
    }

    /// <summary>
    /// State for one guarded behaviour: its guard bookkeeping, the brain fields it replicates, and
    /// the grab, warning and release state shared by host and guest paths.
    /// </summary>
    private sealed class Controller
    {
        internal readonly string Id;
        internal readonly Behaviour Component;
        /// <summary>
        /// Read once at construction, so Clear and Attach can still remove the guard after the
        /// component has been destroyed.
        /// </summary>
        internal readonly int InstanceId;
        internal readonly Actor Actor;
        /// <summary>
        /// Built from the field names passed to Attach. Capture and Apply exchange only those
        /// fields.
        /// </summary>
        internal readonly MitaBrainState Brain;
        /// <summary>
        /// Above zero only while CompleteHostGrab runs the native MolestFinish. AllowCore then lets
        /// lifecycle methods through instead of routing them back into CompleteHostGrab.
        /// </summary>
        internal int HostLifecycleDepth;
        /// <summary>
        /// The guest's PlayerMove and its dontMove, stopMouseMove and blockInteractive values,
        /// saved before a replayed grab. They are written back on MolestFinish or when this player
        /// becomes host.
        /// </summary>
        internal PlayerMove? GuestPlayer;
        internal bool GuestDontMove;
        internal bool GuestStopMouse;
        internal int GuestInteractionBlock;
        /// <summary>
        /// Set once the guest has run the native grab. A repeated MolestStart for the same local
        /// victim then returns true without running it again.
        /// </summary>
        internal bool GuestGrabApplied;
        /// <summary>
        /// The host has started a release. TickCore completes the grab once Time.time reaches
        /// ReleaseDeadline, even if the native finish never arrives.
        /// </summary>
        internal bool ReleasePending;
        internal float ReleaseDeadline;
        /// <summary>
        /// Time.time before which a guest refuses to replay MolestFinish, so the drop animation can
        /// finish first.
        /// </summary>
        internal float GuestReleaseReadyAt;
        /// <summary>
        /// Stop animation resolved when the release started. Its finish graph is invoked when the
        /// grab completes.
        /// </summary>
        internal ObjectAnimationPlayer? StopAnimation;
        /// <summary>
        /// Lifecycle method the guest still wants the host to run. Each guest Tick retries the
        /// request while the grab lease is active and names the local peer.
        /// </summary>
        internal string? PendingGuestLifecycle;
        /// <summary>
        /// Peer locked for the current encounter. In TickCore it overrides normal target selection
        /// for the controller's actor.
        /// </summary>
        internal string? EncounterTarget;
        /// <summary>
        /// Actions that put back the script's original target fields. They run when the actor loses
        /// its target and during Clear.
        /// </summary>
        internal readonly List<Action> RestoreTargets = [];
        /// <summary>
        /// Earliest unscaled time, per method name, at which AllowCore may emit another generic
        /// EncounterEvent for this controller.
        /// </summary>
        internal readonly Dictionary<string, float> NextEncounter = new(StringComparer.Ordinal);
        internal readonly MitaEncounterLease Lease = new();

        internal Controller(string id, Behaviour component, Actor actor, string[] fields)
        {
            Id = id;
            Component = component;
            InstanceId = component.GetInstanceID();
            Actor = actor;
            Brain = new MitaBrainState(component, fields);
        }
    }

    private sealed class TargetProxy
    {
        internal readonly GameObject Body = new("PrinoTia_MitaTarget");
        internal readonly GameObject Eyes = new("PrinoTia_MitaTargetEyes");

        internal TargetProxy()
        {
            Eyes.transform.SetParent(Body.transform, false);
            // Default eye height, used when a peer sends no usable eye position.
            Eyes.transform.localPosition = Vector3.up * 1.65f;
            // Hidden from the hierarchy and excluded from saving. They are removed by TickCore
            // when unused and by Clear.
            Body.hideFlags = Eyes.hideFlags = HideFlags.HideAndDontSave;
        }

        /// <summary>
        /// Destroying the body also destroys its child eyes object.
        /// </summary>
        internal void Destroy() => UnityEngine.Object.Destroy(Body);
    }

    /// <summary>
    /// Actors keyed by stable id. Several controllers can share one actor.
    /// </summary>
    private readonly Dictionary<string, Actor> actors = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Controller> controllers = new(StringComparer.Ordinal);
    /// <summary>
    /// Proxies keyed by remote peer id, one per peer that some actor currently targets.
    /// </summary>
    private readonly Dictionary<string, TargetProxy> proxies = new(StringComparer.Ordinal);
    /// <summary>
    /// Instance ids already attached. Find skips them, so a Refresh binds only newly appeared
    /// scripts.
    /// </summary>
    private readonly HashSet<int> boundComponents = [];
    /// <summary>
    /// Captured at construction. AssertMainThread compares against it.
    /// </summary>
    private readonly int mainThread = Environment.CurrentManagedThreadId;
    private string scene = "";
    private string localPeerId = "";
    /// <summary>
    /// Last peer list passed to Tick. FreshPeer and LifecycleRequest read it between ticks.
    /// </summary>
    private IReadOnlyList<MitaPeerPosition> latestPeers = [];
    /// <summary>
    /// Maps lifecycle action ids, built by MitaAuthorityPolicy.LifecycleAction, to the controller
    /// and method. The host resolves guest requests through it.
    /// </summary>
    private readonly Dictionary<string, (Controller Controller, string Method)> lifecycleActions = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts as host, so a freshly scanned scene runs natively until SetHost(false) is called.
    /// </summary>
    private bool disposed, host = true;
    private string lastError = "";
    private int errors;

    /// <summary>
    /// Arguments are victim peer id, controller id and method. The victim is empty for NPC-only
    /// visual events such as MolestVisualStart.
    /// </summary>
    public event Action<string, string, string>? EncounterEvent;
    public event Action<string>? GuestLifecycleRequested;
    /// <summary>
    /// Arguments are controller id, victim peer id and the kill animation length in seconds from
    /// FatalDuration.
    /// </summary>
    public event Action<string, string, float>? FatalOutcomeScheduled;
    public event Action? SharedProgressCommitted;
    public event Action? GuestControlsRestoring;

    public string LastError => lastError;
    public int ActorCount => actors.Count;
    public int ControllerCount => controllers.Count;
    /// <summary>
    /// Snapshot copy. An actor without a target maps to an empty string.
    /// </summary>
    public IReadOnlyDictionary<string, string> Targets => actors.ToDictionary(x => x.Key, x => x.Value.TargetId ?? "", StringComparer.Ordinal);
    public string Status => $"Mita authority: {actors.Count} actors, {controllers.Count} controllers, {(host ? "host" : "guest")}; {MitaAuthorityGuards.PatchedMethods} guards, {MitaAuthorityGuards.SkippedSharedMethods} shared bodies excluded, {MitaAuthorityGuards.PatchFailures} patch failures, {MitaAuthorityGuards.DiscoveryFailures} discovery failures, {MitaAuthorityGuards.PausedCoroutineTicks} paused coroutine ticks, {errors} errors" + (lastError.Length == 0 ? "" : "; last=" + lastError);

    /// <summary>
    /// Rebinds everything for a new scene. It restores the previous scene's scripts and replicas,
    /// installs the guards, and registers Refresh and a host query for discovery.
    /// </summary>
    public void Scan(string scene)
    {
        // The error count and message are reset after Clear, so failures while tearing down the
        // previous scene do not show in Status.
        AssertMainThread(); if (disposed) return; Clear(); this.scene = scene ?? ""; errors = 0; lastError = "";
        MitaAuthorityGuards.Install();
        MitaAuthorityGuards.RegisterDiscovery(this, this.scene, Refresh, () => host);
        Refresh();
    }

    public void Refresh()
    {
        AssertMainThread();
        try { RefreshCore(); }
        catch (Exception error) { Report("refresh", error); }
    }

    /// <summary>
    /// Order matters. Existing MitaPerson actors are re-matched first, then new MitaPerson actors
    /// are added. Scripts tied to a MitaPerson join its actor through WithMita, which skips them
    /// when that person has no actor. Scripts with their own animator match an existing actor or
    /// get an independent one.
    /// </summary>
    private void RefreshCore()
    {
        AssertMainThread(); if (disposed || scene.Length == 0) return;
        // Covers bound persons as well, since Find is not used here. This refreshes their animator
        // and adds any NavMeshAgent or look script that appeared since the last pass.
        foreach (var mita in UnityEngine.Object.FindObjectsOfType<MitaPerson>(true))
        {
            if (!SceneReplication.InScene(mita, scene)) continue;
            var actor = MatchRoot(mita.transform);
            if (actor == null) continue;
            actor.Animator = mita.animMita;
            if (mita.nma != null) actor.Replica.AddController(mita.nma);
            // The look script is attached only if it was not bound earlier, for example when it
            // was missing at the previous refresh.
            if (mita.lookLife != null && !boundComponents.Contains(mita.lookLife.GetInstanceID())) Attach(mita.lookLife, actor, "active", "activeBlink");
        }
        // Find excludes bound components, so each person creates its actor once. A person that
        // Find returns again after rebinding overwrites the actor with the same id.
        foreach (var mita in Find<MitaPerson>())
        {
            var actor = AddActor(mita, mita.transform, mita.animMita, new MitaReplica(mita, scene));
            // The strings name the fields that MitaBrainState replicates for this script.
            Attach(mita, actor, "canRotate", "faceEmotion", "indexTextureFaceLayer", "indexTextureFaceLayerNow");
            if (mita.lookLife != null) Attach(mita.lookLife, actor, "active", "activeBlink");
        }
        foreach (var script in Find<MitaLifeEmotion>()) WithMita(script.mita, actor => Attach(script, actor, "active", "levelShy", "indexDialogueShy"));
        foreach (var script in Find<MitaEvent>()) WithMita(script.scrmp, actor => Attach(script, actor));
        foreach (var script in Find<MitaAIMovePoint>()) WithMita(script.mita, actor => Attach(script, actor));
        // The original player and camera are saved once, at attach time. The restore action puts
        // them back and the Targets setter swaps in whatever TickCore selects. Both skip the write
        // when the script has been destroyed.
        foreach (var script in Find<Location15_MitaKind_Follow>()) WithMita(script.mita, actor => { var c = Attach(script, actor, "follow", "checkBack"); var originalPlayer = script.playerT; var originalCamera = script.cameraPlayer; c.RestoreTargets.Add(() => { if (script) { script.playerT = originalPlayer; script.cameraPlayer = originalCamera; } }); actor.Targets.Add((p, t) => { if (script) { script.playerT = p; script.cameraPlayer = t; } }); });
        foreach (var script in Find<Location17_MitaWalk>()) WithMita(script.mita, actor => { var c = Attach(script, actor, "mitaCanWalk", "checkBack"); var originalPlayer = script.playerT; var originalCamera = script.cameraPlayer; c.RestoreTargets.Add(() => { if (script) { script.playerT = originalPlayer; script.cameraPlayer = originalCamera; } }); actor.Targets.Add((p, t) => { if (script) { script.playerT = p; script.cameraPlayer = t; } }); });
        foreach (var script in Find<Location34_Communication>()) WithMita(script.mita, actor => { var c = Attach(script, actor, "mitaCanWalk", "play", "interactiveNow", "mitaNeedToPoint", "mitaForwardBlock"); var originalPlayer = script.playerT; var originalCamera = script.cameraT; c.RestoreTargets.Add(() => { if (script) { script.playerT = originalPlayer; script.cameraT = originalCamera; } }); actor.Targets.Add((p, t) => { if (script) { script.playerT = p; script.cameraT = t; } }); });
        foreach (var script in Find<Location5_MitaFollowPlayer>())
        {
            // Uses the script's animator transform as the root when there is one. Two scripts
            // sharing an animator then land on one actor through MatchAnimator.
            var actor = MatchAnimator(script.anim) ?? AddIndependent(script, script.anim != null ? script.anim.transform : script.transform, script.anim);
            var c = Attach(script, actor);
            var original = script.target;
            c.RestoreTargets.Add(() => { if (script) script.target = original; });
            actor.Targets.Add((p, _) => { if (script) script.target = p; });
            if (script.characterLook != null) Attach(script.characterLook, actor, "active", "activeBlink");
        }
        foreach (var script in Find<Location5_MitaLegs>())
        {
            var actor = MatchAnimator(script.anim) ?? AddIndependent(script, script.transform, script.anim);
            var c = Attach(script, actor, "eventOk", "ending");
            var original = script.player;
            c.RestoreTargets.Add(() => { if (script) script.player = original; });
            actor.Targets.Add((p, _) => { if (script) script.player = p; });
            if (script.nma != null) actor.Replica.AddController(script.nma);
        }
        foreach (var script in Find<Location6_MitaKiller>())
        {
            var root = script.mita != null ? script.mita : script.transform;
            // The killer's actor is found by hierarchy. The fallback animator search includes
            // inactive children.
            var actor = MatchRoot(root) ?? AddIndependent(script, root, root.GetComponentInChildren<Animator>(true));
            var c = Attach(script, actor, "killNow", "playerExit", "timeLose");
            var original = script.player;
            c.RestoreTargets.Add(() => { if (script) script.player = original; });
            actor.Targets.Add((p, _) => { if (script) script.player = p; });
        }
        foreach (var script in Find<Location8_MitaBrokeLife>())
        {
            WithMita(script.maitaPerson, actor =>
            {
                var c = Attach(script, actor, "canWalk", "molest", "oneTime", "dialoguesIndex");
                var original = script.player;
                c.RestoreTargets.Add(() => { if (script) script.player = original; });
                actor.Targets.Add((p, _) => { if (script) script.player = p; });
                if (script.nma != null) actor.Replica.AddController(script.nma);
                if (script.mitaIK != null) Attach(script.mitaIK, actor, "active", "activeBlink");
            });
        }
        foreach (var script in Find<Location10_MitaInShadow>())
        {
            var actor = MatchAnimator(script.anim) ?? AddIndependent(script, script.anim != null ? script.anim.transform : script.transform, script.anim);
            var c = Attach(script, actor, "visibleWas", "hideAnimation");
            var original = script.playerT;
            c.RestoreTargets.Add(() => { if (script) script.playerT = original; });
            actor.Targets.Add((p, _) => { if (script) script.playerT = p; });
        }
        foreach (var script in Find<Location11_BlackMita>())
        {
            var actor = MatchAnimator(script.anim) ?? AddIndependent(script, script.anim != null ? script.anim.transform : script.transform, script.anim);
            Attach(script, actor, "searching", "playSearch", "sit", "fs");
        }
        foreach (var script in Find<Location18_Mita>()) { var root = script.mita != null ? script.mita.transform : script.transform; var actor = MatchRoot(root) ?? AddIndependent(script, root, root.GetComponentInChildren<Animator>(true)); Attach(script, actor, "exit", "timeAppear", "timeDatamosh"); }
        foreach (var script in Find<Mob_ChibiMita>()) { var actor = MatchAnimator(script.anim) ?? AddIndependent(script, script.transform, script.anim); Attach(script, actor, "walkGo", "animationPlay", "typeAnimation"); if (script.nma != null) actor.Replica.AddController(script.nma); if (script.animationScript != null) Attach(script.animationScript, actor); }
        // Only joins an existing actor through its mob's animator. Without a match the script is
        // left unbound.
        foreach (var script in Find<Mob_ChibiMita_Animation>()) if (script.mob && MatchAnimator(script.mob.anim) is { } actor) Attach(script, actor);
        foreach (var script in Find<Animator_FunctionsOverride>()) if (MatchAnimator(script.anim) is { } actor) Attach(script, actor, "order");
        // On a guest, newly bound replicas are suppressed at once so they do not run natively
        // until Tick next suppresses them.
        if (!host) Suppress();
    }

    /// <summary>
    /// Switching to host restores native control to every replica. A pending fatal outcome is
    /// announced again, because the previous host may not have finished it. A grab whose victim was
    /// this player is dropped, since this player no longer replays it as a guest, and the player's
    /// saved movement locks are put back. A release that was already pending is restarted from its
    /// native stop timeline, with a fresh deadline.
    /// </summary>
    public void SetHost(bool host)
    {
        // The doc comment above describes the effects of switching to host. A switch to guest only
        // suppresses the replicas.
        AssertMainThread();
        // Returns when nothing changes, so repeated calls do not announce fatal outcomes again or
        // restart releases.
        if (disposed || this.host == host) return;
        this.host = host;
        // The restarted release uses the same deadline rule as ReleaseHostGrab: a stop lasting 4 s
        // gives Time.time + 7. Saved movement flags are written back only if the guest's
        // PlayerMove still exists.
        if (host) { foreach (var actor in actors.Values) { try { actor.Replica.Restore(); } catch (Exception error) { Report("restore-authority " + actor.Id, error); } } foreach (var c in controllers.Values) if (c.Lease.Phase == "fatal" && c.Lease.Victim is not null && c.Component is Location6_MitaKiller k) FatalOutcomeScheduled?.Invoke(c.Id, c.Lease.Victim, FatalDuration(k)); foreach (var c in controllers.Values) if (c.Component is Location8_MitaBrokeLife b) { if (c.Lease.Victim == localPeerId) { if (c.GuestPlayer) { c.GuestPlayer.dontMove = c.GuestDontMove; c.GuestPlayer.stopMouseMove = c.GuestStopMouse; c.GuestPlayer.blockInteractive = c.GuestInteractionBlock; } c.Lease.Reset(); c.GuestGrabApplied = false; c.GuestPlayer = null; c.PendingGuestLifecycle = null; } else if (c.ReleasePending && c.Lease.Phase == "grab") { try { var stop = ResolveStop(b); c.StopAnimation = stop.Animation; c.ReleaseDeadline = Time.time + stop.Duration + 3f; stop.Start.YieldRestart(); } catch (Exception error) { Report("resume-release " + c.Id, error); } } } }
        else Suppress();
    }

    public void Tick(string localPeerId, Transform? localPlayer, IReadOnlyList<MitaPeerPosition> peers, float now)
    {
        AssertMainThread();
        try { TickCore(localPeerId, localPlayer, peers, now); }
        catch (Exception error) { Report("tick", error); }
    }

    /// <summary>
    /// On a guest it retries pending lifecycle requests and keeps replicas suppressed. On the host
    /// it expires leases and then picks and applies a target for every actor.
    /// </summary>
    private void TickCore(string localPeerId, Transform? localPlayer, IReadOnlyList<MitaPeerPosition> peers, float now)
    {
        AssertMainThread(); if (disposed) return;
        this.localPeerId = localPeerId ?? "";
        // A null peer list becomes empty, and peers is reassigned so the rest of the method can
        // iterate it without null checks.
        latestPeers = peers ?? Array.Empty<MitaPeerPosition>();
        peers = latestPeers;
        if (!host)
        {
            foreach (var controller in controllers.Values)
                if (controller.PendingGuestLifecycle is not null)
                {
                    // A pending request is dropped once the grab is over or no longer names this
                    // player. Otherwise it is sent only when the lease accepts the request.
                    if (!controller.Lease.ActiveGrab(now) || !controller.Lease.Matches(this.localPeerId))
                        controller.PendingGuestLifecycle = null;
                    else if (controller.Lease.TryRequest(this.localPeerId, controller.PendingGuestLifecycle, now))
                        GuestLifecycleRequested?.Invoke(MitaAuthorityPolicy.LifecycleAction(controller.Id, controller.PendingGuestLifecycle));
                }
            // Suppressed on every guest tick, so replicas stay passive even if native code
            // re-enables them. Guests never select targets.
            Suppress();
            return;
        }
        // Host-side lease upkeep. A pending release finishes at its deadline. A grab whose victim
        // stopped updating, or whose lease expired, starts its release. A warning ends when the
        // victim is stale or the killer's timer has run out.
        foreach (var controller in controllers.Values.ToArray())
        {
            if (controller.Lease.Victim is null) continue;
            // See FreshPeer: connected, in this scene, seen within the last 2 s, at a finite
            // position.
            var fresh = FreshPeer(controller.Lease.Victim, now);
            if (controller.Component is Location8_MitaBrokeLife broken && controller.Lease.Phase == "grab")
            {
                if (controller.ReleasePending && Time.time >= controller.ReleaseDeadline) CompleteHostGrab(controller, broken);
                else if (!controller.ReleasePending && (!fresh || now > controller.Lease.ExpiresAt)) ReleaseHostGrab(controller, broken);
            }
            else if (controller.Component is Location6_MitaKiller killer && controller.Lease.Phase == "warning" && (!fresh || killer.timeLose <= 0f))
                CancelWarning(controller, killer);
        }
        // Remote peers that got a proxy this tick. Proxies of all other peers are destroyed after
        // the loop.
        var active = new HashSet<string>(StringComparer.Ordinal);
        foreach (var actor in actors.Values)
        {
            // Destroyed roots are skipped and keep their last TargetId.
            if (!actor.Root) continue;
            var p = actor.Root.position;
            // A controller's active encounter target takes precedence over
            // normal target selection.
            var selected = MitaTargetPolicy.Select(scene, p.x, p.y, p.z, peers, actor.TargetId, now);
            // The first controller on this actor with a locked encounter target wins. Selection is
            // then limited to that one peer, so a locked peer missing from the list leaves the
            // actor without a target.
            var locked = controllers.Values.FirstOrDefault(c => ReferenceEquals(c.Actor, actor) && c.EncounterTarget is not null)?.EncounterTarget;
            if (locked is not null) selected = MitaTargetPolicy.Select(scene, p.x, p.y, p.z, peers.Where(x => x.PlayerId == locked).ToArray(), locked, now);
            if (!selected.HasValue)
            {
                // With no target the scripts get their original targets back instead of keeping a
                // stale peer.
                actor.TargetId = null;
                RestoreActorTargets(actor);
            }
            else
            {
            var peer = selected.Value;
            actor.TargetId = peer.PlayerId;
            Transform target, eyes;
            // The local player is used directly, with the main camera as eyes, or the player
            // itself when no main camera exists. The local peer therefore never needs a proxy.
            if (peer.PlayerId == this.localPeerId && localPlayer)
            { target = localPlayer; eyes = Camera.main != null ? Camera.main.transform : localPlayer; }
            else
            {
                active.Add(peer.PlayerId);
                if (!proxies.TryGetValue(peer.PlayerId, out var proxy)) proxies.Add(peer.PlayerId, proxy = new TargetProxy());
                proxy.Body.transform.position = new Vector3(peer.X, peer.Y, peer.Z);
                // Use the same body-yaw plus view-pitch model as local play.
                if (float.IsFinite(peer.ViewYaw) && float.IsFinite(peer.Pitch))
                { proxy.Body.transform.rotation = Quaternion.Euler(0f, peer.ViewYaw, 0f); proxy.Eyes.transform.rotation = Quaternion.Euler(peer.Pitch, peer.ViewYaw, 0f); }
                // An explicit eye position is used only when the peer reports a view and the
                // vector is finite. Otherwise the default 1.65 offset above the body is restored.
                if (peer.HasView && SceneReplication.IsFinite(new Vector3(peer.EyeX, peer.EyeY, peer.EyeZ))) proxy.Eyes.transform.position = new Vector3(peer.EyeX, peer.EyeY, peer.EyeZ);
                else proxy.Eyes.transform.localPosition = Vector3.up * 1.65f;
                target = proxy.Body.transform; eyes = proxy.Eyes.transform;
            }
            // Each setter runs in its own try, so one broken script does not stop the others from
            // being retargeted.
            foreach (var apply in actor.Targets) try { apply(target, eyes); } catch (Exception error) { Report("retarget " + actor.Id, error); }
            }
        }
        // Keys are copied first because entries are removed while iterating.
        foreach (var key in proxies.Keys.Where(key => !active.Contains(key)).ToArray()) { proxies[key].Destroy(); proxies.Remove(key); }
    }

    /// <summary>
    /// Host only. For each live replica it writes keys id, id:target, id:parameters and id:speed,
    /// and for each live controller id:brain. Empty parameter, speed and brain records are omitted.
    /// </summary>
    public void Capture(IDictionary<string, string> values)
    {
        AssertMainThread(); if (disposed || !host) return;
        foreach (var actor in actors.Values)
        {
            var operation = "pose";
            // operation is advanced before each step, so Report names the step that failed, such
            // as capture-animator-speed.
            try { if (actor.Replica.Alive) { values[actor.Id] = actor.Replica.Capture(); values[actor.Id + ":target"] = actor.TargetId ?? ""; operation = "animator-parameters"; var parameters = actor.Replica.CaptureParameters(); if (parameters.Length > 0) values[actor.Id + ":parameters"] = parameters; operation = "animator-speed"; var speed = actor.Replica.CaptureSpeed(); if (speed.Length > 0) values[actor.Id + ":speed"] = speed; } }
            catch (Exception error) { Report("capture-" + operation + " " + actor.Id, error); }
        }
        foreach (var controller in controllers.Values)
        {
            try { if (controller.Component) { var record = controller.Brain.Capture(); if (record.Length > 0) values[controller.Id + ":brain"] = record; } }
            catch (Exception error) { Report("capture-brain " + controller.Id, error); }
        }
    }

    /// <summary>
    /// Guest only. Missing keys are skipped and every actor and controller is isolated by its own
    /// try.
    /// </summary>
    public void Apply(IReadOnlyDictionary<string, string> values)
    {
        AssertMainThread(); if (disposed || host || values is null) return;
        foreach (var actor in actors.Values)
            try
            {
                if (values.TryGetValue(actor.Id, out var record)) actor.Replica.Apply(record);
                // Target ids longer than 128 characters are ignored and the previous TargetId is
                // kept.
                if (values.TryGetValue(actor.Id + ":target", out var target) && target.Length <= 128) actor.TargetId = target;
                if (values.TryGetValue(actor.Id + ":parameters", out var parameters)) actor.Replica.ApplyParameters(parameters);
                if (values.TryGetValue(actor.Id + ":speed", out var speed)) actor.Replica.ApplySpeed(speed);
            }
            catch (Exception error) { Report("apply-actor " + actor.Id, error); }
        foreach (var controller in controllers.Values)
            try { if (values.TryGetValue(controller.Id + ":brain", out var record)) controller.Brain.Apply(record); }
            catch (Exception error) { Report("apply-brain " + controller.Id, error); }
    }

    public bool TryReplayEvent(string controllerId, string method)
    {
        AssertMainThread(); try { return ReplayEvent(controllerId, method); }
        catch (Exception error) { Report("replay " + method + " " + controllerId, error); return false; }
    }
    /// <summary>
    /// Guest only. The method must be one that MitaAuthorityPolicy lists for this component type as
    /// a player consequence or an NPC visual. Otherwise it returns false without running anything.
    /// </summary>
    private bool ReplayEvent(string controllerId, string method)
    {
        AssertMainThread(); if (disposed || host || !controllers.TryGetValue(controllerId, out var controller) || !controller.Component || (!MitaAuthorityPolicy.IsPlayerConsequence(controller.Component.GetType().Name, method) && !MitaAuthorityPolicy.IsNpcVisual(controller.Component.GetType().Name, method))) return false;
        // NPC visuals do not touch the lease. MolestVisualFinish invokes the stop animation's
        // finish graph inside a replay scope. Other visuals return false while NpcGrabVisualReady
        // reports that the animator binding is still waiting.
        if (controller.Component is Location8_MitaBrokeLife npcBroken && MitaAuthorityPolicy.IsNpcVisual(nameof(Location8_MitaBrokeLife), method))
        {
            if (method == "MolestVisualFinish") { var stop = ResolveStop(npcBroken); using (new GuestReplayScope()) stop.Animation.eventFinish.Invoke(); }
            else { if (!NpcGrabVisualReady(npcBroken, method)) return false; ApplyNpcGrabVisual(npcBroken, method); }
            return true;
        }
        if (controller.Component is Location8_MitaBrokeLife grabbing && method is "MolestStart" or "MolestOneTime")
        {
            // Replaying the same grab twice for the local victim is accepted without side effects.
            if (controller.GuestGrabApplied && controller.Lease.Matches(localPeerId)) return true;
            // A guest that is not yet the lease victim claims the grab for itself. If the lease
            // refuses, nothing is replayed.
            if (!controller.Lease.Matches(localPeerId) && !controller.Lease.BeginGrab(localPeerId, Time.unscaledTime, GrabDuration(grabbing, method == "MolestOneTime"))) return false;
            // Movement flags are saved before the native grab changes them, so MolestFinish can
            // put back exactly these values.
            controller.GuestPlayer = grabbing.scrPlayer ? grabbing.scrPlayer : UnityEngine.Object.FindObjectOfType<PlayerMove>();
            if (controller.GuestPlayer)
            {
                controller.GuestDontMove = controller.GuestPlayer.dontMove;
                controller.GuestStopMouse = controller.GuestPlayer.stopMouseMove;
                controller.GuestInteractionBlock = controller.GuestPlayer.blockInteractive;
            }
        }
        else if (controller.Component is Location8_MitaBrokeLife && MitaAuthorityPolicy.IsLifecycleMethod(nameof(Location8_MitaBrokeLife), method) && !controller.Lease.Matches(localPeerId)) return false;
        // MolestFinish arriving before the drop animation has played, according to
        // GuestReleaseReadyAt, is refused.
        if (controller.Component is Location8_MitaBrokeLife && method == "MolestFinish" && Time.time < controller.GuestReleaseReadyAt) return false;
        // Both scopes make the guards let the native calls below through: AllowCore reads the
        // approval and GuestReplayScope.AllowsGuestReplay.
        using var scope = new GuestReplayScope();
        using var approved = MitaAuthorityGuards.ApproveEncounter(controller.Component, method);
        if (controller.Component is Location6_MitaKiller killer)
        {
            if (method == "Kill") killer.Kill();
            else if (method == "PlayerLose") killer.PlayerLose();
            else if (method == "CancelPlayerLose") { killer.timeLose = 0f; if (killer.worldPlayer) killer.worldPlayer.CameraVignetteActive(false); }
        }
        else if (controller.Component is Location8_MitaBrokeLife broken)
        {
            if (method == "MolestStart") { broken.MolestStart(); controller.GuestGrabApplied = true; }
            else if (method == "MolestOneTime") { broken.MolestOneTime(); controller.GuestGrabApplied = true; }
            else if (method == "MolestPlayerDrop")
            {
                // Drop clears a pending drop request, since the host has now answered it.
                if (controller.PendingGuestLifecycle == method) controller.PendingGuestLifecycle = null;
                var stop = ResolveStop(broken);
                broken.MolestPlayerDrop();
                stop.Animation.AnimationPlay();
                // Example: start and stop clips of 1.2 s and 0.8 s give a 2.0 s wait before
                // MolestFinish is accepted.
                controller.GuestReleaseReadyAt = Time.time + ClipDuration(stop.Animation);
            }
            else if (method == "MolestFinish")
            {
                // Fires GuestControlsRestoring before the saved flags are written back. The lease
                // and all grab state are then reset.
                broken.MolestFinish(); GuestControlsRestoring?.Invoke(); if (controller.GuestPlayer) { controller.GuestPlayer.dontMove = controller.GuestDontMove; controller.GuestPlayer.stopMouseMove = controller.GuestStopMouse; controller.GuestPlayer.blockInteractive = controller.GuestInteractionBlock; }
                controller.GuestPlayer = null; controller.GuestGrabApplied = false; controller.GuestReleaseReadyAt = 0f; controller.PendingGuestLifecycle = null; controller.Lease.Reset();
            }
        }
        else if (controller.Component is Location34_Communication communication)
        {
            // Any other method that reached here is treated as CancelBlockPlayer.
            if (method == "MitaBlockPlayer") communication.MitaBlockPlayer(); else communication.CancelBlockPlayer();
        }
        else return false;
        return true;
    }

    /// <summary>
    /// Overwrites an actor with the same stable id. The animator may be null despite the
    /// suppression.
    /// </summary>
    private Actor AddActor(Component identity, Transform root, Animator? animator, MitaReplica replica)
    {
        var id = StableId("mitaAuthority", identity);
        var actor = new Actor(id, root, animator!, replica);
        actors[id] = actor;
        return actor;
    }
    /// <summary>
    /// The replica is built from the root, the animator and the script itself, since no MitaPerson
    /// owns this body.
    /// </summary>
    private Actor AddIndependent(Behaviour identity, Transform root, Animator? animator) => AddActor(identity, root, animator!, new MitaReplica(root, animator, new[] { identity }));
    /// <summary>
    /// Matches the same transform or one that is an ancestor or descendant of it. The first such
    /// actor in dictionary order is returned.
    /// </summary>
    private Actor? MatchRoot(Transform root) => actors.Values.FirstOrDefault(a => a.Root && root && (a.Root.GetInstanceID() == root.GetInstanceID() || a.Root.IsChildOf(root) || root.IsChildOf(a.Root)));
    private Actor? MatchAnimator(Animator? animator)
    {
        if (!animator) return null;
        return actors.Values.FirstOrDefault(a => a.Animator && a.Animator.GetInstanceID() == animator.GetInstanceID());
    }
    private void WithMita(MitaPerson? mita, Action<Actor> action) { if (!mita) return; var actor = MatchRoot(mita.transform); if (actor != null) action(actor); }
    /// <summary>
    /// Includes inactive objects, filters to the current scene and leaves out components already
    /// bound.
    /// </summary>
    private IEnumerable<T> Find<T>() where T : Component => UnityEngine.Object.FindObjectsOfType<T>(true).Where(x => SceneReplication.InScene(x, scene) && !boundComponents.Contains(x.GetInstanceID()));

    /// <summary>
    /// Returns the existing controller when the same live component is attached again. A stale
    /// entry with the same id has its guard removed and is replaced.
    /// </summary>
    private Controller Attach(Behaviour component, Actor actor, params string[] fields)
    {
        var id = StableId("mitaController", component);
        if (controllers.TryGetValue(id, out var existing))
        {
            if (existing.Component && existing.InstanceId == component.GetInstanceID()) return existing;
            MitaAuthorityGuards.Remove(existing.InstanceId);
        }
        var controller = new Controller(id, component, actor, fields); controllers[id] = controller; actor.Replica.AddController(component); boundComponents.Add(component.GetInstanceID());
        // The guard decides through Allow and also gets a host query.
        MitaAuthorityGuards.Register(component, method => Allow(controller, method), () => host);
        // Only these two lifecycle methods can be requested by a guest. Their action ids let
        // LifecycleRequest find this controller.
        if (component is Location8_MitaBrokeLife)
            foreach (var method in new[] { "MolestPlayerDrop", "MolestFinish" })
                lifecycleActions[MitaAuthorityPolicy.LifecycleAction(id, method)] = (controller, method);
        return controller;
    }

    /// <summary>
    /// A failure inside the decision suppresses the native call and is recorded in LastError.
    /// </summary>
    private bool Allow(Controller controller, string method)
    {
        try { return AllowCore(controller, method); }
        catch (Exception error) { Report("guard " + method + " " + controller.Id, error); return false; }
    }
    /// <summary>
    /// The checks run in order, and the early returns come before the policy decision. Change the
    /// order with care.
    /// </summary>
    private bool AllowCore(Controller controller, string method)
    {
        var approved = MitaAuthorityGuards.IsApprovedEncounter(controller.Component, method);
        if (controller.Component is Location8_MitaBrokeLife)
        {
            // Lets through the native MolestFinish that CompleteHostGrab calls itself.
            if (host && controller.HostLifecycleDepth > 0 && MitaAuthorityPolicy.IsLifecycleMethod(nameof(Location8_MitaBrokeLife), method)) return true;
            // A native finish during a pending release is turned into CompleteHostGrab, and the
            // original call is suppressed.
            if (host && controller.ReleasePending && method == "MolestFinish") { CompleteHostGrab(controller, (Location8_MitaBrokeLife)controller.Component); return false; }
            // A grab the host player suffered ends natively and unlocks the target.
            if (host && method == "MolestFinish" && controller.EncounterTarget == localPeerId) { controller.EncounterTarget = null; return true; }
            // When the host player is the resolved grab target, the target is locked to the host
            // before the policy decision.
            if (host && method is "MolestStart" or "MolestOneTime" && MitaAuthorityPolicy.ResolveEncounterTarget(controller.EncounterTarget, controller.Actor.TargetId, localPeerId) == localPeerId) controller.EncounterTarget = localPeerId;
            // An unapproved lifecycle call on a guest is never run locally. It is recorded as
            // pending, but never overwrites a pending MolestFinish, and is sent to the host.
            if (!host && MitaAuthorityPolicy.IsLifecycleMethod(nameof(Location8_MitaBrokeLife), method) && !approved)
            {
                if (controller.Lease.Matches(localPeerId) && controller.PendingGuestLifecycle != "MolestFinish") controller.PendingGuestLifecycle = method;
                if (controller.Lease.TryRequest(localPeerId, method, Time.unscaledTime)) GuestLifecycleRequested?.Invoke(MitaAuthorityPolicy.LifecycleAction(controller.Id, method));
                return false;
            }
        }
        if (host && controller.Component is Location6_MitaKiller)
        {
            // A new attack cancels any warning and locks onto the actor's current target. Restart
            // and exit clear both the lease and the lock.
            if (method == "StartAttack") { if (controller.Lease.Phase == "warning") CancelWarning(controller, (Location6_MitaKiller)controller.Component); controller.Lease.Reset(); controller.EncounterTarget = controller.Actor.TargetId; }
            else if (method is "RestartGame" or "PlayerExit") { if (controller.Lease.Phase == "warning") CancelWarning(controller, (Location6_MitaKiller)controller.Component); controller.Lease.Reset(); controller.EncounterTarget = null; }
        }
        var resolvedTarget = MitaAuthorityPolicy.ResolveEncounterTarget(controller.EncounterTarget, controller.Actor.TargetId, localPeerId);
        var decision = MitaAuthorityPolicy.Decide(host, GuestReplayScope.AllowsGuestReplay, controller.Component.GetType().Name, method, resolvedTarget, localPeerId, approved);
        if (decision == MitaNativeDecision.Suppress) return false;
        // The native call is suppressed and the host sends events for the remote victim instead.
        if (decision == MitaNativeDecision.ForwardRemote)
        {
            var now = Time.unscaledTime;
            if (controller.Component is Location6_MitaKiller killer)
            {
                // After the player has exited, forwarded killer calls are dropped silently.
                if (killer.playerExit)
                    return false;
                if (method == "PlayerLose")
                {
                    // Events are sent only when the lease accepts a new warning, so repeated
                    // PlayerLose calls while it is active do nothing more.
                    if (controller.Lease.BeginWarning(resolvedTarget, now, killer.timeLose))
                    {
                        controller.EncounterTarget = resolvedTarget;
                        killer.timeLose = 1.5f;
                        EncounterEvent?.Invoke(resolvedTarget, controller.Id, method);
                    }
                    return false;
                }
                if (method == "Kill")
                {
                    // The kill is announced once per accepted fatal lease. The native kill state
                    // is set and the cutscene stopped, so the host does not play it for a remote
                    // victim.
                    if (controller.Lease.BeginFatal(resolvedTarget, now))
                    {
                        killer.killNow = true;
                        killer.timeLose = 0f;
                        if (killer.cutScene) killer.cutScene.Stop();
                        EncounterEvent?.Invoke(resolvedTarget, controller.Id, method);
                        FatalOutcomeScheduled?.Invoke(controller.Id, resolvedTarget, FatalDuration(killer));
                    }
                    return false;
                }
            }
            if (controller.Component is Location8_MitaBrokeLife broken && method is "MolestStart" or "MolestOneTime")
            {
                // Resolved before the lease is taken. An invalid timeline throws, Allow returns
                // false, and no state is changed.
                var grab = ResolveGrabStart(broken, method == "MolestOneTime");
                if (controller.Lease.BeginGrab(resolvedTarget, now, GrabDuration(broken, method == "MolestOneTime")))
                {
                    if (method == "MolestOneTime" && broken.transform.parent) broken.transform.parent.gameObject.SetActive(true);
                    controller.EncounterTarget = resolvedTarget;
                    // Sets by hand the native flags the suppressed grab would have set. Only the
                    // repeating grab keeps canWalk on.
                    broken.oneTime = method == "MolestOneTime"; broken.molest = true; broken.timeDontMolest = -1f; broken.timeMolestStart = 2f;
                    if (!broken.oneTime) broken.canWalk = true;
                    if (broken.maitaPerson) { broken.maitaPerson.AiShraplyStop(); broken.maitaPerson.canRotate = false; broken.maitaPerson.faceEmotion = false; }
                    ApplyNpcGrabVisual(broken, method == "MolestOneTime" ? "MolestVisualOneTime" : "MolestVisualStart");
                    grab.YieldRestart();
                    if (method == "MolestOneTime") broken.enabled = false;
                    // Sends the NPC-only visual with an empty victim first, then the grab for the
                    // victim.
                    EncounterEvent?.Invoke("", controller.Id, method == "MolestOneTime" ? "MolestVisualOneTime" : "MolestVisualStart");
                    EncounterEvent?.Invoke(resolvedTarget, controller.Id, method);
                }
                return false;
            }
            // Other lifecycle calls aimed at a remote peer are suppressed without an event. Guests
            // ask for them through LifecycleRequest.
            if (controller.Component is Location8_MitaBrokeLife && MitaAuthorityPolicy.IsLifecycleMethod(nameof(Location8_MitaBrokeLife), method)) return false;
            // At most one generic event per method every 2 s. An event at 10.0 sets the next to
            // 12.0, so a call at 11.0 is suppressed with no event.
            if (!controller.NextEncounter.TryGetValue(method, out var next) || now >= next) { controller.NextEncounter[method] = now + 2f; EncounterEvent?.Invoke(resolvedTarget, controller.Id, method); }
            return false;
        }
        return true;
    }

    public bool TryLifecycleRequest(string playerId, string actionId)
    {
        AssertMainThread();
        try
        {
            return LifecycleRequest(playerId, actionId);
        }
        catch (Exception error)
        {
            Report("lifecycle-request " + actionId, error);
            return false;
        }
    }

    /// <summary>
    /// Host side of a guest request. The action id must be known, the script alive and active, no
    /// release already running, the requester fresh and the lease accepting. Then the host starts
    /// the release.
    /// </summary>
    private bool LifecycleRequest(string playerId, string actionId)
    {
        AssertMainThread();
        if (disposed || !host || actionId is null || actionId.Length > 512 ||
            !lifecycleActions.TryGetValue(actionId, out var action)) return false;
        var controller = action.Controller;
        var now = Time.unscaledTime;
        if (controller.Component is not Location8_MitaBrokeLife broken || !broken ||
            !broken.gameObject.activeInHierarchy || controller.ReleasePending ||
            !FreshPeer(playerId, now) || !controller.Lease.TryRequest(playerId, action.Method, now)) return false;
        return ReleaseHostGrab(controller, broken);
    }
    /// <summary>
    /// Example: LastSeen 10.0 is fresh at now 11.5 but stale at 12.1. A LastSeen later than now is
    /// rejected too.
    /// </summary>
    private bool FreshPeer(string playerId, float now) => latestPeers.Any(p => p.PlayerId == playerId && p.Connected && p.Scene == scene && float.IsFinite(p.LastSeen) && p.LastSeen <= now && now - p.LastSeen <= 2f && SceneReplication.IsFinite(new Vector3(p.X, p.Y, p.Z)));

    /// <summary>
    /// Mirrors a received encounter into lease state without running native code. An empty victim,
    /// as sent for NPC visuals, is ignored.
    /// </summary>
    public void ObserveEncounter(string victim, string controllerId, string method)
    {
        AssertMainThread();
        if (disposed || string.IsNullOrEmpty(victim) || !controllers.TryGetValue(controllerId, out var controller) || !controller.Component) return;
        var now = Time.unscaledTime;
        if (controller.Component is Location8_MitaBrokeLife broken)
        {
            // The target is locked when the grab lease starts or already names this victim.
            if (method is "MolestStart" or "MolestOneTime")
            { if (controller.Lease.BeginGrab(victim, now, GrabDuration(broken, method == "MolestOneTime")) || controller.Lease.Matches(victim)) controller.EncounterTarget = victim; }
            else if (method == "MolestPlayerDrop" && victim != localPeerId && controller.Lease.Matches(victim)) controller.ReleasePending = true;
            else if (method == "MolestFinish" && victim != localPeerId && controller.Lease.Matches(victim)) { controller.ReleasePending = false; controller.StopAnimation = null; controller.Lease.Reset(); controller.EncounterTarget = null; }
        }
        else if (controller.Component is Location6_MitaKiller)
        {
            // A mirrored warning starts with a zero timer argument.
            if (method == "PlayerLose") { if (controller.Lease.BeginWarning(victim, now, 0f)) controller.EncounterTarget = victim; }
            else if (method == "Kill") { if (controller.Lease.BeginFatal(victim, now) || controller.Lease.Matches(victim)) controller.EncounterTarget = victim; }
            else if (method == "CancelPlayerLose" && controller.Lease.Matches(victim)) { controller.Lease.Reset(); controller.EncounterTarget = null; }
        }
    }

    /// <summary>
    /// Starts the host release once per grab. ResolveStop runs first, so a bad timeline throws
    /// before any state changes.
    /// </summary>
    private bool ReleaseHostGrab(Controller c, Location8_MitaBrokeLife broken)
    {
        var victim = c.Lease.Victim; if (victim is null || c.Lease.Phase != "grab" || c.ReleasePending) return false;
        var stop = ResolveStop(broken);
        c.StopAnimation = stop.Animation;
        ApplyNpcGrabVisual(broken, "MolestVisualStop");
        broken.molest = false;
        c.ReleasePending = true;
        // Example: a stop lasting 4 s sets the deadline to Time.time + 7, leaving 3 s of slack for
        // the native finish.
        c.ReleaseDeadline = Time.time + stop.Duration + 3f;
        EncounterEvent?.Invoke("", c.Id, "MolestVisualStop");
        EncounterEvent?.Invoke(victim, c.Id, "MolestPlayerDrop");
        stop.Start.YieldRestart();
        return true;
    }

    /// <summary>
    /// Ends a pending grab. It runs the native finish with lifecycle calls allowed, plays the stop
    /// finish graph if it passes the check, resets the lease and target, and sends the finish
    /// events.
    /// </summary>
    private void CompleteHostGrab(Controller c, Location8_MitaBrokeLife broken)
    {
        var victim = c.Lease.Victim;
        if (victim is null || !c.ReleasePending) return;
        c.HostLifecycleDepth++;
        try
        {
            // The depth counter and replay scope together let the guards pass this native call.
            using (new GuestReplayScope()) broken.MolestFinish();
        }
        finally
        {
            c.HostLifecycleDepth--;
        }
        if (c.StopAnimation && SafeStopFinishGraph(c.StopAnimation.eventFinish))
            c.StopAnimation.eventFinish.Invoke();
        broken.molest = false;
        c.ReleasePending = false;
        c.StopAnimation = null;
        c.EncounterTarget = null;
        c.Lease.Reset();
        EncounterEvent?.Invoke("", c.Id, "MolestVisualFinish");
        EncounterEvent?.Invoke(victim, c.Id, "MolestFinish");
        SharedProgressCommitted?.Invoke();
    }

    // The Stop finish graph may only call SetActive on a VisibleMita object
    // that holds no camera, player or collider.
    private static bool SafeStopFinishGraph(UnityEvent graph)
    {
        if (graph == null) return false;
        for (int i = 0; i < graph.GetPersistentEventCount(); i++)
        {
            var target = graph.GetPersistentTarget(i);
            if (!target) continue;
            if (target.GetIl2CppType().FullName != "UnityEngine.GameObject" ||
                graph.GetPersistentMethodName(i) != "SetActive")
                return false;
            // Wraps the target's native pointer as a GameObject to read its name and components.
            var gameObject = new GameObject(target.Pointer);
            if (gameObject.name != "VisibleMita" ||
                gameObject.GetComponentInChildren<Camera>(true) ||
                gameObject.GetComponentInParent<PlayerMove>(true) ||
                gameObject.GetComponentInChildren<Collider>(true))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Locates the native release timeline and checks each of its callbacks. It returns the
    /// timeline, its animation player and an estimated duration, and throws InvalidDataException
    /// whenever the graph does not fit.
    /// </summary>
    private static (Time_Events Start, ObjectAnimationPlayer Animation, float Duration) ResolveStop(Location8_MitaBrokeLife broken)
    {
        // The one-time grab has its own stop graph.
        var stop = broken.oneTime ? broken.eventMolestStopOne : broken.eventMolestStop;
        if (stop == null) throw new InvalidDataException("Missing native release graph.");
        Time_Events? resolved = null;
        for (int i = 0; i < stop.GetPersistentEventCount(); i++)
        {
            var target = stop.GetPersistentTarget(i);
            if (target && target.GetIl2CppType().Name == "Time_Events" && stop.GetPersistentMethodName(i) == "YieldRestart")
                resolved = new Time_Events(target.Pointer);
        }
        if (resolved is null || resolved.EventsOnTime is null || resolved.EventsOnTime.Length > 8 || resolved.eventStart.GetPersistentEventCount() != 0)
            throw new InvalidDataException("Unobserved native release timeline.");
        float duration = 0f;
        bool finish = false;
        foreach (var entry in resolved.EventsOnTime)
        {
            // Every entry needs a finite time between 0 and 30 s.
            if (entry is null || !float.IsFinite(entry.time) || entry.time < 0f || entry.time > 30f) throw new InvalidDataException("Invalid native release timing.");
            duration += entry.time;
            if (entry.timeAnimationClip) duration += entry.timeAnimationClip.length;
            for (int i = 0; i < entry._event.GetPersistentEventCount(); i++)
            {
                var target = entry._event.GetPersistentTarget(i);
                var method = entry._event.GetPersistentMethodName(i);
                if (!target) continue;
                // Only MolestFinish on this same script, or clip calls on the override bound to
                // this NPC's animator, may appear. The finish call must be present.
                if (target.Pointer == broken.Pointer && method == nameof(Location8_MitaBrokeLife.MolestFinish)) finish = true;
                else if (target.GetIl2CppType().Name != nameof(Animator_FunctionsOverride) || method is not ("AnimationClipSimple" or "AnimationClipWalk"))
                    throw new InvalidDataException("Unobserved shared release callback.");
                else
                {
                    var functions = new Animator_FunctionsOverride(target.Pointer);
                    if (!broken.maitaPerson || !functions.anim || !broken.maitaPerson.animMita || functions.anim.GetInstanceID() != broken.maitaPerson.animMita.GetInstanceID())
                        throw new InvalidDataException("Release timeline is not bound to its Mita.");
                }
            }
        }
        var animation = resolved.GetComponent<ObjectAnimationPlayer>();
        if (!animation || !finish || !float.IsFinite(duration) || duration > 60f || !SafeStopFinishGraph(animation.eventFinish))
            throw new InvalidDataException("Native release does not have an observed finite completion and shared finish graph.");
        // Example: entries 1.0 s with a 2.0 s clip and 0.5 s sum to 3.5. An animation clip
        // duration of 4.0 makes the result 4.0.
        return (resolved, animation, Math.Max(duration, ClipDuration(animation)));
    }

    /// <summary>
    /// Finds and checks the shared grab timeline the same way. Here disabled listeners are skipped,
    /// every entry needs a clip of at most 120 s, and at least one NPC callback is required.
    /// </summary>
    private static Time_Events ResolveGrabStart(Location8_MitaBrokeLife broken, bool oneTime)
    {
        var start = oneTime ? broken.eventMolestStartOne : broken.eventMolestStart;
        Time_Events? resolved = null;
        for (int i = 0; start is not null && i < start.GetPersistentEventCount(); i++)
        {
            if (start.GetPersistentListenerState(i) == UnityEventCallState.Off) continue;
            var target = start.GetPersistentTarget(i);
            if (target && target.GetIl2CppType().Name == "Time_Events" && start.GetPersistentMethodName(i) == "YieldRestart")
                resolved = new Time_Events(target.Pointer);
        }
        if (resolved is null || resolved.EventsOnTime is null || resolved.EventsOnTime.Length is < 1 or > 8 || resolved.eventStart.GetPersistentEventCount() != 0)
            throw new InvalidDataException("Missing observed shared grab timeline.");
        int visualCallbacks = 0;
        foreach (var entry in resolved.EventsOnTime)
        {
            if (entry is null || !float.IsFinite(entry.time) || entry.time < -1f || entry.time > 30f || !entry.timeAnimationClip || !float.IsFinite(entry.timeAnimationClip.length) || entry.timeAnimationClip.length > 120f)
                throw new InvalidDataException("Invalid shared grab timing.");
            for (int i = 0; i < entry._event.GetPersistentEventCount(); i++)
            {
                if (entry._event.GetPersistentListenerState(i) == UnityEventCallState.Off) continue;
                var target = entry._event.GetPersistentTarget(i);
                if (!target) continue;
                if (!MitaAuthorityPolicy.IsNpcTimelineCallback(false, target.GetIl2CppType().Name, entry._event.GetPersistentMethodName(i)))
                    throw new InvalidDataException("Unobserved shared grab callback.");
                var functions = new Animator_FunctionsOverride(target.Pointer);
                if (!broken.maitaPerson || !functions.anim || !broken.maitaPerson.animMita || functions.anim.GetInstanceID() != broken.maitaPerson.animMita.GetInstanceID())
                    throw new InvalidDataException("Grab timeline is not bound to its Mita.");
                visualCallbacks++;
            }
        }
        if (visualCallbacks == 0) throw new InvalidDataException("Shared grab timeline has no NPC callback.");
        return resolved;
    }
    /// <summary>
    /// The remote victim is told the warning ended. When the host player is the victim, no event is
    /// sent.
    /// </summary>
    private void CancelWarning(Controller c, Location6_MitaKiller killer)
    {
        var victim = c.Lease.Victim; killer.timeLose = 0f; c.Lease.Reset(); c.EncounterTarget = null;
        if (victim != null && victim != localPeerId) EncounterEvent?.Invoke(victim, c.Id, "CancelPlayerLose");
    }
    /// <summary>
    /// Sums the start and stop clip lengths. A longer director duration of at most 120 s replaces
    /// the sum, and the result is clamped to 0.1–120 s. Example: clips 1.2 + 0.8 = 2.0 and a
    /// director of 3.5 give 3.5. A missing player or a total of zero gives 2 s.
    /// </summary>
    private static float ClipDuration(ObjectAnimationPlayer? animation)
    {
        if (!animation) return 2f;
        float duration = 0f;
        if (animation.animationStart) duration += animation.animationStart.length;
        if (animation.animationStop) duration += animation.animationStop.length;
        if (animation.playableDirector) { var timeline = animation.playableDirector.duration; if (double.IsFinite(timeline) && timeline > duration && timeline <= 120) duration = (float)timeline; }
        return float.IsFinite(duration) && duration > 0f ? Math.Clamp(duration, .1f, 120f) : 2f;
    }
    private static float GrabDuration(Location8_MitaBrokeLife broken, bool oneTime) => ClipDuration(oneTime ? broken.animationPlayerMolestOneTime : broken.animationPlayerMolest);
    private static float FatalDuration(Location6_MitaKiller killer) => ClipDuration(killer.animationKill);

    /// <summary>
    /// Checks the same graph that ApplyNpcGrabVisual plays, without playing it. It returns false
    /// when any callback's animator binding is still waiting, and throws on an invalid binding.
    /// </summary>
    private static bool NpcGrabVisualReady(Location8_MitaBrokeLife broken, string phase)
    {
        // A stop visual follows the script's current oneTime flag, while a start visual picks its
        // graph by phase.
        var oneTime = phase == "MolestVisualOneTime" || phase == "MolestVisualStop" && broken.oneTime;
        var events = phase == "MolestVisualStop" ? oneTime ? broken.eventMolestStopOne : broken.eventMolestStop : oneTime ? broken.eventMolestStartOne : broken.eventMolestStart;
        if (events == null || events.m_PersistentCalls == null) throw new InvalidDataException("Missing observed native L8 NPC animation graph.");
        var clipMethod = phase == "MolestVisualStop" ? "AnimationClipSimpleNext" : "AnimationClipSimple";
        var clipCallbacks = 0;
        var deferred = false;
        var animator = broken.maitaPerson ? broken.maitaPerson.animMita : null;
        for (int i = 0; i < events.GetPersistentEventCount(); i++)
        {
            if (events.GetPersistentListenerState(i) == UnityEventCallState.Off) continue;
            var target = events.GetPersistentTarget(i);
            if (!target) continue;
            var targetType = target.GetIl2CppType().Name;
            var method = events.GetPersistentMethodName(i);
            if (targetType == "Time_Events" && method == "YieldRestart") continue;
            if (targetType != "Animator_FunctionsOverride" || method != clipMethod) throw new InvalidDataException("Unobserved L8 shared callback: " + targetType + "." + method);
            var functions = new Animator_FunctionsOverride(target.Pointer);
            var binding = MitaAuthorityPolicy.AnimatorBinding(functions.anim ? functions.anim.GetInstanceID() : 0, animator ? animator.GetInstanceID() : 0);
            if (binding == MitaNativeBinding.Invalid) throw new InvalidDataException("L8 callback is not bound to its observed Mita animator.");
            deferred |= binding == MitaNativeBinding.Waiting;
            var clip = events.m_PersistentCalls.GetListener(i).arguments?.unityObjectArgument;
            if (clip == null || !clip || clip.GetIl2CppType().FullName != "UnityEngine.AnimationClip") throw new InvalidDataException("Missing authored L8 NPC animation clip.");
            clipCallbacks++;
        }
        if (clipCallbacks == 0) throw new InvalidDataException("L8 graph contains no observed NPC animation callback.");
        // A waiting one-time start activates the inactive parent inside a replay scope, so a later
        // call can find the animator bound.
        if (deferred && phase == "MolestVisualOneTime" && broken.transform.parent && !broken.transform.parent.gameObject.activeSelf)
            using (new GuestReplayScope()) broken.transform.parent.gameObject.SetActive(true);
        return !deferred;
    }

    /// <summary>
    /// Plays the NPC animation clips from the native start or stop graph directly on the override,
    /// skipping the timeline restart. The override must be bound exactly to this NPC's animator.
    /// </summary>
    private static void ApplyNpcGrabVisual(Location8_MitaBrokeLife broken, string phase)
    {
        var oneTime = phase == "MolestVisualOneTime" || phase == "MolestVisualStop" && broken.oneTime;
        // A start phase records whether the grab is one-time, so a later stop resolves the
        // matching graph.
        if (phase != "MolestVisualStop") broken.oneTime = oneTime;
        if (phase == "MolestVisualOneTime" && broken.transform.parent) broken.transform.parent.gameObject.SetActive(true);
        var events = phase == "MolestVisualStop" ? oneTime ? broken.eventMolestStopOne : broken.eventMolestStop : oneTime ? broken.eventMolestStartOne : broken.eventMolestStart;
        if (events == null || events.m_PersistentCalls == null) throw new InvalidDataException("Missing observed native L8 NPC animation graph.");
        var clipMethod = phase == "MolestVisualStop" ? "AnimationClipSimpleNext" : "AnimationClipSimple";
        var clipCallbacks = 0;
        // Runs under a replay scope so guarded calls inside the clip methods are let through.
        using var guestSideEffectScope = new GuestReplayScope();
        for (int i = 0; i < events.GetPersistentEventCount(); i++)
        {
            if (events.GetPersistentListenerState(i) == UnityEventCallState.Off) continue;
            var target = events.GetPersistentTarget(i);
            var method = events.GetPersistentMethodName(i);
            if (!target) continue;
            var targetType = target.GetIl2CppType().Name;
            if (targetType == "Time_Events" && method == "YieldRestart") continue;
            if (targetType != "Animator_FunctionsOverride" || method != clipMethod) throw new InvalidDataException("Unobserved L8 shared callback: " + targetType + "." + method);
            var functions = new Animator_FunctionsOverride(target.Pointer);
            var animator = broken.maitaPerson ? broken.maitaPerson.animMita : null;
            if (!functions.anim || animator == null || !animator || functions.anim.GetInstanceID() != animator.GetInstanceID()) throw new InvalidDataException("L8 callback is not bound to its observed Mita animator.");
            var clip = events.m_PersistentCalls.GetListener(i).arguments?.unityObjectArgument;
            if (clip == null || !clip || clip.GetIl2CppType().FullName != "UnityEngine.AnimationClip") throw new InvalidDataException("Missing authored L8 NPC animation clip.");
            var animation = new AnimationClip(clip.Pointer);
            if (method == "AnimationClipSimple") functions.AnimationClipSimple(animation); else functions.AnimationClipSimpleNext(animation);
            clipCallbacks++;
        }
        if (clipCallbacks == 0) throw new InvalidDataException("L8 graph contains no observed NPC animation callback.");
    }

    /// <summary>
    /// Each replica is isolated, so one failure does not leave the others running natively.
    /// </summary>
    private void Suppress() { foreach (var actor in actors.Values) try { actor.Replica.Suppress(); } catch (Exception error) { Report("suppress " + actor.Id, error); } }
    private void RestoreActorTargets(Actor actor)
    {
        foreach (var controller in controllers.Values)
            if (ReferenceEquals(controller.Actor, actor))
                foreach (var restore in controller.RestoreTargets)
                    try { restore(); } catch (Exception error) { Report("restore-target " + controller.Id, error); }
    }
    /// <summary>
    /// Removes discovery and every guard, restores original targets and replicas, destroys proxies
    /// and empties all collections. Host mode and disposal are left as they are.
    /// </summary>
    private void Clear()
    {
        MitaAuthorityGuards.RemoveDiscovery(this);
        foreach (var controller in controllers.Values)
        {
            MitaAuthorityGuards.Remove(controller.InstanceId);
            foreach (var restore in controller.RestoreTargets)
                try { restore(); } catch (Exception error) { Report("cleanup-target " + controller.Id, error); }
        }
        foreach (var actor in actors.Values) try { actor.Replica.Restore(); } catch (Exception error) { Report("cleanup-replica " + actor.Id, error); }
        foreach (var proxy in proxies.Values) proxy.Destroy();
        controllers.Clear(); actors.Clear(); proxies.Clear(); boundComponents.Clear(); lifecycleActions.Clear(); latestPeers = Array.Empty<MitaPeerPosition>();
    }
    private string StableId(string kind, Component identity)
    {
        var id = SceneReplication.StableId(kind, identity, scene);
        // Ids over 440 characters become kind plus a SHA-256 hex digest. For kind mitaController
        // that is 14 + 8 + 64 = 86 characters.
        return id.Length <= 440 ? id : kind + ":sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)));
    }
    private void Report(string operation, Exception error)
    {
        errors++;
        // Report the cause of a reflection invocation error rather than its
        // generic TargetInvocationException wrapper.
        var description = error is TargetInvocationException && error.InnerException != null ? error.InnerException.GetType().Name + ": " + error.InnerException.Message : error.GetType().Name + ": " + error.Message;
        // Keeps at most 140 characters of operation and 155 of description, so LastError never
        // exceeds 298 characters.
        lastError = new string(operation.Take(140).ToArray()) + " | " + new string(description.Take(155).ToArray());
        // Control characters become spaces, so Status stays on one line.
        lastError = new string(lastError.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
    }
    private void AssertMainThread() { if (Environment.CurrentManagedThreadId != mainThread) throw new InvalidOperationException("Mita authority must run on its Unity main thread."); }
    /// <summary>
    /// Idempotent. After disposal every entry point returns early.
    /// </summary>
    public void Dispose() { AssertMainThread(); if (disposed) return; Clear(); disposed = true; }
}
