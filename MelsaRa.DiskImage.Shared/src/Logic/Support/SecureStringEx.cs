using System;
using System.Runtime.InteropServices;
using System.Security;

namespace MelsaRa.DiskImage.Shared.Logic.Support;

public class SecureStringEx
{
	/// <summary>
	/// Public method to convert a string to a SecureString.
	/// </summary>
		/// <param name="input">The string to convert.</param>
		/// <returns>The converted value, or <c>null</c> when <paramref name="input"/> is
		/// <c>null</c>.</returns>
		public static SecureString? ConvertFromString( string? input)
	{
		if( input is null )
		{
			return null;
		}

		// Characters are copied one by one; the input string itself remains in memory.
		SecureString secureString = new SecureString();

		foreach( char c in input )
		{
			secureString.AppendChar( c );
		}

		secureString.MakeReadOnly();
		return secureString;
	}

	/// <summary>
		/// Converts a SecureString into a string, or <c>null</c> when the argument is
		/// <c>null</c> (the symmetric case of <see cref="ConvertFromString"/>).
		/// </summary>
		/// <param name="secureString">The SecureString object to convert.</param>
		/// <returns>The plaintext.</returns>
		public static string? ConvertToString( SecureString? secureString )
	{
		if( secureString == null )
		{
			return null;
		}

		IntPtr unmanagedString = IntPtr.Zero;
		try
		{
			unmanagedString = Marshal.SecureStringToGlobalAllocUnicode( secureString );
			// The returned plaintext is a managed string that cannot be wiped.
			return Marshal.PtrToStringUni( unmanagedString );
		}
		finally
		{
			// Runs on zero too; the pointer stays zero if marshalling failed.
			Marshal.ZeroFreeGlobalAllocUnicode( unmanagedString );
		}
	}

	/// <summary>
	/// Two nulls compare equal; null and an empty SecureString do not.
	/// </summary>
	public static bool Equals( SecureString? s1, SecureString? s2 )
	{
		string? str1 = ConvertToString(s1);
		string? str2 = ConvertToString(s2);

		try
		{
			return string.Equals(str1, str2, StringComparison.Ordinal);
		}
		finally
		{
			// Nulling the locals does not erase the plaintext strings; they remain until
			// collected.
			str1 = null;
			str2 = null;
		}
	}
}
