using Microsoft.Extensions.Logging;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Contracts.Naming;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Builds the <see cref="StartBackupRequestDto"/> a schedule starts for a run.
/// This is where the definition's per-weekday overrides are applied and where
/// the incremental chain is resolved.
/// </summary>
/// <remarks>
/// <para><b>The per-weekday override (<see cref="BackupDefinitionDto.WeekdayStrategies"/>).</b>
/// A definition's <see cref="BackupDefinitionDto.EffectiveStrategy"/> is the
/// fallback for any weekday the override table does not name. When the table
/// names the run's weekday, the mapped strategy wins. The weekday is taken
/// from the <b>local</b> time of the run.</para>
/// <para>The forced-Full cases bypass the override: a retry after a failed
/// navigation (<c>forceFull</c>) and a virtual-disk backup, which is never
/// chained.</para>
/// <para><b>The chain fields.</b> On an incremental run
/// <see cref="StartBackupRequestDto.Incremental"/> is <c>true</c> and
/// <see cref="StartBackupRequestDto.BaseImagePath"/> names the chain's base.
/// Otherwise the run is a Full, and <see cref="StartBackupRequestDto.FullBackupReason"/>
/// records why the chain was not continued.</para>
/// <para><b>UNC destinations.</b> When the chain cannot be decided before the
/// destination share is connected, <see cref="DecideAgainAfterConnecting"/>
/// re-decides on the connected destination before the run starts.</para>
/// </remarks>
public static class ScheduledBackupRequestFactory
{
   /// <summary>
   /// Builds the request for a scheduled run at <paramref name="nowUtc"/>
   /// (or the current time when omitted).
   /// </summary>
   public static StartBackupRequestDto Create(
      BackupDefinitionDto definition,
      string? password = null,
      DateTime? nowUtc = null,
      bool forceFull = false,
      IReadOnlyCollection<string>? failedRunFileNames = null,
      IReadOnlyCollection<string>? ownVirtualDiskBackups = null,
      ILogger? logger = null)
   {
      // An omitted time falls back to the current UTC clock, so callers that pass a local DateTime
      // would shift the weekday lookup done later in ResolveStrategyForRun.
      var runUtc = nowUtc ?? DateTime.UtcNow;
      var isVirtualDisk = IsVirtualDisk(definition);
      // The chain is resolved before the DTO is built because DestinationPath comes from the
      // resolved chain, not from the definition's folder.
      var chain = ResolveChain(definition, runUtc, forceFull, failedRunFileNames, logger);
      return new StartBackupRequestDto
      {
         SourceVolumes = definition.SourceVolumes,
         SourceFilePaths = definition.SourceFilePaths,
         ExcludedPaths = ExcludedPathsForRun(definition, ownVirtualDiskBackups),
         SourceDisksLeftOut = definition.SourceDisksLeftOut,
         DestinationPath = chain.DestinationPath,
         CompressionLevel = definition.CompressionLevel,
         CompressionMethod = definition.CompressionMethod,
         ImageType = definition.ImageType,
         // Only a virtual-disk definition carries its own image format;
         // every other run uses the default format.
         ImageFormat = isVirtualDisk ? definition.ImageFormat : default,
         Incremental = chain.Chained,
         BaseImagePath = chain.BaseImagePath,
         FullBackupReason = chain.FullBackupReason,
         VerifyAfterBackup = definition.VerifyAfterBackup,
         Password = password,
         PostBackupAction = definition.PostBackupAction,
         TransferAfterBackup = definition.TransferAfterBackup,
         Description = $"Scheduled backup: {definition.Name}",
         DefinitionId = definition.Id,
         HistoryRetention = definition.HistoryRetention
      };
   }

   /// <summary>
   /// True when this run's chain was left to be decided after connecting
   /// its UNC destination - see <see cref="DecideAgainAfterConnecting"/>.
   /// </summary>
   public static bool IsDecidedAfterConnecting(StartBackupRequestDto request) =>
      request.FullBackupReason == FullBackupReason.DecidedAfterConnecting
      && UncShareRoot.Of(request.DestinationPath) is not null;

