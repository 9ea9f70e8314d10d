/*
 * Holds one list item for a WPF view: display strings for path, size and objects, a Selected flag,
 * and a Profile flag that switches between two visibilities. Setters raise PropertyChanged so
 * bound controls refresh.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace MelsaRa.DiskImage.Shared.Logic.Backup
{
    /// <summary>
    /// Object for list item. Need also for item selection.
    /// </summary>
    public class DiskImageUserObject : INotifyPropertyChanged
    {
        /// <summary>
        /// Defaults to true, so a new item starts in profile mode.
        /// </summary>
        private bool profile = true;

        public bool Profile
        {
            get
            {
                return profile;
            }
            set
            {
                profile = value;

                // Raises the event for the two computed visibility properties that depend on this
                // flag, on every set even when the value is unchanged.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProfileVisibility"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("NormalVisibility"));
            }
        }

        public Visibility ProfileVisibility
        {
            get
            {
                // Always the opposite of NormalVisibility. For example, Profile true gives Visible
                // here and Collapsed there, and Collapsed also frees the element's layout space.
                return (Profile ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        public Visibility NormalVisibility
        {
            get
            {
                return (Profile ? Visibility.Collapsed : Visibility.Visible);
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;


        public string Path { get; set; } = "";

        public string Size { get; set; } = string.Empty;

        public string Objects { get; set; } = string.Empty;

        private bool selected = false;

        public bool Selected
        {
            get
            {
                return selected;
            }
            set
            {
                selected = value;

                // Raised on every assignment, including repeats of the same value.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Selected"));
            }
        }
    }
}
