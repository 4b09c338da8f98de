/*
 * Code-behind for the launcher window that loads license and version data into a LauncherViewModel
 * and handles every button on the window. On load, and again after a new license file is picked,
 * LoadLauncherDataAsync scans the game folder, validates the license through HubLicenseService and
 * rebuilds the version list from installed and licensed entries. The sync button can load the
 * license first, then merges the versions the server lists with the local installs. Run, install
 * and delete handlers act on the folder named after the clicked version. Process events from
 * GameProcessService drive the session display, and closing the window can stop the running game.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VeldaTec.Services;
using VeldaTec.ViewModels;

namespace VeldaTec
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set as the window's DataContext in the constructor, so the XAML bindings and every
        /// handler here share this one view model.
        /// </summary>
        public LauncherViewModel ViewModel { get; }
        private readonly GameProcessService _processService;
        private readonly HubLicenseService _licenseService;
        private readonly GameInstallService _installService;

        /// <summary>
        /// Sent to the license service as this client's version and compared in
        /// CheckClientSelfUpdate against the client versions the server lists.
        /// </summary>
        private const string ClientVersion = "1.0.3.3";
        /// <summary>
        /// File name of the game executable, used both when scanning version folders and when
        /// launching one.
        /// </summary>
        private const string AlmaSimExecutable = "AlmaSim.exe";

        public MainWindow()
        {
            InitializeComponent();

            _processService = new GameProcessService();
            _licenseService = new HubLicenseService();
            _installService = new GameInstallService();

            ViewModel = new LauncherViewModel();
            // The machine token is read once here; CopyMachineTokenButton_Click fetches it again
            // only if this left it blank.
            ViewModel.MachineToken = _licenseService.GetMachineToken();
            this.DataContext = ViewModel;
            Title = $"AlmaSim Launcher v{ClientVersion}";

            // Bind events
            _processService.ProcessStarted += ProcessService_ProcessStarted;
            _processService.ProcessTicked += ProcessService_ProcessTicked;
            _processService.ProcessExited += ProcessService_ProcessExited;

            // Loading waits for the Loaded event so that the list view exists when
            // PopulateVersionsList selects its first row.
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// async void is needed to match the event signature; LoadLauncherDataAsync catches its own
        /// exceptions, so none escape here.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadLauncherDataAsync();
        }

        private async Task LoadLauncherDataAsync()
        {
            // IsBusy and StatusMessage are reset in the finally block on every path, including the
            // early return for an invalid license.
            ViewModel.IsBusy = true;
            ViewModel.StatusMessage = "Checking license...";

            try
            {
                // Determine local games
                var installedVersions = _installService.ScanInstalledVersions(_licenseService.GameFolder, AlmaSimExecutable);
                var latestVersion = installedVersions.FirstOrDefault()?.Version ?? "0.0.0.0";

                // Validate license
                var licenseResult = await _licenseService.ValidateAndLoadLicenseAsync(ClientVersion, latestVersion);

                // An invalid license still passes its status and details to the view model so they
                // can be shown, but the version list is emptied so nothing can be run or
                // installed.
                if (!licenseResult.IsValid)
                {
                    ViewModel.UpdateLicenseDetails(false, licenseResult.Status, licenseResult.AccountName, licenseResult.Notes, licenseResult.Seats, licenseResult.ExpirationDate, licenseResult.IsOffline, licenseResult.Modules);
                    ViewModel.Versions.Clear();
                    return;
                }

                ViewModel.UpdateLicenseDetails(true, licenseResult.Status, licenseResult.AccountName, licenseResult.Notes, licenseResult.Seats, licenseResult.ExpirationDate, licenseResult.IsOffline, licenseResult.Modules);

                // Runs before the list is built, so the client update flag is current whenever the
                // versions appear.
                CheckClientSelfUpdate(licenseResult.AvailableClients);

                // Build version list
                PopulateVersionsList(installedVersions, licenseResult.AvailableGames);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to initialize launcher: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ViewModel.IsBusy = false;
                ViewModel.StatusMessage = "";
            }
        }

        private void PopulateVersionsList(List<InstalledVersionInfo> installedVersions, Dictionary<string, string>? cloudGames)
        {
            ViewModel.Versions.Clear();

            var availableGames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (cloudGames != null)
            {
                foreach (var kvp in cloudGames)
                {
                    availableGames[kvp.Key] = kvp.Value;
                }
            }

            foreach (var installed in installedVersions)
            {
                string formattedName = "v" + installed.Version;
                // A local install the server does not list is kept, with a zip name built from its
                // key; a server entry of the same name keeps the server's file name.
                if (!availableGames.ContainsKey(formattedName))
                {
                    availableGames[formattedName] = "AlmaSim_" + formattedName + ".zip";
                }
            }

            // Ordering uses GameInstallService.VersionToInt on the key, so the first row after
            // sorting is the one marked IsLatest.
            var sortedGames = availableGames.OrderByDescending(kvp => GameInstallService.VersionToInt(kvp.Key)).ToList();

            bool isFirst = true;
            foreach (var kvp in sortedGames)
            {
                string displayName = kvp.Key;
                string filename = kvp.Value;

                // Normalize version number from key
                string verNumber = displayName.Replace("v", "", StringComparison.OrdinalIgnoreCase).Trim();
                bool installed = installedVersions.Any(iv => string.Equals(iv.Version, verNumber, StringComparison.OrdinalIgnoreCase));

                var item = new VersionItemViewModel
                {
                    DisplayName = displayName,
                    Filename = filename,
                    IsInstalled = installed,
                    IsLatest = isFirst,
                    IsValid = true
                };

                ViewModel.Versions.Add(item);
                isFirst = false;
            }

            // Selection is only set when the list view shows at least one item; otherwise
            // SelectedIndex is left alone.
            if (versionsListView.Items.Count > 0)
            {
                versionsListView.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Returns true only when the user picks a file and SaveLicenseFile reports success;
        /// cancelling the dialog returns false.
        /// </summary>
        private bool PromptLocateLicense()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "AlmaSim License (*.lic)|*.lic|All Files (*.*)|*.*",
                Title = "Locate AlmaSim License File"
            };

            if (dlg.ShowDialog() == true)
            {
                return _licenseService.SaveLicenseFile(dlg.FileName);
            }
            return false;
        }

        private async void SyncCloudButton_Click(object sender, RoutedEventArgs e)
        {
            // An unlicensed launcher first retries license validation; if that succeeds it goes on
            // to the cloud check below.
            if (!ViewModel.IsLicensed)
            {
                ViewModel.IsBusy = true;
                ViewModel.StatusMessage = "Checking license...";

                try
                {
                    var installedVersions = _installService.ScanInstalledVersions(_licenseService.GameFolder, AlmaSimExecutable);
                    var latestVersion = installedVersions.FirstOrDefault()?.Version ?? "0.0.0.0";

                    var licenseResult = await _licenseService.ValidateAndLoadLicenseAsync(ClientVersion, latestVersion);

                    // The license details, version list and busy state are left as they were,
                    // apart from the finally block that clears the busy flag.
                    if (!licenseResult.IsValid)
                    {
                        // Do NOT clear versions or leave the tabs disabled!
                        return;
                    }

                    ViewModel.UpdateLicenseDetails(true, licenseResult.Status, licenseResult.AccountName, licenseResult.Notes, licenseResult.Seats, licenseResult.ExpirationDate, licenseResult.IsOffline, licenseResult.Modules);

                    CheckClientSelfUpdate(licenseResult.AvailableClients);

                    PopulateVersionsList(installedVersions, licenseResult.AvailableGames);
                }
                finally
                {
                    ViewModel.IsBusy = false;
                    ViewModel.StatusMessage = "";
                }
            }

            // Offline licenses need an explicit Yes before any outbound request; No or closing the
            // dialog ends the handler with nothing changed.
            if (ViewModel.IsOffline)
            {
                var dialogResult = MessageBox.Show(
                    "You are currently using an offline air-gapped license.\n\nChecking cloud updates will initiate an outbound HTTPS connection to AlmaSim servers.\n\nDo you wish to proceed?",
                    "Check Cloud Updates",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (dialogResult != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            ViewModel.IsBusy = true;
            ViewModel.StatusMessage = "Connecting to cloud servers...";

            try
            {
                var installedLocal = _installService.ScanInstalledVersions(_licenseService.GameFolder, AlmaSimExecutable);
                var latestVersion = installedLocal.FirstOrDefault()?.Version ?? "0.0.0.0";

                // Item1 holds the server's client versions and Item2 its game versions, both as
                // version-to-file maps.
                var results = await _licenseService.FetchCloudVersionsAsync(ClientVersion, latestVersion);
                var clients = results.Item1;
                var cloudGames = results.Item2;

                CheckClientSelfUpdate(clients);

                // An empty game map keeps the current list rather than rebuilding it from local
                // installs alone.
                if (cloudGames.Count > 0)
                {
                    PopulateVersionsList(installedLocal, cloudGames);
                    string appUpdate = ViewModel.IsClientUpdateAvailable ? "\n\nNote: A newer version of AlmaHub (" + ViewModel.LatestClientVersion + ") is available!" : "";
                    MessageBox.Show($"Cloud check successful. {cloudGames.Count} version(s) available.{appUpdate}", "Cloud Updates", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("No additional game versions reported by server.", "Cloud Updates", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Any failure here leaves the existing version list in place, so local installs
                // can still be run.
                MessageBox.Show($"Unable to contact AlmaSim servers: {ex.Message}\nInstalled local versions remain ready to run.", "Offline Fallback", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                ViewModel.IsBusy = false;
                ViewModel.StatusMessage = "";
            }
        }

        private void TxtMachineToken_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            txtMachineToken.SelectAll();
        }

        /// <summary>
        /// When the box is not yet focused, marking the click handled stops it from placing the
        /// caret and clearing the selection, so the first click selects the whole token.
        /// </summary>
        private void TxtMachineToken_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!txtMachineToken.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                txtMachineToken.Focus();
                txtMachineToken.SelectAll();
            }
        }

        private async void CopyMachineTokenButton_Click(object sender, RoutedEventArgs e)
        {
            // A blank token in the view model is fetched again and stored, so later copies reuse
            // it.
            string tokenToCopy = ViewModel.MachineToken;
            if (string.IsNullOrWhiteSpace(tokenToCopy))
            {
                tokenToCopy = _licenseService.GetMachineToken();
                ViewModel.MachineToken = tokenToCopy;
            }

            // Always seed the textbox with the real token and select it first,
            // so the user can manually copy if the automated paths fail.
            txtMachineToken.Focus();
            txtMachineToken.SelectAll();

            nint hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // The window handle is passed to NativeClipboard.SetText, which reports success as a
            // bool instead of throwing.
            bool copied = NativeClipboard.SetText(tokenToCopy, hwnd);

            if (copied)
            {
                btnCopyToken.Content = "✓ Copied!";
                // The button shows the confirmation for two seconds, then returns to its normal
                // label.
                await Task.Delay(2000);
                btnCopyToken.Content = "Copy Token";
            }
            else
            {
                MessageBox.Show(
                    $"Unable to set the system clipboard automatically.\n\nThe Request Token has been selected below — press Ctrl+C to copy:\n\n{tokenToCopy}",
                    "Copy Machine Token",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Opening the panel also focuses and selects the token so it can be copied right away.
        /// </summary>
        private void ToggleTokenPanelButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.IsTokenPanelVisible = !ViewModel.IsTokenPanelVisible;
            if (ViewModel.IsTokenPanelVisible)
            {
                txtMachineToken.Focus();
                txtMachineToken.SelectAll();
            }
        }

        private void ChangeLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            if (PromptLocateLicense())
            {
                // The task is discarded on purpose; LoadLauncherDataAsync shows its own errors in
                // a message box and clears the busy state.
                _ = LoadLauncherDataAsync();
            }
        }

        private void RunButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is VersionItemViewModel version)
            {
                // Each version lives in a folder named by its display name under the game folder,
                // e.g. GameFolder\v1.2.0.0.
                string targetDir = Path.Combine(_licenseService.GameFolder, version.DisplayName);
                try
                {
                    bool started = _processService.LaunchGame(targetDir, AlmaSimExecutable, ViewModel.RunAsAdministrator);
                    // A false result from LaunchGame is taken to mean an instance is already
                    // running; exceptions are shown as launch errors.
                    if (!started)
                    {
                        MessageBox.Show("AlmaSim is already running. Please close the active instance first.", "Session Active", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to launch AlmaSim:\n{ex.Message}", "Launch Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is VersionItemViewModel version)
            {
                string targetDir = Path.Combine(_licenseService.GameFolder, version.DisplayName);
                // The download address is a fixed base followed by the version's zip file name
                // from the merged list.
                var downloadUrl = "https://installers.example/installers/" + version.Filename;
                

                ViewModel.IsBusy = true;
                ViewModel.StatusMessage = $"Downloading {version.DisplayName}...";
                ViewModel.DownloadProgressPercent = 0.0;
                ViewModel.DownloadProgressText = "0%";

                // Progress<T> is created on the UI thread, so its callback runs there and may set
                // view model properties directly.
                var downloadProgress = new Progress<(double percent, long bytesDownloaded, long totalBytes)>(p =>
                {
                    ViewModel.DownloadProgressPercent = p.percent;
                    // Bytes are divided by 1048576 to give MB; e.g. 52428800 bytes shows as "50.0
                    // MB".
                    double mbDownloaded = p.bytesDownloaded / 1048576.0;
                    double mbTotal = p.totalBytes / 1048576.0;
                    ViewModel.DownloadProgressText = $"{p.percent:F1}% ({mbDownloaded:F1} MB / {mbTotal:F1} MB)";
                });

                try
                {
                    // A false result with no exception leaves IsInstalled unchanged and shows no
                    // message.
                    bool success = await _installService.DownloadAndExtractAsync(downloadUrl, targetDir, downloadProgress);
                    if (success)
                    {
                        // Setting IsInstalled on the row raises the change events that enable Run
                        // and Delete and disable Install for it.
                        version.IsInstalled = true;
                        MessageBox.Show($"{version.DisplayName} installation complete!", "Installation", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Download failed: {ex.Message}", "Download Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    ViewModel.IsBusy = false;
                    ViewModel.StatusMessage = "";
                    ViewModel.DownloadProgressPercent = 0.0;
                    ViewModel.DownloadProgressText = "";
                }
            }
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is VersionItemViewModel version)
            {
                var confirm = MessageBox.Show($"Are you sure you want to delete {version.DisplayName}?\nYou can reinstall it at any time if cloud access is available.",
                    "Delete Version", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (confirm == MessageBoxResult.Yes)
                {
                    string targetDir = Path.Combine(_licenseService.GameFolder, version.DisplayName);
                    // Only a successful delete clears IsInstalled; on failure the row stays marked
                    // as installed.
                    bool success = _installService.DeleteVersion(targetDir);
                    if (success)
                    {
                        version.IsInstalled = false;
                    }
                    else
                    {
                        MessageBox.Show("Failed to delete version folder. Check if AlmaSim is currently running.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void StopGameButton_Click(object sender, RoutedEventArgs e)
        {
            _processService.TerminateCurrentProcess();
        }

        private void ProcessService_ProcessStarted(object? sender, DateTime startTime)
        {
            // View model updates go through the dispatcher; the service raises its events on the UI
            // thread, where Invoke applies them at once.
            Dispatcher.Invoke(() =>
            {
                ViewModel.IsProcessRunning = true;
                ViewModel.SessionStartTimeText = startTime.ToString("HH:mm:ss");
                ViewModel.SessionDurationText = "00:00:00";
            });
        }

        private void ProcessService_ProcessTicked(object? sender, TimeSpan elapsed)
        {
            Dispatcher.Invoke(() =>
            {
                ViewModel.SessionDurationText = elapsed.ToString(@"hh\:mm\:ss");
            });
        }

        private void ProcessService_ProcessExited(object? sender, EventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                ViewModel.IsProcessRunning = false;
                ViewModel.SessionDurationText = "00:00:00";
            });
        }

        /// <summary>
        /// Finds the highest client version the server lists above ClientVersion; only the keys are
        /// compared and the map's file names are ignored.
        /// </summary>
        private void CheckClientSelfUpdate(Dictionary<string, string>? clients)
        {
            // With no client data the current update flag and version are kept unchanged.
            if (clients == null || clients.Count == 0) return;
            
            long currentClientInt = GameInstallService.VersionToInt(ClientVersion);
            long maxClientInt = currentClientInt;
            string bestVersion = "";

            foreach (var kvp in clients)
            {
                string verKey = kvp.Key;
                long parsedInt = GameInstallService.VersionToInt(verKey);
                if (parsedInt > maxClientInt)
                {
                    maxClientInt = parsedInt;
                    bestVersion = verKey;
                }
            }

            if (maxClientInt > currentClientInt && !string.IsNullOrWhiteSpace(bestVersion))
            {
                ViewModel.IsClientUpdateAvailable = true;
                ViewModel.LatestClientVersion = bestVersion;
                ViewModel.ClientUpdateUrl = "https://updates.example/";
            }
            else
            {
                // Clearing only the flag leaves the previous LatestClientVersion and
                // ClientUpdateUrl in the view model.
                ViewModel.IsClientUpdateAvailable = false;
            }
        }

        private void DownloadClientUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string url = string.IsNullOrWhiteSpace(ViewModel.ClientUpdateUrl) ? "https://updates.example/" : ViewModel.ClientUpdateUrl;
                // UseShellExecute hands the address to the system's default handler, normally the
                // browser.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unable to open browser: {ex.Message}\nPlease visit https://updates.example/ to download the latest installer.", "Download Link", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// With the game running, Cancel keeps the window open, Yes stops the game first, and No
        /// closes the launcher while the game keeps running.
        /// </summary>
        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            if (_processService.IsRunning)
            {
                var res = MessageBox.Show("AlmaSim is still running. Do you want to close AlmaSim as well?", "AlmaHub Closing", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (res == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
                if (res == MessageBoxResult.Yes)
                {
                    _processService.TerminateCurrentProcess();
                }
            }
        }
    }
}
