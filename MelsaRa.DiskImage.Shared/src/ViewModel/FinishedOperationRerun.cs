using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.Shared.Logic.Status;

namespace MelsaRa.DiskImage.Shared.ViewModel;

/// <summary>Was soll der Endzustand-Dialog einer <i>fertigen</i> Operation als Nächstes anbieten?</summary>
public enum FinishedRerunAction
{
    /// <summary>Nichts.</summary>
    None,

    /// <summary>Backup jetzt erneut ausführen.</summary>
    BackupNow,

    /// <summary>Backup erneut versuchen.</summary>
    TryAgain
}

/// <summary>Entscheidung: welche Folgeaktion der Endzustand-Dialog bei einer fertigen Operation anbietet.</summary>
public static class FinishedOperationRerun
{
    /// <summary>
    /// Nur ein Backup bekommt eine Folgeaktion; alle anderen Operationen keine.
    /// </summary>
    public static FinishedRerunAction For(OperationKind kind, ProgressEnum? outcome) => kind switch
    {
        OperationKind.Backup => outcome.GetValueOrDefault() == ProgressEnum.Finished
            ? FinishedRerunAction.BackupNow
            : FinishedRerunAction.TryAgain,
        _ => FinishedRerunAction.None
    };
}
