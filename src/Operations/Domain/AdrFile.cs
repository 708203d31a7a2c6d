/*
 * Reads a file's embedded version resource and accepts the file only when its product name
 * contains one expected text and its original file name equals an expected executable name. Every
 * outcome is logged, and every failure becomes false rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Torritix.Obviria.Logger;

namespace Torritix.Obviria.Update.Operations.Domain
{
    public static class AdrFile
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(AdrFile));

        /// <summary>
        /// Expected values are keyed by the property they are compared with. The product name is
        /// matched as a substring, the original file name as a whole.
        /// </summary>
        private static readonly Dictionary<string, string> AdrDupPropertyCheckItems = new Dictionary<string, string>
        {
            {"Product Name", "Command Deploy Driver Pack"},
            {"Original FileName", "DUPFramework.exe"}
        };

        /// <summary>
        /// Checks the product name and the original file name stored in the
        /// version information of the given file.
        /// </summary>
        /// <param name="filePath"></param>
        public static bool ValidateAdrDupExtendedFileProperties(string filePath)
        {
            try
            {
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(filePath);
                // If either property is null, Trim throws and the catch below returns false.
                string originalFileName = versionInfo.OriginalFilename.Trim();
                string productName = versionInfo.ProductName.Trim();

                if (string.IsNullOrWhiteSpace(originalFileName) || string.IsNullOrWhiteSpace(productName))
                {
                    _Logger.Error("Required extended properties does not exist for the file.");
                    return false;
                }

                // string.Contains compares ordinally and is case-sensitive, while the file name
                // comparison ignores case.
                if (productName.Contains(AdrDupPropertyCheckItems["Product Name"]) &&
                    originalFileName.Equals(AdrDupPropertyCheckItems["Original FileName"], StringComparison.OrdinalIgnoreCase))
                {
                    _Logger.Info("Extended file properties check completed successfully.");
                    return true;
                }

                _Logger.Error("Extended file property values are incorrect.");
                return false;
            }
            catch (Exception e)
            {
                _Logger.Error("Unable to read extended file property values.", e);
                return false;
            }
        }
    }
}
