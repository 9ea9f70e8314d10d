using MelsaRa.DiskImage.EAL.Lib;

namespace MelsaRa.Shared.FileSystem
{
    /// <summary>
    /// Turns the bundled EAL's failure state into a message worth showing.
    /// GetNTSTATUS must NOT be conflated with GetEngineError (see
    /// DiskImageEAL.GetNTSTATUS), and GetImageErrorInformation carries the engine's
    /// own explanation.
    /// </summary>
    internal static class EngineFailure
    {
        /// <summary>
        /// Returns a descriptive string of the last engine failure and classifies it.
        /// </summary>
        internal static string Describe(out ImageOpenFailure failure)
        {
            // Defaults to CannotOpen; only an engine WrongPassword error changes the
            // classification.
            failure = ImageOpenFailure.CannotOpen;

            try
            {
                var engineError = DiskImageEAL.GetEngineError();
                var ntStatus = DiskImageEAL.GetNTSTATUS();

                if (engineError == DiskImageEAL.EngineErrors.ERROR_PASSWORD_INVALID)
                    failure = ImageOpenFailure.WrongPassword;

                var info = string.Empty;
                var engine = DiskImageEngine.DiskImageEAL;
                // Extra information comes only from a running engine; before a start it stays
                // empty.
                if (engine != null && engine.HasImageErrorInformation())
                    info = engine.GetImageErrorInformation();

                return $"engineError={engineError}, ntStatus={ntStatus}, info='{info}'";
            }
            catch (System.Exception ex)
            {
                return $"engine error unavailable ({ex.GetType().Name})";
            }
        }
    }
}
