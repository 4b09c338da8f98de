/*
 * Row model for one game version in the launcher list, raising change notifications so the bound
 * row updates. CanInstall, CanRun and CanDelete are derived from IsValid and IsInstalled and are
 * never stored, so the setters of those two inputs raise the derived names as well.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VeldaTec.ViewModels
{
    public sealed class VersionItemViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts true, so rows built without setting it can be installed or run by default.
        /// </summary>
        private bool _isValid = true;
        private string _filename = "";
        private string _displayName = "";
        private bool _isInstalled;
        private bool _isLatest;

        public string Filename
        {
            get => _filename;
            set { _filename = value; OnPropertyChanged(); }
        }

        public string DisplayName
        {
            get => _displayName;
            set { _displayName = value; OnPropertyChanged(); }
        }

        public bool IsLatest
        {
            get => _isLatest;
            set { _isLatest = value; OnPropertyChanged(); }
        }

        public bool IsValid
        {
            get => _isValid;
            // CanDelete is not raised here because it depends only on IsInstalled.
            set { _isValid = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanInstall)); OnPropertyChanged(nameof(CanRun)); }
        }

        public bool IsInstalled
        {
            get => _isInstalled;
            set
            {
                // Notifications fire only on a real change, so setting the same value twice raises
                // nothing.
                if (_isInstalled != value)
                {
                    _isInstalled = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(CanInstall));
                    OnPropertyChanged(nameof(CanRun));
                    OnPropertyChanged(nameof(CanDelete));
                }
            }
        }

        public bool CanInstall => IsValid && !IsInstalled;
        public bool CanRun => IsValid && IsInstalled;
        public bool CanDelete => IsInstalled;

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
