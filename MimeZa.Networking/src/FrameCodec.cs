/*
 * Sends and receives messages as frames: a 4-byte big-endian length followed by a UTF-8 JSON
 * object with Type and Data. Both directions enforce a 64 KiB body limit. Reading also requires a
 * Type of 1 to 32 characters and an object-valued Data. Writes issue the header and the body as
 * separate stream writes, so concurrent writers must be serialized by the caller. Body then turns
 * Data into a typed value.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace MimeZa.Networking;

public static class FrameCodec
{
    public const int MaxFrameBytes = 64 * 1024;
    public static async Task WriteAsync<T>(Stream stream, string type, T data,
        CancellationToken ct = default)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(new { Type = type, Data = data });
        if (body.Length > MaxFrameBytes) throw new ProtocolException("Frame budget exceeded.");
        // The header holds only the body length; the 4 header bytes are not counted.
        var header = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(header, body.Length);
        await stream.WriteAsync(header, ct).ConfigureAwait(false);
        await stream.WriteAsync(body, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    public static async Task<WireMessage> ReadAsync(Stream stream, CancellationToken ct = default)
    {
        var header = new byte[4];
        await ReadExactly(stream, header, ct).ConfigureAwait(false);
        int length = BinaryPrimitives.ReadInt32BigEndian(header);
        // Two bytes is the smallest JSON object, "{}". A header with its top bit set reads as
        // negative and is rejected too.
        if (length is < 2 or > MaxFrameBytes) throw new ProtocolException("Invalid frame length.");
        var body = new byte[length];
        await ReadExactly(stream, body, ct).ConfigureAwait(false);
        try
        {
            var message = JsonSerializer.Deserialize<WireMessage>(body) ?? throw new ProtocolException("Empty frame.");
            if (string.IsNullOrEmpty(message.Type) || message.Type.Length > 32 || message.Data.ValueKind != JsonValueKind.Object)
                throw new ProtocolException("Invalid message envelope.");
            return message;
        }
        catch (JsonException ex) { throw new ProtocolException("Malformed JSON: " + ex.GetType().Name); }
    }

    private static async Task ReadExactly(Stream stream, byte[] bytes, CancellationToken ct)
    {
        int offset = 0;
        while (offset < bytes.Length)
        {
            int read = await stream.ReadAsync(bytes.AsMemory(offset), ct).ConfigureAwait(false);
            // EndOfStreamException derives from IOException, so callers that filter on IOException
            // treat a mid-frame close as a normal disconnect.
            if (read == 0) throw new EndOfStreamException("Connection closed during frame.");
            offset += read;
        }
    }

    public static T Body<T>(WireMessage message) =>
        JsonSerializer.Deserialize<T>(message.Data) ?? throw new ProtocolException("Missing message body.");
}
