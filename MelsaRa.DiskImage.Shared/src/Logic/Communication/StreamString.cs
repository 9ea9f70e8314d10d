/*
 * Frames strings on a stream as a two-byte big-endian byte count followed by the UTF-16
 * little-endian bytes of the text; MessageStream builds its messages from these frames. A read
 * fails with a MessageStreamException when the stream ends early or has been closed.
 */
using System;
using System.IO;
using System.Text;

namespace MelsaRa.DiskImage.Shared.Logic.Communication
{
	public class StreamString
	{
		private Stream ioStream;
		private UnicodeEncoding streamEncoding;

		public StreamString(Stream ioStream)
		{
			this.ioStream = ioStream ?? throw new ArgumentNullException(nameof(ioStream));
			streamEncoding = new UnicodeEncoding();
		}

		public string ReadString()
		{
			try
			{
				int high = ioStream.ReadByte();
				if (high == -1)
				{
					throw new IOException("Unexpected end of stream while reading length high byte");
				}

				int low = ioStream.ReadByte();
				if (low == -1)
				{
					throw new IOException("Unexpected end of stream while reading length low byte");
				}

				// The high byte comes first: bytes 0x01 and 0x2C give 1*256+44 = 300 bytes, which
				// decode to 150 characters.
				int len = (high * 256) + low;
				if (len < 0 || len > 65535)
				{
					throw new IOException($"Invalid string length: {len}");
				}

				// A zero length is a valid empty string, and no body bytes follow it.
				if (len == 0)
				{
					return string.Empty;
				}

				byte[] inBuffer = new byte[len];
				// One Read call may return fewer bytes than asked for on a pipe; reading continues
				// until the whole body has arrived or the stream ends.
				int bytesRead = 0;
				while (bytesRead < len)
				{
					int chunk = ioStream.Read(inBuffer, bytesRead, len - bytesRead);
					if (chunk == 0)
					{
						break;
					}
					bytesRead += chunk;
				}

				if (bytesRead != len)
				{
					throw new IOException($"Expected to read {len} bytes but only read {bytesRead} bytes");
				}

				return streamEncoding.GetString(inBuffer);
			}
			catch (Exception ex) when (ex is System.IO.IOException || ex is System.ObjectDisposedException)
			{
				MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error("StreamString.ReadString failed: " + ex.Message, ex);
				// Only I/O and closed-stream errors are wrapped; other exceptions pass through
				// unchanged.
				throw new MessageStreamException("Failed to read string from stream: " + ex.Message, ex);
			}
		}

		public int WriteString(string outString)
		{
			byte[] outBuffer = streamEncoding.GetBytes(outString);
			int len = outBuffer.Length;
			// The two-byte prefix can hold at most 65535, so a longer body is cut to that many
			// bytes.
			if (len > UInt16.MaxValue)
			{
				len = UInt16.MaxValue;
			}
			ioStream.WriteByte((byte)(len / 256));
			ioStream.WriteByte((byte)(len & 255));
			ioStream.Write(outBuffer, 0, len);
			// Flushing after each string sends it at once, so the reader on the other end isn't
			// left waiting on buffered bytes.
			ioStream.Flush();

			return outBuffer.Length + 2;
		}
	}
}
