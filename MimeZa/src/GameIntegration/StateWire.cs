/*
 * Serializes float tuples as comma-separated invariant-culture text and parses them back with
 * strict bounds. It also splits semicolon-separated scene lists into a set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MimeZa.GameIntegration;

internal static class StateWire
{
    /// <summary>
    /// Uses the round-trip format so that TryRead recovers each float exactly.
    /// </summary>
    internal static string Pack(params float[] values) => string.Join(",", Array.ConvertAll(values, x => x.ToString("R", CultureInfo.InvariantCulture)));

    /// <summary>
    /// Succeeds only for text of at most 2048 characters with exactly count fields, each finite and
    /// within ±100000. On failure, values is left empty.
    /// </summary>
    internal static bool TryRead(string text, int count, out float[] values)
    {
        values = Array.Empty<float>();
        if (text == null || text.Length > 2048) return false;
        var parts = text.Split(',');
        if (parts.Length != count) return false;
        var result = new float[count];
        for (int i = 0; i < count; i++)
            if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out result[i]) || !float.IsFinite(result[i]) || Math.Abs(result[i]) > 100000f) return false;
        values = result;
        return true;
    }

    internal static HashSet<string> ParseScenes(string text) => new((text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.Ordinal);
}
