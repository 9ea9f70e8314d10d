// Stand-in for the maker's MelsaRa.Shared.Lib.DiskControls (not available): list of the folders and files chosen for a file backup.
using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.DiskControls.FileBackup
{
    /// <summary>A folder, file or library chosen as the source of a file backup.</summary>
    public interface IBackupSource
    {
        string DisplayPath { get; }
        bool CanRemove { get; }
    }

    public class BackupSourceEventArgs : EventArgs
    {
        public BackupSourceEventArgs(IBackupSource source)
        {
            Source = source;
        }

        public IBackupSource Source { get; }
    }

    public class BackupSourcePicker : UserControl
    {
        private readonly ListBox _list = new ListBox { SelectionMode = SelectionMode.Extended, DisplayMemberPath = nameof(IBackupSource.DisplayPath), MinHeight = 160 };
        private readonly Button _refresh, _cancel, _edit, _remove;

        public BackupSourcePicker()
        {
            var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            Add(buttons, "Add folder…", () => AddFolderRequested?.Invoke(this, EventArgs.Empty));
            Add(buttons, "Add files…", () => AddFilesRequested?.Invoke(this, EventArgs.Empty));
            _edit = Add(buttons, "Edit…", () => EditRequested?.Invoke(this, EventArgs.Empty));
            _remove = Add(buttons, "Remove", () =>
            {
                if (_list.SelectedItems.Count == 1 && _list.SelectedItem is IBackupSource source)
                    RemoveRequested?.Invoke(this, new BackupSourceEventArgs(source));
                else
                    RemoveSelectedRequested?.Invoke(this, EventArgs.Empty);
            });
            _refresh = Add(buttons, "Refresh", () => RefreshRequested?.Invoke(this, EventArgs.Empty));
            _cancel = Add(buttons, "Cancel scan", () => CancelRequested?.Invoke(this, EventArgs.Empty));
            _list.SelectionChanged += (s, e) =>
            {
                Refresh();
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            };
            var dock = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Bottom);
            dock.Children.Add(buttons);
            dock.Children.Add(_list);
            Content = dock;
            Refresh();
        }

        private static Button Add(Panel panel, string text, Action action)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 4, 10, 4) };
            b.Click += (s, e) => action();
            panel.Children.Add(b);
            return b;
        }

        public IEnumerable ItemsSource
        {
            get => _list.ItemsSource;
            set => _list.ItemsSource = value;
        }

        public object SelectedSource => _list.SelectedItem;

        public IList SelectedSources => _list.SelectedItems;

        public bool CanRefresh { get; set; }

        public bool IsScanning { get; set; }

        public event EventHandler AddFolderRequested;
        public event EventHandler AddFilesRequested;
        public event EventHandler EditRequested;
        public event EventHandler<BackupSourceEventArgs> RemoveRequested;
        public event EventHandler RemoveSelectedRequested;
        public event EventHandler RefreshRequested;
        public event EventHandler CancelRequested;
        public event EventHandler SelectionChanged;

        /// <summary>Enables the buttons for the current selection and scan state.</summary>
        public void Refresh()
        {
            var selected = _list.SelectedItems.OfType<IBackupSource>().ToList();
            _edit.IsEnabled = !IsScanning && selected.Count == 1;
            _remove.IsEnabled = !IsScanning && selected.Count > 0 && selected.All(s => s.CanRemove);
            _refresh.IsEnabled = CanRefresh && !IsScanning;
            _cancel.Visibility = IsScanning ? Visibility.Visible : Visibility.Collapsed;
            _list.Items.Refresh();
        }
    }
}
