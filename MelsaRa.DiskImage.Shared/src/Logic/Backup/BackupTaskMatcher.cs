/*
 * Finds an existing backup set that backs up the same source as a candidate set. A set qualifies
 * only if it is not the candidate itself and has a backup plan. Its scope must equal the
 * candidate's, and then its machine name, selected drives and partitions, or selected folders and
 * files must match, depending on the scope. Among the sets that qualify, the one with the newest
 * last backup date wins. Null inputs give null.
 */
using System;
using System.Linq;

namespace MelsaRa.DiskImage.Shared.Logic.Backup
{
    public static class BackupTaskMatcher
    {
        public static BackupSet FindTaskWithSameSource(BackupSetCollection tasks, BackupSet candidate)
        {
            if (tasks == null || candidate == null)
            {
                return null;
            }

            // The collection is copied with ToList before filtering. OrderByDescending is stable,
            // so when two dates are equal the set earlier in the list wins. A set with no date
            // ranks as DateTime.MinValue, so any dated set beats it.
            var match = tasks.ToList()
                .Where(existing => IsReusable(existing, candidate) && HasSameSource(existing, candidate))
                .OrderByDescending(bs => bs.LastBackupDate ?? DateTime.MinValue)
                .FirstOrDefault();

            return match;
        }
        
        private static bool IsReusable(BackupSet existing, BackupSet candidate)
        {
            if (existing.ID == candidate.ID)
            {
                return false;
            }

            if (!existing.HasBackupPlan)
            {
                return false;
            }

            return true;
        }

        private static bool HasSameSource(BackupSet existing, BackupSet candidate)
        {
            if (existing.BackupScope != candidate.BackupScope)
            {
                return false;
            }

            switch (candidate.BackupScope)
            {
                case BackupScope.Computer:
                    // Null machine names compare as empty, so two sets that both lack a name count
                    // as the same computer.
                    return string.Equals(
                        existing.MachineName ?? string.Empty,
                        candidate.MachineName ?? string.Empty,
                        StringComparison.OrdinalIgnoreCase);

                case BackupScope.Drives:
                    return HasSameDrives(existing, candidate);

                case BackupScope.Files:
                    return HasSameFileObjects(existing, candidate);

                // Any other scope never matches.
                default:
                    return false;
            }
        }

        private static bool HasSameDrives(BackupSet existing, BackupSet candidate)
        {
            var existingDrives = existing.SelectedDrivesAndPartitions;
            var candidateDrives = candidate.SelectedDrivesAndPartitions;

            // An empty or missing selection on either side never matches, so two sets that select
            // nothing are not treated as the same source.
            if (existingDrives == null || candidateDrives == null ||
                existingDrives.Count == 0 || candidateDrives.Count == 0)
            {
                return false;
            }

            return existingDrives.IsMatch(candidateDrives);
        }

        private static bool HasSameFileObjects(BackupSet existing, BackupSet candidate)
        {
            var existingFiles = existing.SelectedFoldersAndFiles;
            var candidateFiles = candidate.SelectedFoldersAndFiles;

            if (existingFiles == null || candidateFiles == null ||
                existingFiles.Count == 0 || candidateFiles.Count == 0)
            {
                return false;
            }

            return existingFiles.IsMatch(candidateFiles);
        }
    }
}
