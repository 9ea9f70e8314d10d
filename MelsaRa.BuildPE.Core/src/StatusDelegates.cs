using System.ComponentModel;

namespace MelsaRa.BuildPE.Core
{
    /// <summary>A build step's progress, relayed from the step's messages.</summary>
    public delegate void BuildStepStatusChanged(object sender, ProgressChangedEventArgs args);

    /// <summary>The share of a folder copy done so far.</summary>
    public delegate void CopyStatusChanged(object sender, ProgressChangedEventArgs args);

    /// <summary>A message or percentage from a running build function.</summary>
    public delegate void NewMessageArrived(object sender, ProgressChangedEventArgs args);
}
