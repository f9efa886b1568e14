using System.Diagnostics.CodeAnalysis;

namespace MimeZa.GameIntegration;

// Type as the engine numbers parameter types: 1 float, 3 int, 4 bool, 9 trigger.
public readonly record struct NativeAnimatorParameter(int Hash, int Type);

public sealed record NativeAnimatorDescriptor(string Controller, int Layers, int ProbeLayer, int ProbeState, IReadOnlyList<NativeAnimatorParameter> Parameters);

// Parameter types can't be read from the game's controllers, so only controllers whose layout was
// verified are synced; anything else stays unresolved and MitaReplica refuses it.
public static class NativeAnimatorDescriptors {
    static readonly NativeAnimatorDescriptor[] verified = [
        // The stand-in Mita's controller: layers "Base Layer" and "Face"; parameters Speed (float),
        // Emotion (int), Walk (bool), Wave (trigger); the probe is "Base Layer.Idle" on layer 0.
        new("MitaStandIn", 2, 0, 1432961145, [new(-823668238, 1), new(-815561237, 3), new(765711723, 4), new(2050359991, 9)]),
    ];
    static readonly Dictionary<int, NativeAnimatorDescriptor> cache = [];

    // Name and counts pick the candidate, the probe state confirms it; a confirmed controller is
    // not probed again.
    public static bool TryResolveCached(int controllerId, string name, int parameterCount, int layerCount, Func<int, int, bool> hasState, [MaybeNullWhen(false)] out NativeAnimatorDescriptor descriptor) {
        if (cache.TryGetValue(controllerId, out descriptor) && Matches(descriptor, name, parameterCount, layerCount)) return true;
        descriptor = verified.FirstOrDefault(x => Matches(x, name, parameterCount, layerCount) && hasState(x.ProbeLayer, x.ProbeState));
        if (descriptor is null) return false;
        cache[controllerId] = descriptor;
        return true;
    }

    static bool Matches(NativeAnimatorDescriptor d, string name, int parameters, int layers) =>
        d.Controller == name && d.Parameters.Count == parameters && d.Layers == layers;
}
