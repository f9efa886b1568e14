/*
 * Checks that TryResolveCached accepts the expected controller shape and refuses it when the name,
 * parameter count, layer count or state probe differ. Each test uses its own ids, so a result
 * cached by one test can't decide another.
 */
using MimeZa.GameIntegration;

namespace MimeZa.Tests;

public class NativeAnimatorDescriptorsTests {
    // The stand-in Mita's controller as the host builds it: "Base Layer.Idle" on layer 0.
    static bool StandInHasState(int layer, int hash) => layer == 0 && hash == 1432961145;

    [Fact]
    public void ResolvesTheStandInMitaControllerAndCachesIt() {
        Assert.True(NativeAnimatorDescriptors.TryResolveCached(7001, "MitaStandIn", 4, 2, StandInHasState, out var descriptor));
        // The resolved descriptor lists four parameters, which matches the parameter count passed
        // in.
        Assert.Equal(new[] { 1, 3, 4, 9 }, descriptor.Parameters.Select(x => x.Type).Order());
        // This call passes a probe that throws, so success proves the first result was cached and
        // the probe was not run again.
        Assert.True(NativeAnimatorDescriptors.TryResolveCached(7001, "MitaStandIn", 4, 2, (_, _) => throw new InvalidOperationException("probed again"), out _));
    }

    [Theory]
    [InlineData(7101, "MitaStandIn", 4, 2, false)]
    [InlineData(7102, "OtherController", 4, 2, true)]
    [InlineData(7103, "MitaStandIn", 5, 2, true)]
    [InlineData(7104, "MitaStandIn", 4, 3, true)]
    public void RefusesAControllerThatIsNotVerified(int id, string name, int parameters, int layers, bool probe) {
        Assert.False(NativeAnimatorDescriptors.TryResolveCached(id, name, parameters, layers, (l, h) => probe && StandInHasState(l, h), out _));
    }

    [Fact]
    public void AFailedProbeIsNotRemembered() {
        // The same id resolves once a working probe is given, so a failure is not cached.
        Assert.False(NativeAnimatorDescriptors.TryResolveCached(7201, "MitaStandIn", 4, 2, (_, _) => false, out _));
        Assert.True(NativeAnimatorDescriptors.TryResolveCached(7201, "MitaStandIn", 4, 2, StandInHasState, out _));
    }
}
