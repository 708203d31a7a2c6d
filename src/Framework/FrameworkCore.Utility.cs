using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.Logger;

namespace Torritix.Obviria.FrameworkCore.Utility
{
    /// <summary>
    /// How a driver update is to be installed.
    /// </summary>
    public enum DriverInstallMode
    {
        Reinstall
    }

    /// <summary>
    /// The service's folders and file checks.
    /// </summary>
    public static class FilePathUtility
    {
        /// <summary>
        /// The service's working folder.
        /// </summary>
        public static string TempPath => new ConfigValue<string>("TempPath", Path.Combine(Path.GetTempPath(), "Obviria"));

        /// <summary>
        /// Tells whether the file exists. When reportMissing is set, a missing file is handed to
        /// the error handler as a FileNotFoundException; an error while checking always is.
        /// </summary>
        public static bool CheckFileExists(string filePathName, Action<Exception> onError, bool reportMissing)
        {
            try
            {
                if (File.Exists(Path.GetFullPath(filePathName)))
                {
                    return true;
                }

                if (reportMissing)
                {
                    onError?.Invoke(new FileNotFoundException("File not found: " + filePathName, filePathName));
                }
            }
            catch (Exception e)
            {
                onError?.Invoke(e);
            }
            return false;
        }
    }

    /// <summary>
    /// Works on files that come to the service from elsewhere.
    /// </summary>
    public static class RemoteFile
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(RemoteFile));

        /// <summary>
        /// Extracts every file of the CAB into the folder with gcab. A failure, or a timeout when
        /// one is given, is logged and handed to onError; nothing is thrown.
        /// </summary>
        public static void ExtractAllFilesFromCab(string cabPathName, string extractLocation, Action<Exception> onError, TimeSpan? timeout)
        {
            try
            {
                Directory.CreateDirectory(extractLocation);
                ProcessStartInfo startInfo = new ProcessStartInfo("gcab") { RedirectStandardError = true };
                foreach (string argument in new[] { "-x", "-C", extractLocation, Path.GetFullPath(cabPathName) })
                {
                    startInfo.ArgumentList.Add(argument);
                }

                using (Process process = Process.Start(startInfo))
                {
                    if (!process.WaitForExit(timeout ?? Timeout.InfiniteTimeSpan))
                    {
                        process.Kill();
                        throw new TimeoutException("Extraction of " + cabPathName + " timed out");
                    }

                    if (process.ExitCode != 0)
                    {
                        throw new InvalidDataException("Unable to extract " + cabPathName + ": " + process.StandardError.ReadToEnd().Trim());
                    }
                }
                _Logger.Info("Extracted " + cabPathName + " to " + extractLocation);
            }
            catch (Exception e)
            {
                _Logger.Error("Extraction of " + cabPathName + " failed", e);
                onError?.Invoke(e);
            }
        }
    }
}
