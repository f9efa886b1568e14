using System.Net.Security;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace MimeZa.Networking;

public sealed record GameEventPublish(string RequestId, string Kind, string ObjectId, string Payload, string Scene, string Epoch);

/// <summary>
/// Carries the epoch alongside the sequence number, so an acknowledgement names which epoch its
/// sequence belongs to.
/// </summary>
public sealed record GameEventAck(long Sequence, string Epoch);

public sealed record GameEventChunk(List<GameEvent> Events);

public sealed record GameCheckpointChunk(string Data);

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
/// Derives from IOException, so any handler that already catches stream I/O failures also catches
/// malformed protocol messages.
/// </summary>
public sealed class ProtocolException : IOException
{
    public ProtocolException(string message) : base(message) { }
}
