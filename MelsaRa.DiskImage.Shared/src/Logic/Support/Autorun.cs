using System;
using Microsoft.Win32;
using MelsaRa.Shared.Lib.Base;

namespace MelsaRa.DiskImage.Shared.Logic.Support
{
	/// <summary>
	/// The tray background process starts with the user, opted in through its own switch.
	///
	/// Machine-wide autostart (HKLM Run) is only ever read; the per-user entry (HKCU Run) is
	/// what this switch writes.
	/// </summary>
	public static class Autorun
	{
		private const string REGISTRY_AUTORUN_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
		private const string REGISTRY_AUTORUN_VALUE = "DiskImagePremiumTray";
		// Value name of earlier releases; only ever deleted.
		private const string REGISTRY_AUTORUN_VALUE_LEGACY = "OODiskImageNotify";

		/// <summary>
		/// The exact command line written under {@REGISTRY_AUTORUN_VALUE}: the path wrapped in
		/// quotes, then the background argument.
		/// </summary>
		public static string CanonicalCommandLine(string executablePath)
		=> $"\"{executablePath}\" /BACKGROUND";

		/// <summary>
		/// {#true} if autostart is enabled machine-wide (HKLM Run), an installer decision this
		/// software only ever READS.
		/// </summary>
		public static bool IsMachineWide
		{
			get
			{
				// A read that CANNOT tell says "not machine-wide".
				try
				{
					// The 64-bit view is requested explicitly so a 32-bit process does not read
					// the redirected WOW6432Node Run key.
					using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
					using var run = hklm.OpenSubKey(REGISTRY_AUTORUN_KEY, writable: false);
					return run?.GetValue(REGISTRY_AUTORUN_VALUE) is not null;
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Opt-in per-user autostart of the tray.
		/// </summary>
		public static bool IsEnabled
		{
			get
			{
				using var hkcu = Registry.CurrentUser.OpenSubKey(REGISTRY_AUTORUN_KEY, writable: false);
				// The legacy value name also counts as enabled, so older installs read as on until
				// the setter clears it.
				return hkcu?.GetValue(REGISTRY_AUTORUN_VALUE) is not null
					|| hkcu?.GetValue(REGISTRY_AUTORUN_VALUE_LEGACY) is not null;
			}

			set
			{
				using var run = Registry.CurrentUser.OpenSubKey(REGISTRY_AUTORUN_KEY, writable: true);
				// A missing Run key makes the setter a no-op, leaving even the legacy value in
				// place.
				if (run is null)
					return;

				if (value)
				{
					// A null executable path still writes an entry, with an empty quoted path.
					var commandLine = CanonicalCommandLine(MelsaRa.Shared.Lib.Base.Config.Product.ExecutablePath ?? string.Empty);
					// only rewritten when it actually differs
					if (!string.Equals(run.GetValue(REGISTRY_AUTORUN_VALUE) as string, commandLine,
					                   StringComparison.OrdinalIgnoreCase))
						run.SetValue(REGISTRY_AUTORUN_VALUE, commandLine);
				}
				else
					run.DeleteValue(REGISTRY_AUTORUN_VALUE, throwOnMissingValue: false);

				// Whatever an older release left is gone either way.
				run.DeleteValue(REGISTRY_AUTORUN_VALUE_LEGACY, throwOnMissingValue: false);
			}
		}
	}
}
