using System;

namespace Torritix.Obviria.Update.Operations.Domain
{
    /// <summary>
    /// Class for holding all the constants
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// Attributes constants used for identifying attribute name.
        /// </summary>
        public static class Attributes
        {
            /// <summary>
            /// BKC compliance attribute constant.
            /// </summary>
            public const string BKC = "BKCCompliance";

            /// <summary>
            /// Inventory collector type attribute constant.
            /// </summary>
            public const string IC_TYPE = "inventoryCollectorType";

            /// <summary>
            /// Baselocation attribute constant.
            /// </summary>
            public const string BASELOCATION = "baseLocation";

            /// <summary>
            /// BaseLocationAccessProtocols attribute constant.
            /// </summary>
            public const string BASELOCATIONPRO = "baseLocationAccessProtocols";

            /// <summary>
            /// System identity attribute constant.
            /// </summary>
            public const string SYSID = "systemID";

            /// <summary>
            /// ICM catalog path attribute constant.
            /// </summary>
            public const string PATH = "path";

            /// <summary>
            /// ICM catalog vendor version attribute constant.
            /// </summary>
            public const string VENDORVERSION = "vendorVersion";

            /// <summary>
            /// ICM catalog size attribute constant.
            /// </summary>
            public const string SIZE = "size";

            /// <summary>
            /// ICM catalog algorithm attribute constant.
            /// </summary>
            public const string ALGORITHM = "algorithm";

            /// <summary>
            /// ICM catalog manifest URL attribute constant.
            /// </summary>
            public const string MANIFESTURL = "URL";

            /// <summary>
            /// ICM catalog ICManifest attribute name constant.
            /// </summary>
            public const string ICMANIFEST = "ICManifest";
        }

        /// <summary>
        /// Elements constants used for identifying element name.
        /// </summary>
        public static class Elements
        {
            /// <summary>
            /// GroupManifest element constant.
            /// </summary>
            public const string GROUPMANIFEST = "GroupManifest";

            /// <summary>
            /// Brand element constant.
            /// </summary>
            public const string BRAND = "Brand";

            /// <summary>
            /// ICM catalog model element constant.
            /// </summary>
            public const string MODEL = "Model";

            /// <summary>
            /// ICM catalog ManifestInformation element constant.
            /// </summary>
            public const string MANIFESTINFO = "ManifestInformation";

            /// <summary>
            /// ICM catalog InventoryComponent element constant.
            /// </summary>
            public const string INVENTORYCOMPONENT = "InventoryComponent";
        }

        /// <summary>
        /// Defines MD5 algorithm.
        /// </summary>
        public const string MD5_STRING = "MD5";

        /// <summary>
        /// Defines TRUE.
        /// </summary>
        public const string TRUE = "True";

        /// <summary>
        /// Defines empty list.
        /// </summary>
        public const string EmptyList = "[]";

        /// <summary>
        /// Minimum deferral.
        /// </summary>
        public const int MIN_DEFERRAL = 1;

        /// <summary>
        /// Maximum deferral count.
        /// </summary>
        public const int MAX_DEFERRAL_COUNT = 9;

        /// <summary>
        /// Maximum deferral interval.
        /// </summary>
        public const int MAX_DEFERRAL_INTERVAL = 99;

        /// <summary>
        /// Count zero.
        /// </summary>
        public const int COUNT_ZERO = 0;

        /// <summary>
        /// Count one.
        /// </summary>
        public const int COUNT_ONE = 1;

        /// <summary>
        /// Forced restart notification schedule configurable setting.
        /// </summary>
        public const int FORCED_RESTART_NOTIFICATION_SCHEDULE_MINUTES = 30;

        /// <summary>
        /// Forced notification schedule before expire configurable setting.
        /// </summary>
        public const int FORCED_NOTIFICATION_SCHEDULE_MINUTES = 5;

        /// <summary>
        /// Toast notification timestamp.
        /// </summary>
        public const string TOAST_NOTIFICATION_TIMESTAMP = "MM/dd HH:mm";

        /// <summary>
        /// Root node missing reference for log.
        /// </summary>
        public const string ROOT_NODE_MISSING = "Root element is missing.";

        /// <summary>
        /// Inventory missing or incorrect root node.
        /// </summary>
        public const string INVENTORY_MISSING_OR_INCORRECT_ROOT_NODE = "Inventory missing or incorrect root node";

        /// <summary>
        /// Inventory XML data is invalid or corrupt.
        /// </summary>
        public const string INVENTORY_XML_DATA_IS_INVALID_OR_CORRUPT = "Inventory XML data is invalid or corrupt";

        /// <summary>
        /// Missing system node.
        /// </summary>
        public const string MISSING_SYSTEM_NODE = "Missing System Node";

        /// <summary>
        /// Inventory corrupt or missing system info data.
        /// </summary>
        public const string INVENTORY_MISSING_OR_CORRUPT_SYSTEM_INFO_DATA = "Inventory missing or corrupt system info data";

        /// <summary>
        /// Missing operating system node.
        /// </summary>
        public const string MISSING_OPERATINGSYSTEM_NODE = "Missing OperatingSystem node";

        /// <summary>
        /// Inventory missing or corrupt OS data.
        /// </summary>
        public const string INVENTORY_MISSING_OR_CORRUPT_OS_DATA = "Inventory missing or corrupt OS data";

        /// <summary>
        /// Missing device nodes.
        /// </summary>
        public const string MISSING_DEVICE_NODES = "Missing Device nodes";

        /// <summary>
        /// Inventory missing or corrupt system device data.
        /// </summary>
        public const string INVENTORY_MISSING_OR_CORRUPT_SYSTEM_DEVICE_DATA = "Inventory missing or corrupt system device data";

        /// <summary>
        /// Invalid inventory data found.
        /// </summary>
        public const string INVALID_INVENTORY_DATA_FOUND_EXCEPTION = "Invalid inventory data found";

        /// <summary>
        /// Schedule reboot time.
        /// </summary>
        public const int SCHEDULE_REBOOT_TIME = 5;

        /// <summary>
        /// TORRITIX Core Module id.
        /// </summary>
        public const string TORRITIX_CORE_MODULE_ID = "107714";
    }
}
