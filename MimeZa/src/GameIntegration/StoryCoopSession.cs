using System.Collections.Concurrent;
using System.Text.Json;
using MimeZa.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MimeZa.GameIntegration;

/// <summary>
/// One connection's shared story. It owns the story adapters: the host publishes what they report
/// as game events, guests replay those events in sequence order and send their own inputs to the
/// host as requests. Everything runs on the Unity main thread; CoopClient callbacks are queued.
/// </summary>
/// <remarks>
/// Event payloads are "source|method|data", where the source names the adapter that replays them.
/// A guest request is an outbox item whose payload is "ask|source"; the host runs it through that
/// adapter and publishes the item itself under its RequestId, which is how the guest's outbox
/// learns it was taken (the adapter's own events go out under fresh ids before it).
/// </remarks>
public sealed class StoryCoopSession : IDisposable
{
    const string MenuScene = "SceneMenu";
    // Released by ReleaseDeferred once the menu is active, so saves made while leaving a story scene
    // still land in the session's folder, not in single-player progress.
    static ProgressSaveIsolation? deferred;
    readonly ConcurrentQueue<Action> work = new();
    readonly NativeEventRegistry events = new();
    readonly StoryPresentation presentation = new();
    readonly NovellaAuthority novella = new();
    readonly MiniGameAuthority minigame = new();
    readonly MobileQuestAuthority quest = new();
    readonly AuthoritativeMitaController mita = new();
    readonly AdditionalEncounterAuthority additional = new();
    readonly StoryEventInbox inbox = new();
    readonly ReliableStoryOutbox outbox = new();
    readonly HashSet<string> handled = new(StringComparer.Ordinal);
    readonly Queue<string> handledOrder = new();
    readonly NativeChapterLoader loader = null!;
    readonly bool host;
    readonly string session;
    ProgressSaveIsolation? saves;
    CoopClient? client;
    NativeStoryCheckpoint? baseline, pending;
    Dictionary<string, string> restore = new();
    Task publishing = Task.CompletedTask;
    string scene = "", epoch = "", localId = "", loadError = "";
    bool disposed, ready, loadIssued;
    long applied, acked, stalled, published;
    int acking;
    float stalledSince, nextLoad, fatalAt;

    public event Action<string>? Diagnostic;
    public event Action? GuestControlsRestoring;
    public event Action? WorldDirty;
    public event Action<Dictionary<string, string>>? RestoringWorld;

    public StoryCoopSession(CoopClient client)
    {
        host = client.IsHost; session = client.LatestSnapshot.SessionId;
        try
        {
            deferred?.Dispose(); deferred = null;
            saves = new ProgressSaveIsolation(Profile(), host);
            loader = new NativeChapterLoader(saves);
            Wire();
            Attach(client, true);
            SceneLoaded(SceneManager.GetActiveScene().name);
        }
        catch { Dispose(); throw; }
    }

    /// <summary>The bootstrap's checkpoint is loaded and the session's scene is ready.</summary>
    public bool Ready => ready;
    public bool BlocksInput => !disposed && loader.Loading;
    public string Status => pending is not null ? "Loading shared checkpoint" + (loadError.Length == 0 ? "…" : ": " + loadError)
        : $"{loader.Status} ({NativeChapterLoader.PatchFailures} guard failures); {events.Status}; {presentation.Status}; {novella.Status}; {minigame.Status}; {quest.Status}";
    public string MitaStatus => mita.Status + "; " + additional.Status;
    public string EventStatus => host ? $"Hosting story events: {published} published" : $"Story events: {applied} applied, {inbox.PendingCount} pending; {outbox.Status}";
    public long AppliedSequence => applied;
    public int PendingEvents => inbox.PendingCount;
    public IReadOnlyDictionary<string, string> MitaTargets => mita.Targets;
    public IReadOnlyDictionary<string, int> RemoteWatchers => additional.RemoteWatchers;

    public static void ReleaseDeferred(string scene)
    {
        if (scene == MenuScene && deferred is not null) { deferred.Dispose(); deferred = null; }
    }

