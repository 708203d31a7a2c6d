/*
 * Loads a precedence catalog XML file into three component lists (priority "green", demoted
 * "block" and mandatory "hidden") and uses them to filter candidate updates. The constructor reads
 * either a configured demo catalog or the given path. It then appends release IDs blocked in local
 * settings to the block list, looking each one up in the supplied catalog data or the green list.
 * RemoveBlockListComponents and RemoveDelayedComponents each return a new list without the
 * filtered entries and pass that list and the removed IDs to
 * DupCatalogAnalyzer.RemoveNodesStartingAtRoot. The lists stay null after an early constructor
 * exit or the parameterless constructor, and every method here treats null as empty.
 */
using Torritix.Obviria.FrameworkCore.Utility;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer;
using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer.UpdateObjects;
using Torritix.Obviria.Update.XmlModels;
using Torritix.Obviria.UserSettings.Configuration.Utilities;
using Torritix.Obviria.UserSettings.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torritix.Obviria.Update.Operations.Domain.Models
{
    public class PrecedenceCatalog
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(PrecedenceCatalog));

        /// <summary>
        /// These combine constants only, so they are set correctly even though the constants are
        /// declared further down.
        /// </summary>
        public static string CabFileName = FileName + CabExtension;
        public static string XmlFileName = FileName + XmlExtension;

        private const string RemoteLocation = @"https://updates.vendor.example/non_du/ClientService/Catalog/Platform/";
        private const string FileName        = "PrecedenceCatalog";
        private const string CabExtension    = ".cab";
        private const string XmlExtension    = ".xml";

        public static string RemoteCabLocation = RemoteLocation + CabFileName;

        public List<SoftwareComponent> GreenList { get; set; }
        public List<SoftwareComponent> BlockList { get; set; }
        public List<SoftwareComponent> HiddenList { get; set; }

        public PrecedenceCatalog(string catalogLocation, List<SoftwareComponent> catalogData = null)
        {
            // A non-empty demo catalog path replaces catalogLocation and skips the file-existence
            // check entirely.
            var demoCatalog = ServiceCfg.PrecedenceDemoMode.PrecedenceCatalogFile;
            if (string.IsNullOrEmpty(demoCatalog))
            {
                if (string.IsNullOrEmpty(catalogLocation) ||
                    !FilePathUtility.CheckFileExists(catalogLocation, (exc) => Logger.Debug(exc.Message, exc), true))
                {
                    // Returning here leaves GreenList, BlockList and HiddenList all null, which
                    // callers must tolerate.
                    return;
                }
            }

            var dataFileName = string.IsNullOrEmpty(demoCatalog) ? catalogLocation : demoCatalog;

            Logger.Info("Loading precedence catalog: [" + dataFileName + "].");
            var presedenceCatalog = XmlModels.XmlSerialized.LoadFromFile<PresedenceCatalog>(dataFileName);

            this.GreenList = presedenceCatalog.GreenList.PriorityUpdates;
            // The loaded demoted list is used directly, so the local additions below grow this
            // same list.
            this.BlockList = presedenceCatalog.BlockList.DemotedUpdates;


            // Process locally blocked SWBs:

            if (catalogData != null)
            {
                string reason = null;

                var swbList = (string[])Settings.General.LocalBlockedSWB;
                if (swbList != null)
                {
                    // Distinct runs before trimming and upper-casing, so values differing only in
                    // case or surrounding spaces are each processed and can each be added.
                    var swbToBlock = swbList.Distinct().ToArray();
                    if (swbToBlock.Any())
                    {
                        foreach (var swbToAdd in swbToBlock)
                        {
                            // A null entry becomes an empty string and is then judged by the
                            // release-ID validity check.
                            string swbUpper = swbToAdd?.Trim().ToUpperInvariant() ?? string.Empty;
                            if (UserSettingsHelperUtility.IsValidReleaseId(swbUpper, ref reason))
                            {
                                //check if SWB is present in catalog so that we can bring in the upgrade release ids from catalog
                                SoftwareComponent sComponent = catalogData?.FirstOrDefault(d => d.ReleaseID?.ToUpperInvariant() == swbUpper)
                                                               ?? GreenList?.FirstOrDefault(d => d.ReleaseID?.ToUpperInvariant() == swbUpper);
                                // A match in catalogData takes precedence over one in GreenList,
                                // and the matched object is added as it is, carrying its other
                                // fields; only when neither has the ID is a bare component with
                                // just ReleaseID created.
                                if (sComponent == null)
                                {
                                    // so , add swb with null upgrade release id
                                    sComponent = new SoftwareComponent { ReleaseID = swbUpper };
                                }

                                this.BlockList.Add(sComponent);
                                Logger.Info($"Locally blocklisted SWB [{swbUpper}] added.");
                            }
                            else
                            {
                                Logger.Error($"Locally blocklisted SWB [{swbUpper}] not added. Reason : '{reason}'");
                            }

                        }
                    }
                }
            }

            // The hidden list is assigned last, so it is null whenever the constructor returned
            // early.
            HiddenList = presedenceCatalog.HiddenList.MandatoryUpdates;
        }

        public PrecedenceCatalog()
        {
        }

        private void LogBlockListItems()
        {
            if (BlockList == null || BlockList.Count < 1)
            {
                Logger.Info("No components have been deprecated.");
                return;
            }

            Logger.Info("The following components are deprecated:");
            var SWBPosition = 0;
            foreach (var b in BlockList)
            {
                Logger.Info($"[{++SWBPosition}] {b.ReleaseID}");
            }
        }

        /// <summary>
        /// Matches are by exact, case-sensitive ReleaseID, and the input list is returned unchanged
        /// when nothing is blocked or nothing matches.
        /// </summary>
        public List<ComponentInfo> RemoveBlockListComponents(List<ComponentInfo> updateComponents)
        {
            LogBlockListItems();

            if (BlockList == null || BlockList.Count < 1)
            {
                return updateComponents;
            }

            var blockListIds = BlockList.Select(blockList => blockList.ReleaseID).ToList();
            var removalUpdateList = updateComponents.Where(update => blockListIds.Contains(update.SoftwareComponent.ReleaseID)).ToList();

            if (removalUpdateList.Count < 1)
            {
                Logger.Info("There were no deprecated components found in the catalog.");
                return updateComponents;
            }

            Logger.Info("Removing the following deprecated components from the applicability check:");
            var SWBPosition = 0;
            foreach (var remove in removalUpdateList)
            {
                Logger.Info($"[{++SWBPosition}] {remove}");
            }
            // Except builds a new list, so the caller's list is never modified by this method.
            var retList = updateComponents.Except(removalUpdateList).ToList();
            DupCatalogAnalyzer.RemoveNodesStartingAtRoot(retList, blockListIds);
            return retList;
        }

        public void LogGreenListItems()
        {
            if (GreenList == null || GreenList.Count < 1)
            {
                Logger.Info("No priority components are available.");
                return;
            }

            Logger.Info("The following priority components are available:");
            var SWBPosition = 0;
            foreach (var updateObject in GreenList)
            {
                Logger.Info($"[{++SWBPosition}] {updateObject.ReleaseID}");
            }
        }

        /// <summary>
        /// this method used to remove delayed components by checking wait time with current time
        /// </summary>
        public List<ComponentInfo> RemoveDelayedComponents(int installDelayInDays, List<ComponentInfo> updateComponents,
            DateTime timeOfCheck, bool isAppConsiderGreenlist)
        {
            var removalUpdateList = new List<ComponentInfo>();
            var greenList = new List<string>();

            // Priority components are exempt from the delay only when the caller asks for it;
            // otherwise the greenList stays empty and every component is checked.
            if (GreenList != null & isAppConsiderGreenlist)
            {
                greenList = GreenList.Select(x => x.ReleaseID).ToList();
            }

            foreach (var updateObject in updateComponents)
            {
                // Components whose ReleaseDate fails to parse are never delayed and stay in the
                // result.
                if (!greenList.Contains(updateObject.SoftwareComponent.ReleaseID)
                    && DateTime.TryParse(updateObject.SoftwareComponent.ReleaseDate, out var releaseDate))
                {
                    // With installDelayInDays 7, a release 3 days before timeOfCheck gives 3 < 7
                    // and is removed, while one 10 days old is kept; a delay of 0 or less removes
                    // nothing older than timeOfCheck.
                    if ((timeOfCheck - releaseDate).TotalDays < installDelayInDays)
                    {
                        removalUpdateList.Add(updateObject);
                    }
                }
            }

            var removalReleaseIds = removalUpdateList.Select(x => x.SoftwareComponent.ReleaseID).ToList();
            var retList = updateComponents.Except(removalUpdateList).ToList();
            DupCatalogAnalyzer.RemoveNodesStartingAtRoot(retList, removalReleaseIds);
            return retList;
        }

        public bool CheckIfSWBPresentInBlockList(string releaseID)
        {
            // The comparison uses string Equals, so it is case-sensitive, and it is called on each
            // block-list entry's ReleaseID.
            return BlockList != null && BlockList.Count > 0 && BlockList.Any(blockList => blockList.ReleaseID.Equals(releaseID));
        }
    }
}
