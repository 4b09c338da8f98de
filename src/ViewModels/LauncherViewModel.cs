/*
 * Holds the bindable state of the launcher window: license details, module flags, the version
 * list, download progress, session timing and client update information. Every settable property
 * raises PropertyChanged when it is assigned. Most raise it on every assignment, but IsLicensed
 * and IsTokenPanelVisible notify only on a real change and also notify the read-only texts derived
 * from them. UpdateLicenseDetails is the one place that turns a license check into display text,
 * the badge, the visibility of the token panel and the module flags.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VeldaTec.ViewModels
{
    public sealed class LauncherViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Placeholder text such as this stays visible until the first UpdateLicenseDetails call
        /// replaces it.
        /// </summary>
        private string _clientName = "Loading...";
        public string ClientName
        {
            get => _clientName;
            set { _clientName = value; OnPropertyChanged(); }
        }

        private string _notes = "";
        public string Notes
        {
            get => _notes;
            set { _notes = value; OnPropertyChanged(); }
        }

        private string _seats = "";
        public string Seats
        {
            get => _seats;
            set { _seats = value; OnPropertyChanged(); }
        }

        private string _expiry = "";
        public string Expiry
        {
            get => _expiry;
            set { _expiry = value; OnPropertyChanged(); }
        }

        private string _licenseBadgeText = "Checking...";
        public string LicenseBadgeText
        {
            get => _licenseBadgeText;
            set { _licenseBadgeText = value; OnPropertyChanged(); }
        }

        private bool _isLicensed = false;
        public bool IsLicensed
        {
            get => _isLicensed;
            set
            {
                // NeedsLicense and LicenseActionText have no setters of their own, so this setter
                // must announce them, or bound controls would keep showing stale values.
                if (_isLicensed != value)
                {
                    _isLicensed = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(LicenseActionText));
                    OnPropertyChanged(nameof(NeedsLicense));
                }
            }
        }

        /// <summary>
        /// The inverse of IsLicensed, for bindings that show controls only when no license is
        /// active.
        /// </summary>
        public bool NeedsLicense => !IsLicensed;

        private bool _isTokenPanelVisible = false;
        public bool IsTokenPanelVisible
        {
            get => _isTokenPanelVisible;
            set
            {
                if (_isTokenPanelVisible != value)
                {
                    _isTokenPanelVisible = value;
                    OnPropertyChanged();
                    // TokenToggleButtonText is computed from this flag, so it is notified at the
                    // same time.
                    OnPropertyChanged(nameof(TokenToggleButtonText));
                }
            }
        }

        public string TokenToggleButtonText => IsTokenPanelVisible ? "Hide Token" : "Request Offline...";

        public string LicenseActionText => IsLicensed ? "Change License..." : "Import License...";

        private string _machineToken = "";
        public string MachineToken
        {
            get => _machineToken;
            set { _machineToken = value; OnPropertyChanged(); }
        }

        private bool _isOffline = false;
        public bool IsOffline
        {
            get => _isOffline;
            set { _isOffline = value; OnPropertyChanged(); }
        }

        private bool _hasDesModule = false;
        public bool HasDesModule
        {
            get => _hasDesModule;
            set { _hasDesModule = value; OnPropertyChanged(); }
        }

        private bool _hasMinePlanModule = false;
        public bool HasMinePlanModule
        {
            get => _hasMinePlanModule;
            set { _hasMinePlanModule = value; OnPropertyChanged(); }
        }

        private bool _hasPlaybackModule = false;
        public bool HasPlaybackModule
        {
            get => _hasPlaybackModule;
            set { _hasPlaybackModule = value; OnPropertyChanged(); }
        }

        private bool _runAsAdministrator = false;
        public bool RunAsAdministrator
        {
            get => _runAsAdministrator;
            set { _runAsAdministrator = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The ObservableCollection notifies bound lists when items are added or removed. The
        /// property itself is never reassigned, so it needs no change notification.
        /// </summary>
        public ObservableCollection<VersionItemViewModel> Versions { get; } = new ObservableCollection<VersionItemViewModel>();

        private bool _isBusy = false;
        public bool IsBusy
        {
            get => _isBusy;
            set { _isBusy = value; OnPropertyChanged(); }
        }

        private string _statusMessage = "";
        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(); }
        }

        private double _downloadProgressPercent = 0;
        public double DownloadProgressPercent
        {
            get => _downloadProgressPercent;
            set { _downloadProgressPercent = value; OnPropertyChanged(); }
        }

        private string _downloadProgressText = "";
        public string DownloadProgressText
        {
            get => _downloadProgressText;
            set { _downloadProgressText = value; OnPropertyChanged(); }
        }

        private string _sessionDurationText = "00:00:00";
        public string SessionDurationText
        {
            get => _sessionDurationText;
            set { _sessionDurationText = value; OnPropertyChanged(); }
        }

        private string _sessionStartTimeText = "00:00:00";
        public string SessionStartTimeText
        {
            get => _sessionStartTimeText;
            set { _sessionStartTimeText = value; OnPropertyChanged(); }
        }

        private bool _isProcessRunning = false;
        public bool IsProcessRunning
        {
            get => _isProcessRunning;
            set { _isProcessRunning = value; OnPropertyChanged(); }
        }

        private bool _isClientUpdateAvailable = false;
        public bool IsClientUpdateAvailable
        {
            get => _isClientUpdateAvailable;
            set { _isClientUpdateAvailable = value; OnPropertyChanged(); }
        }

        private string _latestClientVersion = "";
        public string LatestClientVersion
        {
            get => _latestClientVersion;
            set { _latestClientVersion = value; OnPropertyChanged(); }
        }

        private string _clientUpdateUrl = "https://launcher.example/";
        public string ClientUpdateUrl
        {
            get => _clientUpdateUrl;
            set { _clientUpdateUrl = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Shortcut for a valid license. It forwards with isValid set to true and
        /// CoreStatus.Success, so the invalid branch never runs from here.
        /// </summary>
        public void UpdateLicenseDetails(string name, string notes, string seats, DateTime expiry, bool isOffline, ALMACore.Core.AlmaLicenseModules modules)
        {
            UpdateLicenseDetails(true, CoreStatus.Success, name, notes, seats, expiry, isOffline, modules);
        }

        public void UpdateLicenseDetails(bool isValid, CoreStatus status, string name, string notes, string seats, DateTime expiry, bool isOffline, ALMACore.Core.AlmaLicenseModules modules)
        {
            // Set first, so that LicenseActionText and NeedsLicense update before the detail
            // fields do.
            IsLicensed = isValid;
            IsOffline = isOffline;

            if (isValid)
            {
                // A valid license hides the token panel, because no offline license request is
                // needed.
                IsTokenPanelVisible = false;
                ClientName = string.IsNullOrWhiteSpace(name) ? "Licensed User" : name;
                Notes = notes;
                Seats = seats;
                // DateTime.MinValue or earlier shows "Permanent". Any later date uses the short
                // date format of the current culture.
                Expiry = expiry > DateTime.MinValue ? expiry.ToShortDateString() : "Permanent";
                LicenseBadgeText = isOffline ? "Offline Air-Gapped" : "Online Active";

                // Each flag is tested on its own. For example, a value that combines
                // DesignerAnalyzer and ShovelPlayback turns those two on and leaves MinePlanExport
                // off.
                HasDesModule = modules.HasFlag(ALMACore.Core.AlmaLicenseModules.DesignerAnalyzer);
                HasMinePlanModule = modules.HasFlag(ALMACore.Core.AlmaLicenseModules.MinePlanExport);
                HasPlaybackModule = modules.HasFlag(ALMACore.Core.AlmaLicenseModules.ShovelPlayback);
            }
            else
            {
                ClientName = "Unlicensed";
                Seats = "0 of 0";
                Expiry = "―";
                
                // Only a missing license file or an internal error opens the token panel, so the
                // user can request a license with the machine token. In this branch the notes
                // passed in are ignored.
                if (status == CoreStatus.LicensFileNotFound || status == CoreStatus.InternalError)
                {
                    IsTokenPanelVisible = true;
                    LicenseBadgeText = "No License";
                    Notes = "No active license found. Click 'Copy Machine Token' to request an offline license, or 'Import License...' to load one.";
                }
                else if (status == CoreStatus.LicenseExpired)
                {
                    IsTokenPanelVisible = false;
                    LicenseBadgeText = "License Expired";
                    // Notes passed in win when they are present. An expired status with empty
                    // notes shows the default renewal message instead.
                    Notes = string.IsNullOrWhiteSpace(notes) ? "License expired. Please renew your license." : notes;
                }
                else
                {
                    IsTokenPanelVisible = false;
                    LicenseBadgeText = "License Invalid";
                    Notes = string.IsNullOrWhiteSpace(notes) ? "Invalid license key or machine mismatch." : notes;
                }
                
                // Module flags are cleared on every invalid result, so features from an earlier
                // valid license do not stay enabled.
                HasDesModule = false;
                HasMinePlanModule = false;
                HasPlaybackModule = false;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the name of the calling property, so setters can call this
        /// without arguments.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
