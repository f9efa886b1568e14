/*
 * Tests the game-integration policies as plain calls, with no scene, process or files. The rules
 * cover story checkpoints, the dispatch of native events and clicks between host and guest,
 * interaction range and cooldown, bounded member ids, triggers, visibility, Mita authority, leases
 * and gaze, and the state and animator wire formats. They also cover dialogue and novella leases,
 * hammer mini-game frames and novella commands. Each case states its expected outcome in its data,
 * so a row is read as inputs followed by the result.
 */
using System.Text.Json;
using MimeZa.GameIntegration;
using static MimeZa.GameIntegration.MitaNativeDecision;
using static MimeZa.GameIntegration.NativeCheckpointPolicy;
using static MimeZa.GameIntegration.NativeEventRegistryPolicy;
using static MimeZa.GameIntegration.NovellaMoveDisposition;
using AE = MimeZa.GameIntegration.AdditionalEncounterDecision;

namespace MimeZa.Tests;

public class GameIntegrationRulesTests {
    /// <summary>
    /// A checkpoint with a single file, "Continue", of four characters by default.
    /// </summary>
    static NativeStoryCheckpoint Point(string scene = "Chapter", int checkpoint = 1, string key = "Continue", int length = 4) =>
        new() { Scene = scene, Checkpoint = checkpoint, Files = new() { [key] = new string('x', length) } };

    /// <summary>
    /// The scene must be in the given catalogue, yet "a/b" is refused even though it is listed.
    /// Checkpoint 1025 is refused, and so is the file key "..". A file of 8192 characters passes
    /// and one of 8193 does not.
    /// </summary>
    [Theory]
    [InlineData(true, "Chapter", 1, "Continue", 8192)]
    [InlineData(false, "Elsewhere")]
    [InlineData(false, "a/b")]
    [InlineData(false, "Chapter", 1025)]
    [InlineData(false, "Chapter", 1, "..")]
    [InlineData(false, "Chapter", 1, "Continue", 8193)]
    public void ACheckpointIsACatalogueSceneWithinBudgets(bool valid, string scene, int checkpoint = 1, string key = "Continue", int length = 4) =>
        Assert.Equal(valid, Validate(Point(scene, checkpoint, key, length), ["Chapter", "a/b"], out _));

    [Fact]
    public void ACheckpointRoundTripsAndABadOneIsRefused() {
        var point = Point();
        // An encoded checkpoint parses back to the same files.
        Assert.True(TryParse(Encode(point), out var back, out _));
        Assert.Equal(point.Files, back.Files);
        // The same checkpoint number does not advance the save point, while checkpoint 2 does.
        Assert.False(AdvancesSavePoint(back, point));
        Assert.True(AdvancesSavePoint(back with { Checkpoint = 2 }, point));
        // Four files of 8000 characters each stay under the per-file limit but together are
        // refused, so encoding also has a total budget.
        Assert.Throws<InvalidDataException>(() => Encode(point with { Files = Enumerable.Range(0, 4).ToDictionary(i => "f" + i, _ => new string('x', 8000)) }));
        foreach (var json in new[] { "{", "null", "{\"Version\":1,\"Scene\":\"Chapter\",\"Files\":{}}" })
            Assert.False(TryParse(json, out _, out _));
    }

    // -1: no catalogue index and no level to fall back on.
    [Theory]
    [InlineData(null, 2000, 1024)]
    [InlineData("Chapter\r\na\r\nb\r\nc\r\nLamp\r\n", 5, 3)]
    [InlineData("Elsewhere\na\nb\nc\nLamp", 5, 5)]
    [InlineData("Chapter\na\nb\nc", 5, 0)]
    [InlineData("Chapter\na\nb\nc\nFar", 5, 5)]
    [InlineData("Chapter\na\nb\nc\nFar", 0, -1)]
    public void TheContinueFilesMarkerNamesTheCheckpoint(string? file, int fallback, int expected) {
        // A null file falls back to 2000, which is capped at 1024. CRLF lines are read, and "Lamp"
        // under "Chapter" resolves to its catalogue index 3. A first line naming another scene
        // uses the fallback of 5. With only four lines the result is 0. "Far", with index 2000,
        // uses the fallback, and with a fallback of 0 that throws.
        var files = file is null ? new Dictionary<string, string>() : new() { ["Continue"] = file };
        NativeCheckpointCase[] catalog = [new("Chapter", "Lamp", 3), new("Chapter", "Far", 2000), new("Elsewhere", "Lamp", 7)];
        if (expected < 0) Assert.Throws<InvalidDataException>(() => ResolveContinue("Chapter", files, catalog, fallback));
        else Assert.Equal(expected, ResolveContinue("Chapter", files, catalog, fallback));
    }

