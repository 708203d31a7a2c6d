/*
 * Exercises the operation container, which admits one update operation at a time. The tests cover
 * starting an operation and refusing it while busy, blocked or inside a scheduled action. They
 * also cover cancelling, handing out progress and results, and keeping a bounded history. Each
 * test drives a real scan against the FakePlugin from ServiceTest, and a scan can be held inside
 * the plug-in through its ScanGate so the container can be inspected while the operation is still
 * running. Every started operation is followed by GetResult and WaitUntilEnded, so the next Start
 * finds the container idle.
 */
using System;
using System.Linq;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.Update.Operations;
using Torritix.Obviria.Update.Plugin;
using Torritix.Obviria.UserSettings.Configuration;
using Xunit;

namespace Torritix.Obviria.Update.Tests
{
    public class OperationContainerTests : ServiceTest
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets a fresh container and
        /// no operation history carries over.
        /// </summary>
        private readonly OperationContainer _Container = new OperationContainer();
        private readonly PluginManager _Plugins;

        public OperationContainerTests()
        {
            // Built after the base constructor has run, so the manager holds this test's Plugin
            // and downloads folder.
            _Plugins = Plugins();
        }

        /// <summary>
        /// The default application name "ClientApp" is the name Cancel must be given to cancel this
        /// scan.
        /// </summary>
        private GetPdkUpdates NewScan(string application = "ClientApp")
        {
            return new GetPdkUpdates(new UpdatesScanRequest(new ServiceShell.Client.ApplicationInfo(application, "1.0"), "GetPdkUpdates", null, null), _Plugins);
        }

        /// <summary>
        /// Starts a scan that waits in the plug-in until the action is done.
        /// </summary>
        private Guid WhileScanRuns(Action<Guid> action)
        {
            // With the gate reset, GetComponentRequestInfo blocks in ScanGate.Wait, so the scan
            // stays running while the action inspects the container.
            Plugin.ScanGate.Reset();
            Guid id = _Container.Start(NewScan());
            try
            {
                action(id);
            }
            finally
            {
                // Releasing the gate in finally keeps a failing assertion from leaving the scan
                // thread waiting with no timeout. The result is then fetched and the monitor's
                // completion awaited before the test goes on.
                Plugin.ScanGate.Set();
                _Container.GetResult(id);
                WaitUntilEnded();
            }
            return id;
        }

        [Fact]
        public void ProgressRequestAndResultOfTheCurrentOperation()
        {
            // With nothing started yet, the parameterless progress already reports completion.
            Assert.True(_Container.GetProgress().Completed);
            Guid id = WhileScanRuns(running =>
            {
                Assert.Equal(running, _Container.GetProgress().Id);
                Assert.False(_Container.IsCompleted);
                Assert.Equal("GetPdkUpdates", _Container.GetRequest().InvocationName);
                // A second Start while the held scan runs is refused as busy.
                Assert.Throws<ServiceBusyException>(() => _Container.Start(NewScan()));
            });

            Assert.True(_Container.GetProgress(id).Completed);
            Assert.IsType<ExtendedApplicableUpdatesData>(_Container.GetResult(id));
            Assert.True(_Container.IsCompleted);
            // No apply has run, so the reboot state is still null.
            Assert.Null(_Container.IsRebootRequired);
            // An id the container never issued is rejected rather than answered with empty
            // progress.
            Assert.Throws<InvalidOperationException>(() => _Container.GetProgress(Guid.NewGuid()));
        }

