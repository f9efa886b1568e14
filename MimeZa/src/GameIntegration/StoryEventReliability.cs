/*
 * Buffers host story events per epoch and releases them in sequence order, and queues local story
 * actions until the host echoes each one back. StoryEventInbox keeps events above a committed
 * sequence and lets a bootstrap switch epochs and retire the old one. It builds each change on
 * copies and installs it only after CheckBudget passes. ReliableStoryOutbox offers one action at a
 * time: PeekDue, MarkSent, then Accept or RecordRejection, with AcceptCheckpoint discarding
 * everything pending.
 */
using System.Linq;
using System.Text.Json;
using MimeZa.Networking;

namespace MimeZa.GameIntegration;

public sealed record StoryOutgoing(string Kind, string Id, string Payload, string Scene, string RequestId);

/// <summary>Epoch-scoped bounded client reorder buffer for bootstrap and live events.</summary>
public sealed class StoryEventInbox
{
    private readonly object gate = new();
    private readonly int maxEntries;
    private readonly Dictionary<string, SortedDictionary<long, GameEvent>> epochs = new(StringComparer.Ordinal);
    /// <summary>
    /// Retired epochs are ignored by Add and ApplyBootstrap, but retiredOrder keeps only the 64
    /// most recent. Once a 65th epoch is retired, the oldest is forgotten and could be accepted
    /// again.
    /// </summary>
    private readonly HashSet<string> retired = new(StringComparer.Ordinal);
    private readonly Queue<string> retiredOrder = new();
    private string epoch = "";
    /// <summary>
    /// Checkpoint of the last accepted bootstrap. A bootstrap for a different epoch with a lower
    /// checkpoint is ignored.
    /// </summary>
    private long baseline;
    /// <summary>
    /// Highest sequence already passed in the current epoch; events at or below it are dropped.
    /// </summary>
    private long committed;

    public StoryEventInbox(int maxEntries = 576) { if (maxEntries < 1) throw new ArgumentOutOfRangeException(nameof(maxEntries)); this.maxEntries = maxEntries; }
    public int PendingCount { get { lock (gate) return epochs.Values.Sum(x => x.Count); } }
    public string Epoch { get { lock (gate) return epoch; } }

    public void ApplyBootstrap(GameEventBootstrap value)
    {
        GameEventProtocol.ValidateBootstrap(value);
        lock (gate)
        {
            if (retired.Contains(value.Epoch) || (epoch.Length != 0 && value.Epoch != epoch && value.CheckpointSequence < baseline)) return;
            var next = epochs.TryGetValue(value.Epoch, out var old) ? new SortedDictionary<long, GameEvent>(old) : new SortedDictionary<long, GameEvent>();
            // Within the same epoch the floor never moves back. For example, committed 12 and
            // checkpoint 10 give floor 12, so events 11 and 12 are not delivered again.
            var floor = value.Epoch == epoch ? Math.Max(committed, value.CheckpointSequence) : value.CheckpointSequence;
            foreach (var stored in value.Events) if (stored.Sequence > floor) Insert(next, stored);
            foreach (var sequence in next.Keys.Where(x => x <= floor).ToArray()) next.Remove(sequence);
            var candidate = new Dictionary<string, SortedDictionary<long, GameEvent>>(epochs, StringComparer.Ordinal);
            // The outgoing epoch's buffer is dropped whole. Other buffered epochs are trimmed to
            // above the new checkpoint and removed when empty.
            if (epoch.Length != 0 && epoch != value.Epoch) candidate.Remove(epoch);
            foreach (var otherEpoch in candidate.Keys.Where(x => x != value.Epoch).ToArray())
            {
                var remaining = new SortedDictionary<long, GameEvent>(candidate[otherEpoch]);
                foreach (var sequence in remaining.Keys.Where(x => x <= value.CheckpointSequence).ToArray()) remaining.Remove(sequence);
                if (remaining.Count == 0) candidate.Remove(otherEpoch); else candidate[otherEpoch] = remaining;
            }
            candidate[value.Epoch] = next;
            CheckBudget(candidate);
            if (epoch.Length != 0 && epoch != value.Epoch){ retired.Add(epoch); retiredOrder.Enqueue(epoch); if (retiredOrder.Count > 64) retired.Remove(retiredOrder.Dequeue()); }
            epochs.Clear();
            foreach (var candidateEpoch in candidate) epochs.Add(candidateEpoch.Key, candidateEpoch.Value);
            epoch = value.Epoch; baseline = value.CheckpointSequence; committed = floor;
        }
    }

