using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.FrameworkCore.Utility;

namespace Torritix.Obviria.UserSettings.Configuration
{
    /// <summary>
    /// The user's settings. While a cache exists, a read goes to the newest one, which keeps the
    /// values the settings had when it was made.
    /// </summary>
    public static class Settings
    {
        private static readonly List<KeyValuePair<string, Dictionary<string, object>>> _Caches = new List<KeyValuePair<string, Dictionary<string, object>>>();

        /// <summary>
        /// Snapshots the settings' current values under iid. User-based settings are the
        /// machine's here.
        /// </summary>
        public static void CreateCache(bool userBased, string iid)
        {
            lock (_Caches)
            {
                _Caches.Add(new KeyValuePair<string, Dictionary<string, object>>(iid, new Dictionary<string, object>()));
                // The first read of each setting puts its current value in the new cache.
                _ = General.UserConsent;
                _ = General.TelemetryHoldingDirectory;
                _ = General.LocalBlockedSWB;
            }
        }

        public static void DeleteCache(string iid)
        {
            lock (_Caches)
            {
                _Caches.RemoveAll(cache => cache.Key == iid);
            }
        }

        private static ConfigValue<T> Read<T>(string name, T defaultValue)
        {
            lock (_Caches)
            {
                if (_Caches.Count == 0)
                {
                    return new ConfigValue<T>(name, defaultValue);
                }

                Dictionary<string, object> cache = _Caches[_Caches.Count - 1].Value;
                if (!cache.TryGetValue(name, out object value))
                {
                    cache[name] = value = new ConfigValue<T>(name, defaultValue);
                }
                return (ConfigValue<T>)value;
            }
        }

        public static class General
        {
            public static ConfigValue<bool> UserConsent => Read("UserConsent", false);

            public static ConfigValue<string> TelemetryHoldingDirectory => Read("TelemetryHoldingDirectory", Path.Combine(FilePathUtility.TempPath, "Telemetry"));

            /// <summary>
            /// Release ids the user blocked on this machine.
            /// </summary>
            public static ConfigValue<string[]> LocalBlockedSWB => Read<string[]>("LocalBlockedSWB", null);
        }
    }

    public static class Constants
    {
        /// <summary>
        /// The product's own client applications.
        /// </summary>
        public static class Client
        {
            public const string CLI_PROCESS_NAME = "ObviriaCli";

            private static readonly string[] _OurClients = { "Obviria", CLI_PROCESS_NAME };

            /// <summary>
            /// True for one of the product's own clients, and for a request without a client name.
            /// </summary>
            public static bool IsOneOfOurs(string applicationName)
            {
                return string.IsNullOrEmpty(applicationName) || _OurClients.Contains(applicationName, StringComparer.OrdinalIgnoreCase);
            }

            public static bool IsDCUCLIClientProcessRunning()
            {
                Process[] processes = Process.GetProcessesByName(CLI_PROCESS_NAME);
                foreach (Process process in processes)
                {
                    process.Dispose();
                }
                return processes.Length > 0;
            }
        }
    }
}
