// Stand-in for the maker's MelsaRa.Shared.Lib.DiskControls (not available): picks the target file or folder of a backup or restore.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination
{
    public class SelectTargetFileControl : UserControl
    {
        public enum TargetKind { Backup, Restore }

        public class DestinationOption
        {
            public DestinationOption(string name, string path, long totalSpace, long freeSpace, bool isAvailable, bool isSaved = false,
                BackupDestinationSuitability suitability = BackupDestinationSuitability.Unknown)
            {
                Name = name;
                Path = path;
                TotalSpace = totalSpace;
                FreeSpace = freeSpace;
            }

            public string Name { get; }
            public string Path { get; }
            public long TotalSpace { get; }
            public long FreeSpace { get; }
            public string Display => Name;

            public override string ToString() => TotalSpace > 0
                ? $"{Name}  ({Converter.ConvertBytes(FreeSpace)} / {Converter.ConvertBytes(TotalSpace)})"
                : Name;
        }

        private readonly ComboBox _destinations = new ComboBox { MinWidth = 260 };
        private readonly TextBox _path = new TextBox();
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        private readonly TextBlock _notice = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0) };
        private readonly TextBlock _fitNote = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        private bool _updating;

        public SelectTargetFileControl()
        {
            var browse = new Button { Content = "…", MinWidth = 32, Margin = new Thickness(4, 0, 0, 0) };
            browse.Click += (s, e) => BrowseForFolder();
            var add = new Button { Content = "+", MinWidth = 32, Margin = new Thickness(4, 0, 0, 0), ToolTip = "Add destination" };
            add.Click += (s, e) => AddDestinationRequested?.Invoke(this, EventArgs.Empty);
            var templates = new TextBlock { Margin = new Thickness(0, 4, 0, 0) };
            var link = new Hyperlink(new Run("File name templates…"));
            link.Click += (s, e) => ManageFileNameTemplatesRequested?.Invoke(this, EventArgs.Empty);
            templates.Inlines.Add(link);

            _destinations.SelectionChanged += (s, e) =>
            {
                if (!_updating && _destinations.SelectedItem is DestinationOption option)
                    DestinationChosen?.Invoke(this, option.Path);
            };
            _path.TextChanged += (s, e) =>
            {
                if (!_updating)
                    UpdateStatus();
            };

            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            DockPanel.SetDock(add, Dock.Right);
            DockPanel.SetDock(browse, Dock.Right);
            row.Children.Add(add);
            row.Children.Add(browse);
            row.Children.Add(_path);
            var panel = new StackPanel();
            panel.Children.Add(_destinations);
            panel.Children.Add(row);
            panel.Children.Add(_status);
            panel.Children.Add(_fitNote);
            panel.Children.Add(_notice);
            panel.Children.Add(templates);
            Content = panel;
        }

        public TargetKind Kind { get; set; }

        public string Path
        {
            get => _path.Text.Trim();
            set
            {
                _updating = true;
                _path.Text = value ?? string.Empty;
                _updating = false;
            }
        }

        public ulong? RequiredSpace { get; private set; }
        public Func<string, string> BrowseForFolderHandler { get; set; }
        public Func<string, long> UsedByBackupsProbe { get; set; }
        public Func<string, bool> SameDiskWithSourceProbe { get; set; }
        public Action UpdateButtonsCallback { get; set; }
        public bool IsPathDialogOpen { get; private set; }

        public bool IsValid
        {
            get
            {
                string folder = Kind == TargetKind.Restore ? Path : SafeDirectory(Path);
                return !string.IsNullOrEmpty(folder) && (System.IO.Path.IsPathRooted(folder) || BackupDestinationUri.IsRemoteUri(folder))
                       && (Kind == TargetKind.Restore || !string.IsNullOrEmpty(System.IO.Path.GetFileName(Path)));
            }
        }

        public bool IsSpaceSufficient { get; private set; } = true;

        public string CompactFitNote
        {
            get => _fitNote.Text;
            set
            {
                _fitNote.Text = value ?? string.Empty;
                _fitNote.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public event EventHandler<string> DestinationChosen;
        public event EventHandler ManageFileNameTemplatesRequested;
        public event EventHandler DestinationNoticeLinkClicked;
        public event EventHandler PathDialogOpening;
        public event EventHandler<bool> PathDialogClosed;
        public event EventHandler AddDestinationRequested;

        public void Init(string path, ulong? requiredSpace)
        {
            Path = path;
            UpdateStatus(requiredSpace);
        }

        public void SetDestinations(List<DestinationOption> options)
        {
            _updating = true;
            _destinations.Items.Clear();
            foreach (var option in options ?? new List<DestinationOption>())
            {
                _destinations.Items.Add(option);
                if (!string.IsNullOrEmpty(Path) && Path.StartsWith(option.Path, StringComparison.OrdinalIgnoreCase))
                    _destinations.SelectedItem = option;
            }
            _updating = false;
        }

        public void OpenDestinationList() => _destinations.IsDropDownOpen = true;

        /// <summary>A notice below the path; linkText adds a link that raises DestinationNoticeLinkClicked. Null hides it.</summary>
        public void SetDestinationNotice(string text, string linkText)
        {
            _notice.Inlines.Clear();
            _notice.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            if (string.IsNullOrEmpty(text))
                return;
            _notice.Inlines.Add(new Run(text));
            if (!string.IsNullOrEmpty(linkText))
            {
                var link = new Hyperlink(new Run(linkText));
                link.Click += (s, e) => DestinationNoticeLinkClicked?.Invoke(this, EventArgs.Empty);
                _notice.Inlines.Add(new Run(" "));
                _notice.Inlines.Add(link);
            }
        }

        public void UpdateStatus(ulong? requiredSpace)
        {
            RequiredSpace = requiredSpace;
            UpdateStatus();
        }

        /// <summary>Shows the free space at the target and whether the required space fits, then asks the host to update its buttons.</summary>
        public void UpdateStatus()
        {
            string folder = Kind == TargetKind.Restore ? Path : SafeDirectory(Path);
            long? free = FreeSpaceOf(folder);
            IsSpaceSufficient = free == null || RequiredSpace == null || (ulong)Math.Max(0, free.Value) >= RequiredSpace.Value;
            var text = new List<string>();
            if (free != null)
                text.Add("Free: " + Converter.ConvertBytes(free.Value));
            if (RequiredSpace != null)
                text.Add("Required: " + Converter.ConvertBytes(RequiredSpace.Value));
            if (!IsSpaceSufficient)
                text.Add("Not enough space");
            if (!string.IsNullOrEmpty(folder) && SameDiskWithSourceProbe?.Invoke(folder) == true)
                text.Add("Same disk as the source");
            long used = string.IsNullOrEmpty(folder) ? 0 : UsedByBackupsProbe?.Invoke(folder) ?? 0;
            if (used > 0)
                text.Add("Backups there: " + Converter.ConvertBytes(used));
            _status.Text = string.Join("   ", text);
            UpdateButtonsCallback?.Invoke();
        }

        private void BrowseForFolder()
        {
            if (BrowseForFolderHandler == null)
                return;
            PathDialogOpening?.Invoke(this, EventArgs.Empty);
            IsPathDialogOpen = true;
            string folder;
            try
            {
                folder = BrowseForFolderHandler(Kind == TargetKind.Restore ? Path : SafeDirectory(Path));
            }
            finally
            {
                IsPathDialogOpen = false;
            }
            bool accepted = !string.IsNullOrEmpty(folder);
            PathDialogClosed?.Invoke(this, accepted);
            if (accepted)
                DestinationChosen?.Invoke(this, folder);
        }

        private static string SafeDirectory(string path)
        {
            try
            {
                return string.IsNullOrEmpty(path) ? null : System.IO.Path.GetDirectoryName(path);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        private static long? FreeSpaceOf(string folder)
        {
            try
            {
                if (string.IsNullOrEmpty(folder) || BackupDestinationUri.IsRemoteUri(folder))
                    return null;
                string root = System.IO.Path.GetPathRoot(folder);
                if (string.IsNullOrEmpty(root))
                    return null;
                var drive = new DriveInfo(root);
                return drive.IsReady ? drive.AvailableFreeSpace : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
