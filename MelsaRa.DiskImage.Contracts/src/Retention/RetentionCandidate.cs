using System;
using System.Collections.Generic;

namespace MelsaRa.DiskImage.Contracts.Retention;

/// <summary>
/// One restore point as the planner sees it. The caller builds these from its manifest index and
/// later maps results back onto its own item model by <see cref="Id"/>.
/// </summary>
public sealed record RetentionCandidate
{
	/// <summary>A base needs no ancestors; any other restore point names the chain it builds on.</summary>
	public RetentionCandidate(string Id, DateTime BackupTime, bool IsBase, IReadOnlyList<string> Ancestors, bool IsPinned = false)
	{
		this.Id = Id;
		this.BackupTime = BackupTime;
		this.IsBase = IsBase;
		this.Ancestors = Ancestors;
		this.IsPinned = IsPinned;
	}

	/// <summary>
	/// Matched against other candidates' ancestor references by full path and by file name, both
	/// case-insensitively; duplicates and empty IDs are dropped by the planner, first occurrence
	/// winning.
	/// </summary>
	public string Id { get; init; }

	public DateTime BackupTime { get; init; }

	public bool IsBase { get; init; }

	/// <summary>
	/// Each entry is a path or file name of another candidate. A non-base with a null or empty list
	/// is unrestorable.
	/// </summary>
	public IReadOnlyList<string> Ancestors { get; init; }

	/// <summary>
	/// Pinned points are kept but take no daily, weekly, monthly or yearly slot and do not count
	/// towards the newest.
	/// </summary>
	public bool IsPinned { get; init; }

	public void Deconstruct(out string Id, out DateTime BackupTime, out bool IsBase, out IReadOnlyList<string> Ancestors, out bool IsPinned)
	{
		Id = this.Id;
		BackupTime = this.BackupTime;
		IsBase = this.IsBase;
		Ancestors = this.Ancestors;
		IsPinned = this.IsPinned;
	}
}
