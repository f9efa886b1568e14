using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using MimeZa.Networking;
using MimeZa.SaveSystem;

namespace MimeZa.Server;

/// <summary>One session's state; every change happens under <c>gate</c>, and frames are queued there, so
/// each connection sees snapshots, events and bootstraps in the order the state changed.</summary>
internal sealed class Session(ServerConfig config, X509Certificate2 certificate, MultiplayerSaveStore store, SessionSnapshot? saved)
{
    // Leaves room in a snapshot frame for the players beside the world.
    private const int MaxWorldBytes = FrameCodec.MaxFrameBytes / 2;
    private readonly object gate = new();
    private readonly SemaphoreSlim saving = new(1, 1);
    private readonly Dictionary<string, Player> players = new();
    private readonly SslServerAuthenticationOptions tls = new()
    {
        ServerCertificateContext = SslStreamCertificateContext.Create(certificate, null, offline: true),
        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13, CertificateRevocationCheckMode = X509RevocationMode.NoCheck
    };
    private readonly TimeSpan timeout = TimeSpan.FromSeconds(config.TimeoutSeconds);
    public string Id { get; } = saved?.SessionId ?? Guid.NewGuid().ToString("N");
    private long revision = saved?.Revision ?? 0;
    private WorldState world = saved?.World ?? new("", "", new());
    private string epoch = saved?.EventState?.Epoch ?? Guid.NewGuid().ToString("N");
    private long checkpointSequence = saved?.EventState?.CheckpointSequence ?? 0;
    private string gameCheckpoint = saved?.EventState?.GameCheckpoint ?? "";
    private readonly List<GameEvent> events = saved?.EventState?.Events ?? new();
    private int journalBytes = saved?.EventState?.Events.Sum(e => Size(e) + 1) ?? 0;
    private bool changed;

    private long LastSequence => checkpointSequence + events.Count;

    public async Task RunAsync(TcpListener listener, CancellationToken stop)
    {
        try { await Task.WhenAll(Accept(listener, stop), Tick(stop)); }
        catch (OperationCanceledException) { }
    }

    /// <summary>Saves the session with its event bootstrap; saves run one at a time, each taking the state as it is then.</summary>
    public async Task SaveAsync()
    {
        await saving.WaitAsync();
        try
        {
            SessionSnapshot snapshot;
            lock (gate) snapshot = Snapshot() with { EventState = Bootstrap() };
            await store.SaveAsync(config.World, snapshot);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) { Console.Error.WriteLine("Save failed: " + e.Message); }
        finally { saving.Release(); }
    }

    private async Task Accept(TcpListener listener, CancellationToken stop)
    {
        while (true) _ = Serve(await listener.AcceptTcpClientAsync(stop), stop);
    }

