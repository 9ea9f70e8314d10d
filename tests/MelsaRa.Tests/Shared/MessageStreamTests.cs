/*
 * Exercises MessageStream, which frames a serialized StatusMessage behind a protocol tag and a
 * body length, all written as strings through StreamString. The tests write a message and then an
 * answer into one MemoryStream and read them back in the same order. They also feed a body in
 * 64-byte pieces, check that the checksum ignores case but covers progress, and require each
 * malformed frame to fail with its own error code.
 */
using System.Xml.Serialization;
using MelsaRa.DiskImage.Shared.Logic.Communication;

namespace MelsaRa.Tests.Shared;

public class MessageStreamTests
{
    [Fact]
    public void RoundTrip_ThenAnswer()
    {
        var id = Guid.NewGuid();
        var ms = new MemoryStream();
        // Two separate MessageStream instances share one buffer: the message goes in first and the
        // answer after it, so the reader has to consume them in that order.
        new MessageStream(ms).SendMessageToServer(new StatusMessage(id) { Text = "Läuft | 42%" });
        new MessageStream(ms).SendAnswerToClient(false);
        // Both writes left the position at the end, so it is rewound before reading.
        ms.Position = 0;

        var reader = new MessageStream(ms);
        StatusMessage msg = reader.ReceiveMessageFromClient();
        Assert.True(msg.IsStart);
        Assert.Equal((id, "Läuft | 42%"), (msg.BackupID, msg.Text));
        Assert.False(reader.ReceiveAnswerFromServer());
    }

    [Fact]
    public void Receive_ReadsABodyThatArrivesInPieces()
    {
        var id = Guid.NewGuid();
        var ms = new MemoryStream();
        new MessageStream(ms).SendMessageToServer(new StatusMessage(id) { Text = "Sichern 7%" });
        ms.Position = 0;

        // PieceStream makes the reader loop, because one Read never returns more than 64 bytes and
        // the serialized message is longer than that.
        StatusMessage msg = new MessageStream(new PieceStream(ms)).ReceiveMessageFromClient();
        Assert.Equal((id, "Sichern 7%"), (msg.BackupID, msg.Text));
    }

    /// <summary>Hands over at most 64 bytes per read, as a pipe may.</summary>
    private sealed class PieceStream(Stream inner) : Stream
    {
        /// <summary>
        /// Clamps each request to 64 bytes, so a reader that expects one Read to fill its buffer
        /// would get a cut-off body.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, Math.Min(count, 64));
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    [Fact]
    public void Checksum_IgnoresCase_ButNotProgress()
    {
        var a = new StatusMessage(7) { Text = "x" };
        // The computed checksum is stored in upper case, so verification has to compare without
        // regard to case.
        a.Checksum = MessageChecksum.Compute(a).ToUpperInvariant();
        Assert.True(MessageChecksum.VerifyChecksum(a));
        // Changing Progress after the checksum was set makes verification fail, so Progress is
        // part of the checksummed data.
        a.Progress = 8;
        Assert.False(MessageChecksum.VerifyChecksum(a));
    }

    [Theory]
    [InlineData(null, "bad", 12304)]
    [InlineData("tampered", null, 12289)]
    [InlineData(null, "oversize", 12306)]
    public void Receive_RejectsBadFrames(string tamper, string frame, int errorCode)
    {
        var msg = new StatusMessage(Guid.NewGuid()) { Text = "ok" };
        msg.Checksum = MessageChecksum.Compute(msg);
        // The checksum was computed over "ok", so replacing Text afterwards leaves a stale
        // checksum inside framing that is otherwise well formed.
        if (tamper != null) msg.Text = tamper;
        var sw = new StringWriter();
        new XmlSerializer(typeof(StatusMessage)).Serialize(sw, msg);
        string xml = sw.ToString();

        var ms = new MemoryStream();
        var ss = new StreamString(ms);
        // The first string is the protocol tag, which the "bad" case replaces with another value.
        ss.WriteString(frame == "bad" ? "other-v0" : "oodipe-pipe-v1.0");
        // The second string is the body length, which the "oversize" case replaces with 2000000
        // instead of the real xml.Length.
        ss.WriteString(frame == "oversize" ? "2000000" : xml.Length.ToString());
        ss.WriteString(xml);
        ms.Position = 0;

        // Each bad frame must surface as a MessageStreamException carrying the error code given
        // for its case.
        var ex = Assert.Throws<MessageStreamException>(() => new MessageStream(ms).ReceiveMessageFromClient());
        Assert.Equal(errorCode, ex.ErrorCode);
    }
}
