// Stand-in for the maker's MelsaRa.ShellConfig.Lib (not available): the BitLocker state of this system's volumes (WMI Win32_EncryptableVolume).
using System.Collections.Generic;

namespace MelsaRa.ShellConfig.Lib
{
    public class BitLocker : Base
    {
        /// <summary>Drive letters (or volume ids) of the volumes that are locked.</summary>
        public List<string> LockedVolumes { get; } = new List<string>();

        protected override void Read()
        {
            LockedVolumes.Clear();
            foreach (var volume in Wmi(@"root\CIMV2\Security\MicrosoftVolumeEncryption", "SELECT * FROM Win32_EncryptableVolume"))
            {
                var status = volume.InvokeMethod("GetLockStatus", null, null);
                if (status?["LockStatus"] is uint lockStatus && lockStatus == 1)
                    LockedVolumes.Add(volume["DriveLetter"] as string ?? volume["DeviceID"] as string);
            }
        }

        /// <summary>A locked volume needs its key from the user; nothing is changed on its own.</summary>
        public override bool Automate() => false;
    }
}
