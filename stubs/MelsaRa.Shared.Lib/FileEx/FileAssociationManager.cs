// Stand-in for the maker's MelsaRa.Shared.Lib (not available): per-user file type association in the registry.
using System;
using System.Runtime.InteropServices;
using MelsaRa.Shared.Lib.Base.Logging;
using Microsoft.Win32;

namespace MelsaRa.Shared.Lib.Base.FileEx
{
    public class FileAssociationManager
    {
        private const string ClassesKey = @"Software\Classes\";
        private const int SHCNE_ASSOCCHANGED = 0x08000000;
        private const int SHCNF_IDLIST = 0x0000;

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        private readonly string _progId;
        private readonly string _extension;
        private readonly string _executable;
        private readonly string _argumentPrefix;

        /// <param name="argumentPrefix">Put before the file name on the command line ("/FILE:" gives "/FILE:%1").</param>
        public FileAssociationManager(string progId, string extension, string executable, string argumentPrefix)
        {
            _progId = progId;
            _extension = extension.StartsWith(".", StringComparison.Ordinal) ? extension : "." + extension;
            _executable = executable;
            _argumentPrefix = argumentPrefix ?? string.Empty;
        }

        private string Command => $"\"{_executable}\" \"{_argumentPrefix}%1\"";

        /// <summary>The extension points to the ProgID and the ProgID opens this program.</summary>
        public bool IsAssociated
        {
            get
            {
                try
                {
                    using RegistryKey extension = Registry.CurrentUser.OpenSubKey(ClassesKey + _extension);
                    using RegistryKey command = Registry.CurrentUser.OpenSubKey(ClassesKey + _progId + @"\shell\open\command");
                    return string.Equals(extension?.GetValue(null) as string, _progId, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(command?.GetValue(null) as string, Command, StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public bool Associate()
        {
            try
            {
                using (RegistryKey extension = Registry.CurrentUser.CreateSubKey(ClassesKey + _extension))
                    extension.SetValue(null, _progId);
                using (RegistryKey icon = Registry.CurrentUser.CreateSubKey(ClassesKey + _progId + @"\DefaultIcon"))
                    icon.SetValue(null, $"\"{_executable}\",0");
                using (RegistryKey command = Registry.CurrentUser.CreateSubKey(ClassesKey + _progId + @"\shell\open\command"))
                    command.SetValue(null, Command);
                return true;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("File association " + _extension + " could not be written", ex);
                return false;
            }
        }

        /// <summary>Tells Explorer that associations changed, so icons and verbs refresh.</summary>
        public static void NotifyExplorer()
        {
            try
            {
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                Internals.Log?.Debug("Explorer was not notified of the association change: " + ex.Message);
            }
        }
    }
}
