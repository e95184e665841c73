/*
 * Checks the pipe framing used to carry media engine messages. Each frame is a 4-byte
 * little-endian length followed by a protobuf message, read back with either a blocking or an
 * async reader. Commands from MediaEngineCommands are wrapped by ToMessage in an envelope that
 * holds the session id, a correlation id and protocol version 3. Both readers return null at a
 * clean end of stream. They throw when a frame is cut short, when the length is zero, negative or
 * above 1,048,576 bytes, or when the version is not 3.
 */
using System.Buffers.Binary;
using Google.Protobuf;
using Unbroken.ValtaLor.MediaEngine;
using Unbroken.ValtaLor.MediaEngine.Protocol;
using Unbroken.ValtaLor.MediaEngine.WindowsClient;

namespace ValtaLor.Tests.MediaEngine;

public class MediaEnginePipeProtocolTests
{
    /// <summary>
    /// One of each command builder, so that every payload kind passes through the framing.
    /// </summary>
    static MediaEngineCommand[] AllCommands() =>
    [
        MediaEngineCommands.CreateSession(MediaEngineSessionKind.Video, MediaEngineHardwareAcceleration.Automatic),
        MediaEngineCommands.Open(@"C:\Videos\intro.mp4", autoPlay: true),
        MediaEngineCommands.Play(),
        MediaEngineCommands.Pause(),
        MediaEngineCommands.Stop(),
        MediaEngineCommands.Seek(90_500),
        MediaEngineCommands.SetVolume(35),
        MediaEngineCommands.SetMute(true),
        MediaEngineCommands.SetLoop(true),
        MediaEngineCommands.CloseSession(),
        MediaEngineCommands.Shutdown(),
    ];

    [Fact]
    public async Task Every_command_survives_the_framing_with_its_envelope()
    {
        var sent = AllCommands().Select(command => command.ToMessage("session-1")).ToList();
        // A null session id is sent as the empty string, since protobuf string fields hold no
        // null.
        sent.Add(MediaEngineCommands.Shutdown().ToMessage(null));
        using var stream = new MemoryStream();
        foreach (var message in sent)
        {
            await MediaEnginePipeProtocol.WriteMessageAsync(stream, message, CancellationToken.None);
        }

        // The stream is rewound so that the messages just written can be read back in order.
        stream.Position = 0;
        for (var i = 0; i < sent.Count; i++)
        {
            // Alternates the blocking and the async reader over the same stream.
            var received = i % 2 == 0
                ? MediaEnginePipeProtocol.ReadMessage(stream)
                : await MediaEnginePipeProtocol.ReadMessageAsync(stream, CancellationToken.None);
            // Protobuf messages compare by value, so equality covers every field of the envelope
            // and payload.
            Assert.Equal(sent[i], received);
            Assert.Equal(3, received!.ProtocolVersion);
            Assert.Equal(MediaEngineMessage.PayloadOneofCase.Command, received.PayloadCase);
        }

        // With no bytes left, both readers return null rather than throwing.
        Assert.Null(MediaEnginePipeProtocol.ReadMessage(stream));
        Assert.Null(await MediaEnginePipeProtocol.ReadMessageAsync(stream, CancellationToken.None));
        Assert.Equal("session-1", sent[0].SessionId);
        Assert.Equal("", sent[^1].SessionId);
        // Each correlation id starts with the lower-case command name and is unique across the
        // batch.
        Assert.StartsWith("createsession", sent[0].CorrelationId);
        Assert.StartsWith("open", sent[1].CorrelationId);
        Assert.Equal(sent.Count, sent.Select(message => message.CorrelationId).Distinct().Count());
        // The public acceleration enum is mapped onto the protocol's own enum.
        Assert.Equal(MediaEngineHardwareAccelerationMode.Automatic, sent[0].Command.CreateSession.HardwareAcceleration);
        Assert.Equal(90_500, sent[5].Command.Seek.PositionMilliseconds);
    }

    [Fact]
    public async Task Oversized_messages_are_refused_by_writer_and_reader()
    {
        // A path of 1,048,577 characters makes the message larger than the limit, so the writer
        // throws before writing.
        var message = MediaEngineCommands.Open(new string('x', 1_048_577), autoPlay: false).ToMessage("s");
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => MediaEnginePipeProtocol.WriteMessageAsync(new MemoryStream(), message, CancellationToken.None).AsTask());

        // Lengths just over the limit, zero and negative are all refused, so a frame always has a
        // body.
        foreach (var length in new[] { 1_048_577, 0, -1 })
        {
            var prefix = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(prefix, length);
            Assert.Throws<InvalidDataException>(() => MediaEnginePipeProtocol.ReadMessage(new MemoryStream(prefix)));
            await Assert.ThrowsAsync<InvalidDataException>(
                () => MediaEnginePipeProtocol.ReadMessageAsync(new MemoryStream(prefix), CancellationToken.None).AsTask());
        }
    }

    [Fact]
    public async Task A_message_of_another_protocol_version_is_refused()
    {
        var message = MediaEngineCommands.Play().ToMessage("s");
        // The writer accepts any version, and only the readers check it.
        message.ProtocolVersion = 2;
        using var stream = new MemoryStream();
        await MediaEnginePipeProtocol.WriteMessageAsync(stream, message, CancellationToken.None);

        stream.Position = 0;
        Assert.Throws<InvalidDataException>(() => MediaEnginePipeProtocol.ReadMessage(stream));
        stream.Position = 0;
        await Assert.ThrowsAsync<InvalidDataException>(
            () => MediaEnginePipeProtocol.ReadMessageAsync(stream, CancellationToken.None).AsTask());
    }

    [Fact]
    public async Task A_stream_that_ends_inside_a_frame_is_an_error()
    {
        // The prefix promises 20 bytes but only 10 follow, so the reader hits the end inside the
        // body.
        var frame = new byte[4 + 10];
        BinaryPrimitives.WriteInt32LittleEndian(frame, 20);
        Assert.Throws<EndOfStreamException>(() => MediaEnginePipeProtocol.ReadMessage(new MemoryStream(frame)));
        await Assert.ThrowsAsync<EndOfStreamException>(
            () => MediaEnginePipeProtocol.ReadMessageAsync(new MemoryStream(frame[..2]), CancellationToken.None).AsTask());
    }

    [Fact]
    public void An_undefined_hardware_acceleration_is_not_sent()
    {
        // The value 7 is not defined in the acceleration enum, so the builder refuses it before
        // any message exists.
        Assert.Throws<ArgumentOutOfRangeException>(
            () => MediaEngineCommands.CreateSession(MediaEngineSessionKind.Video, (MediaEngineHardwareAcceleration)7));
    }
}
