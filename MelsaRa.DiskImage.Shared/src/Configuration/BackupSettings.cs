using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Shared.Configuration.Settings;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Imaging;
using MelsaRa.DiskImage.Shared.Logic.Info;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.Shared.Lib.Base.Settings;

namespace MelsaRa.DiskImage.Shared.Configuration
{

	/// <summary>
	/// In FortressMode the settings are saved to the offline system's configuration folder. Once a backup writes onto the
	/// volume that folder lives on, or that volume cannot be located, nothing more is saved there. Reading is never blocked.
	/// </summary>
	public static class OfflineConfigGuard
	{
		private static readonly object Sync = new object();
		private static string _suspendedBecause;
		private static string _reportedUnreachable;

		/// <summary>
		/// True once saving to the offline system's configuration has been stopped.
		/// </summary>
		public static bool IsSuspended { get { lock (Sync) { return _suspendedBecause != null; } } }

		/// <summary>
		/// May the configuration on disk still be written? Outside FortressMode always true. In FortressMode:
		/// refused once saving has been stopped, and refused while the configuration folder cannot be reached.
		/// </summary>
		public static bool CanWrite()
		{
			if (!SharedConfig.IsFortressMode)
				return true;
			lock (Sync)
			{
				if (_suspendedBecause != null)
				{
					Logging.Internals.Log?.Debug("FortressMode: settings not saved to the offline system (" + _suspendedBecause + ")");
					return false;
				}

				// A folder that comes back clears the report, so a later loss of it is warned
				// about again.
				if (ResolveFolder() != null)
				{
					_reportedUnreachable = null;
					return true;
				}

				// report it once per folder, not once per write
				var folder = SharedConfig.CommonApplicationData;
				// Compared case-insensitively, as Windows paths are; a different unreachable
				// folder is reported anew.
				if (!string.Equals(_reportedUnreachable, folder, StringComparison.OrdinalIgnoreCase))
				{
					Logging.Internals.Log?.Warning("FortressMode: the configuration folder of the offline system (" + folder
						+ ") is no longer there - its volume was removed, reformatted or lost its drive letter. Settings are not saved until it is back.");
					_reportedUnreachable = folder;
				}

				return false;
			}
		}

		/// <summary>
		/// Called with the disk areas a backup is about to write to. Stops saving to the offline configuration when one of
		/// them may cover the volume the configuration lives on, or when that volume cannot be located.
		/// </summary>
		public static void NoteDiskWrites(IReadOnlyCollection<DiskWriteTarget> targets, string operation)
		{
			if (!SharedConfig.IsFortressMode || targets.Count == 0)
				return;
			lock (Sync)
			{
				if (_suspendedBecause != null)
					return;

				var folder = ResolveFolder();
				// Extents are only probed for a folder that exists; null then leads MayOverwrite
				// to assume the volume is at risk.
				var extents = folder != null ? DiskExtentsProbe.GetVolumeExtents(folder) : null;
				var written = string.Join(", ", targets.Select(Describe));

				// Only a target that may reach the configuration volume stops saving; writes
				// elsewhere are logged and leave saving enabled.
				if (!MayOverwrite(extents, targets))
				{
					Logging.Internals.Log?.Info($"FortressMode: the {operation} writes to {written}, not to the volume of the offline configuration ({folder}); settings are still saved there.");
					return;
				}
				// The reason is kept for good: nothing in this class clears it, so once set every
				// later CanWrite refuses and every later NoteDiskWrites returns early.
				_suspendedBecause = folder == null
					? "its folder was not reachable when a " + operation + " started"
					: extents == null
						? $"the volume of {folder} could not be located when a {operation} started"
						: "a " + operation + " overwrites the volume of " + folder;
				Logging.Internals.Log?.Info($"FortressMode: the {operation} writes to {written}; from now on nothing is saved to the offline system's configuration ({_suspendedBecause}).");
			}
		}

