using System;
using System.Collections.Generic;
using System.IO;
using Torritix.Obviria.FrameworkCore.Utility;
using Torritix.Obviria.Logger;
using Torritix.Obviria.Update.XmlModels;
using Torritix.Obviria.Verification;

namespace Torritix.Obviria.Update.Operations.Utilities
{
    public static class Updates
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(Updates));

        /// <summary>
        /// The hash type of an algorithm name, such as SHA256, in either case.
        /// </summary>
        public static HashType MapHash(string algorithmName)
        {
            return Enum.Parse<HashType>(algorithmName, true);
        }

        /// <summary>
        /// Deletes the file; a failure is logged.
        /// </summary>
        public static void TryDeleteFile(string filePathName)
        {
            try
            {
                File.Delete(filePathName);
            }
            catch (Exception e)
            {
                _Logger.Warn($"Unable to delete '{filePathName}': {e.Message}");
            }
        }
    }

    /// <summary>
    /// What a self update of the service stored about the packages it installed.
    /// </summary>
    public class SelfUpdateInfoList
    {
        public List<SelfUpdatePackage> SelfUpdatePackages { get; set; } = new List<SelfUpdatePackage>();
    }

    public class SelfUpdatePackage
    {
        public string ReleaseId { get; set; }

        public string ExecutionArguments { get; set; }

        public string CyclesTakenInCurrentInstallAttempt { get; set; }

        public string CurrentInstallAttemptNumber { get; set; }
    }

    /// <summary>
    /// The stored self-update data, in SelfUpdateData.xml in the service's working folder.
    /// </summary>
    public static class SelfUpdateDataOperations
    {
        private static string DataPathName => Path.Combine(FilePathUtility.TempPath, "SelfUpdateData.xml");

        /// <summary>
        /// Returns the stored data, or null when there is none.
        /// </summary>
        public static SelfUpdateInfoList Get()
        {
            return File.Exists(DataPathName) ? XmlSerialized.LoadFromFile<SelfUpdateInfoList>(DataPathName) : null;
        }

        public static void Clear()
        {
            Updates.TryDeleteFile(DataPathName);
        }
    }
}
