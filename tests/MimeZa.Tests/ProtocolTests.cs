/*
 * Exercises FrameCodec's length-prefixed JSON frames and GameEventProtocol's checks on published
 * events and on bootstrap snapshots. Bad frames are built by hand here: a 4-byte big-endian length
 * followed by a UTF-8 JSON envelope with Type and Data. Bootstraps are hashed with
 * GameEventProtocol.Hash, so that only the gap or the edited field is what makes them fail.
 */
using System.Buffers.Binary;
using System.Text;
using MimeZa.Networking;

namespace MimeZa.Tests;

public class ProtocolTests
{
    /// <summary>
    /// One epoch is shared by every event and bootstrap in the class, so they agree with each
    /// other.
    /// </summary>
    static readonly string Epoch = Guid.NewGuid().ToString("N");

    [Fact]
    public async Task FrameReadsBackWhatWasWritten()
    {
        var stream = new MemoryStream();
        await FrameCodec.WriteAsync(stream, "ping", new PingMessage(42));
        // Rewinds so the read starts at the frame just written.
        stream.Position = 0;
        var message = await FrameCodec.ReadAsync(stream);
        Assert.Equal("ping", message.Type);
        Assert.Equal(42, FrameCodec.Body<PingMessage>(message).SentAt);
    }

    [Theory]
    [InlineData(1, "{}")]
    [InlineData(FrameCodec.MaxFrameBytes + 1, "{}")]
    [InlineData(-1, "{}")]
    [InlineData(0, "{\"Type\":\"ping\",\"Data\":[]}")]
    [InlineData(0, "{\"Type\":\"\",\"Data\":{}}")]
    [InlineData(0, "{\"Type\":\"ping\",\"Data\":{}")]
    public async Task BadLengthOrEnvelopeIsRefused(int length, string body)
    {
        // A length of 0 in the data means use the real body length; 1 cuts the body short,
        // MaxFrameBytes + 1 and -1 are out of range, and the last three bodies have an array Data,
        // an empty Type and a missing closing brace.
        var bytes = Encoding.UTF8.GetBytes(body);
        var frame = new byte[4 + bytes.Length];
        // The prefix is big-endian, so a 20-byte body gets the prefix bytes 00 00 00 14.
        BinaryPrimitives.WriteInt32BigEndian(frame, length == 0 ? bytes.Length : length);
        bytes.CopyTo(frame, 4);
        await Assert.ThrowsAsync<ProtocolException>(() => FrameCodec.ReadAsync(new MemoryStream(frame)));
    }

    static GameEvent Event(long sequence, string kind = "interaction", string payload = "{}") =>
        new(sequence, Guid.NewGuid().ToString("N"), kind, "door:1", payload, "Scene 1", Epoch);

    static GameEventBootstrap Bootstrap(params GameEvent[] events)
    {
        var value = new GameEventBootstrap(Epoch, 0, events.Length, new WorldState("Scene 1", "Scene 1", new()), events.ToList(), "", "{}");
        // Hash runs on the value built with an empty Sha256, and its result is then stored in that
        // field.
        return value with { Sha256 = GameEventProtocol.Hash(value) };
    }

    [Theory]
    [InlineData("unknown", "{}")]
    [InlineData("interaction", null)]
    public void EventOutsideLimitsIsRefused(string kind, string? payload)
    {
        // The row with a null payload becomes a string one byte over MaxPayloadBytes; the other
        // row uses an unknown kind.
        var value = Event(1, kind, payload ?? new string('x', GameEventProtocol.MaxPayloadBytes + 1));
        Assert.Throws<ProtocolException>(() => GameEventProtocol.Validate(
            new GameEventPublish(value.RequestId, value.Kind, value.ObjectId, value.Payload, value.Scene, value.Epoch)));
    }

    [Fact]
    public void BootstrapWithGapOrWrongHashIsRefused()
    {
        // Sequences 1 and 2 with a matching hash pass; 1 then 3 leaves a gap, and changing
        // GameCheckpoint after hashing no longer matches the stored hash.
        GameEventProtocol.ValidateBootstrap(Bootstrap(Event(1), Event(2)));
        var gap = Bootstrap(Event(1), Event(3));
        Assert.Throws<ProtocolException>(() => GameEventProtocol.ValidateBootstrap(gap));
        var tampered = Bootstrap(Event(1)) with { GameCheckpoint = "{\"changed\":1}" };
        Assert.Throws<ProtocolException>(() => GameEventProtocol.ValidateBootstrap(tampered));
    }
}
