using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace MimeZa.GameIntegration;

public static partial class NativeCheckpointPolicy
{
    // A checkpoint comes from the server or a peer: it is size-checked before parsing and must pass
    // the same validation as one being encoded.
    public static bool TryParse(string? json, [NotNullWhen(true)] out NativeStoryCheckpoint? value, out string error)
    {
        value = null;
        if (json is null || System.Text.Encoding.UTF8.GetByteCount(json) > MaximumBytes) { error = "Checkpoint exceeds 24 KiB."; return false; }
        try { value = JsonSerializer.Deserialize<NativeStoryCheckpoint>(json); }
        catch (JsonException) { error = "Malformed native checkpoint."; return false; }
        if (Validate(value, null, out error)) return true;
        value = null;
        return false;
    }
}
