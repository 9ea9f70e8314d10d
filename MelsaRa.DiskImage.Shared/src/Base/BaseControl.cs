using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.DiskImage.Shared.Base
{
    /// <summary>
    /// Base of every wizard page and tab page. The host wires the callbacks; the page answers the
    /// wizard strip through the virtual Is*() methods and pushes its title and toolbar on SetSelected.
    /// </summary>
    public class BaseControl : UserControl
    {
        private string _title;
        private string _explanation;
        private bool _selected;
        private bool _showTools;

        // title, explanation, showTools
        public Action<string, string, bool> SetTitleCallback { get; set; }
        public Action<FrameworkElement> SetToolbarActionsCallback { get; set; }
        public Action UpdateButtonsCallback { get; set; }
        public Action MoveNextCallback { get; set; }
        public Action MovePreviousCallback { get; set; }

        /// <summary>Title and explanation are pushed to the host when set while the page is selected.</summary>
        public string Title
        {
            get => _title;
            set { _title = value; if (IsSelected) PushTitle(); }
        }

        public string Explanation
        {
            get => _explanation;
            set { _explanation = value; if (IsSelected) PushTitle(); }
        }

        /// <summary>
        /// A page inside a tab counts as selected while its tab is; otherwise once SetSelected ran.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                for (DependencyObject parent = ParentOf(this); parent != null; parent = ParentOf(parent))
                {
                    if (parent is TabItem tab)
                        return tab.IsSelected;
                    if (parent is BaseControl)
                        break;
                }
                return _selected;
            }
        }

        private static DependencyObject ParentOf(DependencyObject element)
            => LogicalTreeHelper.GetParent(element) ?? (element as FrameworkElement)?.TemplatedParent;

        /// <summary>
        /// Makes this page the shown one: pushes title, toolbar actions and wizard buttons to the host.
        /// </summary>
        public void SetSelected(bool showTools)
        {
            _selected = true;
            _showTools = showTools;
            PushTitle();
            SetToolbarActionsCallback?.Invoke(GetToolbarActions());
            UpdateButtonsCallback?.Invoke();
        }

        private void PushTitle()
        {
            // A page without own texts leaves the host's header as it is.
            if (_title != null || _explanation != null)
                SetTitleCallback?.Invoke(_title, _explanation, _showTools);
        }

        public virtual void RefreshToolbar() => SetSelected(false);

        public virtual FrameworkElement GetToolbarActions() => null;

        public virtual FrameworkElement GetWizardActions() => null;

        public virtual bool IsNextEnabled() => true;

        public virtual bool IsNextVisible() => true;

        public virtual string NextDisabledReason() => null;

        public virtual bool IsPreviousEnabled() => true;

        public virtual bool IsPreviousVisible() => true;

        public virtual bool IsPreviousCancel() => false;

        public virtual bool IsFinishVisible() => false;

        public virtual bool IsCancelVisible() => false;

        public virtual bool IsCloseVisible() => false;

        /// <summary>
        /// Wizard tabs change only through the wizard buttons, so keyboard tab switching is swallowed.
        /// </summary>
        protected void TabControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && e.Key is Key.Tab or Key.PageUp or Key.PageDown)
                e.Handled = true;
        }
    }
}
