using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.Logger;
using Torritix.Obviria.Update.Plugin;

namespace Torritix.Obviria.Update.Operations
{
    /// <summary>
    /// What the scan, the download and the apply share: the request's values, the progress by
    /// package, the scan through the plug-ins and the apply sequence.
    /// </summary>
    internal abstract partial class UpdateOperation
    {
        /// <summary>
        /// Sent to telemetry where the service does not have the information.
        /// </summary>
        private const string TELEMETRY_INFORMATION_UNAVAILABLE = "Unavailable";

        private static readonly ILog _Logger = LogManager.GetLogger(typeof(UpdateOperation));

        internal readonly Uri _CatalogUri;
        internal readonly Dictionary<string, string> _ExtendedParameters;
        internal readonly List<TorritixUpdatePackageInfo> _UpdateComponents;
        private readonly PluginManager _GlobalPluginManager;
        private int _CurrentPackage;
        private int _TotalPackage;

        protected UpdateOperation(UpdatesScanRequest request, PluginManager globalPluginManager)
            : base(request)
        {
            _CatalogUri = request.CatalogUri;
            _ExtendedParameters = request.ExtendedParameters;
            _UpdateComponents = (request as UpdatesApplyRequest)?.UpdateComponents ?? new List<TorritixUpdatePackageInfo>();
            _GlobalPluginManager = globalPluginManager;
        }

        /// <summary>
        /// Reports the package being downloaded or installed.
        /// </summary>
        protected void UpdateStage(int currentPackage, int totalPackages, string packageName, float packageProgress, bool isDownload, string releaseId)
        {
            ProgressState.Update($"{(isDownload ? "Downloading" : "Installing")} {packageName} ({releaseId})", currentPackage, totalPackages, packageProgress);
        }

        /// <summary>
        /// Asks each plug-in, global then those of the catalog folder, what it would update, and
        /// keeps the requests in the Pdk cache for download and apply. A plug-in found in both is
        /// asked once.
        /// </summary>
        protected ExtendedApplicableUpdatesData ScanUpdates()
        {
            PluginManager localPluginManager = _CatalogUri != null ? new PluginManager(_CatalogUri.LocalPath) : null;
            IEnumerable<PluginHood> plugins = localPluginManager != null ? _GlobalPluginManager.PluginHoodList.Concat(localPluginManager.PluginHoodList) : _GlobalPluginManager.PluginHoodList;
            Dictionary<Guid, ComponentRequestInfo> requests = new Dictionary<Guid, ComponentRequestInfo>();
            ExtendedApplicableUpdatesData applicableUpdates = ExtendedApplicableUpdatesData.CreateEmptyExtendedApplicableUpdatesData();
            foreach (PluginHood pluginHood in plugins.Where(hood => !requests.ContainsKey(hood.Plugin.UniqueID)))
            {
                ComponentRequestInfo requestInfo = pluginHood.Plugin.GetComponentRequestInfo(pluginHood.PluginContext);
                requests[pluginHood.Plugin.UniqueID] = requestInfo;
                applicableUpdates.UpdatePackages.AddRange(requestInfo.Groups.Select(group => new TorritixUpdatePackageInfo
                {
                    Identifier = group.UniqueID,
                    ReleaseId = group.ReleaseId,
                    Name = group.Name,
                    Description = group.Description,
                    PluginId = pluginHood.Plugin.UniqueID,
                    ComponentType = group.ComponentType,
                    Category = group.Category,
                    IsRebootRequiredToContinue = group.IsRebootRequiredToContinue
                }));
            }

            foreach (TorritixUpdatePackageInfo package in applicableUpdates.UpdatePackages)
            {
                foreach (string requiredGroup in requests[package.PluginId.Value].GetGroup(package.Identifier).RequiredGroups)
                {
                    TorritixUpdatePackageInfo requiredPackage = applicableUpdates.UpdatePackages.Find(update => update.Identifier == requiredGroup);
                    if (requiredPackage != null)
                    {
                        requiredPackage.Dependencies.RequiredBy.Add(package.Identifier);
                        requiredPackage.IsDependency = true;
                        package.HasDependency = true;
                    }
                }
            }

            ApplicabilityCachesManager.GetCacheInstance(CacheCatalogType.Pdk).SetData(new ApplicabilityCacheData(localPluginManager, requests));
            _Logger.Info($"Scan found {applicableUpdates.UpdatePackages.Count} updates");
            return applicableUpdates;
        }

        /// <summary>
        /// Installs the packages: those of the dependency order first, then every other package
        /// that requires none, such as a BIOS update. An installed update that needs a reboot sets
        /// the reboot-pending state. The result carries a new scan.
        /// </summary>
        protected ExtendedUpdatesApplyResult ApplyUpdates(CancellationToken cancellationToken)
        {
            Dictionary<TorritixUpdatePackageInfo, int> dependencyOrder = GetDependencyUpdatesToInstall(_UpdateComponents);
            List<TorritixUpdatePackageInfo> packages = dependencyOrder
                .OrderBy(update => update.Value)
                .Select(update => update.Key)
                .Concat(_UpdateComponents.Where(update => !update.HasDependency && !dependencyOrder.ContainsKey(update)))
                .ToList();
            _CurrentPackage = 0;
            _TotalPackage = packages.Count;

            List<ExtensibleUpdateComponentApplyResult> results = InstallPluginUpdates(packages, _GlobalPluginManager, cancellationToken);
            List<TorritixUpdatePackageInfo> installedUpdates = results
                .Where(result => result.Code == ExtensibleApplyResultCode.Successful || result.Code == ExtensibleApplyResultCode.SuccessfulRequiresReboot)
                .Select(result => result.UpdatePackage)
                .ToList();
            if (installedUpdates.Count > 0)
            {
                SendTelemetryEventsForInstalledSelfUpdates(installedUpdates, _CatalogUri != null, false);
            }

            bool isRebootRequired = results.Any(result => result.Code == ExtensibleApplyResultCode.SuccessfulRequiresReboot);
            if (isRebootRequired)
            {
                _Monitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.RebootPending;
            }
            return new ExtendedUpdatesApplyResult(results, ScanUpdates(), isRebootRequired);
        }
    }
}
