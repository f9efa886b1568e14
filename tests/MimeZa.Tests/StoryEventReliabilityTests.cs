/*
 * Unit tests for the story event inbox and the reliable story outbox, built on helpers that make
 * sequenced events in one scene under one of two random epochs. The inbox tests first load a
 * checkpoint bootstrap, then add live events and replay them through Drain, which commits only the
 * event directly after the last applied sequence. The outbox tests enqueue story actions, check
 * that only the head is due and is retried on a timer, and accept echoes that must match the
 * request id and the content. Each test builds its own inbox or outbox, so no state carries
 * between tests.
 */
using MimeZa.GameIntegration;
using MimeZa.Networking;

namespace MimeZa.Tests;

public class StoryEventReliabilityTests {
    const string Scene = "Scene 3 - Game";
    static readonly string E1 = Guid.NewGuid().ToString("N"), E2 = Guid.NewGuid().ToString("N");

    /// <summary>
    /// The request id and id both derive from the sequence, so two events with the same sequence
    /// differ only by payload or epoch; the conflict test varies the payload.
    /// </summary>
    static GameEvent Event(long sequence, string? epoch = null, string payload = "native||") =>
        new(sequence, "r" + sequence, "interaction", "nativeClick:" + sequence, payload, Scene, epoch ?? E1);

    static GameEventBootstrap Bootstrap(string epoch, long checkpoint, params GameEvent[] events) {
        // The covered range runs from the checkpoint to the checkpoint plus the event count:
        // checkpoint 2 with events 3 and 4 gives 2 to 4.
        var value = new GameEventBootstrap(epoch, checkpoint, checkpoint + events.Length, new WorldState(Scene, Scene, new()), [.. events], "", "");
        // The hash is computed over the record before its own hash field is set, then stamped onto
        // a copy.
        return value with { Sha256 = GameEventProtocol.Hash(value) };
    }

    /// <summary>
    /// Copies the queued action's request id, kind, id and scene, so the echo matches unless a
    /// payload override makes the content differ.
    /// </summary>
    static GameEvent Echo(StoryOutgoing item, string? payload = null) => new(9, item.RequestId, item.Kind, item.Id, payload ?? item.Payload, item.Scene, E1);

    // Replays as the session does: the next event only when it follows the applied one, then commit.
    static List<long> Drain(StoryEventInbox inbox, ref long applied) {
        var replayed = new List<long>();
        // Stops at an empty inbox or at a gap, and commits each event before advancing applied.
        while (inbox.TryPeek(applied, out var next) && next!.Sequence == applied + 1) { inbox.Commit(next.Sequence); applied = next.Sequence; replayed.Add(applied); }
        return replayed;
    }

    [Fact]
    public void JournalAndLiveEventsReplayInSequenceOrderAcrossAGap() {
        // Applied starts at 2 to match the bootstrap's checkpoint.
        var inbox = new StoryEventInbox(); long applied = 2;
        inbox.ApplyBootstrap(Bootstrap(E1, 2, Event(3), Event(4)));
        // Event 6 arrives before 5, so the first drain stops after 4 at the gap.
        inbox.Add(Event(6));
        Assert.Equal([3, 4], Drain(inbox, ref applied));
        inbox.Add(Event(5));
        Assert.Equal([5, 6], Drain(inbox, ref applied));
        Assert.Equal(0, inbox.PendingCount);
    }

    [Fact]
    public void RedeliveryIsIgnoredButAConflictingEventOrAGapIsRefused() {
        var inbox = new StoryEventInbox();
        inbox.ApplyBootstrap(Bootstrap(E1, 0));
        // The second event 1 is a redelivery and is dropped, leaving events 1 and 3.
        inbox.Add(Event(1)); inbox.Add(Event(1)); inbox.Add(Event(3));
        Assert.Equal(2, inbox.PendingCount);
        Assert.Throws<ProtocolException>(() => inbox.Add(Event(1, payload: "native|other|")));
        // Event 1 is still ahead of 3, so committing 3 out of order is refused.
        Assert.Throws<ProtocolException>(() => inbox.Commit(3));
        inbox.Commit(1);
        // Sequence 2 was never added, so it cannot be committed.
        Assert.Throws<ProtocolException>(() => inbox.Commit(2));
        // Once 1 is committed, a redelivery of 1 is dropped even with a different payload, so only
        // event 3 stays pending.
        inbox.Add(Event(1, payload: "native|other|"));
        Assert.Equal(1, inbox.PendingCount);
    }

