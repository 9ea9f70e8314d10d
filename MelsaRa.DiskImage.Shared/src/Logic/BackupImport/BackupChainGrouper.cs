/*
 * Sorts scanned backup candidates into chains with a union-find over their indices: candidates
 * sharing a file path, image GUID, recorded parent GUID or resolved parent file name end up in one
 * set. Each key is remembered the first time it is seen, so a link forms whichever file comes
 * first, and the sets are then gathered and sorted by backup time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.DiskImage.Shared.Logic.Backup;

namespace MelsaRa.DiskImage.Shared.Logic.BackupImport;

/// <summary>
/// Groups found backup files into backup chains, so every file lands in a
/// group even when its parent link does not resolve.
/// </summary>
/// <remarks>
/// Files are linked by path, image GUID, recorded parent GUIDs and recorded
/// parent file names (union-find). Ordering is backup time ascending.
/// </remarks>
public static class BackupChainGrouper
{
    public static List<List<ImportCandidate>> Group(IReadOnlyList<ImportCandidate> candidates)
    {
        // Candidates without a backup file are left out of every group, and all indices below
        // refer to this filtered list.
        var clusterable = candidates.Where(c => c.BackupFile is not null).ToList();
        var parentOf = new int[clusterable.Count];
        var groupOfKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < parentOf.Length; i++)
        {
            parentOf[i] = i;
        }

        for (var i = 0; i < clusterable.Count; i++)
        {
            var file = clusterable[i].BackupFile!;
            var folder = System.IO.Path.GetDirectoryName(file.Filename) ?? string.Empty;
            // The P: and G: prefixes keep path keys and GUID keys apart. A parent named "A.img" is
            // resolved against this file's own folder, so it meets A's own path key whether A is
            // seen before or after.
            Link($"P:{ImportCandidate.KeyOf(file.Filename)}", i);
            if (file.IsImageGuid)
            {
                Link($"G:{file.ID:N}", i);
            }

            if (file.ParentIDList is not null)
            {
                foreach (var parentId in file.ParentIDList)
                {
                    Link($"G:{parentId:N}", i);
                }
            }

            if (file.ParentList is not null)
            {
                foreach (var parentName in file.ParentList)
                {
                    Link($"P:{ImportCandidate.KeyOf(System.IO.Path.Combine(folder, parentName))}", i);
                }
            }
        }

        // Sets are collected by root. In the ordering after this, a missing BackupTime counts as
        // DateTime.MaxValue, so undated files sort last, with ties broken by display name ignoring
        // case.
        var byRoot = new Dictionary<int, List<ImportCandidate>>();
        for (var i = 0; i < clusterable.Count; i++)
        {
            var root = Find(i);
            if (!byRoot.TryGetValue(root, out var group))
            {
                group = new List<ImportCandidate>();
                byRoot[root] = group;
            }

            group.Add(clusterable[i]);
        }

        // Groups by earliest member, members within a group by time.
        return byRoot.Values
            .Select(group => group.OrderBy(c => c.BackupTime ?? DateTime.MaxValue)
                .ThenBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList())
            .OrderBy(group => group[0].BackupTime ?? DateTime.MaxValue)
            .ThenBy(group => group[0].DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        int Find(int i)
        {
            // Path halving: each step points a node at its grandparent, which shortens later
            // lookups.
            while (parentOf[i] != i)
            {
                parentOf[i] = parentOf[parentOf[i]];
                i = parentOf[i];
            }

            return i;
        }

        void Union(int a, int b)
        {
            var rootA = Find(a);
            var rootB = Find(b);
            if (rootA != rootB)
            {
                parentOf[rootB] = rootA;
            }
        }

        void Link(string key, int index)
        {
            // The first index to use a key owns it, and each later index with the same key is
            // merged into that index's set.
            if (groupOfKey.TryGetValue(key, out var other))
            {
                Union(other, index);
            }
            else
            {
                groupOfKey[key] = index;
            }
        }
    }
}
