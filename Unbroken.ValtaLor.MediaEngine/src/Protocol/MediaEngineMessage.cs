/*
 * Frames protobuf messages on a stream as a 4-byte little-endian length followed by the serialized
 * payload, with matching async and blocking readers. Writers reject payloads over the protocol
 * maximum. Readers return null when the stream ends cleanly before a length prefix and throw when
 * a prefix or payload is cut short. New messages are stamped with the current protocol version,
 * and parsing rejects any other version. Correlation ids come from a single counter shared across
 * the process.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using Google.Protobuf;

namespace Unbroken.ValtaLor.MediaEngine.Protocol;

internal sealed partial class MediaEngineMessage
{
    /// <summary>
    /// Generated protobuf constructors call this hook, so each new message carries the current
    /// version without callers setting it.
    /// </summary>
    partial void OnConstruction()
    {
        ProtocolVersion = MediaEngineProtocolConstants.ProtocolVersion;
    }
}

internal static class MediaEnginePipeProtocol
{
    /// <summary>
    /// Process-wide and incremented atomically, so ids stay unique across threads; the first id
    /// ends in 1.
    /// </summary>
    static long _nextCorrelationId;

    public static string NextCorrelationId(string prefix)
    {
        ArgumentException.ThrowIfNullOrEmpty(prefix);

        // Example: prefix "req" on the third call yields "req3". The invariant culture keeps the
        // digits free of locale formatting.
        return prefix + Interlocked.Increment(ref _nextCorrelationId).ToString(CultureInfo.InvariantCulture);
    }

    public static async ValueTask WriteMessageAsync(
        Stream stream,
        MediaEngineMessage message,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(message);

        // Serializing first makes the length known, and the size check runs before any byte is
        // written, so an oversized message leaves the stream untouched.
        var payload = message.ToByteArray();
        if (payload.Length > MediaEngineProtocolConstants.MaxMessageLength)
        {
            throw new InvalidOperationException(
                $"Message length {payload.Length} exceeds maximum {MediaEngineProtocolConstants.MaxMessageLength}.");
        }

        var lengthPrefix = new byte[sizeof(int)];
        // Example: a 300-byte payload gives the prefix bytes 2C 01 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(lengthPrefix, payload.Length);
        await stream.WriteAsync(lengthPrefix, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
    }

    public static async ValueTask<MediaEngineMessage?> ReadMessageAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var lengthPrefix = new byte[sizeof(int)];
        var firstRead = await ReadAtLeastAsync(stream, lengthPrefix, cancellationToken)
            .ConfigureAwait(false);
        // Zero bytes means the peer closed at a message boundary, which is the normal end of the
        // conversation.
        if (firstRead == 0)
        {
            return null;
        }

        // One to three bytes means the stream ended partway through the prefix.
        if (firstRead != lengthPrefix.Length)
        {
            throw new EndOfStreamException("Pipe closed while reading a media engine message length.");
        }

        var length = BinaryPrimitives.ReadInt32LittleEndian(lengthPrefix);
        // Zero, negative and over-maximum lengths all throw before the buffer is allocated, so the
        // allocation size is bounded by the protocol maximum.
        if (length is <= 0 or > MediaEngineProtocolConstants.MaxMessageLength)
        {
            throw new InvalidDataException($"Invalid media engine message length: {length}.");
        }

        var payload = new byte[length];
        if (await ReadAtLeastAsync(stream, payload, cancellationToken).ConfigureAwait(false) != length)
        {
            throw new EndOfStreamException("Pipe closed while reading a media engine message payload.");
        }

        return ParseMessage(payload);
    }

    /// <summary>
    /// Blocking counterpart of ReadMessageAsync, with the same framing and the same null and
    /// exception rules.
    /// </summary>
    public static MediaEngineMessage? ReadMessage(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var lengthPrefix = new byte[sizeof(int)];
        var firstRead = ReadAtLeast(stream, lengthPrefix);
        if (firstRead == 0)
        {
            return null;
        }

        if (firstRead != lengthPrefix.Length)
        {
            throw new EndOfStreamException("Pipe closed while reading a media engine message length.");
        }

        var length = BinaryPrimitives.ReadInt32LittleEndian(lengthPrefix);
        if (length is <= 0 or > MediaEngineProtocolConstants.MaxMessageLength)
        {
            throw new InvalidDataException($"Invalid media engine message length: {length}.");
        }

        var payload = new byte[length];
        if (ReadAtLeast(stream, payload) != length)
        {
            throw new EndOfStreamException("Pipe closed while reading a media engine message payload.");
        }

        return ParseMessage(payload);
    }

    /// <summary>
    /// Shared by both readers. A malformed payload throws from the protobuf parser, and a version
    /// mismatch throws InvalidDataException.
    /// </summary>
    static MediaEngineMessage ParseMessage(byte[] payload)
    {
        var message = MediaEngineMessage.Parser.ParseFrom(payload);
        if (message.ProtocolVersion != MediaEngineProtocolConstants.ProtocolVersion)
        {
            throw new InvalidDataException(
                $"Unsupported media engine protocol version: {message.ProtocolVersion}.");
        }

        return message;
    }

    /// <summary>
    /// Loops because a single stream read may return fewer bytes than requested. The result falls
    /// short of buffer.Length only when the stream ended first.
    /// </summary>
    static async ValueTask<int> ReadAtLeastAsync(
        Stream stream,
        byte[] buffer,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(buffer);

        var total = 0;
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(
                    buffer.AsMemory(total, buffer.Length - total),
                    cancellationToken)
                .ConfigureAwait(false);
            // A zero-byte read means end of stream; stopping here lets callers compare the total
            // against the buffer length to tell a short read from a full one.
            if (read == 0)
            {
                break;
            }

            total += read;
        }

        return total;
    }

    static int ReadAtLeast(Stream stream, byte[] buffer)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(buffer);

        var total = 0;
        while (total < buffer.Length)
        {
            var read = stream.Read(buffer, total, buffer.Length - total);
            if (read == 0)
            {
                break;
            }

            total += read;
        }

        return total;
    }
}
