using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.DiskImage.Contracts.Retention;

/// <summary>
/// Decides, for one history, which restore points the retention rules keep and which can be
/// deleted, keeping everything a kept restore point still depends on.
/// </summary>
public static class HistoryRetentionPlanner
{
	/// <param name="candidates">Every restore point of the history, healthy or not.</param>
	/// <param name="rules">The retention rules in force.</param>
	public static HistoryRetentionResult Plan(IEnumerable<RetentionCandidate> candidates, HistoryRetentionRules rules)
	{
		ArgumentNullException.ThrowIfNull(candidates);
		ArgumentNullException.ThrowIfNull(rules);
		// Normalized before anything reads the counts, so the slot loops below can rely on its
		// values.
		rules = rules.Normalized();

		var all = Deduplicate(candidates);
		var resolver = new AncestorResolver(all);
		// Ascending time with a case-insensitive ID tie-break makes the "newest" and "first in
		// period" picks deterministic when timestamps are equal.
		var restorable = all.Where(resolver.IsRestorable).OrderBy(c => c.BackupTime).ThenBy(c => c.Id, StringComparer.OrdinalIgnoreCase).ToList();
		var unrestorable = all.Where(c => !resolver.IsRestorable(c)).ToList();

		var reasons = new Dictionary<RetentionCandidate, RetentionReason>();
		// Reasons are flags and accumulate, so a point kept both as daily and monthly reports
		// Daily | Monthly.
		void Keep(RetentionCandidate c, RetentionReason reason) => reasons[c] = reasons.TryGetValue(c, out var existing) ? existing | reason : reason;

		// Pinned restore points are always kept and excluded from the rule counters: a pin does
		// not occupy a daily or older slot.
		foreach (var pinned in restorable.Where(c => c.IsPinned))
		{
			Keep(pinned, RetentionReason.Pinned);
		}

		// Both lists stay ascending; the period helpers depend on that order for their First and
		// Last picks.
		var counted = restorable.Where(c => !c.IsPinned).ToList();

		// Newest restore points are always protected; they can be the only valid recovery point.
		foreach (var c in counted.TakeLast(rules.KeepNewestAtLeast))
		{
			Keep(c, RetentionReason.Newest);
		}

		// Calendar periods: one restore point in each of the newest periods the rules allow.
		foreach (var c in NewestPerPeriod(counted, RetentionCalendar.DayKey, rules.KeepDaily))
		{
			Keep(c, RetentionReason.Daily);
		}

		foreach (var c in FirstPerPeriod(counted, RetentionCalendar.WeekKey, rules.KeepWeekly))
		{
			Keep(c, RetentionReason.Weekly);
		}

		foreach (var c in FirstPerPeriod(counted, RetentionCalendar.MonthKey, rules.KeepMonthly))
		{
			Keep(c, RetentionReason.Monthly);
		}

		foreach (var c in FirstPerPeriod(counted, RetentionCalendar.YearKey, rules.KeepYearly))
		{
			Keep(c, RetentionReason.Yearly);
		}

		// Close the kept set under dependency: a restore point survives past its date while any
		// kept restore point still builds on it.
		foreach (var keptPoint in reasons.Keys.ToList())
		{
			// A closure holds every transitive ancestor, so one pass over the keys taken before
			// this loop is enough; added ancestors need no closure of their own.
			foreach (var ancestor in resolver.Closure(keptPoint))
			{
				if (!reasons.ContainsKey(ancestor))
				{
					// Only unkept ancestors are marked, so a point already kept by a rule keeps
					// its rule reasons.
					reasons[ancestor] = RetentionReason.RequiredByLaterVersion;
				}
			}
		}

		// Groups earliest base first. Deleting one base severs everything built on it, which in a
		// simple chain is every group that follows, so order-then-group lets the caller delete
		// groups tail-first and still satisfy the dependents-before-base invariant.
		var deleteGroups = restorable
			.Where(c => !reasons.ContainsKey(c))
			.GroupBy(resolver.BaseOf)
			.OrderBy(g => g.Key.BackupTime)
			.ThenBy(g => g.Key.Id, StringComparer.OrdinalIgnoreCase)
			.Select(g => (IReadOnlyList<RetentionCandidate>)g.OrderByDescending(c => resolver.Closure(c).Count).ThenByDescending(c => c.BackupTime).ToList())
			.ToList();

		// Case-insensitive like the deduplication, so callers can look up by ID in any casing.
		var kept = new Dictionary<string, RetentionReason>(StringComparer.OrdinalIgnoreCase);
		foreach (var (candidate, reason) in reasons)
		{
			kept[candidate.Id] = reason;
		}

		return new HistoryRetentionResult(deleteGroups, kept, unrestorable, restorable.Count);
	}

	/// <summary>In each of the newest <paramref name="count"/> periods, keep the period's newest restore point.</summary>
	private static IEnumerable<RetentionCandidate> NewestPerPeriod(List<RetentionCandidate> ascending, Func<DateTime, DateTime> key, int count)
	{
		// Zero or negative counts keep nothing instead of letting TakeLast run.
		if (count <= 0)
		{
			return [];
		}

		// Daily keeps the last point of each day; example: backups at 02:00 and 14:00 on one day
		// with KeepDaily 1 keep the 14:00 one.
		return ascending
			.GroupBy(c => key(c.BackupTime))
			.OrderBy(g => g.Key)
			.TakeLast(count)
			.Select(g => g.Last());
	}

