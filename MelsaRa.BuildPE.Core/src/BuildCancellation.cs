using System.Threading;

namespace MelsaRa.BuildPE.Core;

/// <summary>
/// Carries a user's cancel of a build into the work it abandons. Static so that one shared flag
/// and token reach every step in flight.
/// </summary>
public static class BuildCancellation
{
   /// <summary>
   /// The token relayed to the build work. It is cancelled by <see cref="Request"/>; tokens taken
   /// before a <see cref="Reset"/> belong to the earlier source.
   /// </summary>
   public static CancellationToken Token => _source.Token;

   /// <summary>
   /// Whether a cancel was requested for the build in progress - cleared by <see cref="Reset"/> at the
   /// start of each build.
   /// </summary>
   public static bool IsCancellationRequested => _cancellationRequested;

   /// <summary>
   /// Records a cancel request and fires the cancellation source. Called on the UI thread as soon as
   /// the user cancels; repeated requests are ignored.
   /// </summary>
   public static void Request()
   {
      // Not atomic: two simultaneous calls could both pass this check; called on the UI thread
      // alone, they cannot.
      if( _cancellationRequested )
      {
         return;
      }
      _cancellationRequested = true;
      LogClass.WriteToLog("Cancellation requested - stopping the current build step");
      _source.Cancel();
   }

   /// <summary>
   /// Clears the request and starts a fresh source for the next build.
   /// </summary>
   public static void Reset()
   {
      _cancellationRequested = false;
      // A new source is needed because a cancelled CancellationTokenSource cannot be uncancelled;
      // the old one is not disposed.
      _source = new CancellationTokenSource();
   }

   /// <summary>
   /// Volatile: the cancel arrives on the UI thread while the worker reads the flag.
   /// </summary>
   private static volatile bool _cancellationRequested;

   private static volatile CancellationTokenSource _source = new();
}
