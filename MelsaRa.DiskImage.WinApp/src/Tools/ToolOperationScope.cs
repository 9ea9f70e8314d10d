using System;
using System.Threading;

namespace MelsaRa.DiskImage.WinApp.UI.Tools;

/// <summary>
/// Marks a tool operation as in progress for as long as the scope is not disposed.
/// </summary>
internal sealed class ToolOperationScope : IDisposable
{
	private static int _active;
	private bool _disposed;

	/// <summary>
	/// Whether a tool operation is currently in progress.
	/// </summary>
	public static bool IsActive => Volatile.Read(ref _active) > 0;

	private ToolOperationScope()
	{
	}

	/// <summary>
	/// Enters a tool operation scope. Dispose the returned instance to leave it.
	/// </summary>
	public static ToolOperationScope Enter()
	{
		// The shared count goes up before the scope exists, so IsActive is true from here until
		// every entered scope is disposed; nested scopes each add one.
		Interlocked.Increment(ref _active);
		return new ToolOperationScope();
	}

	public void Dispose()
	{
		// A second Dispose does nothing, so the shared count drops exactly once per scope and
		// never falls below the number of scopes still open.
		if (!_disposed)
		{
			_disposed = true;
			Interlocked.Decrement(ref _active);
		}
	}
}