    public void Add(GameEvent value)
    {
        if (value is null || value.Sequence < 1) throw new ProtocolException("Invalid story event sequence.");
        GameEventProtocol.Validate(new GameEventPublish(value.RequestId, value.Kind, value.ObjectId, value.Payload, value.Scene, value.Epoch));
        lock (gate)
        {
            // Events for other non-retired epochs are still buffered, so live events that arrive
            // before their bootstrap are kept.
            if (retired.Contains(value.Epoch) || (value.Epoch == epoch && value.Sequence <= committed)) return;
            var next = epochs.TryGetValue(value.Epoch, out var old) ? new SortedDictionary<long, GameEvent>(old) : new SortedDictionary<long, GameEvent>();
            Insert(next, value);
            // The budget is checked on a copy, so a rejected event leaves the inbox unchanged.
            var candidate = new Dictionary<string, SortedDictionary<long, GameEvent>>(epochs, StringComparer.Ordinal) { [value.Epoch] = next };
            CheckBudget(candidate);
            epochs[value.Epoch] = next;
        }
    }

    /// <summary>
    /// Works on the current epoch only. It discards entries at or below expectedAfter, raises
    /// committed to that value, and returns the lowest remaining event without removing it, even
    /// when that event is not expectedAfter + 1.
    /// </summary>
    public bool TryPeek(long expectedAfter, out GameEvent? item)
    {
        lock (gate)
        {
            item = null;
            if (!epochs.TryGetValue(epoch, out var entries)) return false;
            foreach (var stale in entries.Keys.Where(x => x <= expectedAfter).ToArray()) entries.Remove(stale);
            committed = Math.Max(committed, expectedAfter);
            if (entries.Count == 0) return false;
            item = entries.First().Value;
            return true;
        }
    }

    public void Commit(long sequence)
    {
        lock (gate)
        {
            // Older sequences are ignored, and committing the current value again changes nothing.
            // A jump of more than one throws: with committed at 5, only 6 is accepted, and only if
            // event 6 is buffered.
            if (sequence < committed) return;
            if (sequence > committed + 1) throw new ProtocolException("Cannot acknowledge a story event gap.");
            if (sequence > committed && (!epochs.TryGetValue(epoch, out var entries) || !entries.ContainsKey(sequence))) throw new ProtocolException("Cannot commit an absent story event.");
            committed = sequence;
            if (epochs.TryGetValue(epoch, out var retained)) foreach (var stale in retained.Keys.Where(x => x <= sequence).ToArray()) retained.Remove(stale);
        }
    }

    public void Remove(long sequence) => Commit(sequence);

    private static void Insert(SortedDictionary<long, GameEvent> entries, GameEvent value)
    {
        // A redelivered event equal to the stored one is accepted; a different event under the
        // same sequence throws.
        if (entries.TryGetValue(value.Sequence, out var prior) && prior != value) throw new ProtocolException("Conflicting duplicate story event.");
        entries[value.Sequence] = value;
    }


    private void CheckBudget(Dictionary<string, SortedDictionary<long, GameEvent>> candidate)
    {
        // Limits are four epochs, maxEntries events in total, and 1,310,720 bytes (1.25 MiB) of
        // serialized JSON across all buffered events.
        if (candidate.Count > 4
            || candidate.Values.Sum(x => x.Count) > maxEntries
            || JsonSerializer.SerializeToUtf8Bytes(candidate.Values.SelectMany(x => x.Values)).Length > 1310720)
            throw new ProtocolException("Story inbox budget exceeded; reconnect at a checkpoint.");
    }
}

