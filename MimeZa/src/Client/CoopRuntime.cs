/*
 * Runs a co-op session from the game's main thread. Each Update first drains work that background
 * tasks have queued. It then follows scene changes to rebind the local player and rebuild the door
 * and Mita replication. While connected, it sends the local pose at the configured tick rate, and
 * the host also publishes captured world state whenever its JSON changes. Hosting starts a local
 * server and then connects to it, while joining connects directly. Connection, reconnect and send
 * tasks run off the main thread and report back only through the queue, and a generation counter
 * makes results from superseded attempts drop themselves.
 */
namespace MimeZa.Client;

using System.Collections.Concurrent;
using System.Text.Json;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using UnityEngine.SceneManagement;
using MimeZa.GameIntegration;
using MimeZa.MultiplayerUI;
using MimeZa.Networking;
using MimeZa.PlayerSync;
using Input = UnityEngine.Input;
using KeyCode = UnityEngine.KeyCode;

/// <summary>
/// A Unity component that owns the local player, remote avatars, local server, story session and
/// replication, and ties their lifetime to the connection.
/// </summary>
public sealed class CoopRuntime : MonoBehaviour
{
    /// <summary>
    /// Set in Start, and cleared in OnDestroy only if it still refers to this instance.
    /// </summary>
    private static CoopRuntime? active;
    /// <summary>
    /// The only path by which background tasks and client events touch runtime state. Update runs
    /// at most 32 actions per frame, so a burst is spread over several frames.
    /// </summary>
    private readonly ConcurrentQueue<Action> mainThreadQueue = new();
    private readonly LocalPlayer player = new();
    private readonly AvatarManager avatars = new();
    private readonly LocalServer server = new();
    private readonly MenuInputGuard menuGuard = new();
    /// <summary>
    /// Endpoint and credentials of the latest Connect. Reconnects reuse it, and resume tokens are
    /// stored per its endpoint.
    /// </summary>
    private ConnectionTarget? connectedTarget;
    private readonly ResumeSession resumeSession = new();
    private SceneReplication? replication;
    private StoryCoopSession? story;
    private MultiplayerMenu? menu;
    private CoopClient? client;
    private CancellationTokenSource? connectionCancellation;
    private SessionSnapshot? lastSnapshot;
    public ClientSettings Settings { [HideFromIl2Cpp] get; [HideFromIl2Cpp] private set; } = new();
    public string Status { get; private set; } = "Disconnected";
    public string Scene => scene;
    public bool Connected => client?.IsConnected == true;
    public bool IsHost => Connected && client!.IsHost;
    public bool Busy { get; private set; }
    public int Avatars => avatars.Count;
    [HideFromIl2Cpp]
    public SessionSnapshot? Snapshot => client?.LatestSnapshot;
    public double Ping => client?.PingMilliseconds ?? 0;
    /// <summary>
    /// In the 2D visual-novel scene this reports fixed text instead of the player's status.
    /// </summary>
    public string PlayerStatus => scene == "Scene 18 - 2D" ? "Visual novel • shared controls" : player.Status;
    public string AvatarStatus => avatars.Status;
    // In a session both report: the story adapters, and the door and Mita mirrors of the enabled scenes.
    public string AdapterStatus => story is not null && replication is not null ? story.Status + "; " + replication.Status : story?.Status ?? replication?.Status ?? "Disconnected";
    public string MitaStatus => story?.MitaStatus ?? "Mita authority inactive";
    public string StoryEventStatus => story?.EventStatus ?? "Story events inactive";
    /// <summary>
    /// lastWorld holds the JSON of the last world state the host published. Resetting it to ""
    /// forces the next capture to publish even if nothing changed.
    /// </summary>
    private string scene = "", resumeToken = "", hostKey = "", password = "", lastWorld = "";
    /// <summary>
    /// Starts at int.MinValue and scene starts empty, so the first Update always treats the active
    /// scene as newly loaded.
    /// </summary>
    private int sceneHandle = int.MinValue;
    /// <summary>
    /// Deadlines in realtimeSinceStartup seconds. A nextProbe of 0 means no probe is scheduled.
    /// </summary>
    private float nextProbe, nextPose, nextWorld, nextStatus, nextBind;
    /// <summary>
    /// Flags holding 0 or 1, set and cleared with Interlocked, so that at most one pose send and
    /// one world publish are in flight at a time.
    /// </summary>
    private int sendingPose, sendingWorld;
    private string hostedSession = "";
    private bool show = true;
    /// <summary>
    /// generation is bumped by every host or connect attempt and by Disconnect. Queued callbacks
    /// compare the epoch they captured and do nothing if it has moved on. errors counts caught
    /// exceptions, and only the first five are logged.
    /// </summary>
    private int generation, errors;
    private bool quitting;
    /// <summary>
    /// The runInBackground value before the first EnableBackground. It stays null when there is
    /// nothing to restore, so repeated enables keep the original value.
    /// </summary>
    private bool? backgroundBefore;
    public CoopRuntime(IntPtr pointer) : base(pointer) { }

