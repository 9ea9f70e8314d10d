using System.Security;  // For SecureString
using System.Security.Cryptography;  // For ProtectedData (Windows-specific encryption)
using System.Text;

/// <summary>
/// A class for managing passwords using Windows-specific encryption. This class provides methods for securely encrypting and decrypting passwords using Windows ProtectedData API.
/// </summary>
namespace MelsaRa.DiskImage.Shared.Logic.Support
{
	public class PasswordManager
	{
		/// <summary>
		/// Encrypts a password using the provided entropy via Windows DPAPI.
		/// </summary>
		/// <param name="password">The password to encrypt (as SecureString).</param>
		/// <param name="entropy">The entropy (additional secret) used for encryption (as SecureString).</param>
		/// <returns>Encrypted password as a byte array, or null if password or entropy is null.</returns>
		public static byte[]? EncryptPassword(SecureString password, SecureString entropy)
		{
			// Both secrets become plain managed strings here and stay in memory until collected;
			// only the byte copies below are cleared.
			string? passwordStr = SecureStringEx.ConvertToString(password);
			string? entropyStr = SecureStringEx.ConvertToString(entropy);

			if (passwordStr is null || entropyStr is null)
			{
				return null;
			}

			byte[]? passwordBytes = null;
			byte[]? combinedEntropy = null;
			try
			{
				passwordBytes = Encoding.UTF8.GetBytes(passwordStr);
				// Encryption always uses the salted entropy with CurrentUser scope; the
				// LocalMachine path exists only on decryption.
				combinedEntropy = CombineEntropy(entropyStr);

				// The result can be decrypted only by the same Windows user with the same caller
				// entropy and salt.
				return ProtectedData.Protect(passwordBytes, combinedEntropy, DataProtectionScope.CurrentUser);
			}
			finally
			{
				if (passwordBytes is not null)
				{
					// The clears run even when Protect throws, so byte copies of the password
					// never outlive the call.
					Array.Clear(passwordBytes, 0, passwordBytes.Length);
				}

				if (combinedEntropy is not null)
				{
					Array.Clear(combinedEntropy, 0, combinedEntropy.Length);
				}
			}
		}


		/// <summary>
		/// Decrypts a password using the provided entropy via Windows DPAPI.
		/// </summary>
		/// <param name="encryptedPassword">The encrypted password (as byte array).</param>
		/// <param name="entropy">The entropy (additional secret) used for decryption (as SecureString).</param>
		/// <returns>Decrypted password as SecureString, or null if it could not be decrypted.</returns>
		public static SecureString? DecryptPassword(byte[]? encryptedPassword, SecureString entropy)
		{
			// An empty cipher is treated like a missing one and never reaches DPAPI.
			if (encryptedPassword is null || entropy is null || encryptedPassword.Length == 0)
			{
				return null;
			}

			string? entropyStr = SecureStringEx.ConvertToString(entropy);
			if (entropyStr is null)
			{
				return null;
			}

			byte[]? passwordBytes = null;
			try
			{
				passwordBytes = TryUnprotect(encryptedPassword, entropyStr);
				if (passwordBytes is null)
				{
					return null;
				}

				// Convert the byte array back to a SecureString
				SecureString secureString = new SecureString();
				// Bytes are decoded as UTF-8, matching EncryptPassword; the intermediate string is
				// not cleared.
				string passwordStr = Encoding.UTF8.GetString(passwordBytes);

				foreach (char c in passwordStr)
				{
					secureString.AppendChar(c);
				}

				// Read-only so callers cannot alter the returned secret.
				secureString.MakeReadOnly();
				return secureString;
			}
			finally
			{
				if (passwordBytes is not null)
				{
					Array.Clear(passwordBytes, 0, passwordBytes.Length);
				}
			}
		}

		/// <summary>
		/// The app's fixed protection entropy, appended as a salt to every caller-supplied
		/// entropy string. Changing this value makes previously encrypted fields
		/// undecryptable.
		/// </summary>
		private static readonly byte[] AppEntropySalt =
		[
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
		];

		/// <summary>
		/// The full entropy for one call: the caller's string, UTF-8 encoded, followed by the
		/// app salt.
		/// </summary>
		private static byte[] CombineEntropy(string callerEntropy)
		{
			// The caller's bytes come first and the salt last; swapping the order changes the
			// entropy and breaks decryption of stored values.
			var callerBytes = Encoding.UTF8.GetBytes(callerEntropy);
			try
			{
				// For example a 5-byte caller entropy gives 5 + 32 = 37 bytes.
				var combined = new byte[callerBytes.Length + AppEntropySalt.Length];
				Buffer.BlockCopy(callerBytes, 0, combined, 0, callerBytes.Length);
				Buffer.BlockCopy(AppEntropySalt, 0, combined, callerBytes.Length, AppEntropySalt.Length);
				return combined;
			}
			finally
			{
				Array.Clear(callerBytes, 0, callerBytes.Length);
			}
		}

		/// <summary>
		/// Decrypts with the app's salted entropy (CurrentUser). When that fails, retries
		/// the caller's entropy as-is with the LocalMachine scope.
		///
		/// A value that neither scheme can decrypt is reported, not decrypted: the caller gets
		/// null and keeps the value as stored.
		/// </summary>
		private static byte[]? TryUnprotect(byte[] cipher, string entropyString)
		{
			byte[]? saltedEntropy = null;
			try
			{
				saltedEntropy = CombineEntropy(entropyString);
				// First scheme: salted entropy under CurrentUser, the format EncryptPassword
				// writes.
				return ProtectedData.Unprotect(cipher, saltedEntropy, DataProtectionScope.CurrentUser);
			}
			catch (CryptographicException)
			{
			}
			finally
			{
				if (saltedEntropy is not null)
				{
					Array.Clear(saltedEntropy, 0, saltedEntropy.Length);
				}
			}

			byte[]? rawEntropy = null;

			try
			{
				rawEntropy = Encoding.UTF8.GetBytes(entropyString);
				// Second scheme: the caller's entropy without the salt, under LocalMachine scope.
				return ProtectedData.Unprotect(cipher, rawEntropy, DataProtectionScope.LocalMachine);
			}
			catch (CryptographicException ex)
			{
				// Neither entropy scheme opens this value; it is reported and the caller keeps
				// the stored string.
				Logging.Internals.Log?.Warning(
					"PasswordManager: a stored backup password could not be decrypted with either DPAPI scheme ("
					+ ex.Message + "). It is kept as stored; enter it again on the backup's task page (Encryption: Enter password) to use it under this account.");
				return null;
			}
			finally
			{
				if (rawEntropy is not null)
				{
					Array.Clear(rawEntropy, 0, rawEntropy.Length);
				}
			}
		}

		/// <summary>
		/// Serializes a byte array to a Base64-encoded string.
		/// </summary>
		/// <param name="byteArray">The byte array to serialize.</param>
		/// <returns>Base64-encoded string.</returns>		
		public static string? SerializeByteArrayToBase64(byte[]? byteArray)
		{
			if (byteArray == null)
			{
				return null;
			}

			// Convert the byte array to a Base64 string
			return Convert.ToBase64String(byteArray);
		}

		/// <summary>
		/// Deserializes a Base64-encoded string into a byte array.
		/// </summary>
		/// <param name="base64String">The Base64-encoded string to deserialize.</param>
		/// <returns>The deserialized byte array.</returns>
		public static byte[]? DeserializeBase64ToByteArray(string? base64String)
		{
			if (base64String == null)
			{
				return null;
			}

			// Convert the Base64 string back to a byte array
			return Convert.FromBase64String(base64String);
		}
	}


}
