using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.DiskImage.Contracts.Retention;

/// <summary>The planner's decision for one history.</summary>
public sealed class HistoryRetentionResult
{
	/// <summary>
	/// Built only by the planner, so the groups, reasons and counts stay consistent with one
	/// another.
	/// </summary>
	internal HistoryRetentionResult(
		IReadOnlyList<IReadOnlyList<RetentionCandidate>> deleteGroups,
		IReadOnlyDictionary<string, RetentionReason> kept,
		IReadOnlyList<RetentionCandidate> unrestorable,
		int restorableCount)
	{
		DeleteGroups = deleteGroups;
		Kept = kept;
		Unrestorable = unrestorable;
		RestorableCount = restorableCount;
	}

	/// <summary>
	/// The groups to delete, one per base, earliest base first. Within a group, restore points
	/// with the longest chains come first, so dependents precede what they build on.
	/// </summary>
	public IReadOnlyList<IReadOnlyList<RetentionCandidate>> DeleteGroups { get; }

	/// <summary>Why each kept item was kept, keyed by candidate ID.</summary>
	public IReadOnlyDictionary<string, RetentionReason> Kept { get; }

	/// <summary>Items whose chain could not be resolved. They are not deleted.</summary>
	public IReadOnlyList<RetentionCandidate> Unrestorable { get; }

	/// <summary>How many restorable items were considered.</summary>
	public int RestorableCount { get; }

	/// <summary>
	/// Unrestorable items are never in a group, so they are not counted here.
	/// </summary>
	public int DeleteCount => DeleteGroups.Sum(g => g.Count);
}
