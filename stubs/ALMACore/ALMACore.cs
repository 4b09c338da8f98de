// Stand-in for the maker's ALMACore licensing library and its licence server, which can't be had here.
// It holds only the members that AlmaHub calls. Like a licence server that knows no key, it refuses
// every key: no offline licence unpacks and no online key gets versions back.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ALMACore.Core
{
    [Flags]
    public enum AlmaLicenseModules
    {
        DesignerAnalyzer = 1,
        MinePlanExport = 2,
        ShovelPlayback = 4
    }

    public sealed class HeartbeatData
    {
        public string ip { get; set; }
        public string mac { get; set; }
        public double uptime { get; set; }
        public string username { get; set; }
        public string version { get; set; }
    }
}

namespace ALMACore.Core.Engine
{
    using ALMACore.Core;

    public sealed class ALMALicenseManager
    {
        public static ALMALicenseManager Create(string key)
        {
            return new ALMALicenseManager();
        }

        /// <summary>
        /// An offline key is packed Base64 text; anything else is an online key.
        /// </summary>
        public static bool CheckIfOfflineLicense(string key)
        {
            return !string.IsNullOrWhiteSpace(key) && Convert.TryFromBase64String(key, new byte[key.Length], out _);
        }

        public static bool TryUnpackOfflineLicense(string key, out string name, out DateTime expiry, out AlmaLicenseModules modules, out string mac)
        {
            name = string.Empty;
            expiry = DateTime.MinValue;
            modules = 0;
            mac = string.Empty;
            return false;
        }

        /// <summary>
        /// The request token carries the machine's MAC, so whoever issues an offline licence can read it back.
        /// </summary>
        public static string GetMachineToken(HeartbeatData heartbeat)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(heartbeat.mac ?? string.Empty));
        }

        public Task<Tuple<Dictionary<string, string>, Dictionary<string, string>, Dictionary<string, string>, Dictionary<string, string>>> GetVersionsAsync(HeartbeatData heartbeat, object options, CancellationToken cancellationToken)
        {
            throw new InvalidOperationException("The licence server refused the key.");
        }
    }
}
