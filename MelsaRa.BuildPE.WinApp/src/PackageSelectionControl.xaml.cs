/*
 * Presents the offered products as tickable rows and turns the user's unticks back into a list of
 * names. Fill builds one PackageRow per described product, and marks a row unticked when its name
 * is in the deselected list. The select buttons and the grid then change Selected. Apply reads the
 * unticked changeable rows, hands them to PackageSelection.Apply and logs each product it yields.
 * Only rows whose choice is AlwaysOn can change, so every other row keeps the value its
 * constructor gave it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.BuildPE.Core;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.BuildPE.WinApp;

/// <summary>
/// Page on which the user chooses which optional software goes onto the medium.
/// </summary>
public partial class PackageSelectionControl : UserControl
{
    /// <summary>The rows the grid draws.</summary>
    public ObservableCollection<PackageRow> Rows { get; } = new();

    public PackageSelectionControl()
    {
        InitializeComponent();
        // The list binds to the same collection that Fill refills, so Clear and Add show up in the
        // grid without setting the context again.
        PackageList.DataContext = Rows;
    }

    /// <summary>
    /// Fills the grid from the products the chosen platform + architecture offers.
    /// </summary>
    public void Fill(IEnumerable<OOProductXML> products, IEnumerable<string> deselected)
    {
        // A null list counts as nothing unticked. Names match regardless of case, so "foo" unticks
        // a product named "Foo".
        var skip = new HashSet<string>(deselected ?? Enumerable.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);

        // Clearing first keeps a second Fill call from adding rows on top of those from the
        // previous call.
        Rows.Clear();
        foreach (PackageInfo p in PackageSelection.Describe(products))
            Rows.Add(new PackageRow(p, !skip.Contains(p.Product.Name)));
    }

    /// <summary>Names the user unticked and that may be left out.</summary>
    public IReadOnlyList<string> DeselectedNames =>
        Rows.Where(r => r.CanChange && !r.Selected).Select(r => r.Name).ToList();

    /// <summary>Drops the unticked packages and returns their names.</summary>
    public IReadOnlyList<string> Apply(IEnumerable<OOProductXML> products)
    {
        // The names are read once, so the list passed to PackageSelection.Apply is the same list
        // that is returned.
        IReadOnlyList<string> deselected = DeselectedNames;
        // Each yielded product is logged, and the "not downloaded" wording is added only when it
        // has a non-blank x64 download archive.
        foreach (OOProductXML p in PackageSelection.Apply(products, deselected))
            LogClass.WriteToLog($"Expert mode: '{p.Name}' is left off the medium"
                + (string.IsNullOrWhiteSpace(p.DownloadArchiveX64) ? "." : " and not downloaded."));
        return deselected;
    }

    private void SelectNone_Click(object sender, RoutedEventArgs e)
    {
        foreach (PackageRow r in Rows.Where(r => r.CanChange))
            r.Selected = false;
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (PackageRow r in Rows.Where(r => r.CanChange))
            r.Selected = true;
    }

    /// <summary>One row. Only the optional kind offers the tick.</summary>
    public sealed class PackageRow : ObservableObject
    {
        private bool _selected;

        public PackageRow(PackageInfo info, bool selected)
        {
            this.Info = info;
            // Only AlwaysOn takes the caller's flag. Excluded starts unticked and every other
            // choice starts ticked, and since CanChange is false for those rows they stay that
            // way.
            _selected = info.Choice switch
            {
                PackageChoice.AlwaysOn => selected,
                PackageChoice.Excluded => false,
                _ => true,
            };
        }

        public PackageInfo Info { get; }
        public string Name => Info.Product.Name;
        public bool CanChange => Info.Choice == PackageChoice.AlwaysOn;
        public bool Selected
        {
            get => _selected;
            set
            {
                // Writes to a row that cannot change are dropped without a change event, so
                // neither the select buttons nor the grid can alter it.
                if (!CanChange) return;
                _selected = value;
                RaisePropertyChanged(nameof(Selected));
            }
        }
        /// <summary>
        /// An AlwaysOn row shows the download note when IsDownload is set, and otherwise shows no
        /// text.
        /// </summary>
        public string Note => Info.Choice switch
        {
            PackageChoice.Required         => Properties.Resources.PackageSelection_Required,
            PackageChoice.LicensedOptional => Properties.Resources.PackageSelection_License,
            PackageChoice.Excluded         => Properties.Resources.PackageSelection_Excluded,
            _ => Info.IsDownload ? Properties.Resources.PackageSelection_Download : string.Empty,
        };
    }
}
