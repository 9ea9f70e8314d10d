namespace MelsaRa.DiskImage.Shared.Logic.Recovery;

using System.Globalization;

using MelsaRa.Shared.Lib.Base.Logging;

using MelsaRa.DiskImage.Shared.Configuration;

/// <summary>
/// The record a restore leaves so the pass that runs after the restart can retire the picture it applied.
///
/// <para>
/// The pass after a restore cannot rely on "the restore just ran", so the restore drops this record
/// at the root of the Windows volume; a later run consumes it and acts on it only when it was armed
/// in the same recovery environment and is recent enough.
/// </para>
/// </summary>
public sealed class PendingRestore
{
	/// <summary>
	/// Name and keys are the on-disk format shared between the writing restore and the reading
	/// pass; changing any of them orphans records already written.
	/// </summary>
	private const string FileName = "OODI_PENDINGRESTORE";
	private const string KeyVersion = "Version";
	private const string KeyEnvironment = "Environment";
	private const string KeyArmedUtc = "ArmedUtc";
	private const string KeyImage = "Image";
	/// <summary>
	/// Parse rejects any other version, so bumping this makes older records unreadable rather than
	/// misread.
	/// </summary>
	private const int CurrentVersion = 1;

	/// <summary>
	/// How old a record may be before it is ignored.
	///
	/// <para>A record this old was armed for a restart that did not happen, and must not retire
	/// anything.</para>
	/// </summary>
	public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

	/// <summary>The image the restore applied. A record that names none is ignored.</summary>
	public string ImagePath { get; init; } = string.Empty;

	/// <summary>
	/// The environment id that was running when the restore completed.
	/// </summary>
	public string EnvironmentId { get; init; } = string.Empty;

	/// <summary>UTC time the record was written, to refuse one that was never consumed.</summary>
	public DateTime ArmedUtc { get; init; }

	/// <summary>
	/// Writes the record to the first place readers look for it, best effort.
	/// </summary>
	/// <returns>Whether the record was written.</returns>
	public static bool TryWrite(string imagePath, string environmentId)
	{
		// Best effort: any I/O failure becomes a false return and a logged error, never an
		// exception to the restore.
		try
		{
			// Written to the first place readers look: the Windows volume root, or in Fortress or
			// BlueCon mode the first ready fixed volume other than the RAM disk.
			var primary = CandidatePaths().FirstOrDefault() ?? DesktopPath();
			File.WriteAllLines(primary, [
				$"{KeyVersion}={CurrentVersion}",
				$"{KeyEnvironment}={environmentId}",
				$"{KeyArmedUtc}={DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)}",
				$"{KeyImage}={imagePath}",
			]);
			Internals.Log?.Info($"PendingRestore: armed for '{imagePath}' at {primary}.");

			return true;
		}
		catch (Exception ex)
		{
			//  Swallowed, but never silently: a restore that cannot arm its cleanup
			//  must be visible in the trace.
			Internals.Log?.Error("PendingRestore: the marker could not be written — " + ex.Message);
			return false;
		}
	}

	/// <summary>
	/// Removes every record that can be found.
	/// </summary>
	public static void Clear()
	{
		// Each candidate is deleted independently, so one failing volume does not keep the others'
		// records.
		foreach (var path in CandidatePaths())
		{
			try
			{
				if (File.Exists(path))
				{
					File.Delete(path);
					Internals.Log?.Info($"PendingRestore: marker removed ({path}).");
				}
			}
			catch (Exception ex)
			{
				//	Not rethrown: the marker just survives, and a later pass finds it
				//	too old to act on.
				Internals.Log?.Warning($"PendingRestore: the marker at {path} could not be removed — {ex.Message}");
			}
		}
	}

	/// <summary>
	/// Whether a record from a restore exists.
	/// </summary>
	public static bool Exists()
	{
		foreach (var path in CandidatePaths())
		{
			try
			{
				if (File.Exists(path))
					return true;
			}
			catch
			{
				//	unreadable location: look at the next
			}
		}

		return false;
	}

	/// <summary>
	/// Reads and removes the first record found. Returns it only when it can still be acted on
	/// (see <see cref="Validate"/>).
	/// </summary>
	public static PendingRestore? Consume(string environmentId, DateTime utcNow)
	{
		// Only the first readable record is consumed; records on later volumes stay for a later
		// pass.
		foreach (var path in CandidatePaths())
		{
			PendingRestore? marker;
			try
			{
				if (!File.Exists(path))
					continue;

				// An unreadable file is skipped and left in place; a readable but unparsable one
				// is still deleted below.
				marker = Parse(File.ReadAllLines(path));
			}
			catch (Exception ex)
			{
				Internals.Log?.Warning($"PendingRestore: the marker at {path} could not be read — {ex.Message}");
				continue;
			}

			try
			{
				// Deleted before validation so a rejected record, wrong environment or too old,
				// cannot be acted on by any later run either.
				File.Delete(path);
			}
			catch (Exception ex)
			{
				//	Never rethrown: a cleanup failure after a restart must not become a crash.
				Internals.Log?.Error($"PendingRestore: the marker at {path} could not be deleted after reading — {ex.Message}");
			}

			if (marker == null)
			{
				Internals.Log?.Warning("PendingRestore: the marker could not be parsed — ignored.");
				return null;
			}

			return Validate(marker, environmentId, utcNow);
		}

		return null;
	}

