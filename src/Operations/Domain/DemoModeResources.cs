/*
 * Supplies demo-mode update packages. A CAB file named by configuration is validated, unpacked
 * into a DemoMode folder under the temp path, and checked for the expected executables; one of
 * them is then chosen by update category. A second entry point compares a package's SHA-256 hash
 * with the fixed hash stored for a demo file name. Failures are logged and reported as an empty
 * path or false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.Verification;
using CFG = Torritix.Obviria.ServiceShell.Configuration.ServiceCfg;
using FILE = Torritix.Obviria.FrameworkCore.Utility.FilePathUtility;
using Torritix.Obviria.FrameworkCore.Utility;

namespace Torritix.Obviria.Update.Operations.Domain
{
    public static class DemoModeResources
    {
        private const string DemoModeFolder = "DemoMode";
        private const string DemoModeFileExtension = "CAB";

        private static readonly ILog Logger = LogManager.GetLogger(typeof(DemoModeResources));

        private const string BiosAndFirmwareDupDemoFile = "DemoDupv2.exe";
        private const string DupDemoFile = "DemoDupv3.exe";

        /// <summary>
        /// Expression-bodied, so each access builds a new dictionary. Its keys also act as the list
        /// of files VerifyDemoFiles requires after extraction.
        /// </summary>
        private static Dictionary<string, string> FileHashes => new Dictionary<string, string>
        {
            {BiosAndFirmwareDupDemoFile, "C1FA27800F21450CC7F27FFFBF741E03564EBD97CC009D1892CF1382103F003B"},
            {DupDemoFile, "334A13D842561124FF903261E7933689B6F30B1AD4A4A6A7948C76C656BEB5E7"}
        };

        private const string CAB_EXTENSION = ".cab";
        private const string DUP_EXTENSION = ".exe";

        /// <summary>
        /// Recomputed on each access from the temp path, so extraction, verification and path
        /// selection all use the same folder.
        /// </summary>
        private static string ExtractLocation => Path.Combine(FILE.TempPath, DemoModeFolder);

        /// <summary>
        /// Returns the full path of the demo executable for the category. It returns an empty
        /// string when the configured location fails validation or the extracted files are
        /// incomplete. Extraction runs on every call that gets past validation.
        /// </summary>
        public static string GetDemoDupResource(TorritixUpdateSeverity.Category dupCategory)
        {
            Logger.Debug("Demo Mode: Checking registry for Demo DUP resources.");

            ConfigValue<string> demoResourceLocation = CFG.DemoModeResourceLocation;

            if (!IsValidDemoCabLocation(demoResourceLocation))
            {
                Logger.Debug($"Demo Mode: Did not get a valid demo DUP resource location: {demoResourceLocation}");
                return string.Empty;
            }

            RemoteFile.ExtractAllFilesFromCab(demoResourceLocation, ExtractLocation, null, null);

            // Checks only that each hashed file name exists after extraction; hashes are compared
            // later, in IsValidDemoDup.
            if (!VerifyDemoFiles())
            {
                Logger.Error($"Demo Mode: Unable to find proprietary demo mode files at:{ExtractLocation}.");
                return string.Empty;
            }

            string demoDupFilePath = GetDemoDupFile(dupCategory);

            Logger.Debug($"Demo Mode: File Version: {demoDupFilePath}");

            return demoDupFilePath;
        }


        /// <summary>
        /// The expected hash is looked up by the file name of demoDupFilePath, but the hash
        /// computed is that of updateDupFile. For example, a demo path ending in DemoDupv3.exe
        /// makes updateDupFile pass only if its SHA-256 equals that entry's stored hash.
        /// </summary>
        public static bool IsValidDemoDup(string demoDupFilePath, string updateDupFile)
        {
            Logger.Debug("Demo Mode: Validating hash.");

            var demoDupFileName = Path.GetFileName(demoDupFilePath) ?? string.Empty;

            // A null path, or one ending in a directory separator, yields an empty name here.
            if (demoDupFileName == string.Empty)
            {
                Logger.Error("Demo Mode: Cannot get demo filename from path.");
                return false;
            }

            if (!FileHashes.ContainsKey(demoDupFileName))
            {
                Logger.Error($"Demo Mode: Unable to find the hash for demo file: {demoDupFileName}");
                return false;
            }

            string hash = FileHashes[demoDupFileName];

            Logger.Debug($"Demo Mode: Checking against hash: {hash}");

            return VerificationProvider.VerifyHash(updateDupFile, hash, HashType.SHA256);
        }

        private static bool IsValidDemoCabLocation(string demoResourceLocation)
        {
            Logger.Debug($"Demo Mode: Validating resource location: {demoResourceLocation}.");

            if (string.IsNullOrWhiteSpace(demoResourceLocation))
            {
                Logger.Error("Demo Mode: Demo Resource Location cannot be blank.");
                return false;
            }

            string fileName = Path.GetFileName(demoResourceLocation);
            string fileDirectory = Path.GetDirectoryName(demoResourceLocation);

            if (!File.Exists(demoResourceLocation))
            {
                Logger.Error($"Demo Mode: File: {fileName} does not exist in directory: {fileDirectory}");
                return false;
            }

            // The dot is removed and case is ignored, so ".cab", ".CAB" and ".Cab" all pass, while
            // a file with no extension fails.
            if (Path.GetExtension(demoResourceLocation).Replace(".", string.Empty)
                .Equals(DemoModeFileExtension, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            Logger.Error($"Demo Mode: File: {fileName} must be a CAB file.");
            return false;
        }



        private static string GetDemoDupFile(TorritixUpdateSeverity.Category dupCategory)
        {
            // Bios and Firmware map to the first demo file. Every other category, including any
            // value added to the enum later, maps to the second.
            string demoDupFileName = (dupCategory == TorritixUpdateSeverity.Category.Bios ||
                                      dupCategory == TorritixUpdateSeverity.Category.Firmware)
                ? BiosAndFirmwareDupDemoFile
                : DupDemoFile;

            return Path.Combine(ExtractLocation, demoDupFileName);
        }

        /// <summary>
        /// Returns false at the first missing file; extra files in the folder are ignored.
        /// </summary>
        private static bool VerifyDemoFiles()
        {
            foreach (string fileName in FileHashes.Keys)
            {
                string filePath = Path.Combine(ExtractLocation, fileName);

                if (!File.Exists(filePath))
                {
                    Logger.Error($"Demo Mode: Could not find required proprietary file: {filePath}.");
                    return false;
                }
            }

            return true;
        }
    }
}
