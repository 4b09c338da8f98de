/*
 * Finds, stores and validates the product license kept under the user's local application data
 * folder, and builds the machine heartbeat sent with online checks. The constructor fixes the
 * storage paths and pulls a license forward from the older LocalLow location. Key reading then
 * tries the primary file, an offline backup and the legacy files in that order. Validation sends
 * keys that ALMALicenseManager reports as offline to local unpacking and machine-address matching,
 * and all other keys to a server version query whose info and limits dictionaries are parsed into
 * a LicenseInfoResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ALMACore.Core;
using ALMACore.Core.Engine;

namespace VeldaTec.Services
{
    /// <summary>
    /// Holds only immutable paths, so one instance can be shared; every disk and network access
    /// happens inside the methods.
    /// </summary>
    public sealed class HubLicenseService
    {
        /// <summary>
        /// Vendor folder under local application data; the game folder below it holds both license
        /// files.
        /// </summary>
        private readonly string _companyFolder;
        private readonly string _gameFolder;
        private readonly string _licensePath;
        /// <summary>
        /// Second place a key is read from when the primary file is missing or blank; nothing here
        /// writes it.
        /// </summary>
        private readonly string _offlineLicenseBackupPath;

        public HubLicenseService()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _companyFolder = Path.Combine(localAppData, "NorriVik");
            _gameFolder = Path.Combine(_companyFolder, "AlmaSim");
            _licensePath = Path.Combine(_gameFolder, "license.lic");
            _offlineLicenseBackupPath = Path.Combine(_gameFolder, "license_offline.lic");

            // The folder must exist before migration, or the copy into the primary path would fail
            // and be swallowed.
            EnsureDirectoryExists(_gameFolder);
            EnsureLicenseMigratedFromLocalLow();
        }

        public string GameFolder => _gameFolder;
        public string LicensePath => _licensePath;

        private static void EnsureDirectoryExists(string path)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Copies a legacy LocalLow license into the primary path once, on first construction; any
        /// IO failure is ignored so construction never throws from here.
        /// </summary>
        private void EnsureLicenseMigratedFromLocalLow()
        {
            try
            {
                // An existing primary file, even a blank one, stops migration so a current license
                // is never replaced.
                if (File.Exists(_licensePath)) return;
                string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string[] oldPaths = new string[]
                {
                    Path.Combine(userProfile, "AppData", "LocalLow", "NorriVik", "AlmaSim", "license.lic"),
                    Path.Combine(userProfile, "AppData", "LocalLow", "NorriVik", "AlmaSim", "license.lic")
                };
                foreach (string p in oldPaths)
                {
                    if (File.Exists(p))
                    {
                        // Overwrite is false and the loop stops at the first copied candidate.
                        File.Copy(p, _licensePath, false);
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the first non-blank trimmed key from the primary file, then the offline backup,
        /// then the legacy paths, or an empty string when none has one.
        /// </summary>
        public string ReadActiveLicenseKey()
        {
            if (File.Exists(_licensePath))
            {
                string key = File.ReadAllText(_licensePath).Trim();
                if (!string.IsNullOrWhiteSpace(key)) return key;
            }
            if (File.Exists(_offlineLicenseBackupPath))
            {
                string offlineKey = File.ReadAllText(_offlineLicenseBackupPath).Trim();
                if (!string.IsNullOrWhiteSpace(offlineKey)) return offlineKey;
            }
            // Legacy files are read only when both current files are absent or blank; a found key
            // is copied into the primary path so later reads stop here.
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string[] oldPaths = new string[]
            {
                Path.Combine(userProfile, "AppData", "LocalLow", "NorriVik", "AlmaSim", "license.lic"),
                Path.Combine(userProfile, "AppData", "LocalLow", "NorriVik", "AlmaSim", "license.lic")
            };
            foreach (string p in oldPaths)
            {
                if (File.Exists(p))
                {
                    try
                    {
                        string key = File.ReadAllText(p).Trim();
                        if (!string.IsNullOrWhiteSpace(key))
                        {
                            File.Copy(p, _licensePath, false);
                            return key;
                        }
                    }
                    catch { }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Installs a user-chosen license file; returns false when the source is missing or the
        /// primary copy throws.
        /// </summary>
        public bool SaveLicenseFile(string sourceFilePath)
        {
            try
            {
                if (!File.Exists(sourceFilePath)) return false;
                // Overwrite is true here, unlike migration, so a new license replaces the current
                // one.
                File.Copy(sourceFilePath, _licensePath, true);
                string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string[] oldFolders = new string[]
                {
                    Path.Combine(userProfile, "AppData", "LocalLow", "NorriVik", "AlmaSim"),
                    Path.Combine(userProfile, "AppData", "LocalLow", "NorriVik", "AlmaSim")
                };
                // Mirrors the file into legacy folders that already exist; no folder is created
                // and a failed mirror does not change the result.
                foreach (string folder in oldFolders)
                {
                    try
                    {
                        if (Directory.Exists(folder))
                        {
                            string target = Path.Combine(folder, Path.GetFileName(_licensePath));
                            File.Copy(sourceFilePath, target, true);
                        }
                    }
                    catch { }
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Empty key gives LicensFileNotFound without touching the network; otherwise the key
        /// format picks offline or online validation.
        /// </summary>
        public async Task<LicenseInfoResult> ValidateAndLoadLicenseAsync(string clientVersion, string latestGameVersion, CancellationToken cancellationToken = default)
        {
            string rawKey = ReadActiveLicenseKey();
            if (string.IsNullOrWhiteSpace(rawKey))
            {
                return new LicenseInfoResult { IsValid = false, Status = CoreStatus.LicensFileNotFound };
            }

            if (ALMALicenseManager.CheckIfOfflineLicense(rawKey))
            {
                return ValidateOfflineLicenseKey(rawKey);
            }

            return await ValidateOnlineLicenseKeyAsync(rawKey, clientVersion, latestGameVersion, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks in order: unpack, machine address, expiry; each failure returns IsValid false
        /// with whatever fields are known by then.
        /// </summary>
        private LicenseInfoResult ValidateOfflineLicenseKey(string rawKey)
        {
            string name; DateTime expiry; AlmaLicenseModules modules; string mac;
            if (!ALMALicenseManager.TryUnpackOfflineLicense(rawKey, out name, out expiry, out modules, out mac))
            {
                return new LicenseInfoResult { IsValid = false, IsOffline = true, Status = CoreStatus.LicenseInvalid };
            }

            // An empty or fallback address in the license passes this check; see
            // IsMachineMacMatch.
            if (!IsMachineMacMatch(mac))
            {
                return new LicenseInfoResult { IsValid = false, IsOffline = true, AccountName = name, Status = CoreStatus.LicenseInvalid };
            }

            // Expiry is compared to the current UTC time, and a license at exactly that instant
            // still passes.
            if (DateTime.UtcNow > expiry)
            {
                return new LicenseInfoResult { IsValid = false, IsOffline = true, AccountName = name, ExpirationDate = expiry, Status = CoreStatus.LicenseExpired };
            }

            return new LicenseInfoResult
            {
                IsValid = true,
                IsOffline = true,
                Status = CoreStatus.Success,
                AccountName = string.IsNullOrWhiteSpace(name) ? "Offline Client" : name,
                Notes = "Offline Air-Gapped License",
                Seats = "1",
                TotalSeats = 1,
                AvailableSeats = 1,
                ExpirationDate = expiry,
                Modules = modules,
                AvailableGames = new Dictionary<string, string>(),
                AvailableClients = new Dictionary<string, string>()
            };
        }

        /// <summary>
        /// Any exception, including a null info or limits dictionary, ends in the catch and reports
        /// ServerHandshakeFailed.
        /// </summary>
        private async Task<LicenseInfoResult> ValidateOnlineLicenseKeyAsync(string rawKey, string clientVersion, string latestGameVersion, CancellationToken cancellationToken)
        {
            LicenseInfoResult result = new LicenseInfoResult { IsOffline = false };
            try
            {
                ALMALicenseManager manager = ALMALicenseManager.Create(rawKey);
                HeartbeatData heartbeat = CreateHeartbeat(clientVersion, latestGameVersion);
                var res = await manager.GetVersionsAsync(heartbeat, null, cancellationToken).ConfigureAwait(false);
                var clients = res.Item1;
                var games = res.Item2;
                var limits = res.Item3;
                var infos = res.Item4;

                result.AvailableClients = clients ?? new Dictionary<string, string>();
                result.AvailableGames = games ?? new Dictionary<string, string>();

                // Missing keys leave nulls, which the TryParse calls below turn into zero, false
                // or DateTime.MinValue.
                string name; infos.TryGetValue("name", out name);
                string notes; infos.TryGetValue("notes", out notes);
                string seatsStr; infos.TryGetValue("seats", out seatsStr);
                string expiryStr; infos.TryGetValue("expiry", out expiryStr);

                string activeStr; limits.TryGetValue("active", out activeStr);
                string bypassStr; limits.TryGetValue("bypass", out bypassStr);

                int totalSeats; int.TryParse(seatsStr, out totalSeats);
                int activeSeats; int.TryParse(activeStr, out activeSeats);
                bool bypassSeats; bool.TryParse(bypassStr, out bypassSeats);
                DateTime expiryDate; DateTime.TryParse(expiryStr, out expiryDate);

                result.AccountName = name ?? "AlmaSim Client";
                result.Notes = notes ?? "";
                result.TotalSeats = totalSeats;
                // Example: seats "5", active "3" gives 2 available and "2 of 5"; a true bypass
                // gives 999 and "999 of 5" regardless of counts.
                result.AvailableSeats = bypassSeats ? 999 : Math.Max(0, totalSeats - activeSeats);
                result.Seats = string.Format("{0} of {1}", result.AvailableSeats, totalSeats);
                result.ExpirationDate = expiryDate;

                // Each module flag is set only when its info value equals "true", ignoring case;
                // any other value or a missing key leaves it off.
                AlmaLicenseModules modules = (AlmaLicenseModules)0;
                string desStr; if (infos.TryGetValue("des", out desStr) && string.Equals(desStr, "true", StringComparison.OrdinalIgnoreCase)) modules |= AlmaLicenseModules.DesignerAnalyzer;
                string minePlanStr; if (infos.TryGetValue("mineplan", out minePlanStr) && string.Equals(minePlanStr, "true", StringComparison.OrdinalIgnoreCase)) modules |= AlmaLicenseModules.MinePlanExport;
                string playbackStr; if (infos.TryGetValue("playback", out playbackStr) && string.Equals(playbackStr, "true", StringComparison.OrdinalIgnoreCase)) modules |= AlmaLicenseModules.ShovelPlayback;
                result.Modules = modules;

                // Zero free seats without bypass is reported as LicenseExpired, the same status as
                // a lapsed date.
                result.IsValid = result.AvailableSeats > 0 || bypassSeats;
                result.Status = result.IsValid ? CoreStatus.Success : CoreStatus.LicenseExpired;
            }
            catch (Exception)
            {
                result.IsValid = false;
                result.Status = CoreStatus.ServerHandshakeFailed;
            }
            return result;
        }

        /// <summary>
        /// Queries the server only for client and game version lists, returning empty dictionaries
        /// for null results; exceptions from the call are not caught here.
        /// </summary>
        public async Task<(Dictionary<string, string>, Dictionary<string, string>)> FetchCloudVersionsAsync(string clientVersion, string latestGameVersion, CancellationToken cancellationToken = default)
        {
            string dummyKey = ReadActiveLicenseKey();
            // An offline or absent key cannot be sent to the server, so a fixed key is used for
            // this request instead.
            if (string.IsNullOrWhiteSpace(dummyKey) || ALMALicenseManager.CheckIfOfflineLicense(dummyKey))
            {
                dummyKey = "YOUR_DEFAULT_LICENSE_KEY";
            }
            ALMALicenseManager mgr = ALMALicenseManager.Create(dummyKey);
            HeartbeatData heartbeat = CreateHeartbeat(clientVersion, latestGameVersion);
            var res = await mgr.GetVersionsAsync(heartbeat, null, cancellationToken).ConfigureAwait(false);
            var clients = res.Item1;
            var games = res.Item2;
            return (
                clients ?? new Dictionary<string, string>(),
                games ?? new Dictionary<string, string>()
            );
        }

        /// <summary>
        /// Identifies this machine to the server; uptime is sent as -1.0 and only gameVersion fills
        /// the version field.
        /// </summary>
        public static HeartbeatData CreateHeartbeat(string clientVersion, string gameVersion)
        {
            return new HeartbeatData
            {
                ip = GetLocalIPv4(),
                mac = GetActiveMacAddress(),
                uptime = -1.0,
                username = Environment.UserName,
                version = gameVersion
            };
        }

        /// <summary>
        /// First IPv4 address of the host entry, or the loopback string when there is none or the
        /// lookup throws.
        /// </summary>
        public static string GetLocalIPv4()
        {
            try
            {
                return Dns.GetHostEntry(Dns.GetHostName()).AddressList
                    .FirstOrDefault(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.ToString() ?? "127.0.0.1";
            }
            catch { return "127.0.0.1"; }
        }

        /// <summary>
        /// Returns the first non-loopback, non-tunnel adapter address with a non-empty, non-zero
        /// value, or the fixed fallback when none qualifies or enumeration throws.
        /// </summary>
        public static string GetActiveMacAddress()
        {
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.NetworkInterfaceType != NetworkInterfaceType.Loopback && nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    {
                        string mac = nic.GetPhysicalAddress().ToString();
                        if (!string.IsNullOrEmpty(mac) && mac != "000000000000")
                            return mac;
                    }
                }
            }
            catch { }
            return "AABBCCDDEEFF";
        }

        /// <summary>
        /// Unlike GetActiveMacAddress, accepts a match on any qualifying adapter, not only the
        /// first.
        /// </summary>
        public static bool IsMachineMacMatch(string targetMac)
        {
            // A blank license address, or one reducing to no hex digits or to the fallback,
            // matches any machine.
            if (string.IsNullOrWhiteSpace(targetMac)) return true;
            // Strips separators and uppercases, e.g. "00:1a:2b:3c:4d:5e" becomes "001A2B3C4D5E",
            // the separator-free form PhysicalAddress.ToString produces.
            string lic = Regex.Replace(targetMac, "[^0-9A-Fa-f]", "").ToUpperInvariant();
            if (string.IsNullOrEmpty(lic) || lic == "AABBCCDDEEFF") return true;
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.NetworkInterfaceType != NetworkInterfaceType.Loopback && nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    {
                        string sys = nic.GetPhysicalAddress().ToString();
                        if (string.Equals(sys, lic, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
            }
            catch { }
            // Also reached when adapter enumeration throws, so an error counts as a mismatch.
            return false;
        }

        /// <summary>
        /// The token is derived from a heartbeat carrying only the address, so it changes when the
        /// first qualifying adapter changes.
        /// </summary>
        public string GetMachineToken()
        {
            string mac = GetActiveMacAddress();
            return ALMALicenseManager.GetMachineToken(new HeartbeatData { mac = mac });
        }
    }
}
