/*
 * Checks how operations react to user activity, which is read from the "UserActivity" setting. The
 * tests cover whether a scan, download or apply is suspended, which requests are recorded for auto
 * resume, and which telemetry events are written. The constructor adds CHIP1 and FIRM3 and sets
 * user consent. Each test then sets the activity and request parameters such as
 * HONOR_USER_ACTIVITY, AUTO_RESUME, IS_SCHEDULED_ACTION and FORCEUPDATE before running the
 * operation through the ServiceTest helpers. Results are read from return codes,
 * interrupted-operation records and the events file under the temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Torritix.Obviria.FrameworkCore.Utility;
using Torritix.Obviria.InterruptOperations;
using Torritix.Obviria.ServiceShell.Client;
using Torritix.Obviria.Update.Plugin;
using Xunit;

namespace Torritix.Obviria.Update.Tests
{
    public class UserActivityTests : ServiceTest
    {
        private readonly PluginManager _Plugins;

        public UserActivityTests()
        {
            AddGroup("CHIP1");
            AddGroup("FIRM3", "Firmware");
            _Plugins = Plugins();
            Set("UserConsent", "true");
        }

        /// <summary>
        /// Telemetry events are written here as tab-separated lines.
        /// </summary>
        private string EventsPathName => Path.Combine(TempPath, "Telemetry", "events.txt");

        private ExtendedUpdatesApplyResult ApplyWithActivity(ApplicationInfo client, params string[] parameters)
        {
            // The scan and download run before the activity is set, so only the apply meets it.
            var packages = ScanAndDownload(_Plugins);
            Set("UserActivity", "PresentationMode");
            return Apply(_Plugins, packages, Parameters(parameters), client);
        }

        [Fact]
        public void ASuspendedScanIsRecordedForAutoResumeAndReported()
        {
            Set("UserActivity", "PresentationMode");

            // HONOR_USER_ACTIVITY makes the scan respect the activity, and AUTO_RESUME asks for
            // the suspended scan to be recorded.
            ExtendedApplicableUpdatesData scan = Scan(_Plugins, Parameters("HONOR_USER_ACTIVITY=true", "AUTO_RESUME=true"));

            Assert.Equal(ExtendedApplicableUpdatesData.ScanReturnCodes.UserActivity, scan.GetReturnCode());
            Assert.Empty(scan.UpdatePackages);
            InterruptedOperationsInfo record = new InterruptedOperations().GetSpecificInterruptedOperation(InterruptedOperationsTypes.GetPdkUpdates, SuspendedRequestType.API);
            // The scan had no catalog Uri, so the record's catalog source is empty.
            Assert.Equal(string.Empty, record.CatalogSource);
            // Exactly one event is written for the interrupted API scan, and it names the
            // activity.
            Assert.Equal("OperationInterrupted\tFalse\tAPIInvocation\tGetPdkUpdates\tPresentationMode", File.ReadAllLines(EventsPathName).Single());
        }

        [Fact]
        public void TheClientsOwnConsentOverridesTheUserSetting()
        {
            Set("UserActivity", "PresentationMode");

            // The third ApplicationInfo argument gives the client's own consent as false; with it,
            // no events file is written at all.
            Run(new Operations.GetPdkUpdates(new UpdatesScanRequest(new ApplicationInfo("ClientApp", "1.0", false), "GetPdkUpdates", null, Parameters("HONOR_USER_ACTIVITY=true")), _Plugins));

            Assert.False(File.Exists(EventsPathName));
        }

        [Fact]
        public void TheProductsOwnClientIsNotSuspended()
        {
            Set("UserActivity", "PresentationMode");

            OperationResult scan = Run(new Operations.GetPdkUpdates(new UpdatesScanRequest(new ApplicationInfo("Obviria", "1.0"), "GetPdkUpdates", null, Parameters("HONOR_USER_ACTIVITY=true")), _Plugins));

            // A client named "Obviria" gets both packages even though activity is honored.
            Assert.Equal(2, ((ExtendedApplicableUpdatesData)scan).UpdatePackages.Count);
        }

        [Fact]
        public void SuspendedDownloadsAreRecordedOncePerCatalog()
        {
            var packages = Scan(_Plugins).UpdatePackages;
            // The activity is set after the scan, so only the downloads see it.
            Set("UserActivity", "FullScreenApplication");
            var parameters = Parameters("HONOR_USER_ACTIVITY=true", "AUTO_RESUME=true");
            // A new Guid gives a catalog that no other run has recorded.
            string catalog = "file:///catalogs/" + Guid.NewGuid();

            UpdatesDownloadResult download = Download(_Plugins, packages, parameters, catalog);
            InterruptedOperationsInfo record = new InterruptedOperations().GetSpecificInterruptedOperation(InterruptedOperationsTypes.GetPdkUpdates, SuspendedRequestType.Download);
            Download(_Plugins, packages, parameters, catalog);
            InterruptedOperationsInfo sameCatalog = new InterruptedOperations().GetSpecificInterruptedOperation(InterruptedOperationsTypes.GetPdkUpdates, SuspendedRequestType.Download);
            Download(_Plugins, packages, parameters, catalog + "/other");
            InterruptedOperationsInfo otherCatalog = new InterruptedOperations().GetSpecificInterruptedOperation(InterruptedOperationsTypes.GetPdkUpdates, SuspendedRequestType.Download);

            Assert.All(download.UpdateComponentDownloadResultList, result => Assert.Equal(DownloadResultCode.UserActivity, result.Code));
            // The record keeps the catalog as its Uri string, and its updates are set to
            // reinstall.
            Assert.Equal(new Uri(catalog).ToString(), record.CatalogSource);
            Assert.All(record.Updates, update => Assert.Equal(DriverInstallMode.Reinstall, update.DriverInstallMode));
            // A second suspended download of the same catalog returns the same record object,
            // while another catalog gets a new one.
            Assert.Same(record, sameCatalog);
            Assert.NotSame(record, otherCatalog);
        }

        [Fact]
        public void ASuspendedApplyPausesEachPackage()
        {
            ExtendedUpdatesApplyResult apply = ApplyWithActivity(Client, "HONOR_USER_ACTIVITY=true");

            // Both CHIP1 and FIRM3 are paused, and the embedded scan data also reports user
            // activity.
            Assert.Equal(2, apply.UpdateComponentApplyResultList.Count(result => result.Code == ExtensibleApplyResultCode.UserActivity));
            Assert.Equal(ExtendedApplicableUpdatesData.ScanReturnCodes.UserActivity, apply.ApplicableUpdatesData.GetReturnCode());
            Assert.Empty(Plugin.Installed);
        }

        [Theory]
        [InlineData("IS_SCHEDULED_ACTION=true")]
        [InlineData("HONOR_USER_ACTIVITY=true")]
        public void TheInstallPausesThePluginsPackagesForUserActivity(string parameter)
        {
            // Even the "Obviria" client has its packages paused at install, whether the request is
            // scheduled or honors activity.
            ExtendedUpdatesApplyResult apply = ApplyWithActivity(new ApplicationInfo("Obviria", "1.0"), parameter);

            Assert.Equal(2, apply.UpdateComponentApplyResultList.Count(result => result.Code == ExtensibleApplyResultCode.UserActivity));
            Assert.Empty(Plugin.Installed);
        }

        [Fact]
        public void WhileTheCommandLineClientRunsAForcedUpdateIgnoresUserActivity()
        {
            string cli = Path.Combine(TempPath, "ObviriaCli");
            // A copy of /bin/sleep named ObviriaCli runs for 30 seconds, so a process of that name
            // is running during the apply; setting UnixFileMode makes this test Unix-only.
            File.Copy("/bin/sleep", cli);
            File.SetUnixFileMode(cli, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            using (Process process = Process.Start(cli, "30"))
            {
                try
                {
                    // With FORCEUPDATE on a scheduled request, both packages install despite
                    // presentation mode.
                    ExtendedUpdatesApplyResult apply = ApplyWithActivity(new ApplicationInfo("Obviria", "1.0"), "IS_SCHEDULED_ACTION=true", "FORCEUPDATE=true");

                    Assert.Equal(2, apply.UpdateComponentApplyResultList.Count(result => result.Code == ExtensibleApplyResultCode.Successful));
                }
                finally
                {
                    // The process is killed and awaited so it does not outlive the test.
                    process.Kill();
                    process.WaitForExit();
                }
            }
        }

        [Fact]
        public void AnApplySendsTheUpdateCompletedAndDurationEvents()
        {
            Apply(_Plugins, ScanAndDownload(_Plugins));

            string[] events = File.ReadAllLines(EventsPathName);
            // Field 4 of each UpdateCompleted line is the release id, with one line per installed
            // package in install order.
            Assert.Equal(new[] { "CHIP1", "FIRM3" }, events.Where(line => line.StartsWith("UpdateCompleted")).Select(line => line.Split('\t')[4]));
            // The duration event is the last one written.
            Assert.StartsWith("UpdateDuration\t", events.Last());
            // UpdateEvents.txt, under the temporary folder, gets one line per package.
            Assert.Equal(new[] { "CHIP1\t1\t0\t0", "FIRM3\t2\t0\t0" }, File.ReadAllLines(Path.Combine(TempPath, "UpdateEvents.txt")));
        }

        [Fact]
        public void StoredSelfUpdateDataIsUsedThenCleared()
        {
            string data = Path.Combine(TempPath, "SelfUpdateData.xml");
            // Stored self-update data gives FIRM3 the execution arguments "/s".
            File.WriteAllText(data, "<SelfUpdateInfoList><SelfUpdatePackages><SelfUpdatePackage><ReleaseId>FIRM3</ReleaseId><ExecutionArguments>/s</ExecutionArguments></SelfUpdatePackage></SelfUpdatePackages></SelfUpdateInfoList>");

            Apply(_Plugins, ScanAndDownload(_Plugins));

            // Only one UpdateCompleted line is expected, the one for FIRM3, and its field 10
            // carries the stored arguments.
            string completed = File.ReadAllLines(EventsPathName).Single(line => line.StartsWith("UpdateCompleted"));
            Assert.Equal("FIRM3", completed.Split('\t')[4]);
            Assert.Equal("/s", completed.Split('\t')[10]);
            // The data file is deleted once it has been used.
            Assert.False(File.Exists(data));
        }
    }
}
