// Stand-in for the maker's MelsaRa.ShellConfig.Lib (not available): the fixed NTFS volumes of this system (WMI), each given a drive letter.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.ShellConfig.Lib
{
    public class Partition : Base
    {
        private readonly List<ManagementObject> withoutLetter = new List<ManagementObject>();

        protected override void Read()
        {
            withoutLetter.Clear();
            withoutLetter.AddRange(Wmi(@"root\CIMV2", "SELECT DeviceID, DriveLetter FROM Win32_Volume WHERE DriveType = 3 AND FileSystem = 'NTFS' AND SystemVolume = FALSE AND DriveLetter IS NULL"));
        }

        /// <summary>Gives each volume without a letter the next free one.</summary>
        public override bool Automate()
        {
            bool changed = false;
            var used = DriveInfo.GetDrives().Select(d => char.ToUpperInvariant(d.Name[0])).ToHashSet();
            foreach (var volume in withoutLetter)
            {
                char letter = Enumerable.Range('C', 24).Select(c => (char)c).FirstOrDefault(c => !used.Contains(c));
                if (letter == default)
                    break;
                volume["DriveLetter"] = letter + ":";
                volume.Put();
                used.Add(letter);
                changed = true;
                Internals.Log?.Info($"Partition: {volume["DeviceID"]} -> {letter}:");
            }
            return changed;
        }
    }
}
