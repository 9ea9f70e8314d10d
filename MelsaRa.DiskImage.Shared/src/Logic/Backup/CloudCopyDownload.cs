using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Storage;
using System.Security.Cryptography;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// Brings a cloud copy back down in full — the second copy's
/// own files, readable with DiskImg without a connection afterwards. The cloud
/// copy is read in place by design: the backup wizard can take over from it, and
/// taking over the one it was browsing settles who holds the link and repositions
/// the second slot at the other reader's mercy.
/// </summary>
/// <remarks>
/// <para>
/// File-based, and every file checked against what its store says before it is
/// kept: the checksum at upload is recorded with the file, and the transfer's own
/// checksum has to match it. A damaged file is not kept — the same rule the cloud
/// copy itself lives by, and the only way to find out a part of a version went
/// missing is to look for it when the time comes.
/// </para>
/// <para>
/// A version's files are its backup files and their parents; every file the copy is
/// short of goes down, and one already in the folder is left alone only when it is
/// the same size — a file finished at an earlier try.
/// </para>
/// </remarks>
public static class CloudCopyDownload
{
	/// <summary>
	/// The ending a download is written under while its bytes are still coming in, so a
	/// browser never reads a part-finished copy as a backup file. Missing backup files
	/// tell DiskImg a chain is damaged, and resuming a version reuses a file it found
	/// already in the folder. The partial is removed when the download is withdrawn,
	/// and when it fails.
	/// </summary>
	public const string PartialSuffix = ".oodownload";

	private const int Chunk = 1024 * 1024;


	/// <summary>
	/// What bringing a version down would come to, for the dialog's estimate — computed
	/// from what the cloud copy says it holds, and what the folder already has of each
	/// file.
	/// </summary>
	public static Plan PlanFor(BackupSet backupSet, BackupFile version, string folder)
	{
		// A remote of null means the second copy is not in the cloud, and nothing can be planned
		// from it.
		using var store = CloudCopyStore.Open(backupSet.SecondCopy.Remote ?? throw new InvalidOperationException("The backup's second copy is not in the cloud."));
		// Names are looked up without regard to case, so the chain's bare names match however the
		// store spelled them.
		var files = CloudCopyStore.Files(store);

		var entries = new List<CloudCopyFile>();
		foreach (string name in ChainOf(version))
		{
			// One chain file absent from the store fails the whole plan: a version is readable
			// only with every file below it.
			if (!files.TryGetValue(name, out var entry))
			{
				throw new FileNotFoundException($"The cloud copy does not hold '{name}', which this version needs.", name);
			}

			// A null folder marks every file as still to fetch, so the plan then counts the whole
			// chain.
			bool inFull = folder is not null && HasInFull(folder, name, entry.Length);
			entries.Add(new CloudCopyFile(entry.RelativePath, entry.Length, inFull));
		}

		// Only files not already in the folder count; with three files of 10, 20 and 30 bytes and
		// the 20 already there, MissingBytes is 40.
		long missing = entries.Where(f => !f.AlreadyThere).Sum(f => f.Length);
		return new Plan(entries, missing);
	}


	/// <summary>
	/// Downloads everything <paramref name="plan"/> says is not already in the folder.
	/// Safe to run again after an interruption: what got there, got there in
	/// full, and a part-copied file is gone before the next try starts — a damaged one
	/// is not kept, so there is no other way that file would end up where it belongs.
	/// </summary>
	/// <returns>The names that were downloaded.</returns>
	public static IReadOnlyList<string> Run(BackupSet backupSet, Plan plan, string folder, Action<long, long> progress, CancellationToken cancellationToken)
	{
		var remote = backupSet.SecondCopy.Remote ?? throw new InvalidOperationException("The backup's second copy is not in the cloud.");
		// Creating the folder first lets the partial files below be written without a separate
		// check.
		Directory.CreateDirectory(folder);

		using var store = CloudCopyStore.Open(remote);
		var downloaded = new List<string>();
		long total = 0;

		foreach (var file in plan.Files.Where(f => !f.AlreadyThere))
		{
			cancellationToken.ThrowIfCancellationRequested();

			// Only the bare name is kept, so a store path with directories still lands directly in
			// the folder.
			string target = Path.Combine(folder, Path.GetFileName(file.Name));
			string partial = target + PartialSuffix;
			// Progress for this file is offset by what earlier files already sent, so the bar
			// climbs across the whole plan rather than restarting per file.
			long before = total;

			try
			{
				// The reported total is MissingBytes, the same figure the plan showed, so progress
				// ends at that value when every file arrives.
				string computed = Fetch(store, file, partial, sent => progress?.Invoke(before + sent, plan.MissingBytes), cancellationToken);
				// Verification runs on the partial file, before anything under the real name is
				// touched.
				Check(store, file, partial, computed, cancellationToken);
				// The file is whole and verified; only now does it take its place in
				// the folder.
				File.Move(partial, target, overwrite: true);
			}
			catch
			{
				// Any failure, including cancellation, removes the partial, so a retry starts that
				// file from nothing.
				TryDelete(partial);
				throw;
			}

			// Recorded as a bare name, the form Remove expects back.
			downloaded.Add(Path.GetFileName(target));
			// Adds the planned length, not the bytes read; Check has already proved the two equal.
			total += file.Length;
			progress?.Invoke(total, plan.MissingBytes);
			Internals.Log?.Info($"Cloud copy: downloaded '{file.Name}' ({file.Length} bytes) to '{folder}'");
		}

		return downloaded;
	}


