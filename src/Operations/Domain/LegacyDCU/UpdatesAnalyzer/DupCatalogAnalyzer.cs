using System.Collections.Generic;
using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer.UpdateObjects;

namespace Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer
{
    public static class DupCatalogAnalyzer
    {
        /// <summary>
        /// Removes from the components every dependency node, with all that hangs under it, whose
        /// release id is in the list.
        /// </summary>
        public static void RemoveNodesStartingAtRoot(List<ComponentInfo> components, List<string> releaseIds)
        {
            foreach (ComponentInfo component in components)
            {
                component.DependencyNodes.RemoveAll(node => releaseIds.Contains(node.SoftwareComponent.ReleaseID));
                RemoveNodesStartingAtRoot(component.DependencyNodes, releaseIds);
            }
        }
    }
}
