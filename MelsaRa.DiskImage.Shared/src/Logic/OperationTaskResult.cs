/*
 * Pairs an Operation with an optional TaskResult; both fields stay public and writable.
 */
using MelsaRa.DiskImage.Shared.Logic.Status;

namespace MelsaRa.DiskImage.Shared.Logic;
public class OperationTaskResult
{
    public Operation Operation;
    /// <summary>
    /// Null unless the constructor receives a result, so callers must check it before use.
    /// </summary>
    public TaskResult? TaskResult;

    public OperationTaskResult(Operation operation, TaskResult? taskResult = null)
    {
        Operation = operation;
        TaskResult = taskResult;
    }
}
