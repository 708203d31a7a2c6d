using System;
using System.Collections.Generic;
using Torritix.Obviria.FrameworkCore.Utility;

namespace Torritix.Obviria.Update
{
    /// <summary>
    /// One update package that a scan found.
    /// </summary>
    public class TorritixUpdatePackageInfo
    {
        /// <summary>
        /// The id of the plug-in's group that is this package.
        /// </summary>
        public string Identifier { get; set; }

        public string ReleaseId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public Guid? PluginId { get; set; }

        public ComponentType ComponentType { get; set; }

        public TorritixUpdateSeverity.Category Category { get; set; }

        public PackageDependencies Dependencies { get; set; } = new PackageDependencies();

        /// <summary>
        /// True when this package requires another one of the scan.
        /// </summary>
        public bool HasDependency { get; set; }

        /// <summary>
        /// True when another package of the scan requires this one.
        /// </summary>
        public bool IsDependency { get; set; }

        public bool IsRebootRequiredToContinue { get; set; }

        public DriverInstallMode? DriverInstallMode { get; set; }
    }

    public class PackageDependencies
    {
        /// <summary>
        /// The identifiers of the packages that require this one.
        /// </summary>
        public List<string> RequiredBy { get; set; } = new List<string>();
    }

    /// <summary>
    /// The kind of component an update is for.
    /// </summary>
    public sealed record ComponentType(string Name)
    {
        public static readonly ComponentType Bios = new ComponentType("Bios");
    }

    public static class TorritixUpdateSeverity
    {
        /// <summary>
        /// The category of an update.
        /// </summary>
        public sealed record Category(string Name)
        {
            public static readonly Category Bios = new Category("Bios");

            public static readonly Category Firmware = new Category("Firmware");
        }
    }
}