   /// <summary>
   /// Completes a run's chain decision once its destination is connected:
   /// resolves the chain again, overrides the chain fields on
   /// <paramref name="request"/>
   /// (<see cref="StartBackupRequestDto.Incremental"/>,
   /// <see cref="StartBackupRequestDto.BaseImagePath"/>,
   /// <see cref="StartBackupRequestDto.FullBackupReason"/>), and returns
   /// <c>true</c>. Returns <c>false</c> and leaves the request untouched when
   /// the request was not left undecided, the definition is a virtual-disk
   /// backup, or the request's destination is not in the definition's
   /// destination folder.
   /// </summary>
   public static bool DecideAgainAfterConnecting(
      StartBackupRequestDto request,
      BackupDefinitionDto definition,
      DateTime runUtc,
      IReadOnlyCollection<string>? failedRunFileNames = null,
      ILogger? logger = null)
   {
      // Only a request that was left undecided may be re-decided; an already chained or already
      // forced Full keeps its fields. A virtual-disk run never chains, so there is nothing to
      // re-decide.
      if (request.FullBackupReason != FullBackupReason.DecidedAfterConnecting
         || IsVirtualDisk(definition))
      {
         return false;
      }
      // Defence in depth: ResolveChain ran against the task's destination
      // folder, so the request's DestinationPath should sit in that folder. If
      // they diverge the decision is about some other storage - leave it be.
      if (!string.Equals(
         Path.GetDirectoryName(request.DestinationPath),
         ScheduledBackupPath.GetFolder(definition.DestinationPath),
         StringComparison.OrdinalIgnoreCase))
      {
         return false;
      }

      // forceFull is always false here because a forced Full is never left undecided, so
      // re-resolving applies the weekday rules and the chain on the connected share.
      var chain = ResolveChain(definition, runUtc, forceFull: false, failedRunFileNames, logger, connected: true);
      // Only the three chain fields change; DestinationPath keeps the value from Create, which the
      // folder check above ties to this definition.
      request.Incremental = chain.Chained;
      request.BaseImagePath = chain.BaseImagePath;
      request.FullBackupReason = chain.FullBackupReason;
      return true;
   }

   private static bool IsVirtualDisk(BackupDefinitionDto definition) =>
      !definition.IsFileBackup && definition.ImageFormat != BackupImageFormat.Omg;

   private static RunChain ResolveChain(
      BackupDefinitionDto definition,
      DateTime runUtc,
      bool forceFull,
      IReadOnlyCollection<string>? failedRunFileNames,
      ILogger? logger,
      bool connected = false)
   {
      var isVirtualDisk = IsVirtualDisk(definition);
      // A virtual-disk backup skips the weekday table entirely and is always Full, whatever the
      // override or forceFull says.
      var strategy = isVirtualDisk ? BackupStrategyKind.Full : ResolveStrategyForRun(definition, runUtc, forceFull);
      var resolved = ScheduledBackupPath.Resolve(
         definition.DestinationPath,
         definition.Name,
         strategy,
         definition.FullEveryN,
         runUtc,
         fileBackup: definition.IsFileBackup,
         fullCadence: definition.FullCadence,
         imageFormat: isVirtualDisk ? definition.ImageFormat : default,
         chainStartUtc: definition.ChainStartUtc,
         chainFileNames: definition.ChainFileNames,
         failedRunFileNames: failedRunFileNames,
         fileNameTemplate: definition.FileNameTemplate,
         templateCulture: definition.FileNameTemplateCulture,
         // The run-file ledger (<see cref="BackupDefinitionDto.OwnRunFiles"/>).
         ownRunFiles: definition.OwnRunFiles,
         logger: logger);
      // A non-Full strategy still yields a Full when no base image is found, for example on an
      // empty destination folder.
      var chained = strategy != BackupStrategyKind.Full && resolved.BaseImagePath is not null;
      // The reason is null exactly when the run is chained. Otherwise virtual-disk takes
      // precedence over forceFull, and only when neither applies is the resolver's own reason
      // used - except that a UNC folder not seen before the share is connected leaves the chain
      // to be decided after connecting.
      var reason = !connected && !chained && strategy != BackupStrategyKind.Full
         && resolved.FullBackupReason == FullBackupReason.DestinationUnreachable
         && UncShareRoot.Of(definition.DestinationPath) is not null
            ? FullBackupReason.DecidedAfterConnecting
            : resolved.FullBackupReason;
      return new RunChain(
         DestinationPath: resolved.DestinationPath,
         BaseImagePath: resolved.BaseImagePath,
         Chained: chained,
         FullBackupReason: chained
            ? null
            : isVirtualDisk
               ? FullBackupReason.VirtualDiskNonIncremental
               : forceFull
                  ? FullBackupReason.ForcedByUser
                  : reason);
   }

