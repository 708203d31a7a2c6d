// Stand-in for the telemetry SDK and its server: with consent, each event appends one line (the
// event name and its arguments, tab separated) to events.txt in the holding directory; without
// consent nothing is written. Nothing goes over the network.
using System;
using System.IO;
using System.Net;
using Torritix.Obviria.FrameworkCore.Utility;

namespace Torritix.Obviria.UpdateTelemetry.Platinum
{
    public class PlatinumEventing : IDisposable
    {
        private readonly string _HoldingDirectory;
        private readonly bool _Consent;

        public PlatinumEventing(string applicationName, string applicationVersion, string holdingDirectory, WebProxy webProxy, bool consent, int timeoutSeconds = 30)
        {
            _HoldingDirectory = holdingDirectory;
            _Consent = consent;
        }

        public void SendOperationInterruptedEvent(bool isScheduledAction, string actionInvoked, string invocationName, string reason)
        {
            Write("OperationInterrupted", isScheduledAction, actionInvoked, invocationName, reason);
        }

        public void SendUpdateCompletedEvent(string packageName, string componentType, string category, string releaseId, string packageVersion, string returnCode, string customCatalogUsed, string systemId, string nMinusOneIndexCatalogUsed, string executionArguments, string cyclesTaken, string attemptNumber, string installDuration, DriverInstallMode? installMode)
        {
            Write("UpdateCompleted", packageName, componentType, category, releaseId, packageVersion, returnCode, customCatalogUsed, systemId, nMinusOneIndexCatalogUsed, executionArguments, cyclesTaken, attemptNumber, installDuration, installMode);
        }

        public void SendUpdateDuration(TimeSpan duration)
        {
            Write("UpdateDuration", duration);
        }

        public void Dispose()
        {
        }

        private void Write(string eventName, params object[] arguments)
        {
            if (_Consent)
            {
                Directory.CreateDirectory(_HoldingDirectory);
                File.AppendAllText(Path.Combine(_HoldingDirectory, "events.txt"), eventName + "\t" + string.Join("\t", arguments) + Environment.NewLine);
            }
        }
    }
}
