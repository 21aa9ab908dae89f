/*
 * Builds frames with FrameCodec.Encode under the server-to-client limits and feeds them to a fresh
 * FrameReceiver, checking the outcome, the header and the payload. The helper fixes session 42 and
 * takes MsgType from the message; the chunking test builds its own header and payload instead.
 */
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using Xunit;

namespace ALIVE.Tests.Core;

/// <summary>The v1 frame: encoded as a peer sends it, received whole, chunked, and refused when damaged.</summary>
public class FrameTests
{
    private static IReadOnlyList<byte[]> Encode(IWireMessage message, uint seq, uint chunkId = 1)
    {
        var header = new FrameHeader { MsgType = message.MessageType, Seq = seq, SessionId = 42 };
        return FrameCodec.Encode(header, WireMessage.ToPayload(message), FrameLimits.ServerToClient, chunkId);
    }

    [Fact]
    public void A_message_comes_through_whole()
    {
        // A negative balance and a ushort count check that signed and unsigned fields survive the
        // round trip.
        var sent = new SessionReady { SessionId = 42, PlatformId = "Steam_1", BalanceMinor = -1050, MailCount = 3 };
        var frames = Encode(sent, 1);
        Assert.Single(frames);

        var result = new FrameReceiver(FrameLimits.ServerToClient).Receive(frames[0], 0);

        Assert.Equal(DecodeOutcome.Complete, result.Outcome);
        Assert.Equal(MessageTypes.SessionReady, result.Header!.MsgType);
        Assert.True(WireMessage.TryParse(result.Payload!, SessionReady.Read, out var got, out _, out _));
        Assert.Equal("Steam_1", got!.PlatformId);
        Assert.Equal(-1050, got.BalanceMinor);
        Assert.Equal((ushort)3, got.MailCount);
    }

    [Fact]
    public void A_large_message_is_chunked_and_reassembled()
    {
        // Seed 7 makes the noise, and so the frames, the same on every run.
        var random = new Random(7);
        var noise = new byte[40000];
        random.NextBytes(noise);
        var header = new FrameHeader { MsgType = MessageTypes.SessionReady, Seq = 2, SessionId = 42 };
        var payload = ByteString.CopyFrom(noise);
        var frames = FrameCodec.Encode(header, payload, FrameLimits.ServerToClient, 9);
        // 40000 bytes do not fit into one frame under FrameLimits.ServerToClient, so Encode splits
        // them.
        Assert.True(frames.Count > 1);

        var receiver = new FrameReceiver(FrameLimits.ServerToClient);
        for (int i = 0; i < frames.Count - 1; i++)
        {
            // Every chunk except the last leaves the receiver pending.
            Assert.Equal(DecodeOutcome.Pending, receiver.Receive(frames[i], 0).Outcome);
        }
        var last = receiver.Receive(frames[^1], 0);

        Assert.Equal(DecodeOutcome.Complete, last.Outcome);
        Assert.Equal(noise, last.Payload!.ToArray());
    }

    [Fact]
    public void A_corrupted_frame_is_refused()
    {
        var frame = Encode(new Heartbeat(), 3)[0];
        // XOR with 0x5A flips bits in the last byte, so the receiver's CRC check fails.
        frame[frame.Length - 1] ^= 0x5A;

        var result = new FrameReceiver(FrameLimits.ServerToClient).Receive(frame, 0);

        Assert.Equal(DecodeOutcome.Rejected, result.Outcome);
        Assert.Equal(ErrorCode.BadCrc, result.Error);
        Assert.Null(result.Payload);
    }
}