/// <summary>Ordered client outbox that retains an action until exact host acknowledgement or checkpoint.</summary>
public sealed class ReliableStoryOutbox
{
    private readonly object gate = new();
    private readonly double retrySeconds;
    private readonly int maxEntries;
    private readonly Queue<StoryOutgoing> pending = new();
    /// <summary>
    /// Request ids acknowledged out of order are held here until every earlier pending action is
    /// also acknowledged.
    /// </summary>
    private readonly HashSet<string> accepted = new(StringComparer.Ordinal);
    private double nextAttempt = double.NegativeInfinity;
    private string status = "No pending story actions";

    public ReliableStoryOutbox(double retrySeconds = 1, int maxEntries = 512)
    { if (!double.IsFinite(retrySeconds) || retrySeconds <= 0 || maxEntries < 1) throw new ArgumentOutOfRangeException(nameof(retrySeconds)); this.retrySeconds = retrySeconds; this.maxEntries = maxEntries; }
    public int Count { get { lock (gate) return pending.Count; } }
    public string Status { get { lock (gate) return status; } }

    public StoryOutgoing Enqueue(string kind, string id, string payload, string scene)
    {
        var item = new StoryOutgoing(kind, id, payload, scene, Guid.NewGuid().ToString("N"));
        GameEventProtocol.Validate(new GameEventPublish(item.RequestId, kind, id, payload, scene, Guid.Empty.ToString("N")));
        lock (gate)
        {
            if (pending.Count >= maxEntries) throw new ProtocolException("Story outbox is full; pause gameplay and commit a shared checkpoint.");
            // A new head arriving after an empty queue is due at once, without inheriting an old
            // retry delay.
            if (pending.Count == 0) nextAttempt = double.NegativeInfinity;
            pending.Enqueue(item);
            status = "Story action awaiting host acceptance";
            return item;
        }
    }

    public bool TryEnqueue(string kind, string id, string payload, string scene, out string error)
    {
        // Only ProtocolException becomes a false result and status text; other exceptions
        // propagate.
        try { Enqueue(kind, id, payload, scene); error = ""; return true; }
        catch (ProtocolException ex) { lock (gate) status = error = ex.Message; return false; }
    }

    public StoryOutgoing? PeekDue(double now)
    {
        if (!double.IsFinite(now)) throw new ArgumentOutOfRangeException(nameof(now));
        // Only the head is offered, so later actions wait until it is accepted and the order is
        // kept.
        lock (gate) return pending.Count != 0 && now >= nextAttempt ? pending.Peek() : null;
    }

    public void MarkSent(string requestId, double now)
    {
        if (!double.IsFinite(now)) throw new ArgumentOutOfRangeException(nameof(now));
        lock (gate)
        {
            // Rejects any id other than the head's, so a stale send cannot reset the retry timer.
            if (pending.Count == 0 || pending.Peek().RequestId != requestId) throw new ProtocolException("Only the pending story action may be sent.");
            nextAttempt = now + retrySeconds;
            status = "Story action sent; waiting for authoritative acceptance";
        }
    }

    public void Accept(GameEvent value)
    {
        lock (gate)
        {
            var current = pending.FirstOrDefault(x => x.RequestId == value.RequestId);
            if (current is null) return; // Broadcasts from other players are not local acceptances.
            if (current.Kind != value.Kind || current.Id != value.ObjectId || current.Payload != value.Payload || current.Scene != value.Scene)
                throw new ProtocolException("Host acknowledgement differs from pending story action.");
            accepted.Add(value.RequestId);
            // Dequeues the head and each following action that is already accepted. With A, B and
            // C pending and B accepted first, nothing leaves until A is accepted, and then A and B
            // leave together.
            while (pending.Count != 0 && accepted.Remove(pending.Peek().RequestId)) { pending.Dequeue(); nextAttempt = double.NegativeInfinity; }
            status = pending.Count == 0 ? "All story actions accepted" : "Story action awaiting host acceptance";
        }
    }

    public void RecordRejection(string reason, double now)
    {
        if (!double.IsFinite(now)) throw new ArgumentOutOfRangeException(nameof(now));
        // The action stays queued; only the next attempt is pushed back by retrySeconds.
        lock (gate) { status = reason; nextAttempt = now + retrySeconds; }
    }

    public void AcceptCheckpoint()
    {
        lock (gate) { pending.Clear(); accepted.Clear(); nextAttempt = double.NegativeInfinity; status = "Pending native actions covered by accepted checkpoint"; }
    }
}
