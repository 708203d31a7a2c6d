/*
 * Orders dependency packages for installation, installs updates delivered through plugins, reports
 * installed self-updates to telemetry and checks plugin files against their expected hash.
 * GetDependencyUpdatesToInstall picks root packages and passes each to the recursive
 * GetDependencyUpdatesForCurrentRun, which gives rising install orders to the packages that
 * require it; the per-root results are then merged. InstallPluginUpdates walks each plugin hood
 * and builds a response for each of its packages from the plugin applicability cache. It then
 * checks user activity and cancellation, calls the plugin and collects one result per package
 * handled. SendTelemetryEventsForInstalledSelfUpdates sends a completion event and a WMI entry per
 * update, then clears the stored self-update data, while VerifyPluginDownload deletes any file
 * whose hash does not match.
 */
using Torritix.Obviria.Configuration;
using Torritix.Obviria.FrameworkCore.Utility;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.ServiceShell.Logger;
using Torritix.Obviria.ServiceShell.Proxy;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.Update.Operations.Utilities;
using Torritix.Obviria.Update.Plugin;
using Torritix.Obviria.UpdateTelemetry;
using Torritix.Obviria.UpdateTelemetry.Platinum;
using Torritix.Obviria.UserActivityMonitor;
using Torritix.Obviria.UserSettings.Configuration;
using Torritix.Obviria.Verification;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.Obviria.Update.Operations
{
    internal abstract partial class UpdateOperation :
    Operation
    {
        #region Self Update

        /// <summary>
        /// Builds a map from package to install order for the dependency chains in the list. Roots
        /// are packages that are not BIOS, are a dependency of others and depend on nothing
        /// themselves. Each root gets order 0 and the packages that require it get orders from 1
        /// upward. Example: root R required by A, and A required by C, gives R=0, A=1, C=2.
        /// Packages that are in no chain reached from a root do not appear in the result.
        /// </summary>
        private Dictionary<TorritixUpdatePackageInfo, int> GetDependencyUpdatesToInstall(
           List<TorritixUpdatePackageInfo> updatePackages)
        {
            if (updatePackages == null)
            {
                // A null list is rejected here, while an empty list returns an empty map just
                // below.
                throw new ArgumentNullException(
                    "updatePackages",
                    "Invalid update package list");
            }

            Dictionary<TorritixUpdatePackageInfo, int> updates =
                new Dictionary<TorritixUpdatePackageInfo, int>();

            if (updatePackages.Count == 0)
            {
                return updates;
            }

            // takes all the updates that are required by the other updates
            var requiredUpdates = updatePackages
                                    .Where(update => update.HasDependency || update.IsDependency)
                                    .Where(update => (update.ComponentType != ComponentType.Bios))
                                    .Where(update => update.IsDependency)
                                    .Where(update => !update.HasDependency)
                                    .ToList();
            if (requiredUpdates.Count > 0)
            {
                foreach (TorritixUpdatePackageInfo updatePkg in requiredUpdates)
                {
                    // The counter restarts at 1 for each root and is passed by ref, so every
                    // package found in this root's walk draws its order from this one counter.
                    int counter = 1;
                    // Each root's walk fills its own map, so orders from different roots can be
                    // merged by maximum afterwards.
                    Dictionary<TorritixUpdatePackageInfo, int> updatesForCurrentRun =
                        new Dictionary<TorritixUpdatePackageInfo, int>();

                    // Dictionary.Add throws ArgumentException if this package is already a key,
                    // for instance if an earlier root's walk had already reached it.
                    updates.Add(updatePkg, 0); // add the root node
                    _Logger.Debug("The update " + updatePkg.ReleaseId +
                            " is added for installation, and its install order is 0");
                    // A root that needs a reboot before anything else can continue is still
                    // installed at order 0. The packages that require it are not walked, so they
                    // are left out of the result.
                    if (!updatePkg.IsRebootRequiredToContinue)
                    {
                        this.GetDependencyUpdatesForCurrentRun(updatePkg, updatePackages, ref updatesForCurrentRun, ref counter);
                        if (updatesForCurrentRun != null && updatesForCurrentRun.Count > 0)
                        {
                            // A package already reached from an earlier root, such as one that
                            // requires two roots, keeps the later of its two install orders.
                            updates = updates
                                                .Concat(updatesForCurrentRun)
                                                .GroupBy(updateEntry => updateEntry.Key)
                                                .ToDictionary(
                                                    updateEntry => updateEntry.Key,
                                                    updateInstallOrder => updateInstallOrder.Max(updateEntry => updateEntry.Value));
                        }
                    }
                }
            }
            return updates;
        }

        /// <summary>
        /// Recurssively walks the tree of dependency to identify the list of updates
        /// with their install order
        /// </summary>
        /// <param name="node"></param>
        /// <param name="updatePackages"></param>
        /// <param name="updates"></param>
        private void GetDependencyUpdatesForCurrentRun(
            TorritixUpdatePackageInfo node,
            List<TorritixUpdatePackageInfo> updatePackages,
            ref Dictionary<TorritixUpdatePackageInfo, int> updates,
            ref int counter)
        {
            // RequiredBy holds the Identifiers of the packages that require node. With no such
            // list, or an empty one, this branch of the walk ends here.
            if (node?.Dependencies?.RequiredBy?.Count > 0)
            {
                List<TorritixUpdatePackageInfo> parentDependantPackages =
                        updatePackages
                        .Where(updatePkg => node.Dependencies.RequiredBy.Any(
                            parentDepComponent => parentDepComponent == updatePkg.Identifier))
                            .ToList();
                if (parentDependantPackages.Count > 0)
                {
                    foreach (TorritixUpdatePackageInfo parentDepPackage in parentDependantPackages)
                    {
                        // A dependant that needs a reboot to continue is skipped, and so is
                        // everything that requires it, since the walk does not descend through it.
                        if (!parentDepPackage.IsRebootRequiredToContinue)
                        {
                            // The dependant is looked up again by ReleaseId, and the first package
                            // in the list with that ReleaseId is the one recorded and walked next.
                            TorritixUpdatePackageInfo updatePkg = updatePackages
                                    .FirstOrDefault(update =>
                                    update.ReleaseId == parentDepPackage.ReleaseId);
                            if (updatePkg != null)
                            {
                                // A package met twice in one walk keeps the order from its first
                                // visit, but the descent below still runs for it again.
                                if (!updates.ContainsKey(updatePkg))
                                {
                                    updates.Add(updatePkg, counter);
                                    _Logger.Debug(string.Format(
                                        "The update {0} is added for installation, and its install order is {1}",
                                        updatePkg.ReleaseId, counter));
                                }
                                // counter is raised only when the dependant itself has dependants.
                                // Because it is shared by ref, later siblings and deeper levels
                                // all see the raised value. Example: R required by A and B, and A
                                // required by C, gives A=1, then counter becomes 2 and C=2; back
                                // at R, B also gets 2.
                                if (parentDepPackage.Dependencies?.RequiredBy?.Count > 0)
                                {
                                    counter++;
                                    this.GetDependencyUpdatesForCurrentRun(updatePkg, updatePackages,
                                        ref updates, ref counter);
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Installs the packages owned by each known plugin and returns one result per package
        /// handled, in processing order. Plugins come from the global manager plus, when the cached
        /// applicability data has one, its local manager. With no cached plugin data, nothing is
        /// installed and the returned list is empty.
        /// </summary>
        private List<ExtensibleUpdateComponentApplyResult> InstallPluginUpdates(
                                                   List<TorritixUpdatePackageInfo> packages,
                                                   PluginManager globalPluginManager,
                                                   CancellationToken cancellationToken)
        {
            List<ExtensibleUpdateComponentApplyResult> packageResults = new List<ExtensibleUpdateComponentApplyResult>();
            // Holds the IDs of plugins that finished at least one real install. A later hood with
            // the same UniqueID is then skipped, so a plugin listed by both managers does not have
            // its packages handled twice.
            List<Guid> installedPluginId = new List<Guid>();
            var localPluginCacheData = ApplicabilityCachesManager.GetCacheInstance(
                CacheCatalogType.Pdk).GetData();
            if (localPluginCacheData != null)
            {
                IEnumerable<PluginHood> plugins = (localPluginCacheData.LocalPluginManager != null) ?
                        globalPluginManager.PluginHoodList.Concat(localPluginCacheData.LocalPluginManager.PluginHoodList) : globalPluginManager.PluginHoodList;
                foreach (var pluginHood in plugins)
                {
                    // item holds this plugin's package being processed last, so the catch at the
                    // end reports a Failure against it. If the plugin fails before any of its
                    // packages is taken, the result is credited to this empty instance.
                    TorritixUpdatePackageInfo item = new TorritixUpdatePackageInfo();
                    // Any exception escaping the package loop ends the processing of this plugin.
                    // One Failure is recorded for item, and the plugin's remaining packages get no
                    // result at all.
                    try
                    {
                        if (installedPluginId.Contains(pluginHood.Plugin.UniqueID))
                        {
                            _Logger.Debug(string.Format(
                                "Plugin with UniqueID {0} is already installed",
                                pluginHood.Plugin.UniqueID));
                            continue;
                        }

                        // Once set by the auto-update deferral below, every later package of this
                        // plugin is reported with the same code without being checked or
                        // installed.
                        bool nextUpdateToInstall = false;
                        UserActivity userActivity = new UserActivity();
                        // Starts as a code cast from -1 and is passed by ref to
                        // IsUserActivityInProgress. The value left there is the code that deferred
                        // packages report.
                        ExtensibleApplyResultCode extensibleApplyResultCode =
                            (ExtensibleApplyResultCode)(-1);

                        // Only packages whose PluginId equals this plugin's UniqueID are handled
                        // here; a package with no PluginId never matches.
                        foreach (TorritixUpdatePackageInfo pluginPackage in
                            packages.Where(pkg =>
                            pkg.PluginId.Equals(pluginHood.Plugin.UniqueID)))
                        {
                            item = pluginPackage;
                            List<ResponseItemInfo> responseItemList = new List<ResponseItemInfo>();
                            // The group is read from the cached request data, keyed by plugin ID
                            // and found by the package Identifier. A missing key throws and
                            // reaches the outer catch, which records a Failure.
                            ComponentRequestGroupInfo componentGroupInfo =
                                                        localPluginCacheData.ComponentRequestInfoDictionary[
                                                            pluginPackage.PluginId.Value].GetGroup(
                                                                pluginPackage.Identifier);

                            foreach (ComponentRequestItemInfo itemInfo in componentGroupInfo.RequestItemList)
                            {
                                // Each request item starts as Failure and becomes Success only
                                // when the plugin context accepts it and its file exists on disk.
                                // The plugin receives items in both states in the response list.
                                ResponseState state = ResponseState.Failure;
                                // File must exist and it should be valid
                                if (itemInfo.IsValid(pluginHood.PluginContext) && File.Exists(itemInfo.FilePathName))
                                {
                                    // File validation should be successful before invoking update.
                                    state = ResponseState.Success;
                                }
                                ResponseItemInfo responseItem = itemInfo.ToResponseItemInfoWithValidation(pluginHood.PluginContext, state);
                                responseItemList.Add(responseItem);
                                // Notifying the plugin context of progress is best effort: an
                                // exception is logged, and the item stays in the response list.
                                try
                                {
                                    pluginHood.PluginContext.OnStateChanged(new StateChangedEventArgs(HostStage.InProgress, responseItem));
                                }
                                catch (Exception ex)
                                {
                                    _Logger.Info("Exception occurred while updating plugin state change event.");
                                    _Logger.Error(ex.Message, ex);
                                }
                            }

                            // _CurrentPackage is passed before it is incremented. This progress
                            // update runs even for packages that are then deferred or cancelled.
                            UpdateStage(_CurrentPackage++, _TotalPackage, componentGroupInfo.Name, 0, false, componentGroupInfo.ReleaseId);
                            var extendedParameters = ((UpdatesApplyRequest)OperationRequest).ExtendedParameters;
                            // Each of these flags becomes false when GetValidExtendedParameter
                            // yields null for its name.
                            bool isAutoUpdate =
                                                    ((bool?)ExtendedParameters.GetValidExtendedParameter(
                                                        "IS_SCHEDULED_ACTION",
                                                        extendedParameters))
                                                        .GetValueOrDefault();

                            bool forceUpdate =
                                ((bool?)ExtendedParameters.GetValidExtendedParameter(
                                                        "FORCEUPDATE",
                                       extendedParameters))
                                                       .GetValueOrDefault();

                            bool honorUserActivity = ((bool?)ExtendedParameters.GetValidExtendedParameter(
                                        "HONOR_USER_ACTIVITY",
                                        extendedParameters))
                                       .GetValueOrDefault();

                            if (nextUpdateToInstall)
                            {
                                packageResults.Add(new ExtensibleUpdateComponentApplyResult(extensibleApplyResultCode, pluginPackage));
                                continue;
                            }

                            // When the CLI client process is running, only this check applies, and
                            // forceUpdate is passed on to it. A busy user defers just this
                            // package. The auto-update and honor-activity checks below are not
                            // evaluated in this case.
                            if (Torritix.Obviria.UserSettings.Configuration.Constants.Client.IsDCUCLIClientProcessRunning())
                            {
                                if (userActivity.IsUserActivityInProgress(ref extensibleApplyResultCode, forceUpdate))
                                {
                                    _Logger.Info(
                                        string.Format("{0}, operation will continue after the user activity is over",
                                       extensibleApplyResultCode));
                                    packageResults.Add(new ExtensibleUpdateComponentApplyResult(extensibleApplyResultCode, pluginPackage));
                                    continue;
                                }
                            }
                            else if (isAutoUpdate && userActivity.IsUserActivityInProgress(ref extensibleApplyResultCode))
                            {
                                // Unlike the other two cases, this sets the flag, so the rest of
                                // this plugin's packages are deferred with the same code.
                                nextUpdateToInstall = true;
                                _Logger.Info(
                                        string.Format("{0}, AutoUpdate will continue after the user activity is over.",
                                       extensibleApplyResultCode));
                                packageResults.Add(new ExtensibleUpdateComponentApplyResult(extensibleApplyResultCode, pluginPackage));
                                continue;
                            }
                            else if (honorUserActivity && userActivity.IsUserActivityInProgress(ref extensibleApplyResultCode))
                            {
                                // With HONOR_USER_ACTIVITY set, only this package is paused, and
                                // the next package is checked again.
                                _Logger.Info(
                                        string.Format(
                                            "{0}, Application = [{1}] Installation is paused for the package {2}",
                                            extensibleApplyResultCode,
                                            ApplicationName,
                                            pluginPackage.ReleaseId));
                                packageResults.Add(new ExtensibleUpdateComponentApplyResult(extensibleApplyResultCode, pluginPackage));
                                continue;
                            }

                            // Cancellation is checked for each package. Once requested, every
                            // remaining package of this and later plugins is reported Cancelled,
                            // unless an earlier deferral handled it first.
                            if (cancellationToken.IsCancellationRequested)
                            {
                                string message =
                                    $"Operation canceled by user. Plugin update '{componentGroupInfo.Name}' will not be installed";
                                _Logger.ActivityNormal(ApplicationName, message);
                                _Logger.Info(message);
                                packageResults.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.Cancelled, pluginPackage));
                            }
                            else
                            {
                                _Logger.Info($"Installing {componentGroupInfo.RequestItemList.Count} files for Plugin update '{componentGroupInfo.Name}'");
                                _Logger.ActivityNormal(ApplicationName, $"Installing {componentGroupInfo.RequestItemList.Count} files for Plugin update '{componentGroupInfo.Name}'");

                                // Install the update if we are not in demo mode
                                if (ServiceCfg.DemoMode.IsEnabled || MiscSettings.Test.TestMode)
                                {
                                    // Demo or test mode reports Successful without calling the
                                    // plugin and without adding its ID to installedPluginId.
                                    _Logger.Debug(string.Format("Demo Mode: Skipping installation of the {0} files for Plugin update '{1}' because we are in demo mode",
                                        componentGroupInfo.RequestItemList.Count, componentGroupInfo.Name));
                                    packageResults.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.Successful, pluginPackage));
                                }
                                else
                                {
                                    try
                                    {
                                        MarshalProgress<UpdateProgressInfo> planProgress = new MarshalProgress<UpdateProgressInfo>();
                                        // UpdateAsync is waited on synchronously through Result,
                                        // so its failures arrive wrapped in an AggregateException.
                                        var result = pluginHood.Plugin.UpdateAsync(
                                                new ResponseInfo(responseItemList.AsReadOnly()),
                                                planProgress,
                                                cancellationToken).Result;

                                        // Both outcomes mark the plugin as installed; RebootSystem
                                        // only changes the result code to
                                        // SuccessfulRequiresReboot.
                                        if (result.RebootSystem)
                                        {
                                            string message =
                                                string.Format("Installed (requires reboot) {0} files for Plugin - '{1}' Pluginid - '{2}' Group - '{3}' Groupid - '{4}'",
                                                componentGroupInfo.RequestItemList.Count, pluginPackage.Description, pluginPackage.PluginId, componentGroupInfo.Description, componentGroupInfo.UniqueID);
                                            _Logger.Info(message);
                                            _Logger.ActivityNormal(ApplicationName, message);
                                            packageResults.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.SuccessfulRequiresReboot, pluginPackage));
                                            installedPluginId.Add(pluginPackage.PluginId.Value);
                                        }
                                        else
                                        {
                                            string message =
                                                string.Format("Installed {0} files for Plugin - '{1}' Pluginid - '{2}' Group - '{3}' Groupid - '{4}'",
                                                componentGroupInfo.RequestItemList.Count, pluginPackage.Description, pluginPackage.PluginId, componentGroupInfo.Description, componentGroupInfo.UniqueID);
                                            _Logger.Info(message);
                                            _Logger.ActivityNormal(ApplicationName, message);
                                            packageResults.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.Successful, pluginPackage));
                                            installedPluginId.Add(pluginPackage.PluginId.Value);
                                        }
                                    }
                                    catch (AggregateException ae)
                                    {
                                        // A TaskCanceledException inside the wrapper means the
                                        // plugin's task was cancelled. This package is reported
                                        // Cancelled, and the loop moves on to the next package.
                                        if (ae.InnerException is TaskCanceledException)
                                        {
                                            string message =
                                                $"Operation canceled by user. Plugin update '{componentGroupInfo.Name}' will not be installed";
                                            _Logger.ActivityNormal(ApplicationName, message);
                                            _Logger.Info(message);
                                            packageResults.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.Cancelled, pluginPackage));
                                            continue;
                                        }
                                        // Any other failure is rethrown with its stack intact. The
                                        // plugin-level catch then records Failure for this package
                                        // and stops the plugin's remaining packages.
                                        throw;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _Logger.Info(string.Format("### Exception of type {0} was thrown ###\r\n{1}", e.GetType().FullName, e));
                        packageResults.Add(new ExtensibleUpdateComponentApplyResult(ExtensibleApplyResultCode.Failure, item));
                    }
                }
            }
            return packageResults;
        }

        /// <summary>
        /// Sends an update-completed telemetry event and writes a WMI success entry for each update
        /// in the list, then clears the stored self-update data. The catalog flags are sent as the
        /// strings "Yes" or "No".
        /// </summary>
        public void SendTelemetryEventsForInstalledSelfUpdates(
            List<TorritixUpdatePackageInfo> updatesList, 
            bool isCustomCatalogUsed, 
            bool isNMinusOneIndexCatalogUsed)
        {
            // Consent comes from ApplicationInfo when it is set and gives a value; otherwise the
            // general user-consent setting is used. The chosen flag is handed to the eventing
            // object below.
            bool isTelemetryEnabled = ApplicationInfo?.TelemetryConsent ?? Settings.General.UserConsent;
            string customCatalogUsed = isCustomCatalogUsed ? "Yes" : "No";
            string nMinusOneIndexCatalogUsed = isNMinusOneIndexCatalogUsed ? "Yes" : "No";

            _Logger.Info($"Torritix Improvement Program Participation: {isTelemetryEnabled}");
            _Logger.Info("customCatalogUsed: " + customCatalogUsed);
            _Logger.Info("nMinusOneIndexCatalogUsed : " + nMinusOneIndexCatalogUsed);

            ConfigValue<string> platinumStorage = Settings.General.TelemetryHoldingDirectory;

            // The proxy is picked automatically for the telemetry endpoint URI.
            var proxyOption = ProxySelector.GetAutoSelectedWebProxy(
                new Uri("https://tm-sdk.platinumai.net"));

            string systemID = InventoryDomain.GetSystemId();

            // The eventing object is disposed when the loop ends or throws.
            using (PlatinumEventing platEventing = new PlatinumEventing(
                ApplicationName,
                ApplicationVersion,
                platinumStorage,
                proxyOption,
                isTelemetryEnabled))
            {
                // Stored self-update data is read once and used to fill in the attempt details of
                // each event.
                SelfUpdateInfoList selfUpdateInfoList = SelfUpdateDataOperations.Get();

                // Each update gets exactly one WMI success entry, written after the optional
                // event. Enum.Parse needs ComponentType.Name to match an EventComponentType member
                // name exactly. If it does not match, Enum.Parse throws, which ends the loop and
                // skips the Clear call.
                foreach (TorritixUpdatePackageInfo update in updatesList)
                {
                    var installMode = update.DriverInstallMode;

                    // When stored data exists but has no entry for this ReleaseId, no telemetry
                    // event is sent for the update, though the WMI entry is still written.
                    if (selfUpdateInfoList != null)
                    {
                        // Find package info with the release id
                        var updatePackage = selfUpdateInfoList.SelfUpdatePackages.Find(
                            package => package.ReleaseId.Equals(update.ReleaseId));

                        if (updatePackage != null)
                        {
                            // Execution arguments, cycles taken and attempt number come from the
                            // stored entry; the other unknown fields use
                            // TELEMETRY_INFORMATION_UNAVAILABLE.
                            platEventing.SendUpdateCompletedEvent(
                            TELEMETRY_INFORMATION_UNAVAILABLE,
                            update.ComponentType.Name,
                            update.Category.Name,
                            update.ReleaseId,
                            TELEMETRY_INFORMATION_UNAVAILABLE,
                            "0",
                            customCatalogUsed,
                            systemID,
                            nMinusOneIndexCatalogUsed,
                            updatePackage.ExecutionArguments,
                            updatePackage.CyclesTakenInCurrentInstallAttempt, 
                            updatePackage.CurrentInstallAttemptNumber,
                            TELEMETRY_INFORMATION_UNAVAILABLE,
                            installMode);
                        }
                    }
                    else
                    {
                        // Send the update complete event
                        platEventing.SendUpdateCompletedEvent(
                        TELEMETRY_INFORMATION_UNAVAILABLE,
                        update.ComponentType.Name,
                        update.Category.Name,
                        update.ReleaseId,
                        TELEMETRY_INFORMATION_UNAVAILABLE,
                        "0",
                        customCatalogUsed,
                        systemID,
                        nMinusOneIndexCatalogUsed,
                        TELEMETRY_INFORMATION_UNAVAILABLE,
                        TELEMETRY_INFORMATION_UNAVAILABLE,
                        TELEMETRY_INFORMATION_UNAVAILABLE,
                        TELEMETRY_INFORMATION_UNAVAILABLE,
                        installMode);
                    }

                    // Add the update complete event to the update events wmi class
                    PlatformUpdateEventsProvider.Update_UpdateEventsWmiClass(
                        update.ReleaseId,
                        (int)Enum.Parse(typeof(EventComponentType), 
                        update.ComponentType.Name), Convert.ToInt32(EventType.Success),
                        0);                    
                }
            }

            // Clearing runs only after every update was processed without an exception leaving the
            // loop.
            SelfUpdateDataOperations.Clear();
        }

        /// <summary>
        /// Verify plugin Checksum
        /// </summary>
        /// <param name="itemInfo">Information about the plugin file</param>
        /// <returns></returns>
        protected bool VerifyPluginDownload(ComponentRequestItemInfo itemInfo)
        {
            // Starts valid and becomes false on a missing hash, a hash mismatch or any exception.
            // In each of these cases the file is also passed to TryDeleteFile.
            bool isChecksumValid = true;
            _Logger.Info("Verifying check sum: " + itemInfo.FilePathName);
            try
            {
                var sbChecksum = new StringBuilder();
                var checksum = itemInfo.Hash?.Data;
                if (checksum != null)
                {
                    // Builds the expected hash as uppercase hex, two digits per byte; for example,
                    // bytes 0x0A and 0xFF give "0AFF".
                    foreach (byte hashByte in checksum)
                    {
                        sbChecksum.Append(hashByte.ToString("X2"));
                    }
                }

                // When Hash or its Data is null, the short-circuit skips VerifyHash, so
                // AlgorithmName is never read through a null Hash.
                if (checksum == null
                    || !VerificationProvider.VerifyHash(
                                                    itemInfo.FilePathName,
                                                    sbChecksum.ToString(),
                                                    Updates.MapHash(itemInfo.Hash.AlgorithmName)))
                {
                    // Hash?. turns the whole algorithm-name expression into null when Hash is
                    // null, so the message shows an empty value instead of throwing.
                    _Logger.Warn(string.Format(
                        "Plugin file '{0}' has invalid check sum [{1}] [{2}]",
                        itemInfo.FilePathName, itemInfo.Hash?.AlgorithmName.ToString(), sbChecksum));

                    _Logger.ActivityNormal(ApplicationName, "Plugin file '" + itemInfo.FilePathName + "' has invalid check sum.");
                    isChecksumValid = false;
                    // The failing file is deleted through TryDeleteFile, and that call's outcome
                    // is not checked.
                    Updates.TryDeleteFile(itemInfo.FilePathName);
                }
                else
                {
                    _Logger.Info("Verified the check sum: " + itemInfo.FilePathName);
                }
            }
            catch (Exception verifyException)
            {
                // Any exception, including one from MapHash or VerifyHash, counts as a failed
                // check. The stack trace is logged, not the exception message.
                _Logger.Error("Error verifying plugin file '" + itemInfo.FilePathName + "', [" + verifyException.StackTrace + "]");
                Updates.TryDeleteFile(itemInfo.FilePathName);
                isChecksumValid = false;
            }

            return isChecksumValid;
        }
    }
}
