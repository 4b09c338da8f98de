/*
 * Carries the outcome of a license check: validity, offline mode, account, notes and seat details,
 * expiry, module flags, status code, and two string-to-string maps. ExpirationDate defaults to
 * DateTime.MinValue, the value LauncherViewModel shows as "Permanent".
 */
using System;
using System.Collections.Generic;
using ALMACore.Core;

namespace VeldaTec.Services
{
    public sealed class LicenseInfoResult
    {
        public bool IsValid { get; set; }
        public bool IsOffline { get; set; }
        public string AccountName { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public string Seats { get; set; } = "1";
        public int AvailableSeats { get; set; } = 1;
        public int TotalSeats { get; set; } = 1;
        public DateTime ExpirationDate { get; set; } = DateTime.MinValue;
        public AlmaLicenseModules Modules { get; set; }
        public CoreStatus Status { get; set; }
        public Dictionary<string, string> AvailableGames { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> AvailableClients { get; set; } = new Dictionary<string, string>();
    }
}
