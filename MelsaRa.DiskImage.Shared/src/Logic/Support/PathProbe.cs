using System.Collections.Concurrent;

namespace MelsaRa.DiskImage.Shared.Logic.Support;

/// <summary>
/// Time-bounded existence probes for file-manager paths.
///
/// A plain <c>Directory.Exists</c> / <c>File.Exists</c> blocks its caller until the Win32 API
/// answers, and those calls are reached from view models the screen is waiting on - a dead
/// network share in the backup or restore target would hang the screen instead of showing a
/// (possibly stale) answer.
///
/// The probe may keep running after the wait gives up; the next call reuses the stored answer
/// for up to <see cref="Ttl"/> and probes again when it has expired.
///
/// Liveness, not a security boundary: the caller decides what a path is and keeps its own
/// checks; the probe supplies the bounded, cached answer to them.
/// </summary>
public static class PathProbe
{
	/// <summary>How long an answer is reused before the next call probes again.</summary>
	private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(30);

	/// <summary>
	/// How long the first (cache-miss) call waits for the answer before reporting "not there
	/// yet". Small enough that the screen stays responsive, long enough that a live local path
	/// answers in time.
	/// </summary>
	private static readonly TimeSpan FirstAnswerGrace = TimeSpan.FromMilliseconds(250);

	/// <summary>
	/// Keys are prefixed with "d\0" or "f\0" so a directory and a file answer for the same path
	/// never share an entry; case is ignored, matching Windows paths.
	/// </summary>
	private static readonly ConcurrentDictionary<string, Entry> Cache =
		new(StringComparer.OrdinalIgnoreCase);

	public static bool DirectoryExists(string? path) =>
		Exists(path, "d\0", p => Directory.Exists(p));

	public static bool FileExists(string? path) =>
		Exists(path, "f\0", p => File.Exists(p));

	/// <summary>Forget a cached answer, so the next probe asks again.</summary>
	/// <param name="path">The exact path the answer was cached under.</param>
	public static void Invalidate(string? path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return;
		}

		Cache.TryRemove("d\0" + path, out _);
		Cache.TryRemove("f\0" + path, out _);
	}

	private static bool Exists(string? path, string kind, Func<string, bool> probe)
	{
		if (string.IsNullOrEmpty(path))
		{
			return false;
		}

		// Entries are never evicted except through Invalidate, so the cache grows with each
		// distinct path.
		var entry = Cache.GetOrAdd(kind + path, _ => new Entry());

		// A fresh answer younger than 30 seconds is returned without probing.
		if (entry.HasAnswer && DateTime.UtcNow.Ticks - Interlocked.Read(ref entry.AnsweredAtUtcTicks) < Ttl.Ticks)
		{
			return entry.Exists;
		}

		// Runs on a stale or missing answer; at most one probe per key runs at a time.
		var probing = StartProbe(entry, path, probe);

		// A stale answer is preferred over waiting, so only the very first call for a key blocks.
		if (entry.HasAnswer)
		{
			// An earlier answer is returned at once, even while a new probe runs.
			return entry.Exists;
		}

		// On a miss the caller waits at most 250 ms; a timeout, or a probe already started by
		// another caller, answers false.
		return probing is not null && probing.Wait(FirstAnswerGrace) && entry.HasAnswer && entry.Exists;
	}

	/// <summary>
	/// Start a probe unless one is already running for this key (another caller may have started
	/// one between the lookup and here). Returns null when nothing was started; the caller then
	/// answers without waiting.
	/// </summary>
	private static Task? StartProbe(Entry entry, string path, Func<string, bool> probe)
	{
		// Atomic claim of the probe slot: only the caller that turns 0 into 1 starts a task.
		if (Interlocked.Exchange(ref entry.Probing, 1) != 0)
		{
			return null;
		}

		return Task.Run(() =>
		{
			try
			{
				// Exists and AnsweredAtUtcTicks are written before HasAnswer, so any reader that
				// observes the new HasAnswer also observes the matching values.
				entry.Exists = probe(path);
				Interlocked.Exchange(ref entry.AnsweredAtUtcTicks, DateTime.UtcNow.Ticks);
				entry.HasAnswer = true;
			}
			catch
			{
				// ACL errors, malformed paths: reported as not existing.
				entry.Exists = false;
				Interlocked.Exchange(ref entry.AnsweredAtUtcTicks, DateTime.UtcNow.Ticks);
				entry.HasAnswer = true;
			}
			finally
			{
				// Released in finally, so a throwing probe cannot block later probes for the key.
				Interlocked.Exchange(ref entry.Probing, 0);
			}
		});
	}

	private sealed class Entry
	{
		public volatile bool Exists;
		public volatile bool HasAnswer;
		public long AnsweredAtUtcTicks;
		public int Probing;
	}
}