   /// <summary>
   /// File names of the failed or canceled backup runs among
   /// <paramref name="jobs"/>, compared case-insensitively.
   /// </summary>
   public static IReadOnlyCollection<string> FailedRunFileNames(IEnumerable<JobDto> jobs) =>
      jobs
         .Where(j =>
            j.Type == JobType.Backup
            && j.State is JobState.Failed or JobState.Cancelled
            && !string.IsNullOrWhiteSpace(j.DestinationPath))
         .Select(j => Path.GetFileName(j.DestinationPath))
         .Where(name => !string.IsNullOrEmpty(name))
         .ToHashSet(StringComparer.OrdinalIgnoreCase);

   /// <summary>
   /// The extra paths are added only for image backups, where the definition's own virtual-disk
   /// backups could otherwise sit on a source volume and be copied into the new image.
   /// </summary>
   private static List<string> ExcludedPathsForRun(
      BackupDefinitionDto definition,
      IReadOnlyCollection<string>? ownVirtualDiskBackups)
   {
      // With a null or empty list, or for a file backup, the definition's own list is returned as
      // the same instance rather than a copy.
      if (definition.IsFileBackup || ownVirtualDiskBackups is not { Count: > 0 })
      {
         return definition.ExcludedPaths;
      }

      // Duplicates are dropped case-insensitively, so "D:\VM.vhdx" and "d:\vm.vhdx" appear only
      // once.
      return definition.ExcludedPaths
         .Concat(ownVirtualDiskBackups)
         .Distinct(StringComparer.OrdinalIgnoreCase)
         .ToList();
   }

   /// <summary>
   /// Resolves the strategy for a run from a definition's per-weekday
   /// overrides. A forced Full (<paramref name="forceFull"/>) is
   /// unconditional.
   /// </summary>
   public static BackupStrategyKind ResolveStrategyForRun(
      BackupDefinitionDto definition,
      DateTime runUtc,
      bool forceFull = false)
   {
      // forceFull is checked first so that a retry after a failed navigation is Full even on a
      // weekday mapped to another strategy.
      if (forceFull)
      {
         return BackupStrategyKind.Full;
      }

      var weekdays = definition.WeekdayStrategies;
      if (weekdays is { Count: > 0 })
      {
         // The weekday key is the DayOfWeek number of the local time, Sunday = 0 through Saturday
         // = 6. A run at 23:30 UTC on a Monday counts as Tuesday (2) where local time is UTC+1.
         var weekday = (int)runUtc.ToLocalTime().DayOfWeek;
         if (weekdays.TryGetValue(weekday, out var mapped))
         {
            return mapped;
         }
      }

      // Used when the table is null or empty, or when it does not name this weekday.
      return definition.EffectiveStrategy;
   }

   // A record (not a tuple) so the chained/reason pair stays self-describing
   // at the call sites.
   private sealed record RunChain(
      string DestinationPath,
      string? BaseImagePath,
      bool Chained,
      FullBackupReason? FullBackupReason);
}
