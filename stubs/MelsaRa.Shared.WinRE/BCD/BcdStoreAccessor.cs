// Stand-in for the maker's MelsaRa.Shared.WinRE (not available): reads elements of one object of the
// system BCD store through the BCD WMI provider (root\WMI BcdStore / BcdObject).
using System.Management;

namespace MelsaRa.Shared.WinRE.BCD
{
    public sealed class BcdStoreAccessor
    {
        private readonly Guid objectId;

        public BcdStoreAccessor(Guid objectId)
        {
            this.objectId = objectId;
        }

        /// <summary>Reads an integer element; false when the object has no such element.</summary>
        public bool GetIntegerElement(int elementType, out ulong value)
        {
            value = 0;
            var scope = new ManagementScope(@"\\.\root\WMI", new ConnectionOptions { Impersonation = ImpersonationLevel.Impersonate, EnablePrivileges = true });
            using var bcdObject = new ManagementObject(scope,
                new ManagementPath($"BcdObject.Id=\"{{{objectId}}}\",StoreFilePath=\"\""), null);
            object[] args = { elementType, null };
            if (!Convert.ToBoolean(bcdObject.InvokeMethod("GetElement", args)) || args[1] is not ManagementBaseObject element)
            {
                return false;
            }
            using (element)
            {
                value = Convert.ToUInt64(element["Integer"]);
            }
            return true;
        }
    }
}
