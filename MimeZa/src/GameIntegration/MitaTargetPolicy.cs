namespace MimeZa.GameIntegration;

public static class MitaTargetPolicy {
    // Another peer must be this much nearer before the actor turns from its current target, so two
    // players at about the same distance don't make it flip every frame.
    const float SwitchMargin = 1f;

    // The nearest eligible peer, or null. Unlike MitaGazePolicy.Eligible the local player counts
    // (the host is a target too) and no view is needed; stale, future, foreign-scene, disconnected
    // and unplaced peers are never chosen. Equal distances go to the lower player id.
    public static MitaPeerPosition? Select(string scene, float x, float y, float z, IEnumerable<MitaPeerPosition> peers, string? current, float now) {
        MitaPeerPosition? nearest = null, kept = null; float best = 0, keptDistance = 0;
        foreach (var peer in peers) {
            if (!Eligible(peer, scene, now)) continue;
            float dx = peer.X - x, dy = peer.Y - y, dz = peer.Z - z, distance = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            if (peer.PlayerId == current) { kept = peer; keptDistance = distance; }
            if (nearest is null || distance < best || distance == best && string.CompareOrdinal(peer.PlayerId, nearest.Value.PlayerId) < 0) { nearest = peer; best = distance; }
        }
        return kept is not null && !(best + SwitchMargin < keptDistance) ? kept : nearest;
    }

    static bool Eligible(MitaPeerPosition peer, string scene, float now) =>
        peer.Connected && !string.IsNullOrWhiteSpace(peer.PlayerId) && peer.Scene == scene &&
        float.IsFinite(now) && float.IsFinite(peer.LastSeen) && peer.LastSeen <= now && now - peer.LastSeen <= 2 &&
        Finite(peer.X) && Finite(peer.Y) && Finite(peer.Z);

    static bool Finite(float value) => float.IsFinite(value) && Math.Abs(value) <= 100000;
}