        [Fact]
        public void ABlockedServiceRefusesUnlessOverriddenAndReportsUnderTheBlockedId()
        {
            // Initializing counts as blocked; Dispose in ServiceTest puts the state back to Ready
            // for later tests.
            Monitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.Initializing;

            Assert.Throws<ServiceBlockedException>(() => _Container.Start(NewScan()));
            // A refused start is still reported under the fixed blocked id, with 0.1 as its total
            // progress.
            Assert.Equal(0.1f, _Container.GetProgress(ServiceBlockedException.SERVICE_BLOCKED_GUID).TotalProgress);
            Assert.Throws<InvalidOperationException>(() => _Container.GetResult(ServiceBlockedException.SERVICE_BLOCKED_GUID));
            Assert.Throws<ServiceBlockedException>(() => _Container.Cancel("ClientApp"));

            // overrideBlockedState lets the scan run without changing the service state, as the
            // next assertions check.
            Guid id = _Container.Start(NewScan(), overrideBlockedState: true);
            _Container.GetResult(id);
            WaitUntilEnded();
            Assert.Equal(ServiceStateMonitor.ServiceStates.Initializing, Monitor.CurrentServiceState);
            Monitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.Ready;
            // Once the state is Ready, the blocked id yields a result instead of throwing.
            Assert.NotNull(_Container.GetResult(ServiceBlockedException.SERVICE_BLOCKED_GUID));
        }

        [Fact]
        public void OnlyTheClientThatStartedTheOperationCancelsIt()
        {
            WhileScanRuns(running =>
            {
                // Cancelling from a client other than the one that started the scan throws and
                // sets no cancel request.
                Assert.Throws<InvalidOperationException>(() => _Container.Cancel("OtherApp"));
                Assert.False(_Container.GetProgress().CancelRequested);
                _Container.Cancel("ClientApp");
                Assert.True(_Container.GetProgress().CancelRequested);
            });
        }

        [Fact]
        public void AScheduledActionAdmitsOnlyScheduledOperations()
        {
            // While a scheduled action is set, only operations flagged as scheduled are admitted.
            // The finally clears the flag so a failure cannot leave the shared monitor busy for
            // later tests.
            _Container.SetScheduledAction(true);
            try
            {
                Assert.Throws<ServiceBusyException>(() => _Container.Start(NewScan()));
                Guid id = _Container.Start(NewScan(), isScheduledOperation: true);
                Assert.IsType<ExtendedApplicableUpdatesData>(_Container.GetResult(id));
                WaitUntilEnded();
            }
            finally
            {
                _Container.SetScheduledAction(false);
            }
            Assert.True(Monitor.IsReady);
        }

        [Fact]
        public void OperationsWithoutApplicationInfoComplete()
        {
            AddGroup("CHIP1");
            // Both the scan and the apply use a null ApplicationInfo; the download in between goes
            // through the helper, which uses the test client.
            var packages = ((ExtendedApplicableUpdatesData)Run(new GetPdkUpdates(new UpdatesScanRequest(null, "GetPdkUpdates", null, null), _Plugins), _Container)).UpdatePackages;
            Download(_Plugins, packages);

            ExtendedUpdatesApplyResult apply = (ExtendedUpdatesApplyResult)Run(new ApplyUpdateOperation(new UpdatesApplyRequest(null, "ApplyUpdates", null, null, packages), _Plugins), _Container);

            Assert.Equal(ExtensibleApplyResultCode.Successful, Assert.Single(apply.UpdateComponentApplyResultList).Code);
        }

        [Fact]
        public void TheLastHundredOperationsAreKept()
        {
            // Select is lazy, so ToList starts the 101 scans one after another, each awaited
            // before the next so the container stays idle; index 0 is the oldest.
            Guid first = Enumerable.Range(0, 101).Select(index => { Guid id = _Container.Start(NewScan()); _Container.GetResult(id); WaitUntilEnded(); return id; }).ToList()[0];

            // After 101 runs with a history of 100, the first id has dropped out and counts as
            // unknown.
            Assert.Throws<InvalidOperationException>(() => _Container.GetResult(first));
        }

        [Fact]
        public void AnOperationReadsTheSettingsAsTheyWereWhenItStarted()
        {
            Set("UserConsent", "false");
            // "UserConsent" is false when the scan starts and is set to true while the scan is
            // held.
            WhileScanRuns(running =>
            {
                Set("UserConsent", "true");
                // While the operation runs, the settings still show the value from its start; only
                // after it ends does the new environment value show.
                Assert.False(Settings.General.UserConsent);
            });

            Assert.True(Settings.General.UserConsent);
        }
    }
}
