/*
 * Immutable records for the messages a game session exchanges: joining and the welcome reply,
 * publishing and acknowledging events, bootstrap and chunked catch-up data, checkpoint and
 * world-state publishes, errors and pings. WireMessage keeps its Data as a JsonElement rather than
 * a specific record type.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MimeZa.Networking;

public sealed record GameEventPublish(string RequestId, string Kind, string ObjectId, string Payload, string Scene, string Epoch);

public sealed record GameEventAck(long Sequence, string Epoch);

public sealed record GameEventChunk(List<GameEvent> Events);

public sealed record GameCheckpointChunk(string Data);

/// <summary>
/// GameCheckpoint has a default, so a bootstrap may be built without it; the other six values are
/// required.
/// </summary>
public sealed record GameEventBootstrap(
    string Epoch,
    long CheckpointSequence,
    long LastSequence,
    WorldState World,
    List<GameEvent> Events,
    string Sha256,
    string GameCheckpoint = ""
);

public sealed record CheckpointPublish(
    long ExpectedRevision,
    WorldState State,
    string GameCheckpoint,
    string Epoch
);

/// <summary>
/// Deriving from IOException lets callers that already catch I/O failures also handle protocol
/// errors in the same catch block.
/// </summary>
public sealed class ProtocolException : IOException
{
    public ProtocolException(string message) : base(message) { }
}

/// <summary>The frame envelope; FrameCodec writes and reads these two names.</summary>
public sealed record WireMessage(string Type, JsonElement Data);

/// <summary>An event as the server numbered it within its epoch.</summary>
public sealed record GameEvent(long Sequence, string RequestId, string Kind, string ObjectId, string Payload, string Scene, string Epoch);

/// <summary>
/// HostKey and ResumeToken are nullable, so a join may leave either unset.
/// </summary>
public sealed record JoinRequest(string Password, string Name, string? HostKey, string? ResumeToken, int Version);

/// <summary>
/// Bootstrap is nullable, so a welcome may carry no catch-up data.
/// </summary>
public sealed record Welcome(string PlayerId, string ResumeToken, bool IsHost, SessionSnapshot Snapshot, GameEventBootstrap? Bootstrap);

public sealed record WireError(string Message);

public sealed record WorldPublish(long ExpectedRevision, WorldState State);

public sealed record PingMessage(long SentAt);