    // The role prefix keeps a host and a guest of one session apart when they share a data folder.
    string Profile()
    {
        var id = new string(session.Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_').Take(38).ToArray());
        return (host ? "h-" : "g-") + (id.Length == 0 ? "session" : id);
    }

    void Wire()
    {
        events.ExcludeEvent = e => presentation.OwnsEvent(e) || novella.OwnsEvent(e) || minigame.OwnsEvent(e) || quest.OwnsEvent(e);
        events.EventOccurred += id => Publish(id.StartsWith("nativeTrigger:", StringComparison.Ordinal) ? "trigger" : "interaction", id, "native||");
        events.ActionRequested += id => Ask("interaction", id, "native");
        presentation.EventOccurred += (id, method) => Publish(id.StartsWith("storyCutscene:", StringComparison.Ordinal) ? "cutscene" : "dialogue", id, $"story|{method}|");
        novella.EventOccurred += (id, method, data) => Publish("dialogue", id, $"novella|{method}|{data}");
        novella.ActionRequested += id => Ask("interaction", id, "novella");
        minigame.EventOccurred += (id, method, data) => Publish("interaction", id, $"minigame|{method}|{data}");
        minigame.ActionRequested += id => Ask("interaction", id, "minigame");
        quest.EventOccurred += (id, method, data) => Publish("dialogue", id, $"quest|{method}|{data}");
        quest.ActionRequested += id => Ask("dialogue", id, "quest");
        mita.EncounterEvent += (victim, id, method) => Publish("encounter", id, $"mita|{method}|{victim}");
        mita.GuestLifecycleRequested += id => Ask("encounter", id, "mita");
        // The host never runs a remote victim's fatal ending; once it has played out on the victim,
        // everyone restarts from the current save point.
        mita.FatalOutcomeScheduled += (_, _, seconds) => fatalAt = Time.unscaledTime + Math.Clamp(seconds, 0, 60);
        mita.SharedProgressCommitted += RequestCheckpoint;
        mita.GuestControlsRestoring += () => GuestControlsRestoring?.Invoke();
        additional.EncounterEvent += (victim, id, method) => Publish("encounter", id, $"encounter|{method}|{victim}");
        loader.TransitionRequested += (target, checkpoint) => Publish("transition", target, $"chapter|{checkpoint}|{loader.Seed}");
        loader.NativeLoadObserved += intent => Publish("transition", intent.ObjectId, "load||" + JsonSerializer.Serialize(intent));
        saves!.FileChanged += (key, text) => Publish("checkpoint", key, text is null ? "file|0|" : "file|1|" + text);
    }

    void Attach(CoopClient c, bool initial)
    {
        client = c; localId = c.PlayerId;
        c.GameEventReceived += OnEvent; c.BootstrapReceived += OnBootstrap;
        Bootstrap(c.LatestBootstrap, initial);
    }
    void Detach()
    {
        if (client is null) return;
        client.GameEventReceived -= OnEvent; client.BootstrapReceived -= OnBootstrap; client = null;
    }
    void OnEvent(GameEvent value) => work.Enqueue(() => Receive(value));
    void OnBootstrap(GameEventBootstrap value) => work.Enqueue(() => Bootstrap(value, false));
    void Report(string message) => work.Enqueue(() => Diagnostic?.Invoke(message));

    void Receive(GameEvent value)
    {
        // The host's own events come back to it; it is the authority and replays nothing.
        if (host || disposed) return;
        try { inbox.Add(value); }
        catch (ProtocolException error) { Diagnostic?.Invoke(error.Message); }
        Accept(value);
    }
    // On receipt, not on replay, so a guest still waiting for its scene stops resending.
    void Accept(GameEvent value)
    {
        try { outbox.Accept(value); }
        catch (ProtocolException error) { Diagnostic?.Invoke(error.Message); }
    }

    /// <summary>
    /// Guests take every bootstrap's journal; its checkpoint is loaded when it moves past the last
    /// one loaded. The host loads only the checkpoint it joined with (a resumed saved session): later
    /// bootstraps carry its own checkpoints back.
    /// </summary>
    void Bootstrap(GameEventBootstrap value, bool initial)
    {
        if (disposed) return;
        try
        {
            if (!host)
            {
                inbox.ApplyBootstrap(value);
                if (inbox.Epoch != value.Epoch) return;
                if (epoch != value.Epoch)
                {
                    if (epoch.Length > 0) outbox.AcceptCheckpoint();
                    epoch = value.Epoch; applied = acked = value.CheckpointSequence;
                }
                else applied = Math.Max(applied, value.CheckpointSequence);
                foreach (var item in value.Events) Accept(item);
            }
            if ((!initial && host) || value.GameCheckpoint.Length == 0) return;
            var point = NativeCheckpointPolicy.Parse(value.GameCheckpoint);
            if (!NativeCheckpointPolicy.AdvancesSavePoint(point, baseline)) return;
            pending = point; loadIssued = false; nextLoad = 0; restore = new(value.World.Values, StringComparer.Ordinal);
        }
        catch (Exception error) when (error is ProtocolException or InvalidDataException) { Diagnostic?.Invoke("Story bootstrap refused: " + error.Message); }
    }

    public void SceneLoaded(string scene)
    {
        if (disposed) return;
        this.scene = scene; stalled = 0;
        loader.SetHost(host); events.SetHost(host); presentation.SetHost(host); novella.SetHost(host);
        minigame.SetHost(host); quest.SetHost(host); mita.SetHost(host); additional.SetHost(host);
        loader.SceneLoaded(scene);
        events.Scan(scene); presentation.Scan(scene); novella.Scan(scene); minigame.Scan(scene);
        quest.Scan(scene); mita.Scan(scene); additional.Scan(scene);
    }

    public void SetInputBlocked(bool blocked) { if (!disposed) novella.SetInputBlocked(blocked); }

    public void Tick(Transform? localPlayer)
    {
        if (disposed) return;
        while (work.TryDequeue(out var action)) action();
        var now = Time.unscaledTime;
        Load(now);
        ready = pending is null && !loader.Loading && loader.IsSceneReady(scene, out _);
        var peers = Peers(localPlayer, now);
        mita.Tick(localId, localPlayer, peers, now);
        additional.Tick(localId, localPlayer, peers, now);
        events.TickPlayerTriggers(localPlayer, peers, localId, now);
        presentation.Tick(); novella.Tick(); minigame.Tick(); quest.Tick();
        if (host)
        {
            if (fatalAt > 0 && now >= fatalAt) { fatalAt = 0; Restart(); }
            return;
        }
        if (ready) Replay(now);
        Acknowledge();
        Send(now);
    }

    /// <summary>
    /// Peers are the snapshot's players plus the local player at its live position. The server
    /// sends a snapshot only when something changed and drops silent connections, so while this
    /// client is connected every player it lists as connected counts as seen now.
    /// </summary>
    List<MitaPeerPosition> Peers(Transform? localPlayer, float now)
    {
        var peers = new List<MitaPeerPosition>();
        if (localPlayer != null && localPlayer) { var at = localPlayer.position; peers.Add(new(localId, scene, at.x, at.y, at.z, now)); }
        if (client is not { IsConnected: true } c) return peers;
        foreach (var player in c.LatestSnapshot.Players)
            if (player.PlayerId != localId && player.Pose is { } v)
                peers.Add(new(player.PlayerId, v.Scene, v.X, v.Y, v.Z, player.Connected ? now : float.NegativeInfinity, player.Connected,
                    v.ViewYaw, v.Pitch, v.FieldOfView, v.ViewAspect, v.HasView, v.EyeX, v.EyeY, v.EyeZ));
        return peers;
    }

    void Load(float now)
    {
        if (pending is not { } point) return;
        if (!loadIssued)
        {
            // Load refuses until the menu or story scene and its transition are ready; retried each second.
            if (now < nextLoad) return;
            nextLoad = now + 1;
            if (loader.Load(point)) { loadIssued = true; loadError = ""; }
            else if (loader.LastError != loadError) Diagnostic?.Invoke("Shared checkpoint load: " + (loadError = loader.LastError));
            return;
        }
        if (loader.Loading || scene != point.Scene || !loader.IsSceneReady(scene, out _)) return;
        baseline = point; pending = null;
        if (host) { RestoringWorld?.Invoke(restore); WorldDirty?.Invoke(); }
    }

    /// <summary>
    /// Replays contiguous events in the current epoch. An event the game can't take yet is retried
    /// each frame and skipped after 10 seconds in a ready scene, so one lost object can't hold back
    /// the rest of the story.
    /// </summary>
    void Replay(float now)
    {
        while (!loader.Loading && inbox.TryPeek(applied, out var value) && value!.Sequence == applied + 1)
        {
            string error = "";
            bool done;
            try
            {
                // The guest's own replayed click may take it where the host's transition leads before that arrives:
                // a chapter event then still brings the host's checkpoint and seed, and a load has nothing left to do.
                var arrived = value.Scene != scene && Destination(value) == scene;
                done = arrived && value.Payload.StartsWith("load|", StringComparison.Ordinal)
                    || (value.Scene == scene || arrived || value.Payload.StartsWith("ask|", StringComparison.Ordinal)) && Route(value);
            }
            catch (Exception failure) { done = false; error = failure.Message; }
            if (!done && error.Length == 0)
            {
                if (stalled != value.Sequence) { stalled = value.Sequence; stalledSince = now; }
                if (now - stalledSince < 10) return;
                error = presentation.ReplayError.Length > 0 ? presentation.ReplayError : "not replayable within 10 s";
            }
            if (error.Length > 0) Diagnostic?.Invoke($"Skipped story event {value.Sequence} ({value.Kind} {value.ObjectId}): {error}");
            inbox.Commit(value.Sequence); applied = value.Sequence;
        }
    }

    // Where a transition event leads: the chapter it names, or the scene its native load brings in.
    static string? Destination(GameEvent value) => value.Payload.Split('|', 3) switch
    {
        ["chapter", ..] => value.ObjectId,
        ["load", _, var intent] => JsonSerializer.Deserialize<NativeSceneLoadIntent>(intent)?.Scene,
        _ => null
    };

    bool Route(GameEvent value)
    {
        var parts = value.Payload.Split('|', 3);
        string method = parts.Length > 1 ? parts[1] : "", data = parts.Length > 2 ? parts[2] : "", id = value.ObjectId;
        switch (parts[0])
        {
            case "ask": return true;
            case "native": return events.TryReplay(id);
            case "story": return presentation.PlayEvent(id, method);
            case "novella": return novella.PlayEvent(id, method, data);
            case "minigame": return minigame.PlayEvent(id, method, data);
            case "quest": return quest.PlayEvent(id, method, data);
            case "mita":
                // Every guest keeps the encounter lease; only the victim, or everyone for an NPC
                // visual (no victim), replays it.
                mita.ObserveEncounter(data, id, method);
                return data.Length > 0 && data != localId || mita.TryReplayEvent(id, method);
            case "encounter": return data != localId || additional.TryReplayEvent(id, method);
            case "chapter":
                var point = new NativeStoryCheckpoint { Scene = id, Checkpoint = int.Parse(method), Seed = int.Parse(data), Files = saves?.Capture() ?? new() };
                if (!loader.Load(point)) return false;
                baseline = point; return true;
            case "load": return loader.TryReplayLoad(JsonSerializer.Deserialize<NativeSceneLoadIntent>(data)!);
            case "file": saves?.ApplyFile(id, method == "1" ? data : null); return true;
            default: throw new InvalidDataException("Unknown story event source.");
        }
    }

    void Acknowledge()
    {
        if (client is not { } c || applied <= acked || Interlocked.CompareExchange(ref acking, 1, 0) != 0) return;
        acked = applied;
        _ = Ack(c, applied, epoch);
    }
    async Task Ack(CoopClient c, long sequence, string expectedEpoch)
    {
        try { await c.AckGameEventsAsync(sequence, expectedEpoch).ConfigureAwait(false); }
        catch (Exception error) { Report("Story acknowledgement failed: " + error.Message); }
        finally { Interlocked.Exchange(ref acking, 0); }
    }

    void Ask(string kind, string id, string source)
    {
        if (disposed || host) return;
        if (!outbox.TryEnqueue(kind, id, "ask|" + source, scene, out var error)) Diagnostic?.Invoke(error);
    }
    // The whole item travels as the request's object id, so its RequestId reaches the host.
    void Send(float now)
    {
        if (client is not { } c || outbox.PeekDue(now) is not { } item) return;
        outbox.MarkSent(item.RequestId, now);
        _ = Request(c, item);
    }
    async Task Request(CoopClient c, StoryOutgoing item)
    {
        try { await c.RequestInteractionAsync(JsonSerializer.Serialize(item), "story").ConfigureAwait(false); }
        catch (Exception error) { work.Enqueue(() => outbox.RecordRejection(error.Message, Time.unscaledTime)); }
    }

    /// <summary>
    /// Host: runs a guest's outbox item through its adapter and publishes the item under its
    /// RequestId, also when the adapter refuses it: adapters re-request on their own (the Mita lease,
    /// the player's next click), and a refused item left in the guest's ordered outbox would hold
    /// back every later one. A resent item is only acknowledged again.
    /// </summary>
    public bool TryInteraction(InteractionRequest request, PlayerPose pose)
    {
        if (disposed || !host || client is null) return false;
        StoryOutgoing? item;
        try
        {
            item = JsonSerializer.Deserialize<StoryOutgoing>(request.ObjectId);
            if (item?.Payload?.StartsWith("ask|", StringComparison.Ordinal) != true) return false;
            GameEventProtocol.Validate(new(item.RequestId, item.Kind, item.Id, item.Payload, item.Scene, Guid.Empty.ToString("N")));
        }
        catch (Exception error) when (error is JsonException or ProtocolException) { return false; }
        var accepted = false;
        if (handled.Add(item.RequestId))
        {
            handledOrder.Enqueue(item.RequestId);
            if (handledOrder.Count > 1024) handled.Remove(handledOrder.Dequeue());
            accepted = item.Scene == scene && pose.Scene == scene && item.Payload switch
            {
                "ask|native" => events.TryInteraction(item.Id, new Vector3(pose.X, pose.Y, pose.Z)),
                "ask|novella" => novella.TryRequest(item.Id),
                "ask|minigame" => minigame.TryRequest(item.Id),
                "ask|quest" => quest.TryRequest(item.Id),
                "ask|mita" => mita.TryLifecycleRequest(request.PlayerId, item.Id),
                _ => false
            };
        }
        Publish(item.Kind, item.Id, item.Payload, item.Scene, item.RequestId);
        return accepted;
    }

    // Publishes run one after another, so events reach the server in the order the game raised them.
    void Chain(Func<Task> next) => publishing = Run(publishing, next);
    async Task Run(Task before, Func<Task> next)
    {
        await before.ConfigureAwait(false);
        try { await next().ConfigureAwait(false); }
        catch (Exception error) { Report("Story publish failed: " + error.Message); }
    }
    void Publish(string kind, string id, string payload, string? at = null, string? requestId = null)
    {
        if (disposed || !host || client is not { } c) return;
        // The active scene, not the last SceneLoaded one: a new scene's first events come before it.
        at ??= SceneManager.GetActiveScene().name;
        published++;
        Chain(() => c.PublishGameEventAsync(kind, id, payload, at, null, requestId));
    }

    public void Capture(Dictionary<string, string> values)
    {
        if (disposed) return;
        mita.Capture(values); additional.Capture(values); presentation.Capture(values);
        novella.Capture(values); minigame.Capture(values); quest.Capture(values);
    }
    public void Apply(IReadOnlyDictionary<string, string> values)
    {
        if (disposed) return;
        mita.Apply(values); additional.Apply(values); presentation.Apply(values);
        novella.Apply(values); minigame.Apply(values); quest.Apply(values);
    }

    public void RequestCheckpoint()
    {
        if (disposed || !host || client is not { } c) { Diagnostic?.Invoke("Only the connected host can save a shared checkpoint."); return; }
        try
        {
            var point = loader.Capture();
            var data = NativeCheckpointPolicy.Encode(point);
            var snapshot = c.LatestSnapshot;
            var values = snapshot.World.Scene == scene ? new Dictionary<string, string>(snapshot.World.Values) : new();
            Capture(values);
            var world = new WorldState(scene, scene, values);
            // Events after the checkpoint belong to its new epoch, so the chain waits for the
            // bootstrap that opens it. A world publish can raise the revision while the checkpoint
            // is on its way, and the server then refuses it as stale: it is sent again with the
            // revision as it is then.
            Chain(async () =>
            {
                var old = c.EventEpoch;
                for (var attempt = 0; attempt < 3 && c.EventEpoch == old; attempt++)
                {
                    await c.PublishCheckpointAsync(world, c.LatestSnapshot.Revision, data).ConfigureAwait(false);
                    for (var i = 0; i < 100 && c.EventEpoch == old; i++) await Task.Delay(20).ConfigureAwait(false);
                }
                if (c.EventEpoch == old) Report("Shared checkpoint was not accepted by the server.");
            });
            baseline = point;
        }
        catch (Exception error) { Diagnostic?.Invoke("Shared checkpoint failed: " + error.Message); }
    }

    void Restart()
    {
        try
        {
            var from = SceneManager.GetActiveScene().name;
            var point = loader.Capture();
            if (!loader.Load(point)) { Diagnostic?.Invoke("Shared restart: " + loader.LastError); return; }
            baseline = point;
            Publish("transition", point.Scene, $"chapter|{point.Checkpoint}|{point.Seed}", from);
        }
        catch (Exception error) { Diagnostic?.Invoke("Shared restart failed: " + error.Message); }
    }

    /// <summary>Keeps the session on a reconnect to the same session in the same role.</summary>
    public bool TryResume(CoopClient c)
    {
        if (disposed || c.IsHost != host || c.LatestSnapshot.SessionId != session) return false;
        Detach(); Attach(c, false);
        return true;
    }
    public void Suspend() => Detach();

    public void LeaveToMenu()
    {
        if (saves is not null) { deferred?.Dispose(); deferred = saves; saves = null; }
        if (SceneManager.GetActiveScene().name != MenuScene) SceneManager.LoadScene(MenuScene);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true; Detach();
        events.Dispose(); presentation.Dispose(); novella.Dispose(); minigame.Dispose();
        quest.Dispose(); mita.Dispose(); additional.Dispose();
        loader?.Dispose(); saves?.Dispose(); saves = null;
    }
}
