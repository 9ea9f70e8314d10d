using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace MelsaRa.DiskImage.Shared.Logic.Support;

/// <summary>
/// Reports which applications currently hold a lock on a file using the Windows Restart Manager
/// (rstrtmgr.dll).
///
/// A snapshot, not a promise: the holder may release the file at any moment, so callers present
/// the answer as a likely cause, never as a verdict. Every failure yields an empty list: a
/// diagnostic must never take a backup down with it.
/// </summary>
public static class FileLockOwners
{
	/// <summary>
	/// RmGetList returns this when the supplied array is too small; here it signals that holders
	/// exist and tells the size to allocate.
	/// </summary>
	private const int ErrorMoreData = 234;

	[DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
	private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

	[DllImport("rstrtmgr.dll")]
	private static extern int RmEndSession(uint pSessionHandle);

	[DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
	private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
		uint nApplications, RM_UNIQUE_PROCESS[]? rgApplications, uint nServices, string[]? rgsServiceNames);

	[DllImport("rstrtmgr.dll")]
	private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
		[In, Out] RM_PROCESS_INFO[]? rgAffectedApps, ref uint lpdwRebootReasons);

	/// <summary>
	/// Names of the processes holding <paramref name="path"/> open, de-duplicated. Empty when none
	/// are found or the session cannot be opened.
	/// </summary>
	public static IReadOnlyList<string> Of(string path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return [];
		}

		uint session = 0;
		bool started = false;
		try
		{
			// A fresh GUID per call keeps concurrent lookups from sharing a Restart Manager
			// session.
			if (RmStartSession(out session, 0, Guid.NewGuid().ToString()) != 0)
			{
				return [];
			}

			// Set only after a successful start, so the finally block never ends a session that
			// was not opened.
			started = true;

			if (RmRegisterResources(session, 1, [path], 0, null, 0, null) != 0)
			{
				return [];
			}

			uint needed = 0;
			uint count = 0;
			uint reasons = 0;
			// The first call passes no array only to learn the count; any result other than "more
			// data", or a count of zero, means there is nothing to list.
			if (RmGetList(session, out needed, ref count, null, ref reasons) != ErrorMoreData || needed == 0)
			{
				// Not locked, or the holders could not be enumerated.
				return [];
			}

			var affected = new RM_PROCESS_INFO[needed];
			// The list can change between the two calls; if it grew, the second call fails and the
			// answer is empty.
			count = needed;
			if (RmGetList(session, out needed, ref count, affected, ref reasons) != 0)
			{
				return [];
			}

			// Only the first count entries are filled. A holder without an application name falls
			// back to its service short name; duplicates differing only in case collapse to one.
			return affected.Take((int)count)
				.Select(p => string.IsNullOrWhiteSpace(p.strAppName) ? p.strServiceShortName : p.strAppName)
				.Where(name => !string.IsNullOrWhiteSpace(name))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();
		}
		catch
		{
			// P/Invoke is guarded; a failure here must leave the backup untouched.
			return [];
		}
		finally
		{
			if (started)
			{
				RmEndSession(session);
			}
		}
	}

	/// <summary>
	/// The layouts must match the native structures field for field, since the arrays are
	/// marshalled in and out.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct RM_UNIQUE_PROCESS
	{
		public int dwProcessId;
		public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct RM_PROCESS_INFO
	{
		public RM_UNIQUE_PROCESS Process;
		/// <summary>
		/// Fixed-size inline buffers of 256 and 64 characters, as the native structure embeds them.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string strAppName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string strServiceShortName;
		public int ApplicationType;
		public uint AppStatus;
		public uint TSSessionId;
		[MarshalAs(UnmanagedType.Bool)]
		public bool bRestartable;
	}
}
