using MelsaRa.DiskImage.Contracts.DTOs;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Prüft, ob ein Ziel (z.B. ein Netzlaufwerk) erreichbar ist.
/// </summary>
public interface IDestinationMonitor
{
    /// <summary>
    /// Prüft, ob das Ziel eines Transfers erreichbar ist.
    /// Standardmäßig wird nur der Zielpfad der Anfrage geprüft.
    /// </summary>
    /// <returns>true wenn das Ziel erreichbar ist, andernfalls false.</returns>
    Task<bool> IsAvailableAsync(StartTransferRequestDto request, CancellationToken cancellationToken = default)
    {
        // Implementations that do not override this ignore any remote settings and check only
        // DestinationPath.
        return IsAvailableAsync(request.DestinationPath, cancellationToken);
    }

    /// <summary>
    /// Prüft, ob ein Ziel (z.B. ein Laufwerk) erreichbar ist.
    /// </summary>
    /// <param name="destinationPath">Zielpfad bzw. Stamm.</param>
    /// <returns>true wenn das Ziel erreichbar ist, andernfalls false.</returns>
    Task<bool> IsAvailableAsync(string destinationPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Wartet auf die Verfügbarkeit eines Ziels innerhalb einer Zeitspanne.
    /// </summary>
    /// <param name="destinationPath">Zielpfad</param>
    /// <param name="timeout">Maximale Wartezeit</param>
    /// <returns>true wenn das Ziel innerhalb der Zeitspanne verfügbar wurde</returns>
    Task<bool> WaitForAvailabilityAsync(string destinationPath, TimeSpan timeout, CancellationToken cancellationToken = default);
}
