// Stand-in for the platform's update-events WMI class: each record appends one line to
// UpdateEvents.txt in the service's working folder.
using System;
using System.IO;
using Torritix.Obviria.FrameworkCore.Utility;

namespace Torritix.Obviria.UpdateTelemetry
{
    /// <summary>
    /// The names match the names of the update component types.
    /// </summary>
    public enum EventComponentType
    {
        Bios,
        Driver,
        Firmware,
        Application,
        Utility
    }

    public enum EventType
    {
        Success
    }

    public static class PlatformUpdateEventsProvider
    {
        public static void Update_UpdateEventsWmiClass(string releaseId, int componentType, int eventType, int errorCode)
        {
            Directory.CreateDirectory(FilePathUtility.TempPath);
            File.AppendAllText(Path.Combine(FilePathUtility.TempPath, "UpdateEvents.txt"), $"{releaseId}\t{componentType}\t{eventType}\t{errorCode}{Environment.NewLine}");
        }
    }
}
