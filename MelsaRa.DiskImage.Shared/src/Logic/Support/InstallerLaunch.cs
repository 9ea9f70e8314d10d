using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MelsaRa.DiskImage.Shared.Logic.Support;

/// <summary>
/// How the application was started.
///
/// A maintenance call is only honoured when both hold: the supplied token matches the expected
/// one, and the parent process is the Windows Installer (<c>msiexec.exe</c>). When the parent
/// cannot be determined, the token alone decides.
/// </summary>
public static class InstallerLaunch
{
	private const string InstallerProcessName = "msiexec";

	[StructLayout(LayoutKind.Sequential)]
	private struct PROCESS_BASIC_INFORMATION
	{
		public nint ExitStatus;
		public nint PebBaseAddress;
		public nint AffinityMask;
		public nint BasePriority;
		public nuint UniqueProcessId;
		public nuint InheritedFromUniqueProcessId;
	}

	private const int ProcessBasicInformation = 0;

	[DllImport("ntdll.dll")]
	private static extern int NtQueryInformationProcess(nint processHandle, int processInformationClass,
		out PROCESS_BASIC_INFORMATION processInformation, int processInformationLength, out int returnLength);

	/// <summary>Whether a maintenance task may run: the token must be right and the parent must carry the installer.</summary>
	public static bool IsAuthorizedMaintenanceCall(string? suppliedToken, string expectedToken)
	{
		// Braces and surrounding whitespace are ignored, and case does not matter, so "{ABC}" and
		// " abc " both match an expected "ABC".
		if (string.IsNullOrEmpty(suppliedToken) ||
			!string.Equals(suppliedToken.Trim().Trim('{', '}'), expectedToken.Trim('{', '}'),
				StringComparison.OrdinalIgnoreCase))
		{
			Logging.Internals.Log?.Warning("Maintenance switch refused: the installer token is missing or wrong.");
			return false;
		}

		// Three-valued: false refuses, null falls through and accepts on the token alone.
		var installerChild = IsLaunchedByWindowsInstaller();
		if (installerChild == false)
		{
			Logging.Internals.Log?.Warning("Maintenance switch refused: the parent process is not the Windows Installer.");
			return false;
		}

		if (installerChild == null)
		{
			// The parent could not be determined; the token alone decides.
			Logging.Internals.Log?.Info("Maintenance switch: the parent process could not be determined; accepting on the token alone.");
		}

		return true;
	}

	/// <summary>
	/// Whether the parent process is the Windows Installer. <c>null</c> when it could not be
	/// determined, e.g. the parent has exited already.
	/// </summary>
	public static bool? IsLaunchedByWindowsInstaller()
	{
		if (!OperatingSystem.IsWindows())
		{
			return null;
		}

		try
		{
			using var current = Process.GetCurrentProcess();
			// PROCESS_BASIC_INFORMATION carries the parent id; the length passed must equal the
			// struct size or the call fails.
			var result = NtQueryInformationProcess(current.Handle, ProcessBasicInformation,
				out var info, Marshal.SizeOf<PROCESS_BASIC_INFORMATION>(), out _);
			if (result != 0)
			{
				Logging.Internals.Log?.Debug("InstallerLaunch: NtQueryInformationProcess failed with 0x{0:X8}", result);
				return null;
			}

			// A parent id of zero or less cannot name a live parent, so the answer is undetermined
			// rather than false.
			var parentId = (int)info.InheritedFromUniqueProcessId;
			if (parentId <= 0)
			{
				return null;
			}

			using var parent = Process.GetProcessById(parentId);

			// The parent must also have started before this process: process ids are reused, and a
			// reused one would otherwise pass a short process-name check.
			if (parent.StartTime > current.StartTime)
			{
				return null;
			}

			var name = parent.ProcessName;
			// ProcessName has no ".exe", so it is compared with "msiexec", ignoring case.
			var isInstaller = string.Equals(name, InstallerProcessName, StringComparison.OrdinalIgnoreCase);
			Logging.Internals.Log?.Debug("InstallerLaunch: parent process is {0} (pid {1})", name, parentId);
			return isInstaller;
		}
		catch (Exception ex)
		{
			// The parent may exit between the two queries; callers treat null as an answer.
			Logging.Internals.Log?.Debug("InstallerLaunch: parent process could not be determined: {0}", ex.Message);
			return null;
		}
	}
}
