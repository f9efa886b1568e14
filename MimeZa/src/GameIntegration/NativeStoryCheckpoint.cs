/*
 * Immutable story checkpoint record holding a scene, checkpoint number, seed and string file map,
 * defaulting to version 2.
 */
using System;
using System.Collections.Generic;

namespace MimeZa.GameIntegration;

public sealed record NativeStoryCheckpoint
{
    public int Version { get; init; } = 2;
    public string Scene { get; init; } = "";
    public int Checkpoint { get; init; }
    public int Seed { get; init; }
    /// <summary>
    /// Ordinal keys make lookups case-sensitive, so names differing only in case stay separate
    /// entries.
    /// </summary>
    public Dictionary<string, string> Files { get; init; } =
        new(StringComparer.Ordinal);
}
