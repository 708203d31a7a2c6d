using System;
using System.Collections.Generic;
using System.IO;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.FrameworkCore.Utility;

namespace Torritix.Obviria.ServiceShell.Configuration
{
    /// <summary>
    /// The service's settings.
    /// </summary>
    public static class ServiceCfg
    {
        public static ConfigValue<string> DemoModeResourceLocation => new ConfigValue<string>("DemoModeResourceLocation", string.Empty);

        /// <summary>
        /// The folder the global plug-ins are loaded from.
        /// </summary>
        public static ConfigValue<string> PluginsFolder => new ConfigValue<string>("PluginsFolder", Path.Combine(AppContext.BaseDirectory, "Plugins"));

        public static ConfigValue<string> ActivityLogPath => new ConfigValue<string>("ActivityLogPath", Path.Combine(FilePathUtility.TempPath, "ActivityLog.xml"));

        public static class PrecedenceDemoMode
        {
            public static ConfigValue<string> PrecedenceCatalogFile => new ConfigValue<string>("PrecedenceCatalogFile", string.Empty);
        }

        public static class DemoMode
        {
            public static ConfigValue<bool> IsEnabled => new ConfigValue<bool>("DemoModeEnabled", false);
        }

        /// <summary>
        /// The names of the users that logged on while the service ran.
        /// </summary>
        public static class UserNameTracking
        {
            private static readonly List<string> _UserNames = new List<string>();

            public static string[] UserNames
            {
                get
                {
                    lock (_UserNames)
                    {
                        return _UserNames.ToArray();
                    }
                }
            }

            public static void AddUserName(string userName)
            {
                lock (_UserNames)
                {
                    if (!_UserNames.Contains(userName))
                    {
                        _UserNames.Add(userName);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Settings for development and test.
    /// </summary>
    public static class MiscSettings
    {
        public static class Test
        {
            /// <summary>
            /// In test mode, as in demo mode, updates are not installed.
            /// </summary>
            public static ConfigValue<bool> TestMode => new ConfigValue<bool>("TestMode", false);
        }
    }
}
