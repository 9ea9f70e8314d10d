using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.WinApp.Main;

namespace MelsaRa.DiskImage.WinApp.UI.Progress
{
    using Tools = MelsaRa.DiskImage.Resources.Properties.Tools;

    /// <summary>
    /// Hosts the shared <see cref="OperationProgressView"/> in a top-level progress window. When the
    /// main window is shown, that window becomes the owner so this one stays above it. Once this
    /// window closes, activation goes back to the owner.
    /// </summary>
    public partial class ProgressWindow : Window, IOperationProgressHost
    {
        /// <summary>
        /// Shared by the compact and expand animations. ToggleCompact ignores requests until the
        /// running animation completes.
        /// </summary>
        private static readonly Duration CompactAnimationDuration = new Duration(TimeSpan.FromMilliseconds(250));

        private bool _forceClose;
        private bool _released;
        private bool _isCompact;
        private bool _isAnimating;
        /// <summary>
        /// Height and MinHeight from before compact mode, restored on expand. MinHeight is also
        /// captured at construction, so AnimateHeight has a floor before the first toggle.
        /// </summary>
        private double _expandedHeight;
        private double _expandedMinHeight;

        /// <summary>
        /// The progress view hosted in this window.
        /// </summary>
        public OperationProgressView View { get; }

        /// <param name="view">The progress view to host.</param>
        public ProgressWindow(OperationProgressView view)
        {
            InitializeComponent();

            View = view;
            View.Host = this;
            View.Taskbar = TaskbarItemInfo;
            View.ShowsCompactButton = true;
            ViewHost.Content = View;

            _expandedMinHeight = MinHeight;
            Title = View.TitleText;
            View.TitleChanged += OnViewTitleChanged;
            View.CompactToggleRequested += OnViewCompactToggleRequested;
            View.ProgressControl.ContentHeightChanged += OnProgressContentHeightChanged;

            // After ReleaseView the view belongs to the next host, so it is not told that this
            // window closed.
            Closed += (_, _) => { if (!_released) View.OnHostClosed(); };
            // Both minimizing and hiding change whether progress is on screen, so the main window
            // is notified for each.
            StateChanged += (_, _) => MainWindow.Instance?.OnProgressVisibilityChanged(View);
            IsVisibleChanged += (_, _) => MainWindow.Instance?.OnProgressVisibilityChanged(View);
        }

        /// <summary>
        /// Shows the window. If the main window is visible and not minimized, it becomes the owner
        /// and this window is centered over it. Otherwise this window is shown on its own.
        /// If <paramref name="bringToForeground"/> is <c>false</c>, an owned window only gets its
        /// handle created and is not shown. A window without an owner is then shown minimized and
        /// without activation.
        /// </summary>
        public void Open(Window shell, bool bringToForeground = true)
        {
            if (shell.IsVisible && shell.WindowState != WindowState.Minimized)
            {
                Owner = shell;
                ShowInTaskbar = false;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;

                // Progress shows on the shell's taskbar entry, since an owned window has no taskbar entry of its own.
                View.Taskbar = shell.TaskbarItemInfo ?? (shell.TaskbarItemInfo = new System.Windows.Shell.TaskbarItemInfo());
                View.TaskbarIsShared = true;

                // Without activation the owned window stays hidden but has a handle, so
                // BringToForeground can show it later.
                if (bringToForeground)
                    Show();
                else
                    new WindowInteropHelper(this).EnsureHandle(); // create the handle without showing the window
            }
            else
            {
                if (!bringToForeground)
                {
                    // Set before Show so the window appears minimized and does not take focus.
                    ShowActivated = false;
                    WindowState = WindowState.Minimized;
                }

                Show();
            }
        }

        private void OnViewTitleChanged(object sender, EventArgs e) => Title = View.TitleText;

        private void OnViewCompactToggleRequested(object sender, EventArgs e) => ToggleCompact();

        /// <summary>
        /// Detaches the hosted view from this window and closes the window, so that a later
        /// window can host the same view again.
        /// </summary>
        public void ReleaseView()
        {
            // Set first because Close below raises Closed, which must then skip OnHostClosed.
            // _forceClose makes OnClosing skip the close confirmation.
            _released = true;
            // Unsubscribe so the reused view no longer drives this window's title or height.
            View.TitleChanged -= OnViewTitleChanged;
            View.CompactToggleRequested -= OnViewCompactToggleRequested;
            View.ProgressControl.ContentHeightChanged -= OnProgressContentHeightChanged;
            if (_isCompact)
            {
                // Put the reused view back in its normal (expanded) layout for the next window,
                // even if this window is closed while still compact.
                _isCompact = false;
                View.SetCompactSpacing(false);
                View.ProgressControl.SetDetailsCollapsed(false);
                View.SetCompactButtonContent(Tools.ProgressWindow_Compact);
            }
            // A WPF element can have only one parent, so clearing Content frees the view for the
            // next window's ViewHost.
            ViewHost.Content = null;
            _forceClose = true;
            Close();
        }

