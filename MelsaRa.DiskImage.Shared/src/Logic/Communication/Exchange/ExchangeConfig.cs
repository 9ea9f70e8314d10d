/*
 * Keeps the status file name as an internal, mutable static field.
 */
namespace MelsaRa.DiskImage.Shared.Logic.Communication.Exchange
{
    internal class ExchangeConfig
    {
        internal static string StatusFilename = "status.xml";
    }
}
