/*
 * Serializes a dialogue presentation snapshot into six pipe-delimited fields and parses it back
 * under strict bounds. It also holds pure rules for when capture or replay cycles start, which
 * generations are accepted, and how a guest completes a native dialogue. DialogueReplayLedger
 * remembers each completed (id, generation) so that repeating a completion returns true without
 * skipping natively again.
 */
using System.Globalization;

namespace MimeZa.GameIntegration;

/// <summary>Versioned, bounded text payload used for idempotent dialogue presentation replay.</summary>
public readonly record struct StoryPresentationState(int Generation, bool Active, bool Finished, double Time, string Asset)
{
    /// <summary>
    /// The field order is version "1", generation, active, finished, time in round-trip form, then
    /// the percent-escaped asset. Escaping stops a '|' inside the asset from creating a seventh
    /// field, so "a|b" is written as "a%7Cb".
    /// </summary>
    public string Encode() => string.Join("|", "1", Generation.ToString(CultureInfo.InvariantCulture), Active ? "1" : "0", Finished ? "1" : "0",
        Time.ToString("R", CultureInfo.InvariantCulture), Uri.EscapeDataString(Asset ?? ""));

    public static bool TryParse(string? value, out StoryPresentationState state)
    {
        state = default;
        if (value is null || value.Length > 2048) return false;
        var parts = value.Split('|');
        // NumberStyles.None admits digits only, so signs, spaces and separators fail. Time must be
        // finite and within 0 to 86400.
        if (parts.Length != 6 || parts[0] != "1" || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var generation) ||
            generation < 0 || parts[2] is not ("0" or "1") || parts[3] is not ("0" or "1") ||
            !double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var time) || !double.IsFinite(time) || time is < 0 or > 86400)
            return false;
        // Every '%' needs two hex digits after it, so "%4" or "%zz" fails here instead of passing
        // through unescaping unchanged.
        for (var i = 0; i < parts[5].Length; ++i)
            if (parts[5][i] == '%' && (i + 2 >= parts[5].Length || !Uri.IsHexDigit(parts[5][i + 1]) || !Uri.IsHexDigit(parts[5][i + 2]))) return false;
        try
        {
            var asset = Uri.UnescapeDataString(parts[5]);
            // Control characters can only appear after unescaping, for example "%0A", so they are
            // checked on the decoded text.
            if (asset.Length > 512 || asset.Any(char.IsControl)) return false;
            state = new(generation, parts[2] == "1", parts[3] == "1", time, asset);
            return true;
        }
        catch (UriFormatException) { return false; }
    }
}

public sealed class DialogueReplayLedger
{
    private readonly HashSet<(string Id, int Generation)> completed = new();
    /// <summary>
    /// Returns false without recording when the native side is gone, so a later call can still
    /// complete the pair. The pair is recorded before nativeSkip runs, so a throwing skip still
    /// leaves it marked completed.
    /// </summary>
    public bool Complete(string id, int generation, bool nativeAlive, Action nativeSkip)
    {
        if (completed.Contains((id, generation))) return true;
        if (!nativeAlive) return false;
        completed.Add((id, generation)); nativeSkip(); return true;
    }
    public void Clear() => completed.Clear();
}

/// <summary>Pure dialogue capture/replay policy. Unity and native VampMi calls stay in the adapter.</summary>
public static class StoryPresentationPolicy
{
    /// <summary>
    /// checked makes int.MaxValue throw instead of wrapping to a negative generation.
    /// </summary>
    public static int BeginReplayCycle(int generation) => checked(generation + 1);
    public static bool BeginsCaptureCycle(bool active, bool wasActive, bool finished, bool nativeFinished)
        => active && (!wasActive || (finished && !nativeFinished));

    public static bool Accept(int current, int incoming) => incoming >= current && incoming >= 0;
    public static bool ShouldComplete(bool host, int generation, int completed, bool finish) => !host && finish && generation > completed;
    public static bool AllowOwnedEvent(bool host, bool replay) => host || replay;

    /// <summary>Released native coroutines print once a capture cycle; idempotent guests skip only after replay start.</summary>
    public static bool CoupledPrint(bool finished, int emittedGeneration, int generation)
        => finished && emittedGeneration >= generation;

    public static bool CapturesManualSkip(bool running, bool nativeFinished, float timeShow, bool canSkip, bool spaceDown)
        => running && !nativeFinished && timeShow != -1f && canSkip && spaceDown;
    public static string CompletionMethod(bool coupled) => coupled ? "SkipDialogueAtomic" : "FinishDialogueAtomic";
    public static bool IncludesCompletionPrint(string method) => method == "SkipDialogueAtomic";
    public static bool UnsupportedDevelopmentMethod(string method) => method == "SkipDialogue";
}