    /// <summary>
    /// With three levels, checkpoint 3 fits and 4 fits only when continuing. -1 never fits.
    /// </summary>
    [Theory]
    [InlineData(3, 3, false, true)]
    [InlineData(4, 3, false, false)]
    [InlineData(4, 3, true, true)]
    [InlineData(-1, 3, true, false)]
    public void ACheckpointMustFitTheWorldsLevelsUnlessContinuing(int checkpoint, int count, bool continuing, bool fits) =>
        Assert.Equal(fits, FitsWorld(checkpoint, count, continuing));

    [Fact]
    public void OnlyAReplayedActivationIsHeldWhileTheNativePauseLasts() {
        // Only the replay observed with the name "GoSceneAfterPause" and true is held while
        // paused. It is released as soon as the pause is reported over.
        var approvals = new NativeSceneActivationApprovals();
        approvals.ObserveReplay(1, "StartLoad", true); approvals.ObserveReplay(2, "GoScene", false);
        approvals.ObserveReplay(0, "GoScene", true); approvals.ObserveReplay(3, "GoSceneAfterPause", true);
        Assert.Equal(new[] { false, false, false, true }, new[] { 1, 2, 0, 3 }.Select(id => approvals.KeepPending(id, true)));
        Assert.False(approvals.KeepPending(3, false));
    }

    /// <summary>
    /// A host's own known event runs and is published. Excluded or unknown events run without being
    /// published. A guest's event runs only when it is a replay, and none of them is sent as a
    /// request.
    /// </summary>
    [Theory]
    [InlineData(true, false, true, false, true, true)]
    [InlineData(true, false, true, true, true, false)]
    [InlineData(false, false, true, false, false, false)]
    [InlineData(false, true, true, false, true, false)]
    [InlineData(false, false, false, false, true, false)]
    public void OnlyTheHostPublishesAKnownEvent(bool host, bool replay, bool known, bool excluded, bool allow, bool publish) =>
        Assert.Equal(new NativeEventDispatch(allow, publish, false), Event(host, replay, known, excluded, 0));

    /// <summary>
    /// A host's click at depth 0 runs and is published, and at depth 1 it runs unpublished. A
    /// guest's own click does not run and becomes a request, while a replayed one runs.
    /// </summary>
    [Theory]
    [InlineData(true, false, 0, true, true, false)]
    [InlineData(true, false, 1, true, false, false)]
    [InlineData(false, false, 0, false, false, true)]
    [InlineData(false, true, 0, true, false, false)]
    public void AGuestClickIsARequestToTheHost(bool host, bool replay, int depth, bool allow, bool publish, bool request) =>
        Assert.Equal(new NativeEventDispatch(allow, publish, request), Click(host, replay, depth));

    /// <summary>
    /// With the third argument at 10, a distance of 9 passes and 9.1 does not. A last use at 9.8 is
    /// accepted and one at 9.9 is refused.
    /// </summary>
    [Theory]
    [InlineData(true, 9f, float.NegativeInfinity, true)]
    [InlineData(true, 9.1f, float.NegativeInfinity, false)]
    [InlineData(true, 1f, 9.9f, false)]
    [InlineData(true, 1f, 9.8f, true)]
    public void AnInteractionMustBeNearAndOffCooldown(bool active, float distance, float last, bool accepted) =>
        Assert.Equal(accepted, Interaction(active, distance, 10, last));

    [Fact]
    public void MemberIdsAreDistinctAndBounded() {
        // Prefix, owner path, event name and index make up the id as plain text.
        Assert.Equal("nativeClick:a/eventClick@2", MemberId("nativeClick:", "a", "eventClick", 2));
        var bounded = MemberId("p:", new string('x', 600), "e", 0);
        // A 600-character path is replaced by "sha256:" and 64 hex digits after the prefix. The
        // event name is part of the hash, so "e" and "f" still differ.
        Assert.Equal("p:sha256:".Length + 64, bounded.Length);
        Assert.NotEqual(bounded, MemberId("p:", new string('x', 600), "f", 0));
    }

    /// <summary>
    /// Rows cover TargetEnter and TargetExit with the flags set and not, and OnTriggerEnter, which
    /// is expected not to mutate here.
    /// </summary>
    [Theory]
    [InlineData("TargetEnter", false, false, false, true)]
    [InlineData("OnTriggerEnter", true, false, false, false)]
    [InlineData("TargetExit", true, false, false, true)]
    [InlineData("TargetExit", true, false, true, false)]
    public void OnlyATriggerCallThatMutatesIsPublished(string method, bool active, bool entered, bool exited, bool mutates) =>
        Assert.Equal(mutates, TriggerWillMutate(method, active, entered, exited));

