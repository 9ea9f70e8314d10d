namespace MelsaRa.DiskImage.Shared.ViewModel;

/// <summary>Judges whether a partition may be chosen as the target of a restore or clone.</summary>
public interface ITargetPartitionSelectionValidator
{
    TargetPartitionValidationResult Validate(DiskImagePartitionBaseViewModel candidate, TargetPartitionSelectionContext context);
}
