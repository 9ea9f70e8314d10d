/*
 * Reports a failed pipe message exchange; the integer constructor sets ErrorCode and keeps the
 * default message, while the string constructors leave ErrorCode at zero.
 */
using System;

namespace MelsaRa.DiskImage.Shared.Logic.Communication
{
	[Serializable()]
	public class MessageStreamException : Exception
	{
		public int ErrorCode { get; set; }

		public MessageStreamException(Int32 errorCode)
		{
			ErrorCode = errorCode;
		}
		public MessageStreamException() : base() { }
		public MessageStreamException(string message) : base(message) { }
		public MessageStreamException(string message, Exception innerException) : base(message, innerException) { }

	}

}
