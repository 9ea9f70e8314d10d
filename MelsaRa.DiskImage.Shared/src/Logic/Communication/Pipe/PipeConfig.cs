
/*
 * Holds named-pipe settings used by the status pipe client and server; the "." server name means
 * the local machine.
 */
using System.Security.AccessControl;
using System.Security.Principal;



namespace MelsaRa.DiskImage.Shared.Logic.Communication.Pipe
{
    internal class PipeConfig
    {
        public PipeConfig()
        {
        }

        public static string ServerName = ".";

        public static string PipeName = "OODiskImagePremiumTray.Status";

        public static string ConnectionVersionTag = "oodipe-pipe-v1.0";
    }
}
