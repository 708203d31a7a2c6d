/*
 * Runs one update request as a long-running task with cancellation, progress reporting and a
 * completion event, and leaves the real work to derived classes through Main. Before Main runs,
 * the task reads HONOR_USER_ACTIVITY and AUTO_RESUME from the request's extended parameters. If
 * another application asks while the user is active and activity must be honored, a suspended
 * result is built instead, and with auto-resume the request is stored as an interrupted operation.
 * Afterwards a continuation sends interruption telemetry and raises Completed. Start must be
 * called before Result is read, and Result blocks until the task ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Obviria.InterruptOperations;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Client;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.ServiceShell.Logger;
using Torritix.Obviria.ServiceShell.Proxy;
using Torritix.Obviria.UpdateTelemetry;
using Torritix.Obviria.UpdateTelemetry.Platinum;
using Torritix.Obviria.UserSettings.Configuration;
using GeneralSettings = Torritix.Obviria.UserSettings.Configuration.Settings.General;
using static Torritix.Obviria.Configuration.ServiceStateMonitor;
using STATE = Torritix.Obviria.Configuration.StateMonitorFactory;
using Torritix.Obviria.UserActivityMonitor;
using Torritix.Obviria.FrameworkCore.Utility;

namespace Torritix.Obviria.Update.Operations
{
    /// <summary>
    /// The type switches below know three subclasses. Any other subclass always runs Main, is never
    /// stored for resuming, and sends no interruption telemetry.
    /// </summary>
    internal abstract class Operation : IDisposable
    {
        #region Fields

        /// <summary>
        /// Combined with the executing assembly's version to form the caller identifier when the
        /// request has no usable application name or version.
        /// </summary>
        private const string ServiceName = "TorritixClientManagementService";
        /// <summary>
        /// Its token is given both to the task and to Main. If Cancel is called before the task
        /// runs, the task ends as canceled without running the body; later, stopping depends on
        /// Main checking the token.
        /// </summary>
        private readonly CancellationTokenSource _Cancellation;
        private readonly Task<Operation> _Task;
        public const string API_INVOCATION_ACTION_NAME = "APIInvocation";
        public const string MANUAL_INVOCATION_ACTION_NAME = "ManualInvocation";
        /// <summary>
        /// Written only inside the task body and read by Result and the telemetry continuation
        /// after the task has finished; it stays null if the body never ran or threw before
        /// assignment.
        /// </summary>
        private OperationResult _Result;

        /// <summary>
        /// Shared state monitor. The constructor marks it busy with an interactive operation and a
        /// Minutes_2 duration estimate.
        /// </summary>
        protected Configuration.ServiceStateMonitor _Monitor = STATE.GetInstance();
        #endregion

        #region Methods

        protected Operation(OperationRequest operationRequest)
        {
            // Must exist before the task is built, because the task body and the task itself
            // capture its token.
            _Cancellation = new CancellationTokenSource();

            var cancellationToken = _Cancellation.Token;
            // Created but not started, so nothing runs until Start. The body returns this, so
            // anyone awaiting the returned task gets the operation back.
            _Task = new Task<Operation>(() =>
            {

                // Both flags are false when a parameter is missing or the subclass is not one of
                // the three handled types.
                GetValues_PresentInside_ExtendedParameter(this, out bool HonorUserActivity, out bool AutoResume);

                UserActivityType userActivityType = default;
                // Requests from the product's own clients are never suspended for user activity.
                bool isOneOfOurs = Torritix.Obviria.UserSettings.Configuration.Constants.Client.IsOneOfOurs(ApplicationName);
                // Operands run left to right, so the activity check runs for every outside caller
                // even when HonorUserActivity is false. Only all three conditions together suspend
                // the request.
                if (!isOneOfOurs && new UserActivity().IsUserActivityInProgress(ref userActivityType) && HonorUserActivity)
                {
                    _Logger.Info(string.Format(" User Activity : {0} In Progress, the request by {1} for {2} is suspended", userActivityType, ApplicationName, operationRequest.InvocationName));
                    // For the three known subclasses, a placeholder result of the usual result
                    // type is built without calling Main.
                    _Result = GetResultForSuspendedOperation(this, cancellationToken);
                    // Runs after the placeholder result is stored and does nothing when AutoResume
                    // is false.
                    HandleSuspendedOperationForAutoResuming(this, AutoResume);
                }
                else
                {
                    _Result = Main(cancellationToken);
                }

                return this;

            }, cancellationToken, TaskCreationOptions.LongRunning);

            // Registered before Start, so it runs after every ending: success, fault or
            // cancellation.
            _Task.ContinueWith((task) =>
            {
                // SendOperationInterruptedTelemetryEvent should be at top of the following 2 statements, 
                // as checkon hardreboot and timeout happens in calback of telemetry
                SendOperationInterruptedTelemetryEvent(this);
                OnCompleted(task);
            }, TaskContinuationOptions.ExecuteSynchronously);

            // These are assigned after the task is built but before Start can be called, so the
            // task body always sees them set.
            ProgressState = new OperationProgressState();
            Id = Guid.NewGuid();

            OperationRequest = operationRequest;
            _Monitor.BusyCategory = OperationCategory.Interactive;
            _Monitor.RemainingDuration = EstimatedDuration.Minutes_2;
        }

        /// <summary>
        /// Runs only when Dispose was not called, because Dispose suppresses finalization.
        /// </summary>
        ~Operation()
        {
            Dispose(false);
        }
        /// <summary>
        /// Returns the version of the currently executing assembly
        /// </summary>
        private static string ServiceVersion
        {
            get => Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
        protected OperationProgressState ProgressState { get; }
        #region Dispose Pattern

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
        #region Client Methods

        public event EventHandler Completed;

        /// <summary>
        /// These four members mirror the underlying task; Exception is null unless the task
        /// faulted.
        /// </summary>
        public bool IsCompleted => _Task.IsCompleted;

        public bool IsFaulted => _Task.IsFaulted;

        public bool IsCanceled => _Task.IsCanceled;

        public AggregateException Exception => _Task.Exception;

        public Guid Id { get; }

        public ApplicationInfo ApplicationInfo => OperationRequest?.ApplicationInfo;

        public string ApplicationName => ApplicationInfo != null ? ApplicationInfo.Name : string.Empty;

        public string ApplicationVersion => ApplicationInfo != null ? ApplicationInfo.Version : string.Empty;

        public string ApplicationIdentifier
        {
            get
            {
                // Falls back when either part is blank. For example, name "Scanner" with an empty
                // version gives the service name, a slash and the executing assembly's version.
                if ((string.IsNullOrWhiteSpace(ApplicationName)) || (string.IsNullOrWhiteSpace(ApplicationVersion)))
                {
                    return (ServiceName + "/" + ServiceVersion);

                }
                return (ApplicationName + "/" + ApplicationVersion);
            }

        }

        public string InvocationName => OperationRequest?.InvocationName ?? string.Empty;

        public OperationRequest OperationRequest { get; }

        public OperationResult Result
        {
            get
            {
                // Blocks the caller until the task ends. If the task faulted or was canceled, Wait
                // throws an AggregateException instead of returning the result.
                _Task.Wait();
                return _Result;
            }
        }
        #endregion
        #region Implementation Methods

        /// <summary>
        /// Task.Start throws InvalidOperationException if called a second time or on a task that
        /// was already canceled.
        /// </summary>
        public Task<Operation> Start()
        {
            _Task.Start();
            return _Task;
        }

        public OperationProgress GetProgress()
        {
            // Nested AggregateExceptions are flattened and only the first inner exception is
            // reported. A cancellation request and a canceled task are reported separately,
            // because Main may still be running after Cancel.
            return ProgressState.ToOperationProgress(Id, ApplicationName, InvocationName, _Cancellation.IsCancellationRequested, IsFaulted, IsCanceled, IsCompleted, Exception?.Flatten().InnerExceptions.FirstOrDefault());
        }

        public void Cancel()
        {
            // Only signals the token; the task's state changes only when the task or Main reacts
            // to it.
            _Cancellation.Cancel();
        }
        /// <summary>
        /// Runs on the task's thread, and its return value becomes _Result. Cancellation takes
        /// effect inside it only where it checks the token.
        /// </summary>
        protected abstract OperationResult Main(CancellationToken cancellationToken);

        protected virtual void Dispose(bool disposing)
        {
            // Disposes the token source whether called from Dispose or the finalizer.
            _Cancellation.Dispose();
        }

        /// <summary>Performs the completion steps for an operation.</summary>
        /// <param name="e">No event data is provided.</param>
        protected virtual void OnCompleted(EventArgs e)
        {
            Completed?.Invoke(this, e);
        }

        /// <summary>
        /// A fault is unwrapped to the first inner exception, falling back to the
        /// AggregateException itself, and written to both the error log and the activity log.
        /// Completed is raised in every case.
        /// </summary>
        private void OnCompleted(Task task)
        {
            if (task.IsFaulted)
            {
                var exception = task.Exception?.Flatten().InnerException ?? task.Exception;

                _Logger.Error("Update operation error", exception);
                _Logger.ActivityNormal(ApplicationName, $"Update operation error: {exception?.Message}");
            }
            else if (task.IsCanceled)
            {
                _Logger.Warn("Update operation canceled");
            }

            OnCompleted(EventArgs.Empty);
        }
        /// <summary>
        /// Creates and returns a result object for a situation when operation
        /// is suspended because of user activity.
        /// </summary>
        private OperationResult GetResultForSuspendedOperation(Operation operation, CancellationToken cancellationToken)
        {
            // The default branch runs the real work, so any other subclass produces a normal
            // result even on this path.
            switch (operation)
            {
                case GetPdkUpdates _:
                    {
                        return GetResultForSuspendedScan();
                    }
                case DownloadOperation downloadOperation:
                    {
                        return GetResultForSuspendedDownload(downloadOperation._UpdateComponents);
                    }
                case ApplyUpdateOperation applyUpdateOperation:
                    {
                        return GetResultForSuspendedApply(applyUpdateOperation._UpdateComponents);
                    }
                default:
                    {
                        return Main(cancellationToken);
                    }
            }
        }
        /// <summary>
        /// Creates an ExtendedApplicableUpdatesData object with its ScanReturnCode set to
        /// ExtendedApplicableUpdatesData.ScanReturnCodes.UserActivity indicating the suspension.
        /// </summary>
        private OperationResult GetResultForSuspendedScan()
        {
            // An empty scan result whose only information is the UserActivity return code.
            ExtendedApplicableUpdatesData ExtendedApplicableUpdatesData = ExtendedApplicableUpdatesData.CreateEmptyExtendedApplicableUpdatesData();
            ExtendedApplicableUpdatesData.SetScanResultCode(ExtendedApplicableUpdatesData.ScanReturnCodes.UserActivity);

            return ExtendedApplicableUpdatesData;
        }
        /// <summary>
        /// Returns an Update Components Download Result whose download result code
        /// is the one reported by the user activity check.
        /// </summary>
        /// <param name="UpdateComponents"></param>
        private OperationResult GetResultForSuspendedDownload(List<TorritixUpdatePackageInfo> UpdateComponents)
        {
            // Starts as the default value and is passed by ref to the user activity check, which
            // can replace it before it is copied into results.
            DownloadResultCode extensibleDownloadResultCode = new DownloadResultCode();

            List<UpdateComponentDownloadResult> updateComponentDownloadResultList = new List<UpdateComponentDownloadResult>();

            new UserActivity().IsUserActivityInProgress(ref extensibleDownloadResultCode, false);

            // Every package gets the same code, and an empty component list gives an empty result
            // list.
            updateComponentDownloadResultList.AddRange(UpdateComponents.Select(package => new UpdateComponentDownloadResult(extensibleDownloadResultCode, package)));

            return new UpdatesDownloadResult(updateComponentDownloadResultList);
        }
        /// <summary>
        /// Returns an ExtendedUpdatesApplyResult with a UpdateComponentApplyResultList containing
        /// ExtensibleUpdateComponentApplyResult as elements. The Extensible Apply ResultCode
        /// is the one reported by the user activity check.
        /// </summary>
        /// <param name="UpdateComponents"></param>
        private OperationResult GetResultForSuspendedApply(List<TorritixUpdatePackageInfo> UpdateComponents)
        {
            ExtensibleApplyResultCode extensibleApplyResultCode = new ExtensibleApplyResultCode();

            List<ExtensibleUpdateComponentApplyResult> updateComponentApplyResultList = new List<ExtensibleUpdateComponentApplyResult>();

            // Same ref pattern as the download case: every component result carries the code left
            // here by the check.
            new UserActivity().IsUserActivityInProgress(ref extensibleApplyResultCode, false);

            updateComponentApplyResultList.AddRange(UpdateComponents.Select(package => new ExtensibleUpdateComponentApplyResult(extensibleApplyResultCode, package)));

            // The apply result also carries an empty scan result with the UserActivity code.
            ExtendedApplicableUpdatesData ExtendedApplicableUpdatesData = ExtendedApplicableUpdatesData.CreateEmptyExtendedApplicableUpdatesData();
            ExtendedApplicableUpdatesData.SetScanResultCode(ExtendedApplicableUpdatesData.ScanReturnCodes.UserActivity);

            return new ExtendedUpdatesApplyResult(updateComponentApplyResultList, ExtendedApplicableUpdatesData, false);
        }
        private void HandleSuspendedOperationForAutoResuming(Operation operation, bool AutoResume)
        {
            // Only auto-resume requests are recorded, and other subclasses match no case, so
            // nothing is stored for them.
            if (AutoResume)
                switch (operation)
                {
                    case GetPdkUpdates getPdkUpdates:
                        {
                            var InterruptedOperations = new InterruptedOperations();
                            // Scans store no packages. The catalog URI is kept, or an empty string
                            // when it is null.
                            InterruptedOperations.AddInterruptedOperation(InterruptedOperationsTypes.GetPdkUpdates, InterruptionTypes.UserActivity, new List<TorritixUpdatePackageInfo>(), getPdkUpdates._CatalogUri?.ToString() ?? string.Empty, ApplicationInfo, SuspendedRequestType.API);
                            break;
                        }
                    case DownloadOperation downloadOperation:
                        {
                            AddSuspendedUpdateToInterruptedOperations(downloadOperation, downloadOperation._UpdateComponents, downloadOperation._CatalogUri?.ToString() ?? string.Empty, SuspendedRequestType.Download);
                            break;
                        }
                    case ApplyUpdateOperation applyUpdateOperation:
                        {
                            AddSuspendedUpdateToInterruptedOperations(applyUpdateOperation, applyUpdateOperation._UpdateComponents, applyUpdateOperation._CatalogUri?.ToString() ?? string.Empty, SuspendedRequestType.Apply);
                            break;
                        }
                }
        }
        private void AddSuspendedUpdateToInterruptedOperations(Operation RequestedOperation, List<TorritixUpdatePackageInfo> InterruptedUpdates, string CatalogUri, SuspendedRequestType SuspendedRequestType)
        {
            InterruptedOperations InterruptedOperations = new InterruptedOperations();

            // Looks for an earlier interruption stored for the same request type.
            InterruptedOperationsInfo PreviousInterruptedOperation = InterruptedOperations.GetSpecificInterruptedOperation(InterruptedOperationsTypes.GetPdkUpdates, SuspendedRequestType);

            // The list stored below is the helper's return value, not the list passed in, with
            // Reinstall given as the install mode.
            InterruptedUpdates = Helper.SetDriverInstallModeIfNotAlreadySet(InterruptedUpdates, FrameworkCore.Utility.DriverInstallMode.Reinstall);

            // An earlier entry with the same catalog source suppresses the new one, so repeated
            // suspensions against one catalog are stored once. A different catalog adds another
            // entry.
            if (PreviousInterruptedOperation != null)
            {
                if (PreviousInterruptedOperation.CatalogSource !=
                    CatalogUri)
                {
                    InterruptedOperations.AddInterruptedOperation(InterruptedOperationsTypes.GetPdkUpdates, InterruptionTypes.UserActivity, InterruptedUpdates, CatalogUri, ApplicationInfo, SuspendedRequestType);
                }
            }

            else
            {
                InterruptedOperations.AddInterruptedOperation(InterruptedOperationsTypes.GetPdkUpdates, InterruptionTypes.UserActivity, InterruptedUpdates, CatalogUri, ApplicationInfo, SuspendedRequestType);
            }
        }

        /// <summary>
        /// Reads both parameters as nullable bools, so an absent or unreadable value becomes false.
        /// </summary>
        private void GetValues_PresentInside_ExtendedParameter(Operation operation, out bool HonorUserActivity, out bool AutoResume)
        {
            switch (operation)
            {
                case GetPdkUpdates getPdkUpdates:
                {
                    HonorUserActivity = ExtendedParameters.GetValidExtendedParameter<bool?>("HONOR_USER_ACTIVITY", getPdkUpdates._ExtendedParameters) ?? default;
                    AutoResume = ExtendedParameters.GetValidExtendedParameter<bool?>("AUTO_RESUME", getPdkUpdates._ExtendedParameters) ?? default;
                    return;
                }

                case DownloadOperation downloadOperation:
                {
                    HonorUserActivity = ExtendedParameters.GetValidExtendedParameter<bool?>("HONOR_USER_ACTIVITY", downloadOperation._ExtendedParameters) ?? default;
                    AutoResume = ExtendedParameters.GetValidExtendedParameter<bool?>("AUTO_RESUME", downloadOperation._ExtendedParameters) ?? default;
                    return;
                }

                case ApplyUpdateOperation applyUpdateOperation:
                {
                    HonorUserActivity = ExtendedParameters.GetValidExtendedParameter<bool?>("HONOR_USER_ACTIVITY", applyUpdateOperation._ExtendedParameters) ?? default;
                    AutoResume = ExtendedParameters.GetValidExtendedParameter<bool?>("AUTO_RESUME", applyUpdateOperation._ExtendedParameters) ?? default;
                    return;
                }

                default:
                {
                    HonorUserActivity = false;
                    AutoResume = false;
                    return;
                }

            }
        }
        /// <summary>
        /// Overload chosen by its out types and called only from the telemetry continuation.
        /// </summary>
        private void GetValues_PresentInside_ExtendedParameter(Operation operation, out
            bool IsScheduledAction, out
            string ActionInvoked)
        {
            switch (operation)
            {
                case GetPdkUpdates getPdkUpdates:
                    {
                        IsScheduledAction = ExtendedParameters.GetValidExtendedParameter<bool?>("IS_SCHEDULED_ACTION", getPdkUpdates._ExtendedParameters) ?? false;
                        // Without SCHEDULED_ACTION_TYPE, the action counts as manual while
                        // IsDCUCLIClientProcessRunning reports true, and as an API invocation
                        // otherwise.
                        ActionInvoked = ExtendedParameters.GetValidExtendedParameter<string>("SCHEDULED_ACTION_TYPE", getPdkUpdates._ExtendedParameters) ?? (Torritix.Obviria.UserSettings.Configuration.Constants.Client.IsDCUCLIClientProcessRunning() ? MANUAL_INVOCATION_ACTION_NAME : API_INVOCATION_ACTION_NAME);
                        return;
                    }

                case DownloadOperation downloadOperation:
                    {
                        IsScheduledAction = ExtendedParameters.GetValidExtendedParameter<bool?>("IS_SCHEDULED_ACTION", downloadOperation._ExtendedParameters) ?? default;
                        ActionInvoked = ExtendedParameters.GetValidExtendedParameter<string>("SCHEDULED_ACTION_TYPE", downloadOperation._ExtendedParameters) ?? (Torritix.Obviria.UserSettings.Configuration.Constants.Client.IsDCUCLIClientProcessRunning() ? MANUAL_INVOCATION_ACTION_NAME : API_INVOCATION_ACTION_NAME);
                        return;
                    }

                case ApplyUpdateOperation applyUpdateOperation:
                    {
                        IsScheduledAction = ExtendedParameters.GetValidExtendedParameter<bool?>("IS_SCHEDULED_ACTION", applyUpdateOperation._ExtendedParameters) ?? default;
                        ActionInvoked = ExtendedParameters.GetValidExtendedParameter<string>("SCHEDULED_ACTION_TYPE", applyUpdateOperation._ExtendedParameters) ?? (Torritix.Obviria.UserSettings.Configuration.Constants.Client.IsDCUCLIClientProcessRunning() ? MANUAL_INVOCATION_ACTION_NAME : API_INVOCATION_ACTION_NAME);
                        return;
                    }

                default:
                    {
                        IsScheduledAction = false;
                        ActionInvoked = Torritix.Obviria.UserSettings.Configuration.Constants.Client.IsDCUCLIClientProcessRunning() ? MANUAL_INVOCATION_ACTION_NAME: API_INVOCATION_ACTION_NAME;
                        return;
                    }

            }
        }
        /// <summary>
        /// Runs after every ending, including faults and cancellations. In those cases _Result may
        /// be null, no type test below matches, and no event is sent.
        /// </summary>
        private void SendOperationInterruptedTelemetryEvent(Operation operation)
        {
            //get TelemetryConsent
            bool telemetryConsent = ApplicationInfo?.TelemetryConsent ?? GeneralSettings.UserConsent;

            //get holding directory
            var telemetryHoldingDirectory = GeneralSettings.TelemetryHoldingDirectory;

            // get proxy
            WebProxy webProxy = ProxySelector.GetAutoSelectedWebProxy(new Uri("https://tm-sdk.platinumai.net"), null);

            GetValues_PresentInside_ExtendedParameter(this, out bool IsScheduledAction, out string ActionInvoked);

            // The eventing object is disposed when any branch returns.
            using (PlatinumEventing platinumEventing = new PlatinumEventing(ApplicationName, ApplicationVersion, telemetryHoldingDirectory, webProxy, telemetryConsent, 60))
            {
                switch (operation)
                {
                    case GetPdkUpdates getPdkUpdates:
                        {
                            // Scans report only suspensions for user activity, with the activity
                            // type in progress at send time as the reason.
                            if (operation._Result is ExtendedApplicableUpdatesData ExtendedApplicableUpdatesData && ExtendedApplicableUpdatesData.GetReturnCode() == ExtendedApplicableUpdatesData.ScanReturnCodes.UserActivity)
                            {
                                platinumEventing.SendOperationInterruptedEvent(IsScheduledAction, ActionInvoked,
                                getPdkUpdates.InvocationName, new UserActivity().GetUserActivityTypeInProgress().ToString());
                            }

                            return;
                        }

                    case DownloadOperation downloadOperation:
                        {
                            // Downloads report only the first component that timed out or ended
                            // with a system reboot, so at most one event is sent per operation.
                            if (operation._Result is UpdatesDownloadResult updatesDownloadResult &&
                            updatesDownloadResult.UpdateComponentDownloadResultList.FirstOrDefault(updateComponentDownloadResult =>
                            updateComponentDownloadResult.Code == DownloadResultCode.TorritixUpdateDownloadTimeout || updateComponentDownloadResult.Code == DownloadResultCode.SystemReboot)
                            is UpdateComponentDownloadResult interruptedDownloadResult)
                            {
                                platinumEventing.SendOperationInterruptedEvent(IsScheduledAction, ActionInvoked,
                                downloadOperation.InvocationName, interruptedDownloadResult.Code.ToString());
                            }
                            return;
                        }

                    case ApplyUpdateOperation applyUpdateOperation:
                        {
                            // Apply results follow the same rule: the first component with a
                            // system reboot or apply timeout code produces the single event.
                            if (operation._Result is ExtendedUpdatesApplyResult extendedUpdatesApplyResult &&
                                extendedUpdatesApplyResult.UpdateComponentApplyResultList.FirstOrDefault(
                                    updateComponentApplyResult =>
                                        updateComponentApplyResult.Code == ExtensibleApplyResultCode.SystemReboot ||
                                        updateComponentApplyResult.Code == ExtensibleApplyResultCode.UpdateApplyTimeout)
                                is ExtensibleUpdateComponentApplyResult
                                    extensibleUpdateComponentApplyResult)
                            {
                                platinumEventing.SendOperationInterruptedEvent(IsScheduledAction, ActionInvoked,
                                    applyUpdateOperation.InvocationName,
                                    extensibleUpdateComponentApplyResult.Code.ToString());
                            }

                            return;
                        }
                }
            }
        }
        #endregion
        /// <summary>
        /// Static, so every instance and subclass shares this one logger.
        /// </summary>
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(Operation));
        #endregion

    }

}
