/*
 * Connects to a game server over TCP, accepts the server's TLS certificate only when its SHA-256
 * fingerprint matches a given pin, then sends a join request and reads a welcome and an event
 * bootstrap before the client object exists. After construction, a receive loop and a heartbeat
 * loop share the stream in the background. The receive loop replaces the snapshot, the bootstrap
 * record and the sequence counters, and raises events. Every outgoing frame passes through one
 * send semaphore, and a second semaphore orders acknowledgements against bootstrap replacement.
 * Stop runs once and cancels the shared lifetime token, and DisposeAsync waits for both loops
 * before disposing the TLS stream.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace MimeZa.Networking;

/// <summary>Authenticated TLS client with length-prefixed JSON frames.</summary>
public sealed class CoopClient : IAsyncDisposable
{
    private readonly TcpClient tcp;
    private readonly SslStream tls;
    private SessionSnapshot snapshot;
    /// <summary>
    /// Serializes writers, because FrameCodec writes the header and the body in separate calls and
    /// two concurrent sends could interleave their bytes on the stream.
    /// </summary>
    private readonly SemaphoreSlim sendGate = new(1, 1);
    /// <summary>
    /// Held both while an acknowledgement is checked and sent and while the receive loop swaps in a
    /// new bootstrap, so an acknowledgement never mixes the old epoch with the new counters.
    /// </summary>
    private readonly SemaphoreSlim ackGate = new(1, 1);
    /// <summary>
    /// Cancelled by Stop; this ends both loops and any Send still waiting on the gate or the
    /// stream.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private Task reader = Task.CompletedTask;
    private Task heartbeat = Task.CompletedTask;
    /// <summary>
    /// Starts at 1 because an instance is only built after a successful handshake; Stop sets it to
    /// 0 exactly once.
    /// </summary>
    private int connected = 1;
    private int disposed;
    private double ping;
    /// <summary>
    /// Immutable record that is replaced whole, never mutated, so readers of LatestBootstrap always
    /// see a consistent epoch, event list and hash.
    /// </summary>
    private GameEventBootstrap bootstrap;
    /// <summary>
    /// Highest contiguous game-event sequence received, which is the upper bound for
    /// acknowledgements.
    /// </summary>
    private long lastGameEventSequence;
    /// <summary>
    /// Highest sequence acknowledged as applied, which is the lower bound for acknowledgements. For
    /// example, checkpoint 10 and last 14 allow acks from 10 to 14.
    /// </summary>
    private long appliedGameEventSequence;
    public string PlayerId { get; }
    public string ResumeToken { get; }
    public bool IsHost { get; }
    public bool IsConnected => Volatile.Read(ref connected) != 0;
    public double PingMilliseconds => Volatile.Read(ref ping);
    public SessionSnapshot LatestSnapshot => Volatile.Read(ref snapshot);
    public GameEventBootstrap LatestBootstrap => Volatile.Read(ref bootstrap);
    public string EventEpoch => LatestBootstrap.Epoch;
    public long LastReceivedGameEventSequence => Interlocked.Read(ref lastGameEventSequence);
    public event Action<SessionSnapshot>? SnapshotReceived;
    public event Action<InteractionRequest>? InteractionRequested;
    public event Action<string>? Disconnected;
    public event Action<string>? ErrorReceived;
    public event Action<GameEvent>? GameEventReceived;
    public event Action<GameEventBootstrap>? BootstrapReceived;

    private CoopClient(TcpClient tcp, SslStream tls, Welcome welcome)
    {
        this.tcp = tcp; this.tls = tls;
        PlayerId = welcome.PlayerId; ResumeToken = welcome.ResumeToken; IsHost = welcome.IsHost;
        snapshot = welcome.Snapshot;
        // Repeats the null check from ConnectAsync; the counters below start from the bootstrap
        // read during the handshake.
        bootstrap = welcome.Bootstrap ?? throw new ProtocolException("Server does not support authoritative event bootstrap.");
        lastGameEventSequence = bootstrap.LastSequence;
        appliedGameEventSequence = bootstrap.CheckpointSequence;
    }

    public static async Task<CoopClient> ConnectAsync(string host, int port, string certificatePin,
        string password, string name, string? hostKey = null, string? resumeToken = null,
        CancellationToken ct = default)
    {
        // Normalizes a colon-separated fingerprint, so "ab:cd:…" becomes "ABCD…". Uppercase is
        // needed because Convert.ToHexString produces uppercase hex, and SHA-256 gives exactly 64
        // hex digits.
        string pin = certificatePin.Replace(":", "").Trim().ToUpperInvariant();
        if (pin.Length != 64 || pin.Any(static c => !Uri.IsHexDigit(c))) throw new ArgumentException("A SHA-256 certificate fingerprint is required.", nameof(certificatePin));
        if (string.IsNullOrWhiteSpace(name) || name.Length > 32 || password.Length > 128) throw new ArgumentException("Name or password exceeds limits.");
        // One 10-second deadline covers the connect, the TLS handshake, the join and the whole
        // bootstrap read; the caller's token can also cancel it.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromSeconds(10));
        var tcp = new TcpClient { NoDelay = true };
        SslStream? tls = null;
        try
        {
        await tcp.ConnectAsync(host, port, deadline.Token).ConfigureAwait(false);
        // The callback ignores chain and name errors and accepts a certificate only when the hex
        // SHA-256 of its raw bytes equals the pin. FixedTimeEquals returns false on a length
        // mismatch.
        tls = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false, (_, cert, _, _) =>
            cert is not null && CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(pin), Encoding.ASCII.GetBytes(Convert.ToHexString(SHA256.HashData(cert.GetRawCertData())))));
        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        { TargetHost = host, EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,
          CertificateRevocationCheckMode = X509RevocationMode.NoCheck }, deadline.Token).ConfigureAwait(false);
        // The join carries the protocol version, so the server can refuse an incompatible client
        // before sending a welcome.
        await FrameCodec.WriteAsync(tls, "join", new JoinRequest(password, name.Trim(), hostKey, resumeToken, GameEventProtocol.Version), deadline.Token).ConfigureAwait(false);
        var response = await FrameCodec.ReadAsync(tls, deadline.Token).ConfigureAwait(false);
        // An "error" reply surfaces its server message in the exception; any other unexpected type
        // gives a generic message.
        if (response.Type != "welcome") throw new ProtocolException(response.Type == "error" ? FrameCodec.Body<WireError>(response).Message : "Expected welcome.");
        var welcome = FrameCodec.Body<Welcome>(response);
        if (welcome.Bootstrap is null) throw new ProtocolException("Server does not support authoritative event bootstrap.");
        // Bootstrap chunk frames follow the welcome directly on the same stream, so they must be
        // read before the receive loop starts.
        var checkpoint = await ReadBootstrap(tls, welcome.Bootstrap, deadline.Token).ConfigureAwait(false);
        var client = new CoopClient(tcp, tls, welcome with { Bootstrap = checkpoint });
        // The loops start only after the constructor has set every field, so they never see a
        // half-built client.
        client.reader = client.ReceiveLoop();
        client.heartbeat = client.HeartbeatLoop();
        return client;
        }
        catch { tls?.Dispose(); tcp.Dispose(); throw; }
    }

    public Task SendPoseAsync(PlayerPose pose, CancellationToken ct = default) => Send("pose", pose, ct);
    public Task PublishWorldAsync(WorldState state, long expectedRevision, CancellationToken ct = default) =>
        Send("world", new WorldPublish(expectedRevision, state), ct);
    /// <summary>
    /// Each request gets a fresh GUID in "N" format (32 hex digits, no hyphens).
    /// </summary>
    public Task RequestInteractionAsync(string objectId, string action, CancellationToken ct = default) =>
        Send("interaction", new InteractionRequest(PlayerId, objectId, action, Guid.NewGuid().ToString("N")), ct);

    /// <summary>Sends a validated host-authored game event.</summary>
    public Task PublishGameEventAsync(string kind, string objectId, string payload, string scene,
        string? epoch = null, string? requestId = null, CancellationToken ct = default)
    {
        if (!IsHost) throw new InvalidOperationException("Only the authenticated host may publish game events.");
        // When no epoch is given, the current one is used, so the event belongs to the bootstrap
        // the client holds now.
        var value = new GameEventPublish(requestId ?? Guid.NewGuid().ToString("N"), kind, objectId, payload, scene,
            epoch ?? EventEpoch);
        // Validates locally, so an event the server would reject throws here without being sent.
        GameEventProtocol.Validate(value);
        return Send("game-event", value, ct);
    }

    /// <summary>Acknowledges contiguous remote replay after the game has applied it.</summary>
    public Task AckGameEventsAsync(long appliedSequence, CancellationToken ct = default) =>
        AckGameEventsAsync(appliedSequence, EventEpoch, ct);

    public async Task AckGameEventsAsync(long appliedSequence, string expectedEpoch, CancellationToken ct = default)
    {
        await ackGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // An acknowledgement for an epoch that has since been replaced is dropped silently
            // instead of throwing.
            if (expectedEpoch != EventEpoch) return;
            // Re-acknowledging the current applied sequence is allowed. With applied 10 and
            // received 14, values 10 to 14 pass, and 9 or 15 throws.
            if (appliedSequence < Interlocked.Read(ref appliedGameEventSequence) || appliedSequence > LastReceivedGameEventSequence)
                throw new ArgumentOutOfRangeException(nameof(appliedSequence));
            await Send("game-event-ack", new GameEventAck(appliedSequence, expectedEpoch), ct).ConfigureAwait(false);
            // Updated only after the send succeeds, so a failed send leaves the lower bound
            // unchanged.
            if (expectedEpoch == EventEpoch) Interlocked.Exchange(ref appliedGameEventSequence, appliedSequence);
        }
        finally { ackGate.Release(); }
    }

    /// <summary>Publishes a world state together with a game checkpoint under a new event epoch.</summary>
    public Task PublishCheckpointAsync(WorldState state, long expectedRevision, string gameCheckpoint,
        string? epoch = null, CancellationToken ct = default)
    {
        if (!IsHost) throw new InvalidOperationException("Only the authenticated host may publish checkpoints.");
        // This method does not change the local epoch; it changes only when the server later sends
        // a "bootstrap" frame.
        epoch ??= Guid.NewGuid().ToString("N");
        // Size is measured on the JSON-serialized string, so escaped characters count at their
        // escaped length against the 24 KiB budget.
        if (string.IsNullOrWhiteSpace(gameCheckpoint) || JsonSerializer.SerializeToUtf8Bytes(gameCheckpoint).Length > GameEventProtocol.MaxCheckpointBytes ||
            !Guid.TryParse(epoch, out _) || epoch == EventEpoch)
            throw new ArgumentException("Checkpoint requires a new GUID epoch and an independently loadable game checkpoint within the 24 KiB serialized budget.");
        return Send("checkpoint", new CheckpointPublish(expectedRevision, state, gameCheckpoint, epoch), ct);
    }

    /// <summary>
    /// Reads frames until "bootstrap-end". At most one checkpoint frame is allowed, it may come
    /// between chunks, and chunk events are appended in arrival order.
    /// </summary>
    private static async Task<GameEventBootstrap> ReadBootstrap(Stream stream, GameEventBootstrap initial, CancellationToken ct)
    {
        // The checkpoint from the initial bootstrap is kept unless a checkpoint frame replaces it.
        var entries = new List<GameEvent>(); int bytes = 0; string? gameCheckpoint = initial.GameCheckpoint; bool checkpointRead = false;
        while (true)
        {
            var envelope = await FrameCodec.ReadAsync(stream, ct).ConfigureAwait(false);
            if (envelope.Type == "bootstrap-end") break;
            if (envelope.Type == "bootstrap-checkpoint")
            {
                if (checkpointRead) throw new ProtocolException("Duplicate game checkpoint chunk.");
                gameCheckpoint = FrameCodec.Body<GameCheckpointChunk>(envelope).Data;
                if (gameCheckpoint is null || JsonSerializer.SerializeToUtf8Bytes(gameCheckpoint).Length > GameEventProtocol.MaxCheckpointBytes) throw new ProtocolException("Game checkpoint exceeds budget.");
                checkpointRead = true; continue;
            }
            if (envelope.Type != "bootstrap-chunk") throw new ProtocolException("Expected ordered bootstrap chunks.");
            var chunk = FrameCodec.Body<GameEventChunk>(envelope);
            if (chunk.Events is null) throw new ProtocolException("Invalid bootstrap chunk.");
            // Bytes are summed per chunk, so each chunk's array brackets are counted; the limit
            // allows 2 KiB over the journal budget.
            entries.AddRange(chunk.Events); bytes += JsonSerializer.SerializeToUtf8Bytes(chunk.Events).Length;
            if (entries.Count > GameEventProtocol.MaxEntries || bytes > GameEventProtocol.MaxJournalBytes + 2 * 1024)
                throw new ProtocolException("Bootstrap budget exceeded.");
        }
        // Sequence contiguity, the high-water mark and the hash are checked once on the merged
        // result, not per chunk.
        var value = initial with { Events = entries, GameCheckpoint = gameCheckpoint };
        GameEventProtocol.ValidateBootstrap(value);
        return value;
    }

    private async Task Send<T>(string type, T body, CancellationToken ct)
    {
        // Each send gets 10 seconds, including the wait for the gate, and is also cut short when
        // the caller cancels or the connection stops.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token); deadline.CancelAfter(TimeSpan.FromSeconds(10));
        await sendGate.WaitAsync(deadline.Token).ConfigureAwait(false);
        // IsConnected is checked inside the gate, so no frame is written once Stop has run.
        try { if (!IsConnected) throw new IOException("Disconnected."); await FrameCodec.WriteAsync(tls, type, body, deadline.Token).ConfigureAwait(false); }
        finally { sendGate.Release(); }
    }

    /// <summary>
    /// Dispatches frames by type until cancelled. Any exception ends the loop and the finally block
    /// calls Stop; only the listed types set the reason, and others still stop the connection with
    /// the default reason and then fault this task.
    /// </summary>
    private async Task ReceiveLoop()
    {
        string reason = "Connection closed.";
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                // The heartbeat expects a pong about every 5 seconds, so 35 seconds without any
                // frame ends the connection.
                deadline.CancelAfter(TimeSpan.FromSeconds(35));
                var message = await FrameCodec.ReadAsync(tls, deadline.Token).ConfigureAwait(false);
                if (message.Type == "snapshot")
                {
                    var newSnapshot = FrameCodec.Body<SessionSnapshot>(message);
                    var previous = Interlocked.Exchange(ref snapshot, newSnapshot);
                    // When the world revision changes, the bootstrap takes the new world and its
                    // hash is recomputed, so it still matches what ValidateBootstrap would
                    // compute.
                    if (newSnapshot.Revision != previous.Revision)
                    {
                        var updated = LatestBootstrap with { World = newSnapshot.World };
                        Interlocked.Exchange(ref bootstrap, updated with { Sha256 = GameEventProtocol.Hash(updated) });
                    }
                    Raise(SnapshotReceived, newSnapshot);
                }
                else if (message.Type == "interaction") Raise(InteractionRequested, FrameCodec.Body<InteractionRequest>(message));
                else if (message.Type == "game-event")
                {
                    var value = FrameCodec.Body<GameEvent>(message);
                    GameEventProtocol.Validate(new GameEventPublish(value.RequestId, value.Kind, value.ObjectId, value.Payload,
                        value.Scene, value.Epoch));
                    if (value.Epoch != EventEpoch) throw new ProtocolException("Unexpected event epoch; checkpoint bootstrap required.");
                    // Duplicates are skipped. With last 14, sequence 14 is ignored, 15 is accepted
                    // and 16 throws a gap.
                    if (value.Sequence <= LastReceivedGameEventSequence) continue;
                    if (value.Sequence != LastReceivedGameEventSequence + 1) throw new ProtocolException("Game event sequence gap; reconnect required.");
                    Interlocked.Exchange(ref lastGameEventSequence, value.Sequence);
                    var current = LatestBootstrap;
                    // Builds a new list instead of adding to the current one, so bootstrap records
                    // already handed out never change.
                    var events = new List<GameEvent>(current.Events) { value };
                    var updated = current with { Events = events, LastSequence = value.Sequence };
                    Interlocked.Exchange(ref bootstrap, updated with { Sha256 = GameEventProtocol.Hash(updated) });
                    Raise(GameEventReceived, value);
                }
                else if (message.Type == "bootstrap")
                {
                    // The whole bootstrap read shares this frame's 35-second deadline.
                    var checkpoint = await ReadBootstrap(tls, FrameCodec.Body<GameEventBootstrap>(message), deadline.Token).ConfigureAwait(false);
                    // The bootstrap and both counters are replaced under the ack gate, so a
                    // concurrent AckGameEventsAsync sees either all old values or all new ones.
                    await ackGate.WaitAsync(deadline.Token).ConfigureAwait(false);
                    try
                    {
                        Interlocked.Exchange(ref bootstrap, checkpoint);
                        Interlocked.Exchange(ref lastGameEventSequence, checkpoint.LastSequence);
                        Interlocked.Exchange(ref appliedGameEventSequence, checkpoint.CheckpointSequence);
                    }
                    finally { ackGate.Release(); }
                    Raise(BootstrapReceived, checkpoint);
                }
                else if (message.Type == "error") Raise(ErrorReceived, FrameCodec.Body<WireError>(message).Message);
                else if (message.Type == "pong") Volatile.Write(ref ping, Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - FrameCodec.Body<PingMessage>(message).SentAt));
                else throw new ProtocolException("Unknown server message.");
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or
            System.Security.Authentication.AuthenticationException or JsonException)
        {
            // A timeout and a local shutdown both arrive as cancellation, so they share one
            // message.
            reason = ex is OperationCanceledException ? "Connection timed out or closed." : ex.Message;
        }
        finally { Stop(reason); }
    }

    /// <summary>
    /// Sends a ping every 5 seconds. A failed or cancelled send stops the connection; this loop
    /// never ends it on its own otherwise.
    /// </summary>
    private async Task HeartbeatLoop()
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                await Send("ping", new PingMessage(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), lifetime.Token).ConfigureAwait(false);
                await Task.Delay(5000, lifetime.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { Stop("Heartbeat connection closed."); }
    }

    private void Stop(string reason)
    {
        // Only the first caller proceeds, so Disconnected is raised at most once even when both
        // loops and DisposeAsync fail together.
        if (Interlocked.Exchange(ref connected, 0) == 0) return;
        // Disposing the socket makes a pending read on the stream end with an exception, which
        // lets the receive loop exit.
        lifetime.Cancel(); tcp.Dispose(); Raise(Disconnected, reason);
    }
    private static void Raise<T>(Action<T>? listeners, T value)
    {
        if (listeners is null) return;
        // Each handler is invoked separately, so one throwing handler does not prevent later ones
        // from running.
        foreach (Action<T> listener in listeners.GetInvocationList())
            try { listener(value); } catch { /* A faulty handler cannot fail the connection. */ }
    }

    public async ValueTask DisposeAsync()
    {
        // Stop runs first so both loops are cancelled before they are awaited; otherwise the
        // reader could block for up to 35 seconds.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return; Stop("Disconnected by player.");
        await Task.WhenAll(reader, heartbeat).ConfigureAwait(false);
        tls.Dispose(); lifetime.Dispose();
    }
}
