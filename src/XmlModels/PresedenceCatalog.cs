using System.Collections.Generic;
using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer.UpdateObjects;

namespace Torritix.Obviria.Update.XmlModels
{
    /// <summary>
    /// The precedence catalog file: priority, demoted and mandatory updates. A list left out of
    /// the file is empty.
    /// </summary>
    public class PresedenceCatalog
    {
        public GreenList GreenList { get; set; } = new GreenList();

        public BlockList BlockList { get; set; } = new BlockList();

        public HiddenList HiddenList { get; set; } = new HiddenList();
    }

    public class GreenList
    {
        public List<SoftwareComponent> PriorityUpdates { get; set; } = new List<SoftwareComponent>();
    }

    public class BlockList
    {
        public List<SoftwareComponent> DemotedUpdates { get; set; } = new List<SoftwareComponent>();
    }

    public class HiddenList
    {
        public List<SoftwareComponent> MandatoryUpdates { get; set; } = new List<SoftwareComponent>();
    }
}