    /// <summary>Sends the snapshot when it has changed, at most 20 times a second, and forgets players gone past the timeout.</summary>
    private async Task Tick(CancellationToken stop)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(50));
        while (await timer.WaitForNextTickAsync(stop))
            lock (gate)
            {
                foreach (var gone in players.Values.Where(p => p.Link is null && DateTime.UtcNow - p.Left > timeout).ToList())
                { players.Remove(gone.Id); changed = true; }
                if (!changed) continue;
                changed = false;
                var snapshot = Snapshot();
                foreach (var player in players.Values) player.Link?.Send("snapshot", snapshot);
            }
    }

    private async Task Serve(TcpClient tcp, CancellationToken stop)
    {
        var stream = new SslStream(tcp.GetStream());
        var link = new Connection(tcp, stream);
        Player? me = null;
        var writer = Task.CompletedTask;
        try
        {
            tcp.NoDelay = true;
            using (var handshake = CancellationTokenSource.CreateLinkedTokenSource(stop))
            {
                handshake.CancelAfter(timeout);
                await stream.AuthenticateAsServerAsync(tls, handshake.Token);
            }
            writer = link.WriteAll();
            while (true)
            {
                // A connection silent for the timeout is dropped; clients ping every few seconds.
                using var silent = CancellationTokenSource.CreateLinkedTokenSource(stop);
                silent.CancelAfter(timeout);
                var message = await FrameCodec.ReadAsync(stream, silent.Token);
                if (me is null)
                {
                    if (message.Type != "join" || (me = Join(link, FrameCodec.Body<JoinRequest>(message))) is null) break;
                }
                else if (Handle(me, link, message) is { } error) link.Send("error", new WireError(error));
            }
        }
        catch (Exception) { /* A broken or refused connection ends only itself. */ }
        finally
        {
            if (me is not null)
                lock (gate)
                    if (me.Link == link) { me.Link = null; me.Left = DateTime.UtcNow; changed = true; }
            // Lets queued frames (a refusal's error) go out before the socket closes.
            link.Complete();
            await Task.WhenAny(writer, Task.Delay(5000));
            stream.Dispose(); tcp.Dispose();
        }
    }

    private Player? Join(Connection link, JoinRequest join)
    {
        Player? Refuse(string text) { link.Send("error", new WireError(text)); return null; }
        lock (gate)
        {
            if (join.Version != GameEventProtocol.Version) return Refuse($"Protocol version {join.Version} is not supported; the server speaks {GameEventProtocol.Version}.");
            if (!Same(join.Password, config.Password)) return Refuse("Wrong session password.");
            var name = join.Name?.Trim() ?? "";
            if (name.Length is 0 or > 32) return Refuse("Invalid player name.");
            bool host = !string.IsNullOrEmpty(join.HostKey);
            if (host && (config.HostKey.Length == 0 || !Same(join.HostKey!, config.HostKey))) return Refuse("Wrong host key.");
            Player? me = null;
            if (!string.IsNullOrEmpty(join.ResumeToken) && (me = players.Values.FirstOrDefault(p => Same(p.Token, join.ResumeToken))) is null)
                return Refuse("Resume token expired; join again.");
            if (host && players.Values.Any(p => p.IsHost && p.Link is not null && p != me)) return Refuse("Another host is already connected.");
            if (me is null && players.Values.Count(p => p.Link is not null) >= config.MaxPlayers) return Refuse("Session is full.");
            if (me is null) players.Add((me = new Player(Guid.NewGuid().ToString("N"), Convert.ToHexString(RandomNumberGenerator.GetBytes(32)))).Id, me);
            me.Link?.Close();
            me.Link = link; me.Name = name; me.Acked = checkpointSequence;
            if (host) foreach (var player in players.Values) player.IsHost = player == me;
            else me.IsHost = false;
            var bootstrap = Bootstrap();
            link.Send("welcome", new Welcome(me.Id, me.Token, me.IsHost, Snapshot(), bootstrap with { Events = new(), GameCheckpoint = "" }));
            SendChunks(link, bootstrap);
            changed = true;
            return me;
        }
    }

    /// <summary>Applies one message of a joined player; returns the error text to send back, if any.</summary>
    private string? Handle(Player me, Connection link, WireMessage message)
    {
        lock (gate)
        {
            if (me.Link != link) return null;
            switch (message.Type)
            {
                case "ping": link.Send("pong", FrameCodec.Body<PingMessage>(message)); return null;
                case "pose":
                    var pose = FrameCodec.Body<PlayerPose>(message);
                    if (pose != me.Pose) { me.Pose = pose; changed = true; }
                    return null;
                case "interaction":
                    var request = FrameCodec.Body<InteractionRequest>(message);
                    // The host resolves its own interactions; a guest's goes to the host under the sender's id.
                    if (!me.IsHost) players.Values.FirstOrDefault(p => p.IsHost)?.Link?.Send("interaction", request with { PlayerId = me.Id });
                    return null;
                case "world":
                    var publish = FrameCodec.Body<WorldPublish>(message);
                    if (!me.IsHost) return "Only the host may publish the world.";
                    if (publish.ExpectedRevision != revision) return $"Stale world revision {publish.ExpectedRevision}; the current revision is {revision}.";
                    if (!Fits(publish.State)) return "World state exceeds the frame budget.";
                    world = publish.State; revision++; changed = true;
                    return null;
                case "game-event":
                    var value = FrameCodec.Body<GameEventPublish>(message);
                    if (!me.IsHost) return "Only the host may publish game events.";
                    try { GameEventProtocol.Validate(value); } catch (ProtocolException e) { return e.Message; }
                    if (value.Epoch != epoch) return $"Stale game event epoch {value.Epoch}; the current epoch is {epoch}.";
                    var numbered = new GameEvent(LastSequence + 1, value.RequestId, value.Kind, value.ObjectId, value.Payload, value.Scene, value.Epoch);
                    // Same measure as ValidateBootstrap: the serialized array of the whole journal.
                    int bytes = Size(numbered) + 1;
                    if (events.Count >= GameEventProtocol.MaxEntries || journalBytes + bytes + 1 > GameEventProtocol.MaxJournalBytes)
                        return "Game event journal is full; a checkpoint is required.";
                    events.Add(numbered); journalBytes += bytes;
                    foreach (var player in players.Values) player.Link?.Send("game-event", numbered);
                    return null;
                case "game-event-ack":
                    var ack = FrameCodec.Body<GameEventAck>(message);
                    if (ack.Epoch != epoch) return $"Stale game event epoch {ack.Epoch} in acknowledgement; the current epoch is {epoch}.";
                    if (ack.Sequence < me.Acked || ack.Sequence > LastSequence) return "Game event acknowledgement out of range.";
                    me.Acked = ack.Sequence;
                    return null;
                case "checkpoint":
                    var checkpoint = FrameCodec.Body<CheckpointPublish>(message);
                    if (!me.IsHost) return "Only the host may save a checkpoint.";
                    if (checkpoint.ExpectedRevision != revision) return $"Stale world revision {checkpoint.ExpectedRevision}; the current revision is {revision}.";
                    if (!Guid.TryParse(checkpoint.Epoch, out _) || checkpoint.Epoch == epoch || string.IsNullOrWhiteSpace(checkpoint.GameCheckpoint) ||
                        Size(checkpoint.GameCheckpoint) > GameEventProtocol.MaxCheckpointBytes || !Fits(checkpoint.State))
                        return "Checkpoint needs a new epoch, a game checkpoint and a world within budget.";
                    // Sequences go on rising across epochs: clients ignore a bootstrap that starts below the last one.
                    checkpointSequence = LastSequence; events.Clear(); journalBytes = 0;
                    epoch = checkpoint.Epoch; gameCheckpoint = checkpoint.GameCheckpoint; world = checkpoint.State; revision++; changed = true;
                    var bootstrap = Bootstrap();
                    foreach (var player in players.Values)
                    {
                        player.Acked = checkpointSequence;
                        if (player.Link is not { } other) continue;
                        other.Send("bootstrap", bootstrap with { Events = new(), GameCheckpoint = "" });
                        SendChunks(other, bootstrap);
                    }
                    _ = SaveAsync();
                    return null;
                default: return "Unknown message type.";
            }
        }
    }

    /// <summary>The game checkpoint and the events follow the bootstrap's header in frames of their own, each within the frame budget.</summary>
    private static void SendChunks(Connection link, GameEventBootstrap bootstrap)
    {
        link.Send("bootstrap-checkpoint", new GameCheckpointChunk(bootstrap.GameCheckpoint));
        var chunk = new List<GameEvent>();
        int bytes = 0;
        foreach (var value in bootstrap.Events)
        {
            int size = Size(value) + 1;
            if (chunk.Count > 0 && bytes + size > FrameCodec.MaxFrameBytes - 1024) { link.Send("bootstrap-chunk", new GameEventChunk(chunk)); chunk = new(); bytes = 0; }
            chunk.Add(value); bytes += size;
        }
        if (chunk.Count > 0) link.Send("bootstrap-chunk", new GameEventChunk(chunk));
        link.Send("bootstrap-end", new { });
    }

    private SessionSnapshot Snapshot() =>
        new(Id, revision, world, players.Values.Select(p => new PlayerSnapshot(p.Id, p.Name, p.IsHost, p.Link is not null, p.Pose)).ToList());

    private GameEventBootstrap Bootstrap()
    {
        var value = new GameEventBootstrap(epoch, checkpointSequence, LastSequence, world, new(events), "", gameCheckpoint);
        return value with { Sha256 = GameEventProtocol.Hash(value) };
    }

    private static bool Fits(WorldState? state) => state?.Values is not null && state.Scene is not null && state.Chapter is not null && Size(state) <= MaxWorldBytes;
    private static int Size<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value).Length;
    private static bool Same(string? given, string expected) =>
        given is not null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(given), Encoding.UTF8.GetBytes(expected));

    private sealed class Player(string id, string token)
    {
        public string Id { get; } = id;
        public string Token { get; } = token;
        public string Name = "";
        public bool IsHost;
        public PlayerPose Pose = new("", 0, 0, 0, 0);
        public Connection? Link;
        public DateTime Left;
        public long Acked;
    }

    /// <summary>Frames queued under the session's lock and written in order by one writer.</summary>
    private sealed class Connection(TcpClient tcp, SslStream stream)
    {
        private readonly Channel<(string Type, object Body)> queue = Channel.CreateUnbounded<(string, object)>(new() { SingleReader = true });
        public void Send(string type, object body) => queue.Writer.TryWrite((type, body));
        public void Complete() => queue.Writer.TryComplete();
        public void Close() { Complete(); tcp.Dispose(); }
        public async Task WriteAll()
        {
            try { await foreach (var (type, body) in queue.Reader.ReadAllAsync()) await FrameCodec.WriteAsync(stream, type, body); }
            catch (Exception) { tcp.Dispose(); }
        }
    }
}
