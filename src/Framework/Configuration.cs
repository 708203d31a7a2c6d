using System;
using System.Threading;
using Torritix.Obviria.Logger;

namespace Torritix.Obviria.Configuration
{
    /// <summary>
    /// Gives the one service state monitor of the process.
    /// </summary>
    public static class StateMonitorFactory
    {
        private static readonly ServiceStateMonitor _Instance = new ServiceStateMonitor();

        public static ServiceStateMonitor GetInstance()
        {
            return _Instance;
        }
    }

    /// <summary>
    /// Holds the state of the service. The service starts blocked (initializing) until it is marked
    /// ready; start and stop notifications go to the log.
    /// </summary>
    public class ServiceStateMonitor
    {
        public enum ServiceStates
        {
            Ready,
            Busy,
            Initializing,
            SelfUpdate,
            ChainedUpdate,
            RebootPending,
            /// <summary>
            /// Writing it restores the state that SetBusy saved.
            /// </summary>
            Memento
        }

        public enum OperationCategory
        {
            Interactive
        }

        public enum EstimatedDuration
        {
            Minutes_2
        }

        private static readonly ILog _Logger = LogManager.GetLogger(typeof(ServiceStateMonitor));
        private readonly object _ViewSync = new object();
        private ServiceStates _CurrentServiceState = ServiceStates.Initializing;
        private ServiceStates _SavedServiceState = ServiceStates.Ready;

        internal ServiceStateMonitor()
        {
        }

        public ServiceStates CurrentServiceState
        {
            get
            {
                lock (_ViewSync)
                {
                    return _CurrentServiceState;
                }
            }
            set
            {
                lock (_ViewSync)
                {
                    _CurrentServiceState = value == ServiceStates.Memento ? _SavedServiceState : value;
                    _Logger.Info("Service state: " + _CurrentServiceState);
                }
            }
        }

        public bool IsReady => CurrentServiceState == ServiceStates.Ready;

        public bool IsBlocked => IsBlockedState(CurrentServiceState);

        /// <summary>
        /// True while nothing runs: the service is neither blocked nor busy.
        /// </summary>
        public bool IsAvailable => !IsBlocked && CurrentServiceState != ServiceStates.Busy;

        public bool ScheduledAction { get; set; }

        public OperationCategory BusyCategory { get; set; }

        public EstimatedDuration RemainingDuration { get; set; }

        public bool ProgressCompleted { get; set; }

        public bool ProgressFaulted { get; set; }

        public bool ProgressCanceled { get; set; }

        public bool ProgressCancelRequested { get; set; }

        public string[] UserNames { get; set; }

        /// <summary>
        /// Takes the monitor's lock; the same thread may take it again.
        /// </summary>
        public void CreateSynchronizedView()
        {
            Monitor.Enter(_ViewSync);
        }

        public void CloseSynchronizedView()
        {
            Monitor.Exit(_ViewSync);
        }

        /// <summary>
        /// Saves the current state for Memento and marks the service busy.
        /// </summary>
        public void SetBusy(string busyInfo)
        {
            lock (_ViewSync)
            {
                _SavedServiceState = _CurrentServiceState;
                CurrentServiceState = ServiceStates.Busy;
            }
            SetBusyInfo(busyInfo);
        }

        public void SetBusyInfo(string busyInfo)
        {
            _Logger.Info("Busy: " + busyInfo);
        }

        public void SendOperationStartNotification(Guid operationId, string operationName)
        {
            _Logger.Info($"Operation {operationName} ({operationId}) started");
        }

        public void SendOperationStopNotification(Guid operationId, string operationName)
        {
            _Logger.Info($"Operation {operationName} ({operationId}) stopped");
        }

        public static bool IsRebootNeeded(ServiceStates state)
        {
            return state == ServiceStates.RebootPending;
        }

        public static bool IsBlockedState(ServiceStates state)
        {
            return state == ServiceStates.Initializing || IsSelfOrChainedUpdate(state);
        }

        public static bool IsSelfOrChainedUpdate(ServiceStates state)
        {
            return state == ServiceStates.SelfUpdate || state == ServiceStates.ChainedUpdate;
        }

        /// <summary>
        /// Progress shown while the service is blocked: halfway during a self or chained update,
        /// just begun otherwise.
        /// </summary>
        public static float GetBlockedProgress(ServiceStates state)
        {
            return IsSelfOrChainedUpdate(state) ? 0.5f : 0.1f;
        }
    }
}
