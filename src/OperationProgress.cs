/*
 * Keeps an operation's progress in a locked, mutable state that the worker updates. On demand it
 * turns that state into an immutable snapshot for clients. The snapshot adds the caller's identity
 * and the cancel, fault and completion flags, and it derives the overall fraction from the package
 * counters.
 */
using System;

namespace Torritix.Obviria.Update
{
    /// <summary>
    /// A new state starts in Initialize, and each Update moves it to Operation; nothing shown moves
    /// it back.
    /// </summary>
    public enum ProgressStage
    {
        Initialize,
        Operation
    }

    /// <summary>
    /// The progress of an operation, as a client sees it.
    /// </summary>
    public class OperationProgress
    {
        /// <summary>
        /// The flags default to false and the error to null, so a plain progress report passes only
        /// the counters and fractions.
        /// </summary>
        public OperationProgress(Guid id, string applicationName, string invocationName, string description, int currentStep, int currentPackage, int totalSteps, int totalPackages, ProgressStage stage, float packageProgress, float totalProgress, bool cancelRequested = false, bool faulted = false, bool canceled = false, bool completed = false, string error = null)
        {
            Id = id;
            ApplicationName = applicationName;
            InvocationName = invocationName;
            Description = description;
            CurrentStep = currentStep;
            CurrentPackage = currentPackage;
            TotalSteps = totalSteps;
            TotalPackages = totalPackages;
            Stage = stage;
            PackageProgress = packageProgress;
            TotalProgress = totalProgress;
            CancelRequested = cancelRequested;
            Faulted = faulted;
            Canceled = canceled;
            Completed = completed;
            Error = error;
        }

        public Guid Id { get; }

        public string ApplicationName { get; }

        public string InvocationName { get; }

        public string Description { get; }

        public int CurrentStep { get; }

        public int CurrentPackage { get; }

        public int TotalSteps { get; }

        public int TotalPackages { get; }

        public ProgressStage Stage { get; }

        public float PackageProgress { get; }

        public float TotalProgress { get; }

        public bool CancelRequested { get; }

        public bool Faulted { get; }

        public bool Canceled { get; }

        public bool Completed { get; }

        public string Error { get; }
    }

    /// <summary>
    /// The progress an operation has made so far; the operation's thread writes it while clients
    /// read it.
    /// </summary>
    public class OperationProgressState
    {
        /// <summary>
        /// Guards all five fields, so a snapshot never mixes values from two Update calls.
        /// </summary>
        private readonly object _Sync = new object();
        private string _Description = string.Empty;
        private ProgressStage _Stage = ProgressStage.Initialize;
        private int _CurrentPackage;
        private int _TotalPackages;
        private float _PackageProgress;

        /// <summary>
        /// Replaces every field at once under the lock; the counters are taken as given, with no
        /// range check.
        /// </summary>
        public void Update(string description, int currentPackage, int totalPackages, float packageProgress)
        {
            lock (_Sync)
            {
                _Description = description;
                _Stage = ProgressStage.Operation;
                _CurrentPackage = currentPackage;
                _TotalPackages = totalPackages;
                _PackageProgress = packageProgress;
            }
        }

        public OperationProgress ToOperationProgress(Guid id, string applicationName, string invocationName, bool cancelRequested, bool faulted, bool canceled, bool completed, Exception exception)
        {
            lock (_Sync)
            {
                // Completed forces 1.0. Otherwise the result is (current + package progress) /
                // total: the zero-based package 1 at 0.5 of 4 gives 1.5 / 4 = 0.375. Zero packages
                // gives 0, so nothing divides by zero.
                float totalProgress = completed ? 1.0f : _TotalPackages > 0 ? (_CurrentPackage + _PackageProgress) / _TotalPackages : 0.0f;
                // Steps are always reported as step 0 of 1. Only the exception's message reaches
                // the client, and it is null when there is no exception.
                return new OperationProgress(id, applicationName, invocationName, _Description, 0, _CurrentPackage, 1, _TotalPackages, _Stage, _PackageProgress, totalProgress, cancelRequested, faulted, canceled, completed, exception?.Message);
            }
        }
    }
}