	/// <summary>
	/// Whether a parsed record may be acted on. Pure: no I/O, no clocks — everything it needs is an
	/// argument, so it is testable on its own.
	/// </summary>
	public static PendingRestore? Validate(PendingRestore marker, string environmentId, DateTime utcNow)
	{
		if (string.IsNullOrWhiteSpace(marker.ImagePath))
		{
			Internals.Log?.Warning("PendingRestore: the marker names no image — ignored.");
			return null;
		}

		//	No environment to confine the cleanup to means nothing is retired.
		if (string.IsNullOrWhiteSpace(environmentId) || string.IsNullOrWhiteSpace(marker.EnvironmentId)
			|| !string.Equals(Normalize(marker.EnvironmentId), Normalize(environmentId), StringComparison.OrdinalIgnoreCase))
		{
			Internals.Log?.Warning("PendingRestore: the marker was armed for a different recovery environment — ignored.");
			return null;
		}

		var age = utcNow - marker.ArmedUtc;
		// A future arming time, from a clock set back or a moved record, is refused just like an
		// old one.
		if (age < TimeSpan.Zero || age > MaxAge)
		{
			Internals.Log?.Warning($"PendingRestore: the marker is {age.TotalHours:F1}h old — outside the {MaxAge.TotalHours:F0}h window, ignored.");
			return null;
		}

		return marker;
	}

	/// <summary>
	/// An identifier compared without surrounding braces, so "{852A…}" and "852A…" match.
	/// </summary>
	private static string Normalize(string identifier)
	{
		return identifier.Trim().Trim('{', '}');
	}

	/// <summary>
	/// Parses the record's lines. Returns null when the file is not a record this version
	/// understands (wrong version, or no usable arming time).
	/// </summary>
	public static PendingRestore? Parse(IEnumerable<string> lines)
	{
		// Keys match case-insensitively; a repeated key keeps its last value.
		var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (var line in lines)
		{
			var separator = line.IndexOf('=');
			// Lines without '=' or with an empty key (separator at position 0) are ignored.
			if (separator <= 0)
				continue;

			// Values are split at the first '=', so a value containing '=' survives intact.
			values[line[..separator].Trim()] = line[(separator + 1)..].Trim();
		}

		if (!values.TryGetValue(KeyVersion, out var version) || !int.TryParse(version, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed != CurrentVersion)
			return null;

		// RoundtripKind keeps the UTC kind from the "o" format, so ToUniversalTime below does not
		// shift it by the local offset.
		if (!values.TryGetValue(KeyArmedUtc, out var armedText) || !DateTime.TryParse(armedText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var armedUtc))
			return null;

		values.TryGetValue(KeyImage, out var image);
		values.TryGetValue(KeyEnvironment, out var environment);

		return new PendingRestore
		{
			ImagePath = image ?? string.Empty,
			EnvironmentId = environment ?? string.Empty,
			ArmedUtc = armedUtc.ToUniversalTime(),
		};
	}

	/// <summary>
	/// Where the record lives while Windows is running: the root of the Windows volume.
	/// </summary>
	private static string DesktopPath()
	{
		// Falls back to C:\ when the Windows folder yields no root.
		return Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\", FileName);
	}

	/// <summary>
	/// Every volume the record may be on.
	///
	/// <para>Outside Fortress and BlueCon that is the Windows volume alone. Otherwise every ready
	/// fixed volume is a candidate, except the recovery session's own RAM disk (X:).</para>
	/// </summary>
	private static IEnumerable<string> CandidatePaths()
	{
		if (!SharedConfig.IsFortressMode && !SharedConfig.IsBlueCon)
		{
			yield return DesktopPath();
			yield break;
		}

		DriveInfo[] drives;
		try
		{
			drives = DriveInfo.GetDrives();
		}
		catch (Exception ex)
		{
			Internals.Log?.Warning($"PendingRestore: the volumes could not be enumerated — {ex.Message}");
			yield break;
		}

		foreach (var drive in drives)
		{
			bool fortress;
			try
			{
				// Each drive is tested separately because IsReady and DriveType can throw for one
				// drive without affecting the others.
				fortress = drive.IsReady && drive.DriveType == DriveType.Fixed
					&& !string.Equals(drive.Name, @"X:\", StringComparison.OrdinalIgnoreCase);
			}
			catch
			{
				//	A drive that will not answer is not a place to put a marker.
				fortress = false;
			}

			if (fortress)
				yield return Path.Combine(drive.RootDirectory.FullName, FileName);
		}
	}
}
