namespace Torritix.Obviria.ServiceShell.Client
{
    /// <summary>
    /// The client application that sends a request.
    /// </summary>
    public class ApplicationInfo
    {
        public ApplicationInfo(string name, string version, bool? telemetryConsent = null)
        {
            Name = name;
            Version = version;
            TelemetryConsent = telemetryConsent;
        }

        public string Name { get; }

        public string Version { get; }

        /// <summary>
        /// The client's own telemetry consent; null leaves it to the user setting.
        /// </summary>
        public bool? TelemetryConsent { get; }
    }
}