        /// <summary>
        /// <c>true</c> while the window is visible.
        /// </summary>
        public bool IsShown => IsVisible;

        /// <summary>
        /// <c>true</c> while the window is shown and not sent to the background (no need to surface it).
        /// </summary>
        public bool IsInForeground => IsVisible && WindowState != WindowState.Minimized;

        public void BringToForeground()
        {
            var owner = Owner;
            if (owner is { WindowState: WindowState.Minimized })
                owner.WindowState = WindowState.Normal;
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Show();
            Activate();
            // Toggling Topmost raises the window above other applications without leaving it
            // topmost.
            Topmost = true;
            Topmost = false;
        }

        public void SendToBackground()
        {
            // An owned window is hidden rather than minimized, the same as OnStateChanged does for
            // taskbar minimizes.
            if (Owner != null)
                Hide();
            else
                WindowState = WindowState.Minimized;
        }

        void IOperationProgressHost.Close(bool force)
        {
            // A forced close skips View.ConfirmClose in OnClosing.
            _forceClose = force;
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (!_forceClose && !View.ConfirmClose())
            {
                e.Cancel = true;
                return;
            }

            // base.OnClosing runs the Closing handlers, which may also have cancelled.
            if (!e.Cancel)
                HandActivationToOwner();
        }

        private void HandActivationToOwner()
        {
            // Only when this window holds focus, so closing a background progress window does not
            // pull the owner forward.
            if (IsActive && Owner is { } owner && owner.IsVisible)
                owner.Activate();
        }

        protected override void OnStateChanged(EventArgs e)
        {
            if (Owner != null && WindowState == WindowState.Minimized)
            {
                // An owned window that gets minimized (e.g. via the taskbar) is restored and
                // hidden instead.
                WindowState = WindowState.Normal;
                Hide();
            }
            base.OnStateChanged(e);
        }

        private void ToggleCompact()
        {
            if (_isAnimating)
                return;

            // The animation changes Height, which only resizes a window in the normal state, so it
            // leaves maximized first.
            if (WindowState == WindowState.Maximized)
                WindowState = WindowState.Normal;

            _isCompact = !_isCompact;
            View.SetCompactButtonContent(_isCompact ? Tools.ProgressWindow_Expand : Tools.ProgressWindow_Compact);

            View.SetCompactSpacing(_isCompact);
            if (_isCompact)
            {
                _expandedHeight = Height;
                _expandedMinHeight = MinHeight;

                // Measure with compact spacing applied so GetCompactHeightDelta reflects it.
                UpdateLayout();
                // Details collapse only after the shrink finishes. On expand they return before
                // the window grows.
                AnimateHeight(Height + View.ProgressControl.GetCompactHeightDelta(), () =>
                {
                    View.ProgressControl.SetDetailsCollapsed(true);
                    LockCompactHeight();
                });
            }
            else
            {
                View.ProgressControl.SetDetailsCollapsed(false);
                AnimateHeight(_expandedHeight, () => MinHeight = _expandedMinHeight);
            }
        }

        private void OnProgressContentHeightChanged(object sender, EventArgs e)
        {
            // Let pending layout finish before resizing to the new content height.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                // Skipped while animating because the completion handler calls this again once the
                // animation ends.
                if (!_isCompact || _isAnimating || WindowState != WindowState.Normal)
                    return;

                var delta = View.ProgressControl.GetCompactHeightDelta();
                // Sub-pixel changes are ignored, so tiny layout jitter does not start an
                // animation.
                if (Math.Abs(delta) >= 1)
                    AnimateHeight(Height + delta, LockCompactHeight);
            }));
        }

        private void LockCompactHeight()
        {
            // Pins the window to its compact height so it cannot be resized. AnimateHeight lifts
            // MaxHeight again.
            MinHeight = Height;
            MaxHeight = Height;
        }

        private void AnimateHeight(double target, Action onCompleted)
        {
            // Round up to whole pixels, e.g. 312.4 becomes 313.
            target = Math.Ceiling(target);
            _isAnimating = true;
            // Lift the compact lock so the animation is not clamped. MinHeight follows the target
            // down, e.g. a target of 200 with an expanded minimum of 300 gives 200.
            MaxHeight = double.PositiveInfinity;
            MinHeight = Math.Min(target, _expandedMinHeight);
            View.ProgressControl.BeginHeightAnimation();
            var animation = new DoubleAnimation(Height, target, CompactAnimationDuration)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            animation.Completed += (_, _) =>
            {
                // Set the local value before removing the animation, so clearing it does not snap
                // back to the pre-animation height.
                Height = target;
                BeginAnimation(HeightProperty, null);
                View.ProgressControl.EndHeightAnimation(_isCompact);
                _isAnimating = false;
                onCompleted();
                // Handle any content height change that was reported while the animation was running.
                if (_isCompact)
                    OnProgressContentHeightChanged(this, EventArgs.Empty);
            };
            BeginAnimation(HeightProperty, animation);
        }
    }
}