    public void Start()
    {
        active = this;
        Settings = ClientSettings.Load();
        menu = new(this);
        // Auto-connect means hosting a local server, not joining one.
        if (Settings.AutoConnect)
            HostLocal();
    }
    public void Update()
    {
        if (quitting) return;
        try
        {
            for (var count = 0; count < 32 && mainThreadQueue.TryDequeue(out var action); count++)
                action();
            if (Input.GetKeyDown(KeyCode.F8)) show = !show;
            menu?.UpdateInput(show);
            menuGuard.Update(show);
            var activeScene = SceneManager.GetActiveScene();
            var current = activeScene.name;
            // Runs every frame with the current scene name, before scene-change detection.
            StoryCoopSession.ReleaseDeferred(current);
            // Comparing the handle as well catches a reload of a scene with the same name.
            if (current != scene || activeScene.handle != sceneHandle)
            {
                // Input is released before rebinding. Clearing lastSnapshot makes the current
                // snapshot re-apply to the new scene. The inspection probe is set for 3 s and the
                // bind retry for 2 s after the load.
                player.ReleaseInput();
                scene = current; sceneHandle = activeScene.handle;
                avatars.Dispose(); player.Bind(); lastSnapshot = null; lastWorld = "";
                nextProbe = Time.realtimeSinceStartup + 3; nextBind = Time.realtimeSinceStartup + 2;
                RebuildAdapters(); story?.SceneLoaded(current);
            }
            // While no controller is bound, retries every 2 s. Clearing lastSnapshot makes the
            // next frame re-accept the snapshot against the new controller.
            if (!player.Controller && Time.realtimeSinceStartup > nextBind)
            {
                player.Bind(); nextBind = Time.realtimeSinceStartup + 2; lastSnapshot = null;
            }
            if (story is not null)
            {
                // Game input is blocked while the menu is shown or whenever the story asks for it.
                story.SetInputBlocked(show || story.BlocksInput);
                story.Tick(player.Controller?.transform);
            }
            // A stale epoch or revision message set by QueueError is replaced once the story
            // reports Ready, so the status does not keep showing a problem that has resolved.
            if (story?.Ready == true && (Status.StartsWith("Stale game event epoch", StringComparison.Ordinal) ||
                Status.StartsWith("Stale world revision", StringComparison.Ordinal)))
            {
                Status = IsHost ? "Hosting • shared story ready" : "Connected • shared story ready";
            }
            player.MenuInput(show || (story?.BlocksInput ?? false));
            // F9, or a scheduled deadline, writes one inspection. Resetting nextProbe to 0 keeps a
            // scheduled probe from repeating.
            if (Input.GetKeyDown(KeyCode.F9) || (nextProbe > 0 && Time.realtimeSinceStartup > nextProbe))
            {
                nextProbe = 0; RuntimeInspection.Write(scene);
            }
            if (Connected)
            {
                var local = client!; var snap = local.LatestSnapshot;
                // A new snapshot object means new data. Only guests apply world values, and only
                // when the snapshot's scene matches the local scene, since the host is the source
                // of those values.
                if (!ReferenceEquals(snap, lastSnapshot))
                {
                    lastSnapshot = snap;
                    avatars.Accept(snap, local.PlayerId, scene, player.Controller);
                    if (!local.IsHost && snap.World.Scene == scene)
                    {
                        replication?.Apply(snap.World.Values);
                        story?.Apply(snap.World.Values);
                    }
                }
                // The tick rate is clamped to 10–30 per second. For example, TickRate 60 gives
                // 1/30 ≈ 0.033 s between poses, and TickRate 5 gives 0.1 s. CompareExchange claims
                // the flag, and SendPose clears it.
                if (Time.realtimeSinceStartup > nextPose && Interlocked.CompareExchange(ref sendingPose, 1, 0) == 0)
                {
                    nextPose = Time.realtimeSinceStartup + 1f / Math.Clamp(Settings.TickRate, 10, 30);
                    _ = SendPose(local, player.Capture(scene));
                }
                // The host publishes only when the story is Ready, the build path contains
                // "/Game/", at least 0.2 s have passed, and no publish is in flight.
                if (local.IsHost && story?.Ready == true &&
                    SceneUtility.GetScenePathByBuildIndex(activeScene.buildIndex).Contains("/Game/", StringComparison.Ordinal) &&
                    Time.realtimeSinceStartup > nextWorld && Volatile.Read(ref sendingWorld) == 0)
                {
                    nextWorld = Time.realtimeSinceStartup + .2f;
                    // Door values are captured first, and the story then adds its own entries to
                    // the same dictionary.
                    var doors = replication?.Capture() ?? new Dictionary<string, string>();
                    story?.Capture(doors);
                    var world = new WorldState(scene, scene, doors);
                    var json = JsonSerializer.Serialize(world);
                    // Identical JSON is skipped. The flag is set before the send starts, and the
                    // revision passed is the one from the snapshot seen this frame.
                    if (json != lastWorld)
                    {
                        lastWorld = json;
                        Interlocked.Exchange(ref sendingWorld, 1);
                        _ = Publish(local, world, snap.Revision);
                    }
                }
            }
            // Unscaled delta time keeps avatars advancing even when the game's time scale changes.
            avatars.Tick(Time.unscaledDeltaTime);
            // The status file is rewritten every 3 s.
            if (Time.realtimeSinceStartup > nextStatus) { nextStatus = Time.realtimeSinceStartup + 3; WriteStatus(); }
        }
        catch (Exception error)
        {
            // Any exception skips the rest of the frame, shows its message as the status, and
            // cancels a scheduled probe.
            errors++;
            Status = error.Message;
            if (errors <= 5) Plugin.Logger.LogError(error.ToString());
            nextProbe = 0;
        }
    }
    /// <summary>
    /// Runs its continuation off the main thread, so a failure is only queued as a status. The
    /// finally block frees the pose flag whether the send succeeds or fails.
    /// </summary>
    [HideFromIl2Cpp]
    private async Task SendPose(CoopClient c, PlayerPose pose)
    {
        try { await c.SendPoseAsync(pose).ConfigureAwait(false); }
        catch (Exception error) { QueueError(error.Message); }
        finally { Interlocked.Exchange(ref sendingPose, 0); }
    }
    /// <summary>
    /// On failure, lastWorld is cleared through the queue so the same state is sent again on the
    /// next capture. The finally block frees the publish flag.
    /// </summary>
    [HideFromIl2Cpp]
    private async Task Publish(CoopClient c, WorldState world, long revision)
    {
        try { await c.PublishWorldAsync(world, revision).ConfigureAwait(false); }
        catch (Exception error) { QueueError(error.Message); mainThreadQueue.Enqueue(() => lastWorld = ""); }
        finally { Interlocked.Exchange(ref sendingWorld, 0); }
    }
    /// <summary>
    /// Capped at 64 queued actions, so a flood of errors drops messages instead of growing the
    /// queue.
    /// </summary>
    private void QueueError(string message)
    {
        if (mainThreadQueue.Count < 64) mainThreadQueue.Enqueue(() => Status = message);
    }
    /// <summary>
    /// Always disposes the old replication. A new one is built only while connected, from the
    /// enabled door and Mita scenes in the settings, scanned for the current scene, and given
    /// authority only on the host.
    /// </summary>
    private void RebuildAdapters()
    {
        replication?.Dispose(); replication = null;
        if (!Connected) return;
        replication = new(Settings.EnabledDoorScenes, Settings.EnabledMitaScenes); replication.Scan(scene); replication.SetAuthority(IsHost);
    }
    /// <summary>
    /// Starts the server on the thread pool, then on the main thread points the settings at
    /// loopback with the server's port and certificate pin, and connects using the server's
    /// password and host key. A changed session id clears saved resume tokens, so a token from an
    /// earlier server session is not reused.
    /// </summary>
    public void HostLocal()
    {
        if (Busy || Connected) return;
        EnableBackground();
        Busy = true; Status = "Starting private server…"; Settings.Save();
        var epoch = ++generation;
        connectionCancellation?.Cancel(); connectionCancellation = new(); var token = connectionCancellation.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                var status = await server.StartAsync(Settings, menu?.Password ?? "", token).ConfigureAwait(false);
                mainThreadQueue.Enqueue(() =>
                {
                    if (epoch != generation) return;
                    Settings.Address = "127.0.0.1"; Settings.Port = status.Port; Settings.CertificatePin = status.CertificatePin;
                    password = status.Password; hostKey = status.HostKey;
                    if (hostedSession != status.SessionId) resumeSession.Clear();
                    hostedSession = status.SessionId;
                    Busy = false; menu?.SetPassword(password); Connect(password, hostKey);
                });
            }
            catch (Exception error) { mainThreadQueue.Enqueue(() => { if (epoch == generation) { Busy = false; Status = "Host failed: " + error.Message; RestoreBackground(); } }); }
        });
    }
    /// <summary>
    /// A blank key connects as a guest with a null key, while hostKey keeps whatever text was
    /// given.
    /// </summary>
    public void Join(string pass, string authorityKey = "") { hostKey = authorityKey; Connect(pass, string.IsNullOrWhiteSpace(authorityKey) ? null : authorityKey); }
    /// <summary>
    /// Settings are copied into locals before the task starts, so later edits do not affect this
    /// attempt. The endpoint is marked as host when a key is present, and its saved resume token is
    /// looked up.
    /// </summary>
    private void Connect(string pass, string? key)
    {
        if (Busy || Connected) return;
        EnableBackground();
        Busy = true; password = pass; Status = "Connecting securely…"; Settings.Save();
        var epoch = ++generation; connectionCancellation?.Cancel(); connectionCancellation = new();
        var token = connectionCancellation.Token;
        var address = Settings.Address; var port = Settings.Port; var pin = Settings.CertificatePin; var name = Settings.PlayerName;
        connectedTarget = new(new(address, port, pin, !string.IsNullOrEmpty(key)), name, pass, key);
        resumeToken = resumeSession.For(connectedTarget.Endpoint);
        var resumeAttempt = resumeToken;
        _ = Task.Run(async () =>
        {
            try
            {
                var connected = await CoopClient.ConnectAsync(address, port, pin, pass, name, key, resumeAttempt, token).ConfigureAwait(false);
                mainThreadQueue.Enqueue(() => Accept(connected, epoch));
            }
            catch (ProtocolException error) when (!string.IsNullOrEmpty(resumeAttempt) && error.Message.Contains("Resume token expired", StringComparison.Ordinal))
            {
                try
                {
                    var connected = await CoopClient.ConnectAsync(address, port, pin, pass, name, key, null, token).ConfigureAwait(false);
                    mainThreadQueue.Enqueue(() => Accept(connected, epoch));
                }
                catch (Exception retry) { mainThreadQueue.Enqueue(() => { if (epoch == generation) { Busy = false; Status = "Connection failed: " + retry.Message; RestoreBackground(); } }); }
            }
            catch (Exception error) { mainThreadQueue.Enqueue(() => { if (epoch == generation) { Busy = false; Status = "Connection failed: " + error.Message; RestoreBackground(); } }); }
        });
    }
    /// <summary>
    /// A client from a stale attempt, or one arriving while quitting, is disposed. An existing
    /// story session is kept if it can resume on the new client; otherwise it is replaced and its
    /// handlers are wired to this runtime.
    /// </summary>
    [HideFromIl2Cpp]
    private void Accept(CoopClient c, int epoch)
    {
        if (epoch != generation || quitting) { _ = c.DisposeAsync(); return; }
        client = c; resumeToken = c.ResumeToken; Busy = false; Status = c.IsHost ? "Hosting • TLS connected" : "Connected • TLS verified";
        lastSnapshot = null; lastWorld = ""; RebuildAdapters();
        if (story?.TryResume(c) != true)
        {
            story?.Dispose(); story = new(c);
            story.Diagnostic += message => Plugin.Logger.LogWarning(message);
            story.GuestControlsRestoring += player.ReleaseInput;
            story.WorldDirty += () => lastWorld = "";
            story.RestoringWorld += values =>
            {
                if (replication is null) return;
                // A host-side world restore drops authority so that Apply takes the values, then
                // sets authority back to true even if Apply throws.
                replication.SetAuthority(false);
                try { replication.Apply(values); }
                finally { replication.SetAuthority(true); }
            };
        }
        // Saves the client's resume token for this endpoint, so a later connection to it can
        // resume the session.
        if (connectedTarget is not null) resumeSession.Remember(connectedTarget.Endpoint, resumeToken);
        c.ErrorReceived += message =>
        {
            QueueError(message);
            mainThreadQueue.Enqueue(() => lastWorld = "");
        };
        // The Disconnected and InteractionRequested handlers run off the main thread, so they only
        // enqueue work. Interactions have the same 64-item cap as QueueError; the loss, raised once
        // per client, always gets through.
        c.Disconnected += reason => mainThreadQueue.Enqueue(() => ConnectionLost(c, epoch, reason));
        c.InteractionRequested += request => { if (mainThreadQueue.Count < 64) mainThreadQueue.Enqueue(() => HandleInteraction(c, request)); };
        Plugin.Logger.LogInfo($"TLS connected as {(c.IsHost ? "host" : "guest")}; session {c.LatestSnapshot.SessionId}.");
        // Checked after the handlers are attached, so a connection that closed during the join is
        // still torn down.
        if (!c.IsConnected) ConnectionLost(c, epoch, "Connection closed during join.");
    }
    /// <summary>
    /// Ignored for a stale epoch or a client other than the current one. The story is suspended
    /// rather than disposed, so a reconnect can resume it through TryResume in Accept.
    /// </summary>
    [HideFromIl2Cpp]
    private void ConnectionLost(CoopClient c, int epoch, string reason)
    {
        if (epoch != generation || !ReferenceEquals(client, c)) return;
        Plugin.Logger.LogWarning("Session connection closed: " + reason);
        client = null;
        story?.Suspend();
        replication?.Dispose(); replication = null;
        avatars.Dispose(); _ = c.DisposeAsync();
        Status = "Disconnected: " + reason;
        if (!Settings.AutoReconnect || quitting || connectedTarget is null)
        {
            story?.LeaveToMenu(); story?.Dispose(); story = null;
            RestoreBackground();
            return;
        }
        Busy = true; Status = "Reconnecting…";
        // Reuses the current cancellation token, so Disconnect stops the retries. The epoch is
        // unchanged, so a successful Accept still matches the generation.
        var token = connectionCancellation!.Token;
        var target = connectedTarget;
        var resumeAttempt = resumeToken;
        _ = Task.Run(async () =>
        {
            for (var attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    // Backoff before each of the five attempts is 1, 2, 4, 8 and 8 s, since 16 s
                    // is capped at 8 s.
                    await Task.Delay(Math.Min(1000 * (1 << attempt), 8000), token).ConfigureAwait(false);
                    CoopClient connected;
                    try
                    {
                        connected = await CoopClient.ConnectAsync(target.Endpoint.Address, target.Endpoint.Port, target.Endpoint.Pin,
                            target.Password, target.Name, target.HostKey, resumeAttempt, token).ConfigureAwait(false);
                    }
                    catch (ProtocolException error) when (!string.IsNullOrEmpty(resumeAttempt) && error.Message.Contains("Resume token expired", StringComparison.Ordinal))
                    {
                        // Clearing the token means later attempts also connect without one.
                        resumeAttempt = "";
                        connected = await CoopClient.ConnectAsync(target.Endpoint.Address, target.Endpoint.Port, target.Endpoint.Pin,
                            target.Password, target.Name, target.HostKey, null, token).ConfigureAwait(false);
                    }
                    mainThreadQueue.Enqueue(() => Accept(connected, epoch));
                    return;
                }
                catch (OperationCanceledException) { return; }
                catch (Exception error)
                {
                    // Only the fifth failure is reported. Until then Busy stays true and the
                    // status reads "Reconnecting…".
                    if (attempt == 4) mainThreadQueue.Enqueue(() =>
                    {
                        if (epoch == generation) { Busy = false; Status = "Reconnect failed: " + error.Message; story?.LeaveToMenu(); story?.Dispose(); story = null; RestoreBackground(); }
                    });
                }
            }
        });
    }
    /// <summary>
    /// Host only. The requester must be connected and in the host's scene. Story interactions are
    /// tried first and then doors, using the actor's reported position. A handled interaction
    /// forces a publish.
    /// </summary>
    [HideFromIl2Cpp]
    private void HandleInteraction(CoopClient c, InteractionRequest request)
    {
        if (!ReferenceEquals(client, c) || !IsHost) return;
        var actor = c.LatestSnapshot.Players.FirstOrDefault(p => p.PlayerId == request.PlayerId && p.Connected && p.Pose.Scene == scene);
        if (actor is not null && request.Action == "story" &&
            story?.TryInteraction(request, actor.Pose) == true)
        {
            lastWorld = ""; return;
        }
        if (actor is not null && replication?.TryInteraction(request.PlayerId, request.ObjectId, request.Action, new(actor.Pose.X, actor.Pose.Y, actor.Pose.Z)) == true)
            lastWorld = "";
    }
    /// <summary>
    /// Looks for a door within 3 m. The host applies the action directly, while a guest sends a
    /// request that the host then runs through HandleInteraction.
    /// </summary>
    public void NearestDoor(string action)
    {
        if (!Connected || !player.Controller) return;
        var id = replication?.GetNearestDoor(player.Controller!.transform.position, 3);
        if (id is null) { Status = "No supported simple door within 3 metres"; return; }
        if (IsHost)
        {
            if (replication!.TryInteraction(client!.PlayerId, id, action, player.Controller.transform.position)) lastWorld = "";
        }
        else _ = SendInteraction(client!, id, action);
    }
    [HideFromIl2Cpp]
    private async Task SendInteraction(CoopClient c, string id, string action)
    {
        try { await c.RequestInteractionAsync(id, action).ConfigureAwait(false); }
        catch (Exception error) { QueueError(error.Message); }
    }
    public void CloseMenu() => show = false;
    /// <summary>
    /// Rebuilds replication so changes to the enabled scenes take effect, and forces a republish.
    /// </summary>
    public void ApplySettings() { Settings.Save(); RebuildAdapters(); lastWorld = ""; }
    public void SaveSharedCheckpoint() => story?.RequestCheckpoint();
    public void Disconnect()
    {
        // Bumping the generation makes any in-flight host, connect or reconnect result discard
        // itself. While quitting, the story is disposed without leaving to the menu.
        generation++; connectionCancellation?.Cancel(); Busy = false;
        var old = client; client = null; old?.DisposeAsync();
        if (!quitting) story?.LeaveToMenu();
        story?.Dispose(); story = null;
        replication?.Dispose(); replication = null; avatars.Dispose(); lastSnapshot = null;
        Status = "Disconnected";
        RestoreBackground();
    }
    /// <summary>
    /// Forces the game to keep running unfocused during a session, so networking continues while
    /// the window is in the background.
    /// </summary>
    private void EnableBackground()
    {
        backgroundBefore ??= Application.runInBackground;
        Application.runInBackground = true;
    }
    private void RestoreBackground()
    {
        if (backgroundBefore is { } value)
        {
            Application.runInBackground = value;
            backgroundBefore = null;
        }
    }
    /// <summary>
    /// Drawing failures share the errors counter with Update, so together they log at most five.
    /// </summary>
    public void OnGUI() { try { menu?.Draw(show, avatars.Avatars); } catch (Exception e) { if (errors++ < 5) Plugin.Logger.LogError(e.ToString()); } }

    /// <summary>
    /// Writes to a .tmp file first and then moves it over the target with overwrite, so a reader
    /// never sees a half-written status.
    /// </summary>
    private void WriteStatus()
    {
        Directory.CreateDirectory(ClientSettings.Folder);
        var data = new
        {
            UpdatedUtc = DateTime.UtcNow, Scene = scene, Connected, IsHost, Busy, Status, LocalPlayer = player.Controller != null,
            Avatars, PlayerStatus, AvatarStatus, AdapterStatus, MitaStatus, StoryEventStatus, story?.AppliedSequence,
            story?.PendingEvents, story?.MitaTargets, story?.RemoteWatchers, PatchFailures = PlayerInputGuard.PatchFailures, Errors = errors,
            Players = Snapshot?.Players.Select(p => new { p.Name, p.Connected, p.IsHost, p.Pose }).ToArray()
        };
        var file = Path.Combine(ClientSettings.Folder, "runtime-status.json");
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(file + ".tmp", file, true);
    }
    /// <summary>
    /// Sets quitting before Disconnect so the story does not leave to the menu and a client that
    /// arrives late is disposed.
    /// </summary>
    public void OnApplicationQuit() { quitting = true; Disconnect(); player.ReleaseInput(); menuGuard.Dispose(); server.Dispose(); }
    public void OnDestroy()
    {
        if (ReferenceEquals(active, this)) active = null;
        // Performs the same teardown as OnApplicationQuit unless it has already run.
        if (quitting) return; quitting = true; Disconnect(); player.ReleaseInput(); menuGuard.Dispose(); server.Dispose();
    }
}
