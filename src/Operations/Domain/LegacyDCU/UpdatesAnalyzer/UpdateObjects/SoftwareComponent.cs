using System.Collections.Generic;

namespace Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer.UpdateObjects
{
    /// <summary>
    /// A software component of a catalog.
    /// </summary>
    public class SoftwareComponent
    {
        public string ReleaseID { get; set; }

        public string ReleaseDate { get; set; }

        /// <summary>
        /// The release ids that upgrade this component.
        /// </summary>
        public List<string> UpgradeReleaseIDs { get; set; }
    }

    /// <summary>
    /// A component of a catalog with the components it depends on, each a node that may have
    /// nodes of its own.
    /// </summary>
    public class ComponentInfo
    {
        public SoftwareComponent SoftwareComponent { get; set; }

        public List<ComponentInfo> DependencyNodes { get; set; } = new List<ComponentInfo>();

        public override string ToString()
        {
            return SoftwareComponent?.ReleaseID;
        }
    }
}