	/// <summary>In each of the newest <paramref name="count"/> periods, keep the period's oldest restore point.</summary>
	private static IEnumerable<RetentionCandidate> FirstPerPeriod(List<RetentionCandidate> ascending, Func<DateTime, DateTime> key, int count)
	{
		if (count <= 0)
		{
			return [];
		}

		// Weekly, monthly and yearly keep the first point of each period, so the one chosen does
		// not shift as more backups arrive later in that period.
		return ascending
			.GroupBy(c => key(c.BackupTime))
			.OrderBy(g => g.Key)
			.TakeLast(count)
			.Select(g => g.First());
	}

	private static List<RetentionCandidate> Deduplicate(IEnumerable<RetentionCandidate> candidates)
	{
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var result = new List<RetentionCandidate>();
		foreach (var candidate in candidates)
		{
			// The first candidate with a given ID wins; later ones differing only in case are
			// dropped.
			if (candidate == null || string.IsNullOrEmpty(candidate.Id) || !seen.Add(candidate.Id))
			{
				continue;
			}

			result.Add(candidate);
		}

		return result;
	}

	/// <summary>
	/// Resolves the references recorded in each restore point's chain back to the restore
	/// points themselves. A chain entry matches by full path first and the file name second; a
	/// name that matches more than one restore point resolves to neither, so the chain stays
	/// unresolved rather than guessing between them.
	/// </summary>
	private sealed class AncestorResolver
	{
		private readonly Dictionary<string, RetentionCandidate> _byPath = new(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, RetentionCandidate> _byName = new(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<RetentionCandidate, (bool restorable, HashSet<RetentionCandidate> closure)> _memo = new();

		internal AncestorResolver(List<RetentionCandidate> all)
		{
			foreach (var candidate in all)
			{
				_byPath[candidate.Id] = candidate;
				var name = NameKey(candidate.Id);
				// A second candidate with the same file name stores null, and any further one
				// keeps it null, so ambiguous names never resolve.
				_byName[name] = _byName.ContainsKey(name) ? null : candidate;
			}
		}

		/// <summary>A restore point is useful only if every chain reference resolves and the chain ends at a base.</summary>
		internal bool IsRestorable(RetentionCandidate c) => Resolve(c, []).restorable;

		/// <summary>Every restore point this one needs, itself excluded.</summary>
		internal IReadOnlySet<RetentionCandidate> Closure(RetentionCandidate c) => Resolve(c, []).closure;

		/// <summary>
		/// The base a restore point builds on: itself if it is a base, otherwise the earliest base
		/// in its closure. Restore points of the same base therefore group into one chain.
		/// </summary>
		internal RetentionCandidate BaseOf(RetentionCandidate c) =>
			c.IsBase ? c : Closure(c).Where(a => a.IsBase).OrderBy(a => a.BackupTime).First();

		/// <summary>
		/// Results are memoised per candidate; a cycle hit returns without memoising, so only the
		/// outer call records the final answer.
		/// </summary>
		private (bool restorable, HashSet<RetentionCandidate> closure) Resolve(RetentionCandidate c, HashSet<RetentionCandidate> visiting)
		{
			if (_memo.TryGetValue(c, out var memo))
			{
				return memo;
			}

			if (c.IsBase)
			{
				return _memo[c] = (true, []);
			}

			// A chain that references itself cannot be built on; treat it as unrestorable rather
			// than guessing which edge is real.
			if (!visiting.Add(c))
			{
				// The cycle is then reported through the caller's restorable flag, which ANDs this
				// false in.
				return (false, []);
			}

			// A non-base with no references cannot be restored, even before any lookup.
			var restorable = c.Ancestors is { Count: > 0 };
			var closure = new HashSet<RetentionCandidate>();
			foreach (var reference in c.Ancestors ?? [])
			{
				var ancestor = Lookup(reference);
				if (ancestor == null)
				{
					restorable = false;
					continue;
				}

				// A reference to itself is skipped rather than recursed into; with no other
				// ancestor the missing base still makes it unrestorable.
				if (ReferenceEquals(ancestor, c))
				{
					continue;
				}

				var (ancestorRestorable, ancestorClosure) = Resolve(ancestor, visiting);
				restorable &= ancestorRestorable;
				closure.Add(ancestor);
				closure.UnionWith(ancestorClosure);
			}

			// An incremental needs a base; a chain that ends without one has nothing to restore against.
			restorable &= closure.Any(a => a.IsBase);

			// Removed on the way out so a shared ancestor reached by two branches is not mistaken
			// for a cycle.
			visiting.Remove(c);
			return _memo[c] = (restorable, closure);
		}

		private RetentionCandidate Lookup(string reference)
		{
			if (string.IsNullOrEmpty(reference))
			{
				return null;
			}

			// Full path wins over file name, so an exact match is never lost to a name collision.
			return _byPath.TryGetValue(reference, out var byPath) ? byPath : _byName.TryGetValue(NameKey(reference), out var byName) ? byName : null;
		}

		/// <remarks>
		/// A path that <see cref="System.IO.Path.GetFileName(string)"/> rejects falls back to the
		/// raw string: a reference that matches no real restore point simply stays unresolved and
		/// the chain is treated as unrestorable.
		/// </remarks>
		private static string NameKey(string path)
		{
			try
			{
				return System.IO.Path.GetFileName(path);
			}
			catch (ArgumentException)
			{
				return path;
			}
		}
	}
}
