// Stand-in for the maker's MelsaRa.Shared.Lib.DiskControls (not available): picks files of a backup to restore, and the versions of a backup on a time line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace MelsaRa.Shared.Lib.DiskControls.RestoreFiles
{
    /// <summary>A volume, folder or file in a backup.</summary>
    public interface IRestoreFileNode
    {
        string Name { get; }
        bool IsFolder { get; }
        bool IsFile { get; }
        long Length { get; }
        bool? IsSelected { get; set; }
        IEnumerable<IRestoreFileNode> Children { get; }
        IReadOnlyList<IRestoreFileNode> AllSelectedChildren { get; }
    }

    /// <summary>The file tree of a backup, read on demand.</summary>
    public interface IRestoreFileSource
    {
        IRestoreFileNode Root { get; }
        bool IsAlreadyLoaded { get; }
        void Build(IProgress<int> progress, CancellationToken token);
    }

    public enum RestoreFilesTab { Files, Drives }

    public class RestoreFilesControl : UserControl
    {
        private static RestoreFilesTab _rememberedTab = RestoreFilesTab.Files;

        private readonly TabControl _tabs = new TabControl();
        private readonly TabItem _filesTab = new TabItem { Header = "Files" };
        private readonly TabItem _drivesTab = new TabItem { Header = "Drives", Visibility = Visibility.Collapsed };
        private readonly TreeView _tree = new TreeView();
        private readonly TextBlock _info = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        private readonly TextBlock _summary = new TextBlock { Margin = new Thickness(0, 6, 0, 0) };
        private readonly ProgressBar _progress = new ProgressBar { Height = 6, Visibility = Visibility.Collapsed };
        private readonly Button _cancel = new Button { Content = "Cancel", Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Left };
        private readonly Button _clear = new Button { Content = Properties.Resources.FileRestoreSelection_Unselect, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        private readonly Border _lockPanel = new Border { Padding = new Thickness(12), BorderThickness = new Thickness(1), Visibility = Visibility.Collapsed };
        private readonly TextBlock _lockTitle = new TextBlock { FontWeight = FontWeights.SemiBold };
        private readonly TextBlock _lockDescription = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly Button _unlock = new Button { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        private readonly Button _secondary = new Button { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        private IRestoreFileSource _source;
        private CancellationTokenSource _loading;
        private bool _isLocked, _lockedIsError;
        private string _summaryLabel, _summarySize;

        public RestoreFilesControl()
        {
            var check = new FrameworkElementFactory(typeof(CheckBox));
            check.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(IRestoreFileNode.IsSelected)) { Mode = BindingMode.TwoWay });
            check.SetBinding(ContentProperty, new Binding(nameof(IRestoreFileNode.Name)));
            _tree.ItemTemplate = new HierarchicalDataTemplate { ItemsSource = new Binding(nameof(IRestoreFileNode.Children)), VisualTree = check };
            _tree.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((s, e) => OnSelectionChanged()));
            _cancel.Click += (s, e) =>
            {
                _loading?.Cancel();
                LoadingCancelled?.Invoke(this, EventArgs.Empty);
            };
            _clear.Click += (s, e) => ClearSelection();
            _unlock.Click += (s, e) => UnlockRequested?.Invoke(this, EventArgs.Empty);
            _secondary.Click += (s, e) => SecondaryActionRequested?.Invoke(this, EventArgs.Empty);
            var lockContent = new StackPanel();
            lockContent.Children.Add(_lockTitle);
            lockContent.Children.Add(_lockDescription);
            lockContent.Children.Add(_unlock);
            lockContent.Children.Add(_secondary);
            _lockPanel.Child = lockContent;

            var files = new DockPanel();
            foreach (var top in new FrameworkElement[] { _info, _progress, _cancel })
            {
                DockPanel.SetDock(top, Dock.Top);
                files.Children.Add(top);
            }
            DockPanel.SetDock(_summary, Dock.Bottom);
            DockPanel.SetDock(_clear, Dock.Bottom);
            files.Children.Add(_summary);
            files.Children.Add(_clear);
            files.Children.Add(_tree);
            _filesTab.Content = files;
            _tabs.Items.Add(_filesTab);
            _tabs.Items.Add(_drivesTab);
            _tabs.SelectionChanged += (s, e) =>
            {
                if (e.OriginalSource != _tabs)
                    return;
                _rememberedTab = SelectedTab;
                SelectedTabChanged?.Invoke(this, EventArgs.Empty);
            };
            var root = new Grid();
            root.Children.Add(_tabs);
            root.Children.Add(_lockPanel);
            Content = root;
        }

        public event EventHandler SelectionChanged;
        public event EventHandler LoadingCancelled;
        public event EventHandler SelectedTabChanged;
        public event EventHandler UnlockRequested;
        public event EventHandler SecondaryActionRequested;

        public RestoreFilesTab SelectedTab
        {
            get => _tabs.SelectedItem == _drivesTab ? RestoreFilesTab.Drives : RestoreFilesTab.Files;
            set => _tabs.SelectedItem = value == RestoreFilesTab.Drives && _drivesTab.Visibility == Visibility.Visible ? _drivesTab : _filesTab;
        }

        /// <summary>Content of the drives tab; null hides the tab.</summary>
        public object DrivesTabContent
        {
            get => _drivesTab.Content;
            set
            {
                _drivesTab.Content = value;
                _drivesTab.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible;
                if (value == null)
                    _tabs.SelectedItem = _filesTab;
            }
        }

        public string DrivesTabHeader
        {
            get => _drivesTab.Header as string;
            set => _drivesTab.Header = value;
        }

        public string ClearSelectionText
        {
            get => _clear.Content as string;
            set => _clear.Content = value;
        }

        public bool IsLocked
        {
            get => _isLocked;
            set
            {
                _isLocked = value;
                _lockPanel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                _tabs.IsEnabled = !value;
            }
        }

        public string LockedTitle { get => _lockTitle.Text; set => _lockTitle.Text = value ?? string.Empty; }
        public string LockedDescription { get => _lockDescription.Text; set => _lockDescription.Text = value ?? string.Empty; }

        public bool LockedIsError
        {
            get => _lockedIsError;
            set
            {
                _lockedIsError = value;
                _lockPanel.BorderBrush = value ? System.Windows.Media.Brushes.Firebrick : System.Windows.Media.Brushes.SteelBlue;
            }
        }

        public string UnlockButtonText { get => _unlock.Content as string; set => _unlock.Content = value; }

        public string SecondaryActionText
        {
            get => _secondary.Content as string;
            set
            {
                _secondary.Content = value;
                _secondary.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public bool AtLeastOneSelected => _source?.Root?.Children?.Any(n => n.IsSelected != false) == true;

        /// <summary>Takes the source to show; beginLoad reads its tree at once, otherwise BeginLoad does.</summary>
        public void Initialize(IRestoreFileSource source, string infoText, bool beginLoad = true)
        {
            _loading?.Cancel();
            _source = source;
            _info.Text = infoText ?? string.Empty;
            _tree.ItemsSource = null;
            UpdateSummary();
            if (beginLoad)
                BeginLoad();
        }

        /// <summary>Reads the source's tree in the background, showing progress; Cancel raises LoadingCancelled.</summary>
        public async void BeginLoad()
        {
            var source = _source;
            if (source == null)
                return;
            if (!source.IsAlreadyLoaded)
            {
                _loading = new CancellationTokenSource();
                var token = _loading.Token;
                _progress.Visibility = _cancel.Visibility = Visibility.Visible;
                var progress = new Progress<int>(p => _progress.Value = p);
                try
                {
                    await Task.Run(() => source.Build(progress, token), token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                finally
                {
                    _progress.Visibility = _cancel.Visibility = Visibility.Collapsed;
                }
            }
            if (source == _source)
            {
                _tree.ItemsSource = source.Root?.Children;
                UpdateSummary();
            }
        }

        public void ClearSelection()
        {
            foreach (var node in _source?.Root?.Children ?? Enumerable.Empty<IRestoreFileNode>())
                node.IsSelected = false;
            OnSelectionChanged();
        }

        public void ApplyRememberedTab() => SelectedTab = _rememberedTab;

        /// <summary>Shows label and size instead of the file selection summary; null restores it.</summary>
        public void SetSelectionSummaryOverride(string label, string size)
        {
            _summaryLabel = label;
            _summarySize = size;
            UpdateSummary();
        }

        private void OnSelectionChanged()
        {
            UpdateSummary();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateSummary()
        {
            if (_summaryLabel != null)
            {
                _summary.Text = string.IsNullOrEmpty(_summarySize) ? _summaryLabel : $"{_summaryLabel}: {_summarySize}";
                return;
            }
            var selected = _source?.Root?.AllSelectedChildren ?? Array.Empty<IRestoreFileNode>();
            _summary.Text = selected.Count == 0
                ? string.Empty
                : $"{selected.Count(n => n.IsFolder)} folder(s), {selected.Count(n => n.IsFile)} file(s), {MelsaRa.Shared.Lib.UI.Converter.Converter.ConvertBytes(selected.Where(n => n.IsFile).Sum(n => n.Length))}";
        }
    }

    /// <summary>The versions of a backup in time order; one can be selected.</summary>
    public class RestoreTimelineControl : UserControl
    {
        public class TimePoint
        {
            public DateTime ResolveStamp { get; set; }
            public DateTime DisplayTime { get; set; }
            public bool IsAvailable { get; set; } = true;
            public string UnavailableHint { get; set; }
            public object Tag { get; set; }

            public override string ToString() => DisplayTime.ToString("g");
        }

        private readonly ListBox _list = new ListBox();
        private bool _raise = true;

        public RestoreTimelineControl()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            _list.ItemsPanel = new ItemsPanelTemplate(panel);
            ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Auto);
            _list.SelectionChanged += (s, e) =>
            {
                if (_raise && SelectedPoint != null)
                    PointObjectSelected?.Invoke(SelectedPoint);
            };
            Content = _list;
        }

        public event Action<TimePoint> PointObjectSelected;

        public TimePoint SelectedPoint => (_list.SelectedItem as ListBoxItem)?.Tag as TimePoint;

        public void SetPoints(List<TimePoint> points)
        {
            _raise = false;
            _list.Items.Clear();
            foreach (var point in (points ?? new List<TimePoint>()).OrderBy(p => p.DisplayTime))
                _list.Items.Add(new ListBoxItem { Content = point.ToString(), Tag = point, IsEnabled = point.IsAvailable, ToolTip = point.UnavailableHint });
            _raise = true;
        }

        /// <summary>Selects the point carrying tag; false when none does.</summary>
        public bool SelectPointByTag(object tag, bool raiseEvent = true)
        {
            var item = _list.Items.OfType<ListBoxItem>().FirstOrDefault(i => Equals((i.Tag as TimePoint)?.Tag, tag));
            if (item == null)
                return false;
            _raise = raiseEvent;
            _list.SelectedItem = item;
            _raise = true;
            item.BringIntoView();
            return true;
        }
    }
}