    [Fact]
    public void VisibilityStaysLocalOnlyForACameraPair() {
        // A pair of bindings that both have a dedicated camera stays local. Turning that flag off
        // on one side makes the pair shared.
        var side = new VisibilityCallbackBinding(1, 0, "SetActive", true, 7, true);
        Assert.True(LocalVisibilityPair(false, false, side, side));
        Assert.False(LocalVisibilityPair(false, false, side with { DedicatedCamera = false }, side));
        Assert.Equal(new VisibilityReplayState(true, false, 0, 0), ReplayVisibility(true, true, false, false, 4));
        Assert.Equal(new VisibilityReplayState(false, true, 4, 0), ReplayVisibility(false, true, false, false, 4));
    }

    // The local peer is "host"; killer, else the grab controller.
    [Theory]
    [InlineData(true, false, true, "Kill", "guest", false, ForwardRemote)]
    [InlineData(true, false, true, "Kill", "", false, Run)]
    [InlineData(false, true, true, "Kill", "guest", false, Suppress)]
    [InlineData(false, false, false, "MolestFinish", "guest", true, Run)]
    [InlineData(false, true, true, "StartAttack", "guest", false, Run)]
    [InlineData(false, false, true, "StartAttack", "guest", false, Suppress)]
    public void AMitaConsequenceRunsOnItsVictim(bool host, bool replay, bool killer, string method, string target, bool approved, MitaNativeDecision decision) =>
        Assert.Equal(decision, MitaAuthorityPolicy.Decide(host, replay, killer ? "Location6_MitaKiller" : "Location8_MitaBrokeLife", method, target, "host", approved));

    /// <summary>
    /// Only a registered guest coroutine, run live at state 3, pauses. A replay at state 0 and the
    /// host's coroutine do not.
    /// </summary>
    [Theory]
    [InlineData(true, false, false, 3, true)]
    [InlineData(true, false, true, 0, false)]
    [InlineData(true, true, false, 3, false)]
    public void AGuestCoroutinePausesSaveForAReplaysFirstStep(bool registered, bool host, bool replay, int state, bool paused) =>
        Assert.Equal(paused, MitaAuthorityPolicy.PauseStoryCoroutine(registered, host, replay, state));

    [Fact]
    public void AGrabLeaseAdmitsItsVictimsStepsInTime() {
        var lease = new MitaEncounterLease();
        // The grab starts at 10 and lasts 3.
        Assert.True(lease.BeginGrab("g", 10, 3));
        Assert.False(lease.TryRequest("g", "MolestPlayerDrop", 11.9f));
        Assert.False(lease.TryRequest("h", "MolestPlayerDrop", 12));
        // The drop is refused at 11.9 and accepted at 12, but only from the grabbed player "g" and
        // only once.
        Assert.True(lease.TryRequest("g", "MolestPlayerDrop", 12));
        Assert.False(lease.TryRequest("g", "MolestPlayerDrop", 12.1f));
        Assert.False(lease.TryRequest("g", "MolestFinish", 12.9f));
        // The finish is refused at 12.9 and accepted at 13, the end of the grab.
        Assert.True(lease.TryRequest("g", "MolestFinish", 13));
        lease.Reset();
        // After the reset, a warning with 0.5 as its last argument is refused and one with 0
        // starts. Once a fatal step has begun, no further warning starts.
        Assert.False(lease.BeginWarning("g", 5, .5f));
        Assert.True(lease.BeginWarning("g", 5, 0));
        Assert.True(lease.BeginFatal("g", 6));
        Assert.False(lease.BeginWarning("g", 7, 0));
    }

    // The watcher's eye is 1.65 above the origin.
    [Theory]
    [InlineData(0, 0, 0, 5, true)]
    [InlineData(0, 0, 0, -5, false)]
    [InlineData(0, 10, 0, 5, false)]
    [InlineData(0, 0, 4.5f, 5, false)]
    [InlineData(90, 5, 0, 0, true)]
    public void AWatcherSeesOnlyWhatIsInItsView(float yaw, float x, float dy, float z, bool watches) =>
        Assert.Equal(watches, MitaGazePolicy.Watches(new("g", "S", 0, 0, 0, 100, ViewYaw: yaw), "S", "host", 100, new(new(x, 1.65f + dy, z), new(.5f)), true));

    /// <summary>
    /// The rows give ForwardRemote on the host, Run on a replay without consequence, Suppress for a
    /// guest's own action or a replayed consequence, and Run for a consequence on its own victim.
    /// </summary>
    [Theory]
    [InlineData(true, false, true, false, true, AE.ForwardRemote)]
    [InlineData(false, true, false, false, false, AE.Run)]
    [InlineData(false, false, false, false, false, AE.Suppress)]
    [InlineData(false, true, true, false, false, AE.Suppress)]
    [InlineData(false, false, true, true, false, AE.Run)]
    public void AnEncounterConsequenceRunsOnlyOnItsVictim(bool host, bool replay, bool consequence, bool victim, bool remote, AE decision) =>
        Assert.Equal(decision, AdditionalEncounterPolicy.Decide(host, replay, consequence, victim, remote));

