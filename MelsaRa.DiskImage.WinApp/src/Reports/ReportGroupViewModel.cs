/*
 * Holds one named group of report cards for display and tracks whether it is collapsed, reporting
 * each real change of that state to a callback supplied by the owner.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MelsaRa.Shared.Lib.UI.MVVM;
namespace MelsaRa.DiskImage.WinApp.UI.Reports;
    internal sealed class ReportGroupViewModel : ObservableObject
    {
        private readonly Action<ReportGroupViewModel> _onCollapsedChanged;
        private bool _isCollapsed;

        public ReportGroupViewModel(string key,
            string header,
            IEnumerable<ReportCardViewModel> cards,
            bool collapsed,
            Action<ReportGroupViewModel> onCollapsedChanged)
        {
            Key = key;
            Header = header;
            // Copies the given cards into a new collection, so later changes to the source
            // sequence are not seen here.
            Cards = new ObservableCollection<ReportCardViewModel>(cards);
            // Set through the field rather than the property, so the initial state raises no
            // notifications and does not call the callback.
            _isCollapsed = collapsed;
            _onCollapsedChanged = onCollapsedChanged;
        }

        public string Key { get; }

        public string Header { get; }

        public ObservableCollection<ReportCardViewModel> Cards { get; }

        public int Count => Cards.Count;

        public bool IsCollapsed
        {
            get => _isCollapsed;
            set
            {
                if (_isCollapsed != value)
                {
                    _isCollapsed = value;
                    RaisePropertyChanged(nameof(IsCollapsed));
                    RaisePropertyChanged(nameof(IsExpanded));
                    // Runs after both notifications and only when the value actually changes, so
                    // setting the same value twice calls back once.
                    _onCollapsedChanged?.Invoke(this);
                }
            }
        }

        public bool IsExpanded => !_isCollapsed;
    }