    [Fact]
    public void ACheckpointEpochReplacesTheOldOneAndRetiresIt() {
        var inbox = new StoryEventInbox(); long applied = 5;
        inbox.ApplyBootstrap(Bootstrap(E1, 0));
        inbox.Add(Event(1)); inbox.Add(Event(2));
        // The new epoch's checkpoint 5 drops the pending events 1 and 2 of the old epoch.
        inbox.ApplyBootstrap(Bootstrap(E2, 5, Event(6, E2)));
        Assert.Equal(E2, inbox.Epoch);
        Assert.Equal([6], Drain(inbox, ref applied));
        // An event from the retired epoch is dropped, as are the later bootstraps: the retired
        // epoch, even at checkpoint 9, and a fresh epoch at checkpoint 4.
        inbox.Add(Event(3, E1));
        inbox.ApplyBootstrap(Bootstrap(E1, 9));
        inbox.ApplyBootstrap(Bootstrap(Guid.NewGuid().ToString("N"), 4));
        Assert.Equal(E2, inbox.Epoch);
        Assert.Equal(0, inbox.PendingCount);
    }

    [Fact]
    public void AFullInboxRefusesWithoutLosingWhatItHolds() {
        // Capacity of two pending events.
        var inbox = new StoryEventInbox(2); long applied = 0;
        inbox.ApplyBootstrap(Bootstrap(E1, 0));
        inbox.Add(Event(1)); inbox.Add(Event(2));
        Assert.Throws<ProtocolException>(() => inbox.Add(Event(3)));
        Assert.Equal([1, 2], Drain(inbox, ref applied));
    }

    [Fact]
    public void OnlyTheHeadIsSentAndItIsRetriedUntilAccepted() {
        // A sent head becomes due again one second after it was sent.
        var outbox = new ReliableStoryOutbox(retrySeconds: 1);
        var a = outbox.Enqueue("interaction", "nativeClick:a", "ask|native", Scene);
        var b = outbox.Enqueue("interaction", "nativeClick:b", "ask|native", Scene);
        Assert.Equal(a, outbox.PeekDue(0));
        // Only the head may be marked sent.
        Assert.Throws<ProtocolException>(() => outbox.MarkSent(b.RequestId, 0));
        outbox.MarkSent(a.RequestId, 0);
        // Half a second after sending, the head is not yet due; at one second it is.
        Assert.Null(outbox.PeekDue(.5));
        Assert.Equal(a, outbox.PeekDue(1));
        // A rejection at time 1 puts the next retry off past 1.5 and leaves its reason as the
        // status.
        outbox.RecordRejection("Disconnected.", 1);
        Assert.Null(outbox.PeekDue(1.5));
        Assert.Equal("Disconnected.", outbox.Status);
    }

    [Fact]
    public void AcceptanceMatchesRequestIdAndContentAndEmptiesTheQueueInOrder() {
        var outbox = new ReliableStoryOutbox();
        var a = outbox.Enqueue("interaction", "nativeClick:a", "ask|native", Scene);
        var b = outbox.Enqueue("encounter", "mitaController:x:lifecycle:drop", "ask|mita", Scene);
        // Neither b's echo nor an unrelated event removes anything while a is still the head.
        outbox.Accept(Echo(b));
        outbox.Accept(Event(4));
        Assert.Equal(2, outbox.Count);
        Assert.Throws<ProtocolException>(() => outbox.Accept(Echo(a, "ask|novella")));
        // Accepting the head also clears b, which was accepted earlier, so the queue empties in
        // order.
        outbox.Accept(Echo(a));
        Assert.Equal(0, outbox.Count);
        Assert.Equal("All story actions accepted", outbox.Status);
    }

    [Theory]
    [InlineData("interaction", "nativeClick:b")]
    [InlineData("menu", "nativeClick:b")]
    [InlineData("interaction", " ")]
    public void AFullOutboxOrAnInvalidActionIsRefusedUntilACheckpointCoversThePending(string kind, string id) {
        // One entry fills the outbox.
        var outbox = new ReliableStoryOutbox(maxEntries: 1);
        outbox.Enqueue("interaction", "nativeClick:a", "ask|native", Scene);
        // Refused for each case: the outbox is full, the kind "menu" is not allowed, or the id is
        // blank.
        Assert.False(outbox.TryEnqueue(kind, id, "ask|native", Scene, out var error));
        Assert.NotEmpty(error);
        outbox.AcceptCheckpoint();
        Assert.Equal(0, outbox.Count);
        // After the checkpoint clears the queue, only the valid interaction with a non-blank id
        // gets in.
        Assert.Equal(kind == "interaction" && id != " ", outbox.TryEnqueue(kind, id, "ask|native", Scene, out _));
    }
}
