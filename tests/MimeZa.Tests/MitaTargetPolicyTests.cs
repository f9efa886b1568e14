/*
 * Checks which peer id MitaTargetPolicy.Select returns, from a fixed scene, an origin at 0, 0, 0
 * and a time of 100. Peers are placed on the x axis, so the size of x is their distance, and the
 * tests cover the nearest pick, peers that are ruled out, and keeping the current target.
 */
using MimeZa.GameIntegration;

namespace MimeZa.Tests;

public class MitaTargetPolicyTests {
    const string Scene = "Scene 3 - Game";
    const float Now = 100;

    static MitaPeerPosition Peer(string id, float x, string scene = Scene, float seen = Now, bool connected = true) => new(id, scene, x, 0, 0, seen, connected);

    static string? Select(string? current, params MitaPeerPosition[] peers) => MitaTargetPolicy.Select(Scene, 0, 0, 0, peers, current, Now)?.PlayerId;

    [Fact]
    public void PicksTheNearestPeer() => Assert.Equal("b", Select(null, Peer("a", 6), Peer("b", -2), Peer("c", 9)));

    /// <summary>
    /// Each row is ruled out for one reason: last seen 2.5 seconds ago, seen in the future, in
    /// another scene, disconnected, or at a NaN position.
    /// </summary>
    public static TheoryData<MitaPeerPosition> Ineligible => new() {
        Peer("near", 1, seen: Now - 2.5f),
        Peer("near", 1, seen: Now + 1),
        Peer("near", 1, scene: "Scene 4 - Game"),
        Peer("near", 1, connected: false),
        Peer("near", float.NaN),
    };

    [Theory, MemberData(nameof(Ineligible))]
    public void SkipsStaleForeignAndDisconnectedPeers(MitaPeerPosition near) {
        Assert.Equal("far", Select(null, near, Peer("far", 8)));
        // An ineligible current target is dropped instead of kept, which leaves no choice at all.
        Assert.Null(Select("near", near));
    }

    /// <summary>
    /// A current target at 5 stays against another at 4.5 but yields to one at 3.5, so switching
    /// needs a margin between 0.5 and 1.5.
    /// </summary>
    [Theory]
    [InlineData(4.5f, "current")]
    [InlineData(3.5f, "other")]
    public void KeepsTheCurrentTargetUnlessAnotherIsClearlyNearer(float other, string expected) =>
        Assert.Equal(expected, Select("current", Peer("current", 5), Peer("other", other)));
}
