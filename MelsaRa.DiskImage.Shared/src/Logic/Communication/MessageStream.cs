/*
 * Sends and receives StatusMessage objects over a stream as a fixed sequence of StreamString
 * frames: the connection version tag, the XML body length in characters as decimal text, then the
 * XML body. SendMessageToServer sets the checksum before serializing. ReceiveMessageFromClient
 * checks tag, size, body, XML and checksum in that order and reports each failure as a
 * MessageStreamException with a numeric code. Answers use a shorter exchange: the tag followed by
 * "true" or "false". Nothing else marks where a message ends, so each side must read exactly the
 * frames the other writes, in the same order.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace MelsaRa.DiskImage.Shared.Logic.Communication
{
	public class MessageStream
	{
		private StreamString? StreamString;

		// Upper bound for an announced message size; anything larger indicates a corrupted
		// or hostile stream and is rejected before the read loop can spin.
		private const int MAX_MESSAGE_SIZE_BYTES = 1024 * 1024;

		public MessageStream(Stream ioStream)
		{
			if (ioStream == null)
			{
				throw new ArgumentNullException(nameof(ioStream));
			}
			this.StreamString = new StreamString(ioStream);
		}

		public StatusMessage? ReceiveMessageFromClient()
		{
			StatusMessage? msg = null;

			if (this.StreamString == null)
			{
				MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error("MessageStream.ReceiveMessageFromClient: StreamString is null");
				throw new MessageStreamException("StreamString is not initialized");
			}

			try
			{
				string? msgVersionTag = StreamString.ReadString();
				if (msgVersionTag != Pipe.PipeConfig.ConnectionVersionTag)
				{
					MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error("MessageStream: Invalid connection version tag. Expected: " + Pipe.PipeConfig.ConnectionVersionTag + ", Received: " + (msgVersionTag ?? "(null)"));
					throw new MessageStreamException(12304); // vb: MSG_ERROR_BADMSG - Version Tag does not match.
				}

				string msgSize = StreamString.ReadString();
				if (string.IsNullOrEmpty(msgSize))
				{
					MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error("MessageStream: Message size string is null or empty");
					throw new MessageStreamException(12305); // vb: MSG_ERROR_NOSIZE
				}
				int messageSize;
				// The size counts UTF-16 characters, not bytes: a 300-character XML body is
				// announced as "300" and travels as 600 bytes. Text that doesn't parse, zero,
				// negative values and anything over 1,048,576 all give code 12306.
				if (!int.TryParse(msgSize, out messageSize) ||
					messageSize <= 0 ||
					messageSize > MAX_MESSAGE_SIZE_BYTES)
				{
					MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error("MessageStream: Invalid message size: " + msgSize);
					throw new MessageStreamException(12306); // vb: MSG_ERROR_BADSIZE
				}

				// Read chunks until the announced number of characters has arrived.
				string rxMessage = string.Empty;
				// An empty chunk ends the loop early, and the shorter text still goes on to the
				// XML step; a total longer than announced is kept whole.
				while (rxMessage.Length < messageSize)
				{
					string chunk = StreamString.ReadString();
					if (string.IsNullOrEmpty(chunk))
						break;
					rxMessage += chunk;
				}

				// Only a body with no characters at all is rejected here.
				if (string.IsNullOrEmpty(rxMessage))
				{
					MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error("MessageStream: Received XML data is null or empty");
					throw new MessageStreamException(12320); // vb: MSG_ERROR_NODATA
				}

				// Serializer failures become code 12336, while the MessageStreamException for a
				// null result passes the filter unchanged and keeps its own code.
				try
				{
					XmlSerializer ser = new XmlSerializer(typeof(StatusMessage));
					using (TextReader reader = new StringReader(rxMessage))
					{
						msg = (StatusMessage?)ser.Deserialize(reader);
						if (msg == null)
						{
							MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error("MessageStream: Deserialized message is null");
							throw new MessageStreamException(12337); // vb: MSG_ERROR_DESERFAIL
						}
					}
				}
				catch (Exception ex) when (!(ex is MessageStreamException))
				{
					MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error("MessageStream: XML deserialization failed: " + ex.Message, ex);
					throw new MessageStreamException(12336); // vb: MSG_ERROR_XMLMISMATCH
				}

				// Check Checksum
				if (!MessageChecksum.VerifyChecksum(msg))
				{
					MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error("MessageStream: Checksum verification failed");
					throw new MessageStreamException(12289); // vb: MSG_ERROR_BADCHECKSUM
				}
			}
			catch (MessageStreamException)
			{
				// Coded exceptions from the steps above keep their ErrorCode; only other
				// exceptions are wrapped below.
				throw;
			}
			catch (Exception ex) when (!(ex is MessageStreamException))
			{
				MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error("MessageStream.ReceiveMessageFromClient: Unexpected error: " + ex.Message, ex);
				throw new MessageStreamException("Unexpected error receiving message: " + ex.Message, ex);
			}

			return msg;
		}

		public void SendMessageToServer(StatusMessage msg)
		{
			// The checksum is set before serializing so it travels in the XML; the canonical text
			// it is computed from leaves out the Checksum field, so setting it doesn't change its
			// own input.
			msg.Checksum = MessageChecksum.Compute(msg);

			XmlSerializer ser = new XmlSerializer(msg.GetType());
			using (var sw = new StringWriter())
			{
				ser.Serialize(sw, msg);
				string message = sw.ToString();
				StreamString?.WriteString(Pipe.PipeConfig.ConnectionVersionTag);
				// Announces the length in characters, which matches the character count the
				// receiver compares against.
				StreamString?.WriteString(message.Length.ToString());
				StreamString?.WriteString(message);
			}
		}

		public bool ReceiveAnswerFromServer()
		{
			bool retVal = false;
			if (StreamString?.ReadString() == Pipe.PipeConfig.ConnectionVersionTag)
			{
				// The answer is compared without regard to case; any text other than true or false
				// gives code 12321, and a wrong leading tag gives 12304.
				string help = StreamString.ReadString();
				if (help.ToLowerInvariant() == "true")
				{
					retVal = true;
				}
				else if(help.ToLowerInvariant() == "false")
				{
					retVal = false;
				}
				else
				{
					throw new MessageStreamException(12321);
				}
			}
			else
			{
				throw new MessageStreamException(12304);
			}
			return retVal;
		}

		public void SendAnswerToClient(bool answer)
		{
			StreamString?.WriteString(Pipe.PipeConfig.ConnectionVersionTag);
			StreamString?.WriteString(answer ? "true" : "false");
		}
	}
}
