/*
 * Runs scan, download and apply operations end to end through ServiceTest's helpers, with groups
 * fed to the FakePlugin and files written under the test's temporary folder. A scan turns the
 * plug-in's groups into update packages that carry dependency links. A download copies each
 * package file into the downloads folder and checks its SHA256 hash. An apply hands the downloaded
 * files to the plug-in, whose recorded file names show what was installed and in which order.
 * Reboot, cancel, failure and demo-mode paths are reached by setting the plug-in's flags or
 * settings before the operation runs.
 */
using System;
using System.IO;
using System.Linq;
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.Update.Plugin;
using Xunit;

namespace Torritix.Obviria.Update.Tests
{
    public class OperationsTests : ServiceTest
    {
        [Fact]
        public void ScanListsOnePackagePerGroupWithItsDependencies()
        {
            // The reboot flag set on the group is expected to show up on its package.
            AddGroup("CHIP1").IsRebootRequiredToContinue = true;
            AddGroup("AUDI2", requires: "CHIP1");

            ExtendedApplicableUpdatesData scan = Scan(Plugins());

            Assert.Equal(new[] { "CHIP1", "AUDI2" }, scan.UpdatePackages.Select(package => package.ReleaseId));
            // Every package is stamped with the id of the plug-in that offered it.
            Assert.All(scan.UpdatePackages, package => Assert.Equal(Plugin.UniqueID, package.PluginId));
            Assert.True(scan.UpdatePackages[0].IsDependency);
            // CHIP1 is required by AUDI2, so it is marked as a dependency and lists AUDI2 under
            // RequiredBy.
            Assert.Equal(new[] { "AUDI2" }, scan.UpdatePackages[0].Dependencies.RequiredBy);
            Assert.True(scan.UpdatePackages[1].HasDependency);
            Assert.Equal(new[] { true, false }, scan.UpdatePackages.Select(package => package.IsRebootRequiredToContinue));
        }

        [Fact]
        public void ScanOfACatalogFolderLoadsItsPlugins()
        {
            string catalog = Path.Combine(TempPath, "catalog");
            Directory.CreateDirectory(catalog);
            // The test assembly, which contains FakePlugin, is copied in as the catalog's plug-in.
            File.Copy(typeof(FakePlugin).Assembly.Location, Path.Combine(catalog, "Plugin.dll"));

            Scan(Plugins(), catalogUri: new Uri(catalog));

            // The Pdk cache was cleared in the ServiceTest constructor, so its data here comes
            // from this scan.
            ApplicabilityCacheData cacheData = ApplicabilityCachesManager.GetCacheInstance(CacheCatalogType.Pdk).GetData();
            Assert.IsType<FakePlugin>(Assert.Single(cacheData.LocalPluginManager.PluginHoodList).Plugin);
            Assert.Equal(2, cacheData.ComponentRequestInfoDictionary.Count);
        }

        [Fact]
        public void DownloadFetchesAndVerifiesEachFile()
        {
            AddGroup("CHIP1");
            PluginManager plugins = Plugins();

            // The packages from the scan go straight to the download, which writes to the target
            // paths AddGroup set.
            UpdatesDownloadResult download = Download(plugins, Scan(plugins).UpdatePackages);

            Assert.Equal(DownloadResultCode.Success, Assert.Single(download.UpdateComponentDownloadResultList).Code);
            // AddGroup writes each source file with its release id as content, so the copied file
            // must read "CHIP1".
            Assert.Equal("CHIP1", File.ReadAllText(Path.Combine(TempPath, "downloads", "CHIP1.bin")));
        }

        [Fact]
        public void DownloadWithAChecksumMismatchDeletesTheFile()
        {
            // rightHash: false stores the hash of the test assembly instead of the source file, so
            // verification fails.
            AddGroup("CHIP1", rightHash: false);
            PluginManager plugins = Plugins();

            UpdatesDownloadResult download = Download(plugins, Scan(plugins).UpdatePackages);

            Assert.Equal(DownloadResultCode.Failure, Assert.Single(download.UpdateComponentDownloadResultList).Code);
            Assert.False(File.Exists(Path.Combine(TempPath, "downloads", "CHIP1.bin")));
        }

