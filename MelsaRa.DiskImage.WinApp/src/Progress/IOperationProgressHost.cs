/*
 * Contract for a progress host that moves between foreground and background or closes.
 */
namespace MelsaRa.DiskImage.WinApp.UI.Progress;

public interface IOperationProgressHost
{
	bool IsShown { get; }

	bool IsInForeground { get; }

	void BringToForeground();

	void SendToBackground();

	void Close(bool force = false);
}
