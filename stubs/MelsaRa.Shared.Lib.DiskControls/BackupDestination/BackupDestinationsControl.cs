// Stand-in for the maker's MelsaRa.Shared.Lib.DiskControls (not available): page that lists, adds, edits, orders and removes backup destinations.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination
{
    public class BackupDestinationsControl : UserControl
    {
        private readonly IBackupDestinationService _service;
        private readonly IBackupDestinationEnvironment _environment;
        private readonly ListBox _list = new ListBox { MinHeight = 200 };

        public BackupDestinationsControl(IBackupDestinationService service, IBackupDestinationEnvironment environment)
        {
            _service = service;
            _environment = environment;
            var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            AddButton(buttons, "Add…", () =>
            {
                var added = BackupDestinationDialogs.ShowAddFlow(_environment, new BackupDestinationDialogOptions { OfferCloudTypes = BackupDestinationFeatures.CloudDestinations }, Window.GetWindow(this));
                if (added == null)
                    return;
                if (!BackupDestinationFeatures.MultipleDestinations)
                    foreach (var old in _service.GetAll().ToList())
                        _service.Remove(old.Id);
                _service.Add(added);
                if (added.IsPrimary || _service.GetAll().Count == 1)
                    _service.SetPrimary(added.Id);
            });
            AddButton(buttons, "Edit…", () =>
            {
                if (Selected is not BackupDestination current)
                    return;
                var changed = BackupDestinationDialogs.ShowEdit(current, _environment, null, Window.GetWindow(this));
                if (changed == null)
                    return;
                _service.Update(changed);
                if (changed.IsPrimary && !current.IsPrimary)
                    _service.SetPrimary(changed.Id);
            });
            AddButton(buttons, "Set as primary", () => { if (Selected is BackupDestination d) _service.SetPrimary(d.Id); });
            AddButton(buttons, "Up", () => { if (Selected is BackupDestination d) _service.MovePriority(d.Id, -1); });
            AddButton(buttons, "Down", () => { if (Selected is BackupDestination d) _service.MovePriority(d.Id, 1); });
            AddButton(buttons, "Remove", () => { if (Selected is BackupDestination d) _service.Remove(d.Id); });
            var dock = new DockPanel { Margin = new Thickness(16) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            dock.Children.Add(buttons);
            dock.Children.Add(_list);
            Content = dock;
            Refresh();
        }

        /// <summary>Raised after the user changed the stored list.</summary>
        public event EventHandler DestinationsChanged;

        private BackupDestination Selected => (_list.SelectedItem as ListBoxItem)?.Tag as BackupDestination;

        private void AddButton(Panel panel, string text, Action action)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 4, 10, 4) };
            b.Click += (s, e) =>
            {
                string selectedId = Selected?.Id;
                action();
                _service.SaveChanges();
                Refresh(selectedId);
                DestinationsChanged?.Invoke(this, EventArgs.Empty);
            };
            panel.Children.Add(b);
        }

        public void Refresh() => Refresh(Selected?.Id);

        private void Refresh(string selectedId)
        {
            _list.Items.Clear();
            foreach (var d in _service.GetAll().OrderBy(d => d.Priority))
            {
                string space = d.TotalSpace > 0 ? $"  {Converter.ConvertBytes(d.FreeSpace)} / {Converter.ConvertBytes(d.TotalSpace)}" : string.Empty;
                string state = d.IsAvailable || d.Status == BackupDestinationStatus.Available ? string.Empty : "  (unavailable)";
                var item = new ListBoxItem { Content = $"{(d.IsPrimary ? "★ " : string.Empty)}{d.Name} – {d.PathOrUri}{space}{state}", Tag = d };
                _list.Items.Add(item);
                if (d.Id == selectedId)
                    _list.SelectedItem = item;
            }
        }
    }
}
