/*
 * Provides the shared base for the service tests: a fake plug-in that serves configured groups and
 * records installs, and a base class for every test. The base class gives each test its own
 * temporary folder, resets the process-wide service monitor and scan cache, and removes the
 * environment-variable settings a test sets. Helpers build a plug-in manager around the fake
 * plug-in, add groups with real source files and hashes, and run scan, download and apply
 * operations through an operation container. Run and WaitUntilEnded wait for both the operation's
 * Completed event and the monitor's completion flag, so the next step starts against an idle
 * service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.ServiceShell.Client;
using Torritix.Obviria.Update.Operations;
using Torritix.Obviria.Update.Plugin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.Obviria.Update.Tests
{
    /// <summary>
    /// A plug-in of the tests: it offers the groups it is given and records what it installs.
    /// </summary>
    public class FakePlugin : IPlugin
    {
        /// <summary>
        /// Stamped on scanned packages as their plug-in id.
        /// </summary>
        public Guid UniqueID { get; set; } = Guid.NewGuid();

        public List<ComponentRequestGroupInfo> Groups { get; } = new List<ComponentRequestGroupInfo>();

        public List<string> Installed { get; } = new List<string>();

        public HashSet<string> RebootFiles { get; } = new HashSet<string>();

        public Exception InstallError { get; set; }

        /// <summary>
        /// Starts set so scans pass straight through; a test resets it to hold a scan inside
        /// GetComponentRequestInfo.
        /// </summary>
        public ManualResetEventSlim ScanGate { get; } = new ManualResetEventSlim(true);

        public ComponentRequestInfo GetComponentRequestInfo(PluginContext pluginContext)
        {
            // Blocks the scan thread with no timeout while the gate is reset.
            ScanGate.Wait();
            ComponentRequestInfo requestInfo = new ComponentRequestInfo();
            // Each scan returns all groups added so far.
            requestInfo.Groups.AddRange(Groups);
            return requestInfo;
        }

        public Task<UpdateResultInfo> UpdateAsync(ResponseInfo responseInfo, IProgress<UpdateProgressInfo> progress, CancellationToken cancellationToken)
        {
            // A set error fails the install before anything is recorded.
            if (InstallError != null)
            {
                return Task.FromException<UpdateResultInfo>(InstallError);
            }
            Installed.AddRange(responseInfo.Items.Select(item => Path.GetFileName(item.FilePathName)));
            // Asks for a system reboot when any installed file name is in RebootFiles.
            return Task.FromResult(new UpdateResultInfo { RebootSystem = responseInfo.Items.Any(item => RebootFiles.Contains(Path.GetFileName(item.FilePathName))) });
        }
    }

    /// <summary>
    /// Each test gets its own working folder and a ready service; the settings it sets are
    /// removed after it.
    /// </summary>
    public abstract class ServiceTest : IDisposable
    {
        /// <summary>
        /// Holds the names given to Set, so Dispose removes exactly those variables.
        /// </summary>
        private readonly List<string> _Settings = new List<string>();

        protected ServiceTest()
        {
            // A fresh folder for each test; its path is also passed to the service as the
            // "TempPath" setting.
            TempPath = Directory.CreateTempSubdirectory("obviria-test").FullName;
            Set("TempPath", TempPath);
            Monitor.ScheduledAction = false;
            Monitor.ProgressCompleted = false;
            Monitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.Ready;
            // Clearing the Pdk cache keeps scan data from an earlier test out of this one.
            ApplicabilityCachesManager.GetCacheInstance(CacheCatalogType.Pdk).SetData(null);
        }

        protected string TempPath { get; }

        protected static ServiceStateMonitor Monitor => StateMonitorFactory.GetInstance();

        protected static ApplicationInfo Client { get; } = new ApplicationInfo("ClientApp", "1.0");

        protected FakePlugin Plugin { get; } = new FakePlugin();

        protected void Set(string name, string value)
        {
            _Settings.Add(name);
            // Settings are read from environment variables named "OBVIRIA_" plus the setting name.
            Environment.SetEnvironmentVariable("OBVIRIA_" + name, value);
        }

        /// <summary>
        /// A global plug-in manager holding the test's plug-in.
        /// </summary>
        protected PluginManager Plugins()
        {
            PluginManager pluginManager = new PluginManager(Path.Combine(TempPath, "none"));
            // The plug-in context's folder is the downloads folder that AddGroup uses for each
            // file's target path.
            pluginManager.PluginHoodList.Add(new PluginHood(Plugin, new PluginContext(Path.Combine(TempPath, "downloads"))));
            return pluginManager;
        }

        /// <summary>
        /// Adds a group with one file whose content is its release id; the hash is right unless
        /// told otherwise.
        /// </summary>
        protected ComponentRequestGroupInfo AddGroup(string releaseId, string componentType = "Driver", bool rightHash = true, params string[] requires)
        {
            // For "CHIP1", the source is TempPath/source/CHIP1.bin containing "CHIP1", and the
            // target is TempPath/downloads/CHIP1.bin.
            string source = Path.Combine(TempPath, "source", releaseId + ".bin");
            Directory.CreateDirectory(Path.GetDirectoryName(source));
            File.WriteAllText(source, releaseId);
            ComponentRequestGroupInfo group = new ComponentRequestGroupInfo { UniqueID = releaseId, ReleaseId = releaseId, Name = releaseId, ComponentType = new ComponentType(componentType), Category = new TorritixUpdateSeverity.Category("Chipset") };
            group.RequiredGroups.AddRange(requires);
            // The single item's hash is the SHA256 of the source file, or of the test assembly
            // when rightHash is false, so that it does not match.
            group.RequestItemList.Add(new ComponentRequestItemInfo
            {
                Source = new Uri(source),
                FilePathName = Path.Combine(TempPath, "downloads", releaseId + ".bin"),
                Hash = new HashInfo { AlgorithmName = "SHA256", Data = SHA256.HashData(File.ReadAllBytes(rightHash ? source : typeof(ServiceTest).Assembly.Location)) }
            });
            Plugin.Groups.Add(group);
            return group;
        }

        protected static Dictionary<string, string> Parameters(params string[] pairs)
        {
            // Splits each "KEY=value" text at '=', taking the first part as the key and the second
            // as the value; a repeated key makes ToDictionary throw.
            return pairs.ToDictionary(pair => pair.Split('=')[0], pair => pair.Split('=')[1]);
        }

        protected ExtendedApplicableUpdatesData Scan(PluginManager plugins, Dictionary<string, string> parameters = null, Uri catalogUri = null)
        {
            return (ExtendedApplicableUpdatesData)Run(new GetPdkUpdates(new UpdatesScanRequest(Client, "GetPdkUpdates", catalogUri, parameters), plugins));
        }

        protected UpdatesDownloadResult Download(PluginManager plugins, List<TorritixUpdatePackageInfo> packages, Dictionary<string, string> parameters = null, string catalog = null)
        {
            // A catalog string becomes the request's catalog Uri; null leaves it unset.
            return (UpdatesDownloadResult)Run(new DownloadOperation(new UpdatesApplyRequest(Client, "DownloadUpdates", catalog == null ? null : new Uri(catalog), parameters, packages), plugins));
        }

        protected ExtendedUpdatesApplyResult Apply(PluginManager plugins, List<TorritixUpdatePackageInfo> packages, Dictionary<string, string> parameters = null, ApplicationInfo client = null)
        {
            // Without a client, the shared test client is used.
            return (ExtendedUpdatesApplyResult)Run(new ApplyUpdateOperation(new UpdatesApplyRequest(client ?? Client, "ApplyUpdates", null, parameters, packages), plugins));
        }

        protected List<TorritixUpdatePackageInfo> ScanAndDownload(PluginManager plugins)
        {
            List<TorritixUpdatePackageInfo> packages = Scan(plugins).UpdatePackages;
            Download(plugins, packages);
            return packages;
        }

        /// <summary>
        /// Runs the operation through the container and waits until it and the container have ended it.
        /// </summary>
        internal static OperationResult Run(Operation operation, OperationContainer container = null)
        {
            // Without a container, a new one is made, so the operation runs alone.
            container ??= new OperationContainer();
            ManualResetEventSlim completed = new ManualResetEventSlim();
            // Subscribed before Start so a fast completion is not missed.
            operation.Completed += (sender, e) => completed.Set();
            OperationResult result = container.GetResult(container.Start(operation));
            // Waits up to 10 seconds for the Completed event before checking the monitor.
            Assert.True(completed.Wait(10000));
            WaitUntilEnded();
            return result;
        }

        protected static void WaitUntilEnded()
        {
            // Waits up to 10 seconds for the monitor to report that progress has completed.
            Assert.True(SpinWait.SpinUntil(() => Monitor.ProgressCompleted, 10000));
            // Cleared so the next wait does not pass on this run's flag.
            Monitor.ProgressCompleted = false;
            Monitor.CreateSynchronizedView();
            Monitor.CloseSynchronizedView();
        }

        public void Dispose()
        {
            foreach (string name in _Settings)
            {
                Environment.SetEnvironmentVariable("OBVIRIA_" + name, null);
            }
            // Tests that block the service still leave the state Ready for the next test.
            Monitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.Ready;
        }
    }
}
