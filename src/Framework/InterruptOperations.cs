using System.Collections.Generic;
using System.Linq;
using Torritix.Obviria.FrameworkCore.Utility;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Client;
using Torritix.Obviria.Update;

namespace Torritix.Obviria.InterruptOperations
{
    public enum InterruptedOperationsTypes
    {
        GetPdkUpdates
    }

    public enum InterruptionTypes
    {
        UserActivity
    }

    /// <summary>
    /// The request that was suspended.
    /// </summary>
    public enum SuspendedRequestType
    {
        API,
        Download,
        Apply
    }

    /// <summary>
    /// One interrupted operation, kept so that it can be resumed.
    /// </summary>
    public class InterruptedOperationsInfo
    {
        public InterruptedOperationsTypes OperationType { get; set; }

        public InterruptionTypes InterruptionType { get; set; }

        public List<TorritixUpdatePackageInfo> Updates { get; set; }

        public string CatalogSource { get; set; }

        public ApplicationInfo ApplicationInfo { get; set; }

        public SuspendedRequestType RequestType { get; set; }
    }

    /// <summary>
    /// The record of the operations that were interrupted while the service runs.
    /// </summary>
    public class InterruptedOperations
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(InterruptedOperations));
        private static readonly List<InterruptedOperationsInfo> _Records = new List<InterruptedOperationsInfo>();

        public void AddInterruptedOperation(InterruptedOperationsTypes operationType, InterruptionTypes interruptionType, List<TorritixUpdatePackageInfo> updates, string catalogSource, ApplicationInfo applicationInfo, SuspendedRequestType requestType)
        {
            lock (_Records)
            {
                _Records.Add(new InterruptedOperationsInfo
                {
                    OperationType = operationType,
                    InterruptionType = interruptionType,
                    Updates = updates,
                    CatalogSource = catalogSource,
                    ApplicationInfo = applicationInfo,
                    RequestType = requestType
                });
            }
            _Logger.Info($"Recorded interrupted operation {operationType} ({requestType}) for {applicationInfo?.Name}: {interruptionType}, catalog '{catalogSource}', {updates.Count} updates");
        }

        /// <summary>
        /// Returns the latest record of that operation and request type, or null.
        /// </summary>
        public InterruptedOperationsInfo GetSpecificInterruptedOperation(InterruptedOperationsTypes operationType, SuspendedRequestType requestType)
        {
            lock (_Records)
            {
                return _Records.LastOrDefault(record => record.OperationType == operationType && record.RequestType == requestType);
            }
        }
    }

    public static class Helper
    {
        /// <summary>
        /// Gives each package that has no install mode the one given, and returns the list.
        /// </summary>
        public static List<TorritixUpdatePackageInfo> SetDriverInstallModeIfNotAlreadySet(List<TorritixUpdatePackageInfo> updates, DriverInstallMode driverInstallMode)
        {
            foreach (TorritixUpdatePackageInfo update in updates.Where(update => update.DriverInstallMode == null))
            {
                update.DriverInstallMode = driverInstallMode;
            }
            return updates;
        }
    }
}
