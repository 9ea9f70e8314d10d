/*
 * Holds one status line, made of a title, a description and an OK flag. It raises PropertyChanged
 * with the property's name whenever a setter stores a different value, so bound views update in
 * place.
 */
using System.ComponentModel;

namespace MelsaRa.DiskImage.Shared.ViewModel
{
    // A single status line — a title plus a description.
    public class StatusItemViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Null when nobody is subscribed; the setters use ?. so changes made before any binding
        /// raise nothing.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        public string Title
        {
            get => _title;
            set
            {
                // Comparing first means assigning an equal string raises nothing; only a real
                // change notifies listeners.
                if (_title != value)
                {
                    _title = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
                }
            }
        }

        public string Description
        {
            get => _description;
            set
            {
                if (_description != value)
                {
                    _description = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Description)));
                }
            }
        }

        // Indicates whether this status represents an OK (true) or non-OK (false) state.
        public bool IsOk
        {
            get => _isOk;
            set
            {
                if (_isOk != value)
                {
                    _isOk = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOk)));
                }
            }
        }

        private string _title = string.Empty;
        private string _description = string.Empty;
        /// <summary>
        /// Starts true, so a new item reads as OK until IsOk is set to false.
        /// </summary>
        private bool _isOk = true;
    }
}