        [Fact]
        public void ApplyInstallsInDependencyOrderAndLeavesARebootPending()
        {
            // AUDI2 is added before the chips it requires, so the install order below comes from
            // the dependencies and not from the order of adding.
            AddGroup("AUDI2", requires: new[] { "CHIP1", "CHIP2" });
            AddGroup("CHIP1");
            AddGroup("CHIP2");
            AddGroup("FIRM3", "Firmware");
            // The plug-in asks for a reboot for any batch that contains FIRM3.bin.
            Plugin.RebootFiles.Add("FIRM3.bin");
            PluginManager plugins = Plugins();
            var packages = ScanAndDownload(plugins);
            // A container of its own lets the test read the container's reboot state after the
            // run.
            OperationContainer container = new OperationContainer();

            ExtendedUpdatesApplyResult apply = (ExtendedUpdatesApplyResult)Run(new Operations.ApplyUpdateOperation(new UpdatesApplyRequest(Client, "ApplyUpdates", null, null, packages), plugins), container);

            Assert.Equal(new[] { "CHIP1.bin", "CHIP2.bin", "AUDI2.bin", "FIRM3.bin" }, Plugin.Installed);
            Assert.True(apply.IsRebootRequired);
            Assert.True(container.IsRebootRequired);
            Assert.Equal(ExtensibleApplyResultCode.SuccessfulRequiresReboot, apply.UpdateComponentApplyResultList.Last().Code);
            // Once an apply leaves a reboot pending, the container refuses even a scan.
            Assert.Throws<RebootPendingException>(() => container.Start(new Operations.GetPdkUpdates(new UpdatesScanRequest(Client, "GetPdkUpdates", null, null), plugins)));
        }

        [Fact]
        public void ApplyLeavesForALaterRunWhatDependsOnABiosUpdateOrOnARootThatNeedsARebootToContinue()
        {
            // CHIP1 needs a reboot before anything depending on it can go on, and BIO31 is of type
            // Bios; each of these roots has one dependent.
            AddGroup("CHIP1").IsRebootRequiredToContinue = true;
            AddGroup("AUDI2", requires: "CHIP1");
            AddGroup("BIO31", "Bios");
            AddGroup("NIC77", requires: "BIO31");
            PluginManager plugins = Plugins();
            var packages = ScanAndDownload(plugins);

            ExtendedUpdatesApplyResult apply = Apply(plugins, packages);

            // Only the two roots are installed and reported; AUDI2 and NIC77 are left for a later
            // run.
            Assert.Equal(new[] { "CHIP1.bin", "BIO31.bin" }, Plugin.Installed);
            Assert.Equal(new[] { "CHIP1", "BIO31" }, apply.UpdateComponentApplyResultList.Select(result => result.UpdatePackage.ReleaseId));
        }

        [Fact]
        public void ApplyReportsFailureWhenThePluginInstallThrows()
        {
            AddGroup("CHIP1");
            // The plug-in returns a faulted task carrying this exception instead of installing.
            Plugin.InstallError = new InvalidOperationException("install failed");
            PluginManager plugins = Plugins();
            var packages = ScanAndDownload(plugins);

            ExtendedUpdatesApplyResult apply = Apply(plugins, packages);

            Assert.Equal(ExtensibleApplyResultCode.Failure, Assert.Single(apply.UpdateComponentApplyResultList).Code);
            // A failed install asks for no reboot.
            Assert.False(apply.IsRebootRequired);
        }

        [Fact]
        public void ApplyCanceledBeforeTheInstallInstallsNothing()
        {
            AddGroup("CHIP1");
            PluginManager plugins = Plugins();
            var packages = ScanAndDownload(plugins);
            var apply = new Operations.ApplyUpdateOperation(new UpdatesApplyRequest(Client, "ApplyUpdates", null, null, packages), plugins);
            // Cancellation is requested when the plug-in context changes state, and the test
            // expects that to happen before anything is installed.
            plugins.PluginHoodList[0].PluginContext.StateChanged += (sender, e) => apply.Cancel();

            ExtendedUpdatesApplyResult result = (ExtendedUpdatesApplyResult)Run(apply);

            Assert.Equal(ExtensibleApplyResultCode.Cancelled, Assert.Single(result.UpdateComponentApplyResultList).Code);
            Assert.Empty(Plugin.Installed);
        }

        [Fact]
        public void ApplyInDemoModeSkipsTheInstall()
        {
            AddGroup("CHIP1");
            PluginManager plugins = Plugins();
            var packages = ScanAndDownload(plugins);
            // Demo mode is turned on after the download, so only the apply sees it.
            Set("DemoModeEnabled", "true");

            ExtendedUpdatesApplyResult apply = Apply(plugins, packages);

            Assert.Equal(ExtensibleApplyResultCode.Successful, Assert.Single(apply.UpdateComponentApplyResultList).Code);
            // The package is reported successful although the plug-in installed nothing.
            Assert.Empty(Plugin.Installed);
        }
    }
}
