/*
 * Tests HubLicenseService startup checks and how LauncherViewModel shows their results, with each
 * service created inside the test after TempProfile has pointed the user folders at a temp folder.
 * The shown ALMALicenseManager never unpacks an offline licence and its GetVersionsAsync throws,
 * so every key written here is expected to come back invalid, in either the offline or the online
 * branch. The display tests feed UpdateLicenseDetails directly to pin down badge text, expiry and
 * module flags.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ALMACore.Core;
using VeldaTec.Services;
using VeldaTec.ViewModels;
using Xunit;

namespace VeldaTec.Tests
{
    public class LicenseTests : TempProfile
    {
        // As MainWindow.LoadLauncherDataAsync hands an invalid result to the view model.
        private static async Task<(LicenseInfoResult, LauncherViewModel)> CheckAtStartAsync(HubLicenseService service)
        {
            var result = await service.ValidateAndLoadLicenseAsync("1.0.3.3", "0.0.0.0");
            var viewModel = new LauncherViewModel();
            viewModel.UpdateLicenseDetails(result.IsValid, result.Status, result.AccountName, result.Notes, result.Seats, result.ExpirationDate, result.IsOffline, result.Modules);
            return (result, viewModel);
        }

        [Fact]
        public async Task StartWithoutLicenseFileShowsTokenPanel()
        {
            // With no licence file at all, the status is LicensFileNotFound and the view must
            // offer the token panel.
            var (result, viewModel) = await CheckAtStartAsync(new HubLicenseService());

            Assert.False(result.IsValid);
            Assert.Equal(CoreStatus.LicensFileNotFound, result.Status);
            Assert.False(viewModel.IsLicensed);
            Assert.True(viewModel.IsTokenPanelVisible);
        }

        [Fact]
        public async Task StartWithRefusedOnlineKeyShowsLicenseInvalid()
        {
            var service = new HubLicenseService();
            // The dash and underscore are not standard Base64 characters, so CheckIfOfflineLicense
            // returns false and the key takes the online branch.
            File.WriteAllText(service.LicensePath, "ONLINE-KEY-1234_X\n");

            var (result, viewModel) = await CheckAtStartAsync(service);

            Assert.False(result.IsValid);
            Assert.False(result.IsOffline);
            Assert.Equal("License Invalid", viewModel.LicenseBadgeText);
            // A key that is present but refused hides the token panel, unlike the missing-file
            // case.
            Assert.False(viewModel.IsTokenPanelVisible);
        }

        [Fact]
        public async Task OfflineKeyTakesOfflineBranch()
        {
            var service = new HubLicenseService();
            // Six bytes encoded as Base64 pass CheckIfOfflineLicense; TryUnpackOfflineLicense then
            // returns false, so the result is offline but invalid.
            File.WriteAllText(service.LicensePath, Convert.ToBase64String(new byte[] { 1, 2, 3, 4, 5, 6 }));

            var result = await service.ValidateAndLoadLicenseAsync("1.0.3.3", "0.0.0.0");

            Assert.False(result.IsValid);
            Assert.True(result.IsOffline);
            Assert.Equal(CoreStatus.LicenseInvalid, result.Status);
        }

        [Fact]
        public void SaveLicenseFileCopiesChosenFile()
        {
            var service = new HubLicenseService();
            // A source file that does not exist returns false and must not create the licence
            // file.
            Assert.False(service.SaveLicenseFile(Path.Combine(Root, "missing.lic")));
            Assert.False(File.Exists(service.LicensePath));

            string chosen = Path.Combine(Root, "chosen.lic");
            // The surrounding spaces and CRLF must be gone when the key is read back.
            File.WriteAllText(chosen, "  KEY-FROM-FILE \r\n");
            Assert.True(service.SaveLicenseFile(chosen));
            Assert.Equal("KEY-FROM-FILE", service.ReadActiveLicenseKey());
        }

        [Fact]
        public void OfflineBackupIsReadWhenNoLicenseFile()
        {
            var service = new HubLicenseService();
            // With no file at LicensePath, the key is read from license_offline.lic in the game
            // folder.
            File.WriteAllText(Path.Combine(service.GameFolder, "license_offline.lic"), "OFFLINE-BACKUP");

            Assert.Equal("OFFLINE-BACKUP", service.ReadActiveLicenseKey());
        }

        [Fact]
        public void LicenseInOldLocalLowFolderIsCopiedInAtStart()
        {
            // The old folder lies under HOME, which TempProfile points at the temp home, and the
            // service constructor alone must copy its license.lic into LicensePath.
            string oldFolder = Path.Combine(Home, "AppData", "LocalLow", "NorriVik", "AlmaSim");
            Directory.CreateDirectory(oldFolder);
            File.WriteAllText(Path.Combine(oldFolder, "license.lic"), "OLD-KEY");

            var service = new HubLicenseService();

            Assert.Equal("OLD-KEY", File.ReadAllText(service.LicensePath));
        }

        [Fact]
        public void MachineMacMatch()
        {
            // An empty MAC and the given address written in either colon and lowercase or dash and
            // uppercase form are expected to match, along with the machine's own active MAC, while
            // the last address is not.
            Assert.True(HubLicenseService.IsMachineMacMatch(""));
            Assert.True(HubLicenseService.IsMachineMacMatch("aa:bb:cc:dd:ee:ff"));
            Assert.True(HubLicenseService.IsMachineMacMatch("AA-BB-CC-DD-EE-FF"));
            Assert.True(HubLicenseService.IsMachineMacMatch(HubLicenseService.GetActiveMacAddress()));
            Assert.False(HubLicenseService.IsMachineMacMatch("02:13:57:9B:DF:00"));
        }

        [Fact]
        public void ValidLicenseDisplay()
        {
            var viewModel = new LauncherViewModel();
            viewModel.UpdateLicenseDetails(true, CoreStatus.Success, "Mine Co", "", "3 of 5", DateTime.MinValue, false,
                AlmaLicenseModules.DesignerAnalyzer | AlmaLicenseModules.ShovelPlayback);

            Assert.True(viewModel.IsLicensed);
            Assert.Equal("Online Active", viewModel.LicenseBadgeText);
            // DateTime.MinValue as the expiry is shown as Permanent.
            Assert.Equal("Permanent", viewModel.Expiry);
            Assert.True(viewModel.HasDesModule);
            Assert.False(viewModel.HasMinePlanModule);
            Assert.True(viewModel.HasPlaybackModule);

            // The same valid status with isOffline true changes only the badge text.
            viewModel.UpdateLicenseDetails(true, CoreStatus.Success, "Mine Co", "", "1", DateTime.MinValue, true, 0);
            Assert.Equal("Offline Air-Gapped", viewModel.LicenseBadgeText);
        }

        [Fact]
        public void ExpiredLicenseDisplay()
        {
            // The token panel starts visible, and an expired status must hide it, so
            // UpdateLicenseDetails sets the panel rather than only showing it.
            var viewModel = new LauncherViewModel { IsTokenPanelVisible = true };
            viewModel.UpdateLicenseDetails(false, CoreStatus.LicenseExpired, "", "Renew by mail", "", DateTime.MinValue, false, 0);

            Assert.False(viewModel.IsLicensed);
            Assert.Equal("License Expired", viewModel.LicenseBadgeText);
            Assert.Equal("Renew by mail", viewModel.Notes);
            Assert.False(viewModel.IsTokenPanelVisible);
        }
    }
}