    [Theory]
    [InlineData("0.1,-2.5,1E-07", true)]
    [InlineData("1,2", false)]
    [InlineData("1,NaN,3", false)]
    [InlineData("1,100001,3", false)]
    public void AStateWireHoldsItsCountOfBoundedValues(string text, bool read) {
        // Exactly three values are read: two are refused, and so are NaN and 100001.
        Assert.Equal(read, StateWire.TryRead(text, 3, out var values));
        // Pack must give back the same text, "1E-07" included.
        if (read) Assert.Equal(text, StateWire.Pack(values));
    }

    /// <summary>
    /// Triples of id, type and value. Three distinct ids apply together. A repeated id, a type of
    /// 9, or 2.5 given as a type-3 value makes the whole text yield nothing.
    /// </summary>
    [Theory]
    [InlineData("5:1:0.5;6:3:2;7:4:1", 3)]
    [InlineData("5:1:0.5;5:3:2", 0)]
    [InlineData("5:9:1", 0)]
    [InlineData("5:3:2.5", 0)]
    public void AnimatorParametersApplyAllOrNothing(string text, int count) =>
        Assert.Equal(count, MitaAnimatorWire.Parse(text).Length);

    [Fact]
    public void ADialogueLeaseHoldsAndRestoresOnce() {
        float timer = 2; bool skip = true; int writes = 0;
        // Constructing the lease holds at once: the timer is set to float.MaxValue and skipping is
        // turned off.
        var lease = new DialogueAdvanceLease(() => timer, x => { writes++; timer = x; }, () => skip, x => skip = x);
        Assert.Equal((float.MaxValue, false), (timer, skip));
        // The first Dispose restores 2 and true, and the second writes nothing, so the timer is
        // written twice in all.
        lease.Dispose(); lease.Dispose();
        Assert.Equal((2f, true, 2), (timer, skip, writes));
    }

    [Fact]
    public void ANovellaInputLeaseDisposedInACallbackLeavesInputOn() {
        bool input = true;
        var lease = new NovellaInputLease(() => input, x => input = x);
        var callback = lease.BeforeCallback();
        // The lease is disposed while a callback is still open, and closing the callback
        // afterwards still leaves input on.
        lease.Dispose(); callback.Dispose();
        Assert.True(input);
    }

    [Fact]
    public void AHammerFrameRoundTripsWithItsDestroyLast() {
        var state = new HammerGameState(4, 2, 3, true, .25f, 1, -.05f, false, false, 1.5f, 0, 0, 0, 1, false, .5f, 5, 1, 0, "FF0000FF", "", false, true);
        var s = state.Encode();
        Assert.True(HammerGameState.TryParse(s, out var back));
        // The frame round-trips to an equal record.
        Assert.Equal(state, back);
        // With HpP set to 32, parsing refuses the state.
        Assert.False(HammerGameState.TryParse((state with { HpP = 32 }).Encode(), out _));
        string Frame(params int[] codes) => JsonSerializer.Serialize(new MiniGameFrame(s, s, [.. codes.Select(c => new MiniGameAction(c, s))]));
        // A frame whose actions end with code 50 is accepted, and one with 50 before 1 is refused.
        Assert.True(MiniGamePolicy.TryFrame(Frame(1, 43, 50), true, out _));
        Assert.False(MiniGamePolicy.TryFrame(Frame(50, 1), true, out _));
    }

    /// <summary>
    /// Payload fields are split by "|". A board with a 2 in it, or a CanClick first field of 2, is
    /// refused for that method.
    /// </summary>
    [Theory]
    [InlineData("ClickCase", "3|000000000|4|1", true)]
    [InlineData("ClickCase", "3|000020000|4|1", false)]
    [InlineData("CanClick", "1|3|000000000", true)]
    [InlineData("CanClick", "2|3|000000000", false)]
    public void ANovellaCommandCarriesOnlyItsOwnPayload(string method, string payload, bool valid) =>
        Assert.Equal(valid, NovellaPolicy.ValidCommand(method, payload));

    [Theory]
    [InlineData(3, "000000000", Apply)]
    [InlineData(4, "000020000", AlreadyApplied)]
    public void AReplayedBoardMoveMeetsTheLocalBoard(int step, string board, NovellaMoveDisposition disposition) {
        // The move goes from step 3 on an empty board to step 4.
        Assert.True(NovellaPolicy.TryMove(new NovellaBoardMove(3, "000000000", 4, true).Encode(), out var move));
        // A local board still at step 3 applies the move, and one already at step 4 with the later
        // board reports it as applied.
        Assert.Equal(disposition, NovellaPolicy.ReplayMove(move, step, board));
    }
}
