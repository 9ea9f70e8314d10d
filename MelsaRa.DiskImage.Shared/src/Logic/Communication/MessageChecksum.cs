using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MelsaRa.DiskImage.Shared.Logic.Communication
{
	/// <summary>
	/// Integrity fingerprint for status messages exchanged between the backup engine and the
	/// UI over named pipes. The SHA-256 is computed over a canonical string representation of
	/// the message payload; it detects transport corruption, not deliberate forgery (anyone
	/// able to connect to the pipe can recompute it).
	/// </summary>
	public static class MessageChecksum
	{
		private const string HashPrefix = "{D47BBDC5-90D3-4CA2-97FB-EA1C7BEA0590}";

		public static string Compute(StatusMessage msg)
		{
			if (msg == null)
			{
				throw new ArgumentNullException(nameof(msg));
			}
			return ComputeSHA256(Canonical(msg));
		}

		public static bool VerifyChecksum(StatusMessage msg)
		{
			if (msg == null)
			{
				throw new ArgumentNullException(nameof(msg));
			}
			return string.Equals(Compute(msg), msg.Checksum, StringComparison.OrdinalIgnoreCase);
		}

		// Manual field list (rather than XmlSerializer over the whole message):
		// serializer-output details must not change the checksum.
		internal static string Canonical(StatusMessage msg)
		{
			// The fixed prefix keeps these hashes distinct from hashes of other strings of the
			// same form.
			StringBuilder sb = new StringBuilder(HashPrefix);
			sb.Append('|').Append((int)msg.Action);
			sb.Append('|').Append(msg.Progress.ToString(CultureInfo.InvariantCulture));
			sb.Append('|').Append((int)msg.Status);
			// Format D gives the hyphenated form with no braces, so the result does not depend on
			// how the Guid was created.
			sb.Append('|').Append(msg.BackupID.ToString("D"));
			// Length-prefix the free-text fields: a plain '|' join would let the value
			// boundaries shift without changing the checksum input.
			sb.Append('|').Append(msg.Text?.Length ?? 0).Append(':').Append(msg.Text ?? string.Empty);
			return sb.ToString();
		}

		private static string ComputeSHA256(string rawData)
		{
			// Lower-case hex, though the check ignores case.
			return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rawData))).ToLowerInvariant();
		}
	}
}
