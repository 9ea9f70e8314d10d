/*
 * Builds a read-only card for one report file. From reads the report's summary and checks whether
 * the report path is in the pinned list. It then picks a group key, header and numeric order,
 * either from the report's place in the pinned list or from a recency bucket of its creation time
 * measured against the supplied now. Display text falls back through several sources, and the icon
 * comes from a static cache of frozen bitmaps shared by all cards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.DiskImage.Shared.ViewModel.Grouping;
using MelsaRa.Shared.Lib.UI.MVVM;
namespace MelsaRa.DiskImage.WinApp.UI.Reports;
    internal sealed class ReportCardViewModel
    {
        private const string ArtworkRoot = "pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/";
        /// <summary>
        /// Added to the recency bucket's enum value so recency groups order after pinned ones,
        /// whose order is their pinned-list index; this holds while fewer than 1000 reports are
        /// pinned.
        /// </summary>
        private const int RecencyOrderOffset = 1000;
        /// <summary>
        /// Keyed by file name and shared by every card, so each icon is decoded once per process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, BitmapImage> IconCache = new();

        public ReportFileViewModel SourceViewModel { get; private init; }

        public DateTime SortDate { get; private init; }

        public string GroupKey { get; private init; } = string.Empty;

        public string GroupHeader { get; private init; } = string.Empty;

        public int GroupOrder { get; private init; }

        public bool IsPinned { get; private init; }

        public ImageSource IconSource { get; private init; }

        public string Title { get; private init; } = string.Empty;

        public string Subtitle { get; private init; } = string.Empty;

        public string DateText { get; private init; } = string.Empty;

        public string TimeText { get; private init; } = string.Empty;

        public string DurationText { get; private init; } = string.Empty;

        public string DataText { get; private init; } = string.Empty;

        public string InitiationText { get; private init; } = string.Empty;

        public string StatusText { get; private init; } = string.Empty;

        public StatusEnum ReportStatus { get; private init; }

        public BackupFile.FileTypeEnum FileType { get; private init; }

        public static ReportCardViewModel From(ReportFileViewModel vm, DateTime now, IReadOnlyList<string> pinnedReports)
        {
            var summary = ReportSummaryReader.Read(vm.ReportFile);
            // A missing creation time becomes DateTime.MinValue, which is then used for grouping
            // and for the date and time text alike.
            var sortDate = vm.ReportCreatedTime ?? DateTime.MinValue;
            var path = vm.ReportFile.Filename;
            // A null file name skips the lookup and counts as not pinned.
            var pinnedIndex = path == null ? -1 : IndexOf(pinnedReports, path);
            var isPinned = pinnedIndex >= 0;

            string groupKey;
            string header;
            int groupOrder;
            if (isPinned)
            {
                groupKey = "Pinned";
                header = RecencyGrouping.PinnedLabel;
                // The pinned order is the position in the pinned list, so the third pinned report
                // gets 2.
                groupOrder = pinnedIndex;
            }
            else
            {
                var bucket = RecencyGrouping.Classify(sortDate, now);
                groupKey = bucket.ToString();
                header = RecencyGrouping.Label(bucket);
                // For example, a bucket whose enum value is 3 yields 1003, which is above every
                // pinned order while fewer than 1000 reports are pinned.
                groupOrder = RecencyOrderOffset + (int)bucket;
            }

            return new ReportCardViewModel
            {
                SourceViewModel = vm,
                SortDate = sortDate,
                GroupKey = groupKey,
                GroupHeader = header,
                GroupOrder = groupOrder,
                IsPinned = isPinned,
                IconSource = OperationIcon(),
                Title = vm.DisplayBackupTitle ?? vm.ReportFile.OperationDisplayName ?? string.Empty,
                Subtitle = vm.ReportFile.OperationDisplayName ?? vm.FileType ?? string.Empty,
                DateText = sortDate.ToString("d"),
                TimeText = sortDate.ToString("T"),
                DurationText = summary.DurationText ?? global::MelsaRa.DiskImage.Resources.Properties.Resources.ReportDialog_NotAvailable,
                DataText = summary.SizeText ?? global::MelsaRa.DiskImage.Resources.Properties.Resources.ReportDialog_NotAvailable,
                InitiationText = vm.InitiationSourceText ?? string.Empty,
                StatusText = MapStatusText(vm.ReportStatus),
                ReportStatus = vm.ReportStatus,
                FileType = vm.BackupSetViewModel?.BackupSet?.FileType ?? default
            };
        }

        /// <summary>
        /// Ordinal, case-sensitive linear search that returns the first match, so a path listed
        /// twice takes its earlier index; returns -1 when the path is absent or the list is empty.
        /// </summary>
        private static int IndexOf(IReadOnlyList<string> pinnedReports, string reportPath)
        {
            for (var i = 0; i < pinnedReports.Count; i++)
            {
                if (string.Equals(pinnedReports[i], reportPath, StringComparison.Ordinal))
                {
                    return i;
                }
            }

            return -1;
        }

        private static ImageSource OperationIcon() => Icon("report-56.png");

        private static BitmapImage Icon(string fileName) =>
            IconCache.GetOrAdd(fileName, static name =>
            {
                var image = new BitmapImage(new Uri(ArtworkRoot + name));
                // Freezing makes the bitmap read-only so the one cached instance can be shared
                // across threads and bindings; GetOrAdd may run this factory more than once under
                // contention but stores only one result.
                image.Freeze();
                return image;
            });

        /// <summary>
        /// Statuses other than these three get an empty string.
        /// </summary>
        private static string MapStatusText(StatusEnum status) => status switch
        {
            StatusEnum.RestorePoint => global::MelsaRa.DiskImage.Resources.Properties.Resources.RestoreBackupSet_RestorePointStatus_OK,
            StatusEnum.Warning => global::MelsaRa.DiskImage.Resources.Properties.Resources.RestoreBackupSet_HealthBadge_Warning,
            StatusEnum.Failed => global::MelsaRa.DiskImage.Resources.Properties.Resources.RestoreBackupSet_HealthBadge_Failed,
            _ => string.Empty
        };
    }
