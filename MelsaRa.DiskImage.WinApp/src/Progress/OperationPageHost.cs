using System.Windows;
using System.Windows.Shell;
using MelsaRa.DiskImage.WinApp.Main;

namespace MelsaRa.DiskImage.WinApp.UI.Progress;

/// <summary>
/// Hosts the shared <see cref="OperationProgressView"/> on the operation page of the main window,
/// the in-window counterpart of <see cref="ProgressWindow"/>.
/// </summary>
public sealed class OperationPageHost : IOperationProgressHost
{
    private readonly MainWindow _shell;
    private readonly OperationProgressView _view;
    private bool _closed;

    public OperationPageHost(MainWindow shell, OperationProgressView view)
    {
        _shell = shell;
        _view = view;

        view.Host = this;
        view.ShowsCompactButton = false;
        view.UsePageLayout();
        // The page has no taskbar entry of its own, so the progress shows on the main window's.
        view.Taskbar = shell.TaskbarItemInfo ??= new TaskbarItemInfo();
        view.TaskbarIsShared = true;
        shell.OperationContentControl.Content = view;
    }

    public bool IsShown => !_closed;

    public bool IsInForeground => !_closed && _shell.IsVisible && _shell.WindowState != WindowState.Minimized && _shell.TabItem_Operation.IsSelected;

    public void BringToForeground() => _shell.ShowOperationPageFor(_view);

    public void SendToBackground() => _shell.LeaveOperationPageFor(_view);

    public void Close(bool force = false)
    {
        // A running operation is only closed on force or once the view agrees.
        if (_closed || !force && !_view.ConfirmClose())
            return;

        _closed = true;
        if (ReferenceEquals(_shell.OperationContentControl.Content, _view))
            _shell.OperationContentControl.Content = null;
        _shell.LeaveOperationPageFor(_view);
        _view.OnHostClosed();
    }
}