	/// <summary>
	/// Takes back the files <see cref="Run"/> added, named as <see cref="Run"/>
	/// returns them, for below the version that was brought down — every file of a
	/// version is in the everything below it, so they are no use once it is gone.
	/// </summary>
	public static IReadOnlyList<string> Remove(string folder, IEnumerable<string> names)
	{
		var failed = new List<string>();
		foreach (string name in names)
		{
			// Reduced to the bare name again, so a name with a path cannot reach outside the
			// folder.
			string target = Path.Combine(folder, Path.GetFileName(name));
			try
			{
				if (File.Exists(target))
				{
					File.Delete(target);
				}
			}
			catch (Exception e)
			{
				// The folder's revision stands whatever is left on disk, and the
				// browser reads the chain as it is — a file not taken away is not
				// shown.
				Internals.Log?.Warning($"Cloud copy: could not remove the download '{target}': {e.Message}");
				// One file that cannot be deleted does not stop the rest; the caller gets the
				// failed paths back.
				failed.Add(target);
			}
		}
		return failed;
	}


	/// <summary>
	/// The backup files a version is read through: the version's own, and the files
	/// below it — every copy type is complete back to the full, and a version becomes
	/// readable only with the whole of what it is read through. Bare names, and no
	/// case used to separate one.
	/// </summary>
	internal static IReadOnlyList<string> ChainOf(BackupFile version)
	{
		var names = new List<string>();
		// A null parent list counts as no parents, leaving only the version's own file.
		foreach (string parent in version.ParentList ?? new List<string>())
		{
			string name = Path.GetFileName(parent);
			// Empty names are dropped, and a name repeated in another case is kept once, matching
			// the store lookup that ignores case.
			if (name.Length > 0 && !names.Contains(name, StringComparer.OrdinalIgnoreCase))
			{
				names.Add(name);
			}
		}

		// The version's own file comes last, after its parents.
		string self = Path.GetFileName(version.Filename ?? string.Empty);
		if (self.Length > 0 && !names.Contains(self, StringComparer.OrdinalIgnoreCase))
		{
			names.Add(self);
		}

		return names;
	}


	/// <remarks>
	/// The length is what the store reported when the copy was read — so
	/// one already in the folder is left alone only when it is the same size. A copy that
	/// stopped in a download, or from an earlier backup of the same name, is fetched
	/// again and its place in the folder taken by the verified file.
	/// </remarks>
	private static bool HasInFull(string folder, string name, long length)
	{
		// Any error reading the file counts as not there, so the file is simply fetched again.
		try
		{
			var info = new FileInfo(Path.Combine(folder, Path.GetFileName(name)));
			return info.Exists && info.Length == length;
		}
		catch
		{
			return false;
		}
	}


	/// <summary>
	/// One file's bytes, down into <paramref name="partial"/>, with the checksum
	/// of what came down — held until <see cref="Check"/> has passed for the file
	/// as a whole.
	/// </summary>
	private static string Fetch(IFileStore store, CloudCopyFile file, string partial, Action<long> sent, CancellationToken cancellationToken)
	{
		// The checksum is built while writing, so the file is read only once.
		using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		using (var source = store.OpenRead(file.Name, cancellationToken))
		using (var sink = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, Chunk))
		{
			byte[] buffer = new byte[Chunk];
			long sentSoFar = 0;
			int read;
			while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
			{
				// Cancellation is checked once per chunk of up to one megabyte.
				cancellationToken.ThrowIfCancellationRequested();
				sink.Write(buffer, 0, read);
				hash.AppendData(buffer, 0, read);
				sentSoFar += read;
				sent(sentSoFar);
			}
		}
		// Lower-case hex; the compare in Check ignores case anyway.
		return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
	}


	/// <summary>
	/// Whether what came down is the copy, whole: the same size the store reported
	/// when it was read, and — where the store kept one at upload — the same
	/// checksum. A mismatch fails the file, so the caller does not see it take its
	/// place in the folder.
	/// </summary>
	private static void Check(IFileStore store, CloudCopyFile file, string partial, string sha256, CancellationToken cancellationToken)
	{
		// Size is checked before the checksum, so a short transfer fails without asking the store.
		long downloaded = new FileInfo(partial).Length;
		if (downloaded != file.Length)
		{
			throw new InvalidDataException($"'{file.Name}' came down with {downloaded} bytes; the cloud copy lists {file.Length}.");
		}

		// A store without stored checksums, or a file without one, passes on size alone.
		string? stored = (store as IChecksummedFileStore)?.GetStoredSha256(file.Name, cancellationToken);
		if (stored is not null && !string.Equals(stored, sha256, StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidDataException($"'{file.Name}' does not match the checksum kept with it at upload; it was not kept.");
		}
	}


	private static void TryDelete(string path)
	{
		try
		{
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}
		catch (Exception e)
		{
			Internals.Log?.Debug($"Cloud copy: could not remove '{path}': {e.Message}");
		}
	}


	/// <summary>
	/// What bringing a version's backup files down would come to, for the dialog's
	/// estimate.
	/// </summary>
	public sealed record Plan(IReadOnlyList<CloudCopyFile> Files, long MissingBytes)
	{
		/// <summary>
		/// The version's whole folder size — the estimate the dialog started from
		/// before it knew what the folder already held.
		/// </summary>
		public long TotalBytes => Files.Sum(f => f.Length);
	}


	public sealed record CloudCopyFile(string Name, long Length, bool AlreadyThere);
}
