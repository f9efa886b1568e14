using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MimeZa.Networking;

/// <summary>Event and replay limits and validation for the game event protocol.</summary>
public static class GameEventProtocol
{
    public const int Version = 2;
    /// <summary>Maximum events carried by one bootstrap checkpoint.</summary>
    public const int MaxEntries = 512;
    /// <summary>Maximum serialized event-history bytes in one bootstrap.</summary>
    public const int MaxJournalBytes = 1024 * 1024;
    /// <summary>Maximum payload bytes in any one replay event.</summary>
    public const int MaxPayloadBytes = 4 * 1024;
    /// <summary>Maximum serialized game checkpoint bytes.</summary>
    public const int MaxCheckpointBytes = 24 * 1024;
    /// <summary>Allow-list of host-emitted replay kinds.</summary>
    public static readonly IReadOnlySet<string> Kinds = new HashSet<string>(StringComparer.Ordinal)
    { "interaction", "trigger", "dialogue", "cutscene", "transition", "encounter", "checkpoint" };
    /// <summary>Validates one event publish against protocol limits; throws rather than relaying invalid input.</summary>
    public static void Validate(GameEventPublish value) {
        // The object ID limit reuses MaxEntries, which is 512 characters. A null kind is mapped to
        // an empty string, which is not in the allow-list, so it fails.
        if (value is null || !Text(value.RequestId, 64) || !Kinds.Contains(value.Kind ?? "") ||
            !Text(value.ObjectId, MaxEntries) || !Text(value.Scene, 200) || value.Payload is null ||
            Encoding.UTF8.GetByteCount(value.Payload) > MaxPayloadBytes || !Guid.TryParse(value.Epoch, out _))
            throw new ProtocolException("Invalid game event: kind, object ID, scene, epoch or payload exceeds protocol limits.");
    }
    /// <summary>Computes the SHA-256 hex digest of a bootstrap's serialized content.</summary>
    public static string Hash(GameEventBootstrap value) => Convert.ToHexString(SHA256.HashData(
        JsonSerializer.SerializeToUtf8Bytes(new { value.Epoch, value.CheckpointSequence, value.LastSequence, value.World, value.Events, value.GameCheckpoint })));
    /// <summary>Performs bootstrap checks: contiguous sequences, checkpoint window, JSON size budget and hash verification.</summary>
    public static void ValidateBootstrap(GameEventBootstrap value) {
        // The checkpoint is checked both as raw UTF-8 and as JSON-escaped text, because escaping
        // can make the second one larger.
        if (value is null || !Guid.TryParse(value.Epoch, out _) || value.World is null || value.Events is null ||
            value.Events.Count > MaxEntries || value.CheckpointSequence < 0 || value.LastSequence < value.CheckpointSequence ||
            value.GameCheckpoint is null || Encoding.UTF8.GetByteCount(value.GameCheckpoint) > MaxCheckpointBytes ||
            JsonSerializer.SerializeToUtf8Bytes(value.GameCheckpoint).Length > MaxCheckpointBytes ||
            JsonSerializer.SerializeToUtf8Bytes(value.Events).Length > MaxJournalBytes)
            throw new ProtocolException("Invalid event bootstrap limits.");
        long expected = value.CheckpointSequence;
        foreach (var item in value.Events) {
            Validate(new GameEventPublish(item.RequestId, item.Kind, item.ObjectId, item.Payload, item.Scene, item.Epoch));
            // Sequences must run from CheckpointSequence+1 upward with no gap, all within the
            // bootstrap epoch. For example, checkpoint 5 with three events needs sequences 6, 7,
            // 8, and LastSequence 8.
            if (item.Epoch == value.Epoch && item.Sequence == ++expected) continue;
            throw new ProtocolException("Event bootstrap sequence gap.");
        }
        // The hash covers every field except Sha256 itself, so any changed event, world or
        // checkpoint field breaks the match.
        if (expected != value.LastSequence || value.Sha256 != Hash(value)) throw new ProtocolException("Event bootstrap hash or high-water mark mismatch.");
    }
    /// <summary>
    /// Rejects null, blank, oversize and control-character text; the length counts UTF-16 chars,
    /// not bytes.
    /// </summary>
    private static bool Text(string? value, int max) => !string.IsNullOrWhiteSpace(value) && value.Length <= max && !value.Any(char.IsControl);
}