		/// <summary>
		/// May a write to these disk areas affect the volume the offline configuration lives on?
		/// True when the volume has no known extents, when a target's disk is unknown, or when a target
		/// on the disk of an extent covers the whole disk or overlaps that extent.
		/// </summary>
		internal static bool MayOverwrite(IReadOnlyList<VolumeDiskExtent> configExtents, IEnumerable<DiskWriteTarget> targets)
		{
			// An empty list is treated like null, since no extent means the volume's place on disk
			// is unknown.
			if (configExtents == null || configExtents.Count == 0)
				return true;     // the volume cannot be located: assume it may be overwritten
			foreach (var target in targets)
			{
				// Checked before the extents, so an unidentified disk suspends saving even when
				// its number would match no extent.
				if (target.DiskNumber < 0)
					return true; // a disk could not be identified: fail closed
				foreach (var extent in configExtents)
				{
					if (extent.DiskNumber != target.DiskNumber)
						continue;
					// a write without a bound covers the entire disk, so any extent of it is at risk;
					// with a bound: must overlap the configuration volume
					if (target.IsWholeDisk || target.Offset < extent.StartingOffset + extent.Length && extent.StartingOffset < target.Offset + target.Length)
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The offline system's configuration folder, relocated when it is no longer at its recorded path;
		/// null when it cannot be found.
		/// </summary>
		private static string ResolveFolder()
		{
			var folder = SharedConfig.CommonApplicationData;
			if (Directory.Exists(folder))
				return folder;
			// May return a new path when the folder moved; null when it cannot be found anywhere,
			// which callers treat as unreachable.
			var recovered = SharedConfig.RelocateCommonApplicationData();
			if (recovered != null)
				Logging.Internals.Log?.Info("FortressMode: the configuration folder of the offline system moved from " + folder + " to " + recovered);
			return recovered;
		}

		/// <summary>
		/// Builds the text used in the log lines, for example "disk 2 at 1048576 (+4096)".
		/// </summary>
		private static string Describe(DiskWriteTarget target)
		{
			// a negative disk number marks a disk that could not be identified
			var disk = target.DiskNumber < 0 ? "an unknown disk" : $"disk {target.DiskNumber}";
			return target.IsWholeDisk ? disk : $"{disk} at {target.Offset} (+{target.Length})";
		}
	}

	[Serializable]
	public class BackupSettings
	{
		/// <summary>
		/// Exclusion patterns that earlier versions added by default; <see cref="MigrateExclusionDefaults"/> removes them from stored settings.
		/// </summary>
		public readonly static IReadOnlyList<string> RetiredDefaultExclusions = new[] { "*.vhd", "*.avhd", "*.vhdx", "*.avhdx" };

		private string _TemplatePath;

		private string _TemplateFileName;

		private static FileFolderObjectCollection _DefaultExcludedFolders = null;

		private static TargetPathCollection _DefaultTargetFolders = null;

		private static FileFolderObjectCollection _DefaultLibraryFolders = null;

		public bool ValidateBackups { get; set; }

		public bool IsForensic => ImageType == DiskImageEAL.ImageTypes.Forensic || ImageType == DiskImageEAL.ImageTypes.DirectForensic;

		public bool IsCompressed => Compression != DiskImageEAL.CompressionTypes.NonCompression;

		/// <summary>
		/// Folder of the image template.
		/// Unset means <see cref="Logic.Info.TargetPath.DefaultTemplatePath"/>, which is resolved at run time rather than stored.
		/// </summary>
		public string TemplatePath
		{
			get
			{
				if (!string.IsNullOrEmpty(_TemplatePath))
					return _TemplatePath;

				return TargetPath.DefaultTemplatePath;
			}
			// An empty string is stored as null so the getter falls back to the run-time default.
			set { _TemplatePath = string.IsNullOrEmpty(value) ? null : value; }
		}

		/// <summary>
		/// File name of the image template.
		/// Unset means <see cref="Logic.Info.TargetPath.DefaultTemplateFileName"/>, which is resolved at run time rather than stored.
		/// </summary>
		public string TemplateFileName
		{
			get
			{
				if (!string.IsNullOrEmpty(_TemplateFileName))
					return _TemplateFileName;

				return TargetPath.DefaultTemplateFileName;
			}
			set { _TemplateFileName = string.IsNullOrEmpty(value) ? null : value; }
		}

		/// <summary>
		/// Clears a stored template folder or file name that is the default of any language, so that
		/// the default resolved at run time applies instead.
		/// </summary>
		public void ForgetDefaultTemplates()
		{
			// Only the stored field is examined, not the getter, so a default resolved at run time
			// is never cleared or stored.
			if (_TemplatePath != null && TargetPath.IsDefaultTemplatePathInAnyLanguage(_TemplatePath))
				_TemplatePath = null;
			if (_TemplateFileName != null && TargetPath.IsDefaultTemplateFileNameInAnyLanguage(_TemplateFileName))
				_TemplateFileName = null;
		}

		/// <summary>
		/// Current revision of the default exclusion rules; <see cref="MigrateExclusionDefaults"/> compares
		/// the revision read from the settings file against it.
		/// </summary>
		public const int CurrentExclusionDefaultsVersion = 1;

		// revision read from the settings file; null when the file had none
		private int? _loadedExclusionDefaultsVersion = null;

		/// <summary>
		/// Always saved as <see cref="CurrentExclusionDefaultsVersion"/>; the value read from a settings file
		/// is kept for <see cref="MigrateExclusionDefaults"/>.
		/// </summary>
		public int ExclusionDefaultsVersion
		{
			// Reading always gives the current revision, so a save records it even before
			// MigrateExclusionDefaults has run.
			get { return CurrentExclusionDefaultsVersion; }
			// Only the deserializer is expected to set this; the value is kept apart so the getter
			// stays at the current revision.
			set { _loadedExclusionDefaultsVersion = value; }
		}

		/// <summary>
		/// Removes the <see cref="RetiredDefaultExclusions"/> from settings saved before the current exclusion
		/// revision, matching the trimmed path case-insensitively. Returns whether any entry was removed.
		/// </summary>
		public bool MigrateExclusionDefaults()
		{
			// A null revision compares false here, so files without one fall through and are
			// migrated. The revision is set before removal, so a second call returns false even if
			// entries were removed or none matched.
			if (_loadedExclusionDefaultsVersion >= CurrentExclusionDefaultsVersion)
				return false;
			_loadedExclusionDefaultsVersion = CurrentExclusionDefaultsVersion;
			return ExcludedFileObjects.RemoveAll(item => item.Path != null
				&& RetiredDefaultExclusions.Contains(item.Path.Trim(), StringComparer.OrdinalIgnoreCase)) > 0;
		}

		/// <summary>
		/// Copies into <paramref name="target"/> each setting in which this instance differs from
		/// <paramref name="baseline"/>.
		/// </summary>
		public void ApplyDifferencesTo(BackupSettings baseline, BackupSettings target)
		{
			// With either side missing nothing is copied.
			if (baseline == null || target == null)
				return;
			if (BackupStrategy != baseline.BackupStrategy) target.BackupStrategy = BackupStrategy;
			if (ImageType != baseline.ImageType) target.ImageType = ImageType;
			if (ImageFormat != baseline.ImageFormat) target.ImageFormat = ImageFormat;
			if (Compression != baseline.Compression) target.Compression = Compression;
			if (ValidateBackups != baseline.ValidateBackups) target.ValidateBackups = ValidateBackups;
			if (ReportEnabled != baseline.ReportEnabled) target.ReportEnabled = ReportEnabled;
			if (ExecutionPolicy.FullEveryNIncrementalEnabled != baseline.ExecutionPolicy.FullEveryNIncrementalEnabled) target.ExecutionPolicy.FullEveryNIncrementalEnabled = ExecutionPolicy.FullEveryNIncrementalEnabled;
			if (ExecutionPolicy.FullEveryNIncrementalCount != baseline.ExecutionPolicy.FullEveryNIncrementalCount) target.ExecutionPolicy.FullEveryNIncrementalCount = ExecutionPolicy.FullEveryNIncrementalCount;
			if (RetentionPolicy.Enabled != baseline.RetentionPolicy.Enabled) target.RetentionPolicy.Enabled = RetentionPolicy.Enabled;
			if (RetentionPolicy.MaxBackupsToRetain != baseline.RetentionPolicy.MaxBackupsToRetain) target.RetentionPolicy.MaxBackupsToRetain = RetentionPolicy.MaxBackupsToRetain;
			if (ExecutionPolicy.FullCadenceAutomatic != baseline.ExecutionPolicy.FullCadenceAutomatic) target.ExecutionPolicy.FullCadenceAutomatic = ExecutionPolicy.FullCadenceAutomatic;
			if (ExecutionPolicy.FullCadence != baseline.ExecutionPolicy.FullCadence) target.ExecutionPolicy.FullCadence = ExecutionPolicy.FullCadence;
			if (RetentionPolicy.Mode != baseline.RetentionPolicy.Mode) target.RetentionPolicy.Mode = RetentionPolicy.Mode;
			if (RetentionPolicy.HistoryPreset != baseline.RetentionPolicy.HistoryPreset) target.RetentionPolicy.HistoryPreset = RetentionPolicy.HistoryPreset;
			if (RetentionPolicy.KeepDaily != baseline.RetentionPolicy.KeepDaily) target.RetentionPolicy.KeepDaily = RetentionPolicy.KeepDaily;
			if (RetentionPolicy.KeepWeekly != baseline.RetentionPolicy.KeepWeekly) target.RetentionPolicy.KeepWeekly = RetentionPolicy.KeepWeekly;
			if (RetentionPolicy.KeepMonthly != baseline.RetentionPolicy.KeepMonthly) target.RetentionPolicy.KeepMonthly = RetentionPolicy.KeepMonthly;
			if (RetentionPolicy.KeepYearly != baseline.RetentionPolicy.KeepYearly) target.RetentionPolicy.KeepYearly = RetentionPolicy.KeepYearly;
			if (RetentionPolicy.KeepNewestAtLeast != baseline.RetentionPolicy.KeepNewestAtLeast) target.RetentionPolicy.KeepNewestAtLeast = RetentionPolicy.KeepNewestAtLeast;
			// Compares the resolved values, so a field left unset on one side and set to the
			// default on the other counts as equal and is not copied.
			if (TemplatePath != baseline.TemplatePath) target.TemplatePath = TemplatePath;
			if (TemplateFileName != baseline.TemplateFileName) target.TemplateFileName = TemplateFileName;
			// by content, not by reference
			if (!ExcludedFileObjects.IsIdentical(baseline.ExcludedFileObjects)) target.ExcludedFileObjects = ExcludedFileObjects.Clone();
		}

		public BackupStrategy BackupStrategy { get; set; } = BackupStrategy.Incremental;

		public DiskImageEAL.ImageTypes ImageType { get; set; } = DiskImageEAL.ImageTypes.UsedSectors;

		public DiskImageEAL.ImageFormat ImageFormat { get; set; } = DiskImageEAL.ImageFormat.OODiskImage;

		public DiskImageEAL.CompressionTypes Compression { get; set; } = DiskImageEAL.CompressionTypes.LZNT1Standard;

		public bool ReportEnabled { get; set; } = true;

		public FileFolderObjectCollection UserDefinedFoldersToBackup { get; set; } = new FileFolderObjectCollection();

		public FileFolderObjectCollection ExcludedFileObjects { get; set; } = new FileFolderObjectCollection();

		public TargetPathCollection TargetFolders { get; set; } = new TargetPathCollection();

		public CloudFolderCollection CloudFolders { get; set; } = new CloudFolderCollection();

		public ExecutionPolicy ExecutionPolicy = new ExecutionPolicy();

		public RetentionPolicy RetentionPolicy = new RetentionPolicy();

		// Computed, not stored: the serializer would otherwise write the drive defaults into every
		// file and, on reading, add them into whichever list the getter returns.
		[System.Xml.Serialization.XmlIgnore]
		public TargetPathCollection GetTargetFoldersSave
		{
			get
			{
				// Falls back to the user's saved targets, then to the computed defaults, so the
				// result is never taken from an empty own list.
				if (TargetFolders.Count > 0)
					return TargetFolders;
				else if (SharedConfig.UserSettings.BackupSettings.TargetFolders.Count > 0)
					return SharedConfig.UserSettings.BackupSettings.TargetFolders;

				return DefaultTargetFolders;
			}
		}

		public bool AreEmptyRegionsAllowed => ImageType == DiskImageEAL.ImageTypes.Forensic || ImageType == DiskImageEAL.ImageTypes.DirectForensic;

		public static FileFolderObjectCollection DefaultExcludedFolders
		{
			get
			{
				// Built once and shared by every caller; changes to the returned collection are
				// seen by all later callers.
				if (_DefaultExcludedFolders == null)
				{
					_DefaultExcludedFolders = new FileFolderObjectCollection
					{
						new FileFolderObject(@"\pagefile.sys"),
						new FileFolderObject(@"\hiberfil.sys"),
						new FileFolderObject(@"\System Volume Information\"),
						new FileFolderObject("*.~"),
						new FileFolderObject("*.tmp"),
						new FileFolderObject("*.omg"),
						new FileFolderObject("*.obk")
					};
				}

				return _DefaultExcludedFolders;
			}
		}

		public static TargetPathCollection DefaultTargetFolders
		{
			get
			{
				// Built once from the paths found at first use; drives added later do not appear
				// until the process restarts.
				if (_DefaultTargetFolders == null)
				{
					_DefaultTargetFolders = new TargetPathCollection();

					var allPaths = new TargetPathCollection();
					allPaths.Init();

					// Removable targets come first, then network, then fixed, giving the default
					// order.
					foreach (var path in allPaths.Where(p => p.Recommendation == RecommendationType.Removable).ToList() ?? new List<TargetPath>())
					{
						_DefaultTargetFolders.Add(new TargetPath(path.Path));
					}

					foreach (var path in allPaths.Where(p => p.Recommendation == RecommendationType.Network).ToList() ?? new List<TargetPath>())
					{
						_DefaultTargetFolders.Add(new TargetPath(path.Path));
					}

					foreach (var path in allPaths.Where(p => p.Recommendation == RecommendationType.Fixed).ToList() ?? new List<TargetPath>())
					{
						_DefaultTargetFolders.Add(new TargetPath(path.Path));
					}
				}

				return _DefaultTargetFolders;
			}
		}

		public static FileFolderObjectCollection DefaultLibraryFolders
		{
			get
			{
				if (_DefaultLibraryFolders == null)
				{
					// The empty collection is cached too, so in FortressMode or BlueCon mode the
					// libraries are never collected later in the process.
					_DefaultLibraryFolders = new FileFolderObjectCollection();

					// library folders are not collected in FortressMode or BlueCon mode; folders under OneDrive are skipped
					if (!SharedConfig.IsFortressMode && !SharedConfig.IsBlueCon)
					{
						foreach (var library in DefaultBackupFolders.GetLibraryFolders())
						{
							// A library may list no folders; such libraries add nothing.
							if (library.Folders != null)
							{
								foreach (var libraryFolder in library.Folders)
								{
									if (!DefaultBackupFolders.IsOneDriveFolder(libraryFolder))
									{
										var folder = new FileFolderObject(libraryFolder);
										_DefaultLibraryFolders.Add(folder);
									}
								}
							}
						}
					}
				}

				return _DefaultLibraryFolders;
			}
		}

		public BackupSettings()
		{
		}

	}
}
