/*
 * Runs operations one at a time for clients and keeps the last hundred by id, so their progress,
 * request and result can still be queried afterwards. Start checks the shared ServiceStateMonitor
 * for a pending reboot, a block, a busy state and a scheduled action, then marks the service busy
 * and starts the operation's task. It then records the operation as current. A continuation on
 * that task times apply updates for telemetry and calls EndOperation, which reports the stop and
 * resets the monitor state. Start, Cancel and every query hold _AccessSync over the dictionary,
 * queue and current id. Start, EndOperation and SetScheduledAction bracket their monitor changes
 * with CreateSynchronizedView and CloseSynchronizedView.
 */
using Torritix.Obviria.Configuration;
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.ServiceShell.Proxy;
using Torritix.Obviria.Update.Operations;
using Torritix.Obviria.User;
using Torritix.Obviria.UpdateTelemetry.Platinum;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Torritix.Obviria.Update
{
    internal sealed class OperationContainer
    {
        private const int RESULTS_LIMIT = 100;
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(OperationContainer));

        /// <summary>
        /// Fixed cache id shared by every scheduled action, so SetScheduledAction creates and
        /// deletes the same cache.
        /// </summary>
        private const string SCHEDULED_ACTION_CONTEXT = "ScheduledAction-8039C0DB-12F9-4CC9-B2E4-E502161A3B9A";

        /// <summary>
        /// Retained operations by id, kept in step with _RetentionQueue, which records insertion
        /// order for eviction.
        /// </summary>
        private readonly Dictionary<Guid, Operation> _GuidToOperation;
        private readonly Queue<Guid> _RetentionQueue = new Queue<Guid>(RESULTS_LIMIT);
        /// <summary>
        /// Guid.Empty until the first RetainOperation; lookups with it fail, and the members below
        /// report that as null or InvalidOperationException.
        /// </summary>
        private Guid _CurrentOperationId;
        /// <summary>
        /// Guards _GuidToOperation, _RetentionQueue and _CurrentOperationId; EndOperation and
        /// SetScheduledAction do not take it.
        /// </summary>
        private readonly object _AccessSync = new object();
        /// <summary>
        /// One shared instance returned whenever the monitor reports ready, so all callers get the
        /// same object; its id is SERVICE_BLOCKED_GUID and its progress values are 1.0.
        /// </summary>
        private static readonly OperationProgress _ReadyProgress =
            new OperationProgress(
                ServiceBlockedException.SERVICE_BLOCKED_GUID,
                "Service",
                "Initialize",
                "Initialize",
                0,
                0,
                1,
                1,
                ProgressStage.Initialize,
                1.0f,
                1.0f,
                false,
                false,
                false,
                true);

        /// <summary>
        /// True when the service is ready or the current operation has completed; null when there is no current operation
        /// </summary>
        public bool? IsCompleted
        {
            // Ready takes precedence, so this is true even when no operation was ever started.
            get
            {
                lock (_AccessSync)
                {
                    if (StateMonitorFactory.GetInstance().IsReady)
                    {
                        return true;
                    }

                    if (!_GuidToOperation.TryGetValue(_CurrentOperationId, out Operation operation))
                    {
                        return null;
                    }

                    return operation.IsCompleted;
                }
            }
        }

        /// <summary>
        /// Reboot requirement of the current operation, if it completed successfully with an apply result; otherwise null
        /// </summary>
        public bool? IsRebootRequired
        {
            get
            {
                lock (_AccessSync)
                {
                    // Only a completed, unfaulted, uncanceled operation whose Result is an
                    // ApplyOperationResult gives an answer; any other case gives null.
                    if (_GuidToOperation.TryGetValue(_CurrentOperationId, out Operation operation)
                        && operation.IsCompleted
                        && !operation.IsFaulted
                        && !operation.IsCanceled
                        && operation.Result is ApplyOperationResult applyResult)
                    {
                        return applyResult.IsRebootRequired;
                    }

                    return null;
                }
            }
        }

        /// <summary>
        /// Called from LogonUser event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="currentUser"></param>
        private void LogonUser_UserChangedEvent(object sender, System.Security.Principal.WindowsIdentity currentUser)
        {
            // Each non-null identity is added to the user-name tracking, and the whole list is
            // then copied to the monitor.
            if (currentUser != null)
            {
                ServiceCfg.UserNameTracking.AddUserName(currentUser.Name);
                StateMonitorFactory.GetInstance().UserNames = ServiceCfg.UserNameTracking.UserNames;
            }
        }

        public OperationContainer()
        {
            _GuidToOperation = new Dictionary<Guid, Operation>();
            _CurrentOperationId = Guid.Empty;

            LogonUser.UserChangedEvent += LogonUser_UserChangedEvent;
        }

        /// <summary>
        /// Checks the service state (reboot pending, blocked, busy), then starts the operation,
        /// makes it the current operation and retains it for later progress and result queries.
        /// </summary>
        public Guid Start(Operation operation, bool overrideBlockedState = false, bool isScheduledOperation = false)
        {
            ServiceStateMonitor monitor;
            string operationName;
            lock (_AccessSync)
            {
                // The monitor fetched here is also captured by the continuation, so EndOperation
                // works on this same instance.
                monitor = StateMonitorFactory.GetInstance();
                try
                {
                    operationName = operation.InvocationName;

                    // The view stays open across the state checks and busy update below, and the
                    // finally closes it even when a check throws.
                    monitor.CreateSynchronizedView();

                    ServiceStateMonitor.ServiceStates currentServiceState = monitor.CurrentServiceState;
                    // A pending reboot refuses every start, even with overrideBlockedState set.
                    if (ServiceStateMonitor.IsRebootNeeded(currentServiceState))
                    {
                        throw new RebootPendingException("Unable to execute operation "
                                                    + operationName
                                                    + " because a reboot is required.");
                    }

                    if (!overrideBlockedState && ServiceStateMonitor.IsBlockedState(currentServiceState))
                    {
                        throw new ServiceBlockedException();
                    }

                    // A busy service admits only a scheduled operation while a scheduled action is
                    // active; e.g. ScheduledAction true with isScheduledOperation false still
                    // throws.
                    if (currentServiceState == ServiceStateMonitor.ServiceStates.Busy)
                    {
                        if (!monitor.ScheduledAction || !isScheduledOperation)
                        {
                            throw new ServiceBusyException();
                        }
                    }

                    // Even when the monitor is not busy, a retained current operation that has not
                    // completed refuses a new start.
                    if (_GuidToOperation.TryGetValue(_CurrentOperationId, out Operation currentInstance) && !currentInstance.IsCompleted)
                    {
                        throw new ServiceBusyException(string.Format("Service is busy in operation {0} by {1}",
                                              monitor.BusyCategory, currentInstance.ApplicationIdentifier));
                    }

                    //  Execute the Operation request, along with a continuation to Service Notifications
                    Guid operationIdentifier = operation.Id;
                    LogonUser.GetUserIdentity();
                    // If not a scheduled op of some sort, create "normal" cache
                    if (!monitor.ScheduledAction)
                    {
                        // Keyed by the operation id string, the same key EndOperation deletes.
                        Torritix.Obviria.UserSettings.Configuration.Settings.CreateCache(userBased: true, iid: operationIdentifier.ToString());
                    }

                    // ApplicationInfo may be null, in which case owner and version are formatted
                    // as empty text.
                    string busyInfo = string.Format("{0} = {1}, {2} = {3}, {4} = {5}, {6} = {7}",
                                "Operation Name", operationName, "Owner", operation.ApplicationInfo?.Name,
                                "Application Version", operation.ApplicationInfo?.Version, "Operation ID", operation.Id);
                    // If not a chained and/or self update and not a scheduled op, then set busy state
                    if (!ServiceStateMonitor.IsSelfOrChainedUpdate(currentServiceState) && !monitor.ScheduledAction)
                    {
                        monitor.SetBusy(busyInfo);
                    }
                    else
                    {
                        // Else just set busy info
                        monitor.SetBusyInfo(busyInfo);
                    }
                    // Sent before operation.Start is called, so listeners get the start before any
                    // stop notification from EndOperation.
                    monitor.SendOperationStartNotification(operationIdentifier, operationName);

                    //Measure operation time in minutes from perspective of Obviria.
                    //Later report it to telemetry for usage stats.
                    Stopwatch stopWatch = (operation is ApplyUpdateOperation) ? Stopwatch.StartNew() : null;

                    // ExecuteSynchronously runs the continuation on the thread that finishes the
                    // task; if the task has already finished, it runs inline here, inside the lock
                    // and before RetainOperation records the operation.
                    operation.Start().ContinueWith(task =>
                    {
                        try
                        {
                            // Only apply-update operations get a stopwatch; for others this block
                            // is skipped. Timing and telemetry errors are caught here so they
                            // cannot stop EndOperation.
                            if (stopWatch != null)
                            {
                                stopWatch.Stop();
                                TimeSpan ts = stopWatch.Elapsed;
                                _Logger.Info(string.Format("Operation {0} completed in {1:F2} minutes", operationName, ts.TotalMinutes));
                                SendUpdateDurationTelemetryEventForApplyUpdate(operation, ts);
                            }
                        }
                        catch (Exception ex)
                        {
                            _Logger.Error("Error while executing callback for current operation: ", ex);
                        }
                        finally
                        {
                            // Runs on success, fault and cancellation alike, since ContinueWith
                            // without a status filter fires for every outcome.
                            EndOperation(operation, monitor);
                        }
                    }, TaskContinuationOptions.ExecuteSynchronously);

                    // Reached only after every check passed and the task was started; if anything
                    // above throws, the current operation and the retention queue are unchanged.
                    RetainOperation(operation);
                }
                finally
                {
                    monitor.CloseSynchronizedView();
                }
            }
            // Read after the lock is released; the id comes from the operation itself.
            return operation.Id;
        }

        /// <summary>
        /// Add current operation to our RESULTS_LIMIT stale-result Queue
        /// </summary>
        /// <param name="operation"></param>
        private void RetainOperation(Operation operation)
        {
            // Evicts the oldest ids until 99 remain, then adds the new one, so at most
            // RESULTS_LIMIT are retained; e.g. with 100 queued, one id is dequeued and removed
            // before the add. Dictionary.Add throws if the id is already retained.
            while (_RetentionQueue.Count > (RESULTS_LIMIT - 1))
            {
                Guid expiredOperationId = _RetentionQueue.Dequeue();
                _GuidToOperation.Remove(expiredOperationId);
            }
            _RetentionQueue.Enqueue(operation.Id);
            // The same assignment makes this operation current, so after a Start the current
            // operation is always the newest retained one.
            _GuidToOperation.Add(_CurrentOperationId = operation.Id, operation);
        }

        /// <summary>
        /// An operation ended, so update the status, notify service event listeners
        /// </summary>
        /// <param name="operation"></param>
        /// <param name="monitor"></param>
        private static void EndOperation(Operation operation, ServiceStateMonitor monitor)
        {
            // Runs from the task continuation without _AccessSync and touches only the monitor and
            // the settings cache.
            monitor.CreateSynchronizedView();
            try
            {
                monitor.SendOperationStopNotification(operation.Id, operation.InvocationName);

                // Publishes the finished operation's outcome flags on the monitor.
                monitor.ProgressCompleted = operation.IsCompleted;
                monitor.ProgressFaulted = operation.IsFaulted;
                monitor.ProgressCanceled = operation.IsCanceled;

                //  If it should never be busy, then leave things exactly as they are
                ServiceStateMonitor.ServiceStates currentState = monitor.CurrentServiceState;
                // The state returns to Memento only after an ordinary operation; self or chained
                // updates, a pending reboot and an active scheduled action keep their state.
                if (!ServiceStateMonitor.IsSelfOrChainedUpdate(currentState)
                    && !ServiceStateMonitor.IsRebootNeeded(currentState)
                    && !monitor.ScheduledAction)
                {
                    monitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.Memento;
                }
            }
            finally
            {
                // Runs in finally so the per-operation cache created in Start is removed even if
                // the notification throws, and even if a scheduled action began meanwhile; a
                // scheduled operation has no cache of its own to remove.
                Torritix.Obviria.UserSettings.Configuration.Settings.DeleteCache(operation.Id.ToString());

                monitor.CloseSynchronizedView(); 
            }
        }

        /// <summary>
        /// Retrieves the telemetry setting from User settings and sends data to platinumAI.
        /// </summary>
        /// <param name="operation">Operation instance executed.</param>
        /// <param name="duration"></param>
        private static bool SendUpdateDurationTelemetryEventForApplyUpdate(Operation operation, TimeSpan duration)
        {
            // Returns whether the duration was sent; the caller ignores the value, and any
            // exception is logged and becomes false.
            _Logger.Info("Triggering UpdateDuration telemetry event if applicable");
            bool sendOk;
            try
            {
                if (operation is not ApplyUpdateOperation applyUpdateOperation)
                {
                    _Logger.Info("Operation is not ApplyUpdateOperation. Hence skipping UpdateDuration event");
                    return false;
                }

                // Only an ExtendedUpdatesApplyResult can stop the event here; any other result,
                // including null, goes on to send.
                if (applyUpdateOperation?.Result is ExtendedUpdatesApplyResult hasInstallStarted && !hasInstallStarted.WasInstallStarted())
                {
                    _Logger.Info("Installation didn't start for any of the updates hence skipping UpdateDuration event");
                    return false;
                }

                // The application's own telemetry consent, when given, overrides the user setting.
                bool telemetryConsent = applyUpdateOperation.ApplicationInfo?.TelemetryConsent
                        ?? Torritix.Obviria.UserSettings.Configuration.Settings.General.UserConsent;
                string holdingDirectory = Torritix.Obviria.UserSettings.Configuration.Settings.General.TelemetryHoldingDirectory;

                _Logger.Info($"Torritix Improvement Program Participation: {telemetryConsent}");

                // The URL is used only to select a proxy for that host; PlatinumEventing receives
                // the proxy, not the URL.
                Uri platinumUrl = new Uri(@"https://tm-sdk.platinumai.net");
                System.Net.WebProxy webProxy = ProxySelector.GetAutoSelectedWebProxy(platinumUrl);
                // Created for this single event and disposed right after it is sent.
                using (var platinumEventingInstance = new PlatinumEventing(applyUpdateOperation.ApplicationName,
                    applyUpdateOperation.ApplicationVersion, holdingDirectory, webProxy, telemetryConsent))
                {
                    platinumEventingInstance.SendUpdateDuration(duration);
                }

                sendOk = true;
            }
            catch (Exception e)
            {
                _Logger.Error($"Error setting update duration in telemetry data {e}");
                sendOk = false;
            }
            return sendOk;
        }

        /// <summary>
        /// Builds the progress reported while the service is blocked
        /// </summary>
        /// <param name="monitor"></param>
        /// <returns></returns>
        private static OperationProgress GetBlockedProgress(ServiceStateMonitor monitor)
        {
            // A self or chained update reports the monitor's blocked progress as an Operation
            // stage; any other blocked state reports a fixed 0.1 in the Initialize stage. Both use
            // SERVICE_BLOCKED_GUID, which callers can pass back to GetProgress(Guid).
            ServiceStateMonitor.ServiceStates state = monitor.CurrentServiceState;
            float progress = ServiceStateMonitor.GetBlockedProgress(state);
            if (ServiceStateMonitor.IsSelfOrChainedUpdate(state))
            {
                return new OperationProgress(
                    ServiceBlockedException.SERVICE_BLOCKED_GUID,
                    "Service",
                    "Self Update",
                    "Self Update",
                    0,
                    0,
                    1,
                    1,
                    ProgressStage.Operation,
                    progress,
                    progress);
            }

            return new OperationProgress(
                ServiceBlockedException.SERVICE_BLOCKED_GUID,
                "Service",
                "Initialize",
                "Initialize",
                0,
                0,
                1,
                1,
                ProgressStage.Initialize,
                0.1f,
                0.1f);
        }

        /// <summary>
        /// Return the progress of the current operation:
        /// 1. monitor.IsReady --> return _ReadyProgress
        /// 2. monitor.IsBlocked --> GetBlockedProgress(monitor)
        /// 3. Otherwise the progress of _CurrentOperationId, or an InvalidOperationException
        ///    if it is no longer retained
        /// </summary>
        /// <returns></returns>
        public OperationProgress GetProgress()
        {
            lock (_AccessSync)
            {
                ServiceStateMonitor monitor = StateMonitorFactory.GetInstance();
                // Ready and blocked are checked before the current id, so while either holds, a
                // retained operation's own progress is not returned.
                if (monitor.IsReady)
                {
                    return _ReadyProgress;
                }
                if (monitor.IsBlocked)
                {
                    return GetBlockedProgress(monitor);
                }

                Guid operationId = _CurrentOperationId;
                if (!_GuidToOperation.TryGetValue(operationId, out Operation operation))
                {
                    throw new InvalidOperationException(
                        string.Format(
                            "Operation {0} was either not started or completed and the result had been expired",
                            operationId));
                }

                return operation.GetProgress();
            }
        }

        /// <summary>
        /// Gets the OperationProgress for a particular Operation Id
        /// </summary>
        /// <param name="operationId"></param>
        /// <returns>OperationProgress for the requested ID (or throws)</returns>
        public OperationProgress GetProgress(Guid operationId)
        {
            lock (_AccessSync)
            {
                // Only the blocked id consults the monitor; if the service is neither ready nor
                // blocked, that id falls through to the dictionary lookup, which throws unless an
                // operation with that id was retained.
                if (operationId == ServiceBlockedException.SERVICE_BLOCKED_GUID)
                {
                    ServiceStateMonitor monitor = StateMonitorFactory.GetInstance();
                    if (monitor.IsReady)
                    {
                        return _ReadyProgress;
                    }
                    if (monitor.IsBlocked)
                    {
                        return GetBlockedProgress(monitor);
                    }
                }
                if (!_GuidToOperation.TryGetValue(operationId, out Operation operation))
                {
                    throw new InvalidOperationException(
                        string.Format(
                            "Operation {0} was either not started or completed and the result had been expired",
                            operationId));
                }

                return operation.GetProgress();
            }
        }

        /// <summary>
        /// Returns the request of the current operation without checking the service state
        /// </summary>
        /// <returns></returns>
        public OperationRequest GetRequest()
        {
            lock (_AccessSync)
            {
                Guid operationId = _CurrentOperationId;
                if (!_GuidToOperation.TryGetValue(operationId, out Operation operation))
                {
                    throw new InvalidOperationException(
                        string.Format(
                            "Operation {0} was either not started or completed and the result had been expired",
                            operationId));
                }

                return operation.OperationRequest;
            }
        }

        /// <summary>
        /// For the blocked id, a ready service yields a new empty OperationResult and any other
        /// state throws; other ids return the retained operation's Result without checking
        /// IsCompleted.
        /// </summary>
        public OperationResult GetResult(Guid operationId)
        {
            lock (_AccessSync)
            {
                if (operationId == ServiceBlockedException.SERVICE_BLOCKED_GUID)
                {
                    if (StateMonitorFactory.GetInstance().IsReady)
                    {
                        return new OperationResult();
                    }

                    throw new InvalidOperationException(
                        "Attempted to obtain a result for an incomplete blocked state");
                }

                if (!_GuidToOperation.TryGetValue(operationId, out Operation operation))
                {
                    throw new InvalidOperationException(
                        string.Format(
                            "Operation {0} was either not started or completed and the result had been expired",
                            operationId));
                }

                return operation.Result;
            }
        }

        /// <summary>
        /// Returns quietly when the monitor reports available and throws while blocked. Otherwise
        /// it cancels the current operation only for a client whose application name matches
        /// exactly (ordinal, case-sensitive), and does nothing if no current operation is retained.
        /// </summary>
        public void Cancel(string applicationName)
        {
            lock (_AccessSync)
            {
                ServiceStateMonitor monitor = StateMonitorFactory.GetInstance();
                if (monitor.IsAvailable)
                {
                    return;
                }
                if (monitor.IsBlocked)
                {
                    throw new ServiceBlockedException();
                }

                if (_GuidToOperation.TryGetValue(_CurrentOperationId, out Operation operation))
                {
                    if (operation.ApplicationName != applicationName)
                    {
                        throw new InvalidOperationException(
                            "Unable to cancel the operation because it was started by different client");
                    }

                    operation.Cancel();
                    // Set after Cancel whether or not the operation had already completed.
                    monitor.ProgressCancelRequested = true;
                }
            }
        }

        /// <summary>
        /// Turns scheduled-action mode on or off; a call that repeats the current mode changes
        /// nothing. It runs under the monitor's synchronized view only, not _AccessSync.
        /// </summary>
        internal void SetScheduledAction(bool active)
        {
            ServiceStateMonitor monitor = StateMonitorFactory.GetInstance();
            try
            {
                monitor.CreateSynchronizedView();
                // The non-short-circuit & evaluates both bools and gives the same result as &&
                // here.
                if (!monitor.ScheduledAction & active)
                {
                    Torritix.Obviria.UserSettings.Configuration.Settings.CreateCache(userBased: false, iid: SCHEDULED_ACTION_CONTEXT);
                    monitor.ScheduledAction = true;
                    // With the state Busy and ScheduledAction set, Start's busy check admits only
                    // scheduled operations until the mode is switched off.
                    monitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.Busy;
                }
                else if (monitor.ScheduledAction && !active)
                {
                    Torritix.Obviria.UserSettings.Configuration.Settings.DeleteCache(SCHEDULED_ACTION_CONTEXT);
                    monitor.ScheduledAction = false;
                    // Leaving the mode deletes the shared cache and sets Memento, the same state
                    // EndOperation sets after an ordinary operation.
                    monitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.Memento;
                }
            }
            finally
            {
                monitor.CloseSynchronizedView();
            }
        }
    }
}
