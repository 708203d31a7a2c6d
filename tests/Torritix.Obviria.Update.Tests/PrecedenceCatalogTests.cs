/*
 * Checks the precedence catalog, which reads green, block and hidden lists of release ids from an
 * XML file and uses them to filter component trees. The block list can be extended with release
 * ids from the "LocalBlockedSWB" setting, and the "PrecedenceCatalogFile" setting can replace the
 * file location. Filtering removes blocked components and components released too recently, both
 * at the top level and inside dependency nodes; green-listed components can optionally be spared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer.UpdateObjects;
using Torritix.Obviria.Update.Operations.Domain.Models;
using Xunit;

namespace Torritix.Obviria.Update.Tests
{
    public class PrecedenceCatalogTests : ServiceTest
    {
        /// <summary>
        /// Each list holds one distinct release id, so each test can tell the lists apart by id.
        /// </summary>
        private const string Catalog = "<PresedenceCatalog>"
            + "<GreenList><PriorityUpdates><SoftwareComponent><ReleaseID>GRN01</ReleaseID></SoftwareComponent></PriorityUpdates></GreenList>"
            + "<BlockList><DemotedUpdates><SoftwareComponent><ReleaseID>BLK01</ReleaseID></SoftwareComponent></DemotedUpdates></BlockList>"
            + "<HiddenList><MandatoryUpdates><SoftwareComponent><ReleaseID>HID01</ReleaseID></SoftwareComponent></MandatoryUpdates></HiddenList>"
            + "</PresedenceCatalog>";

        private string WriteCatalog(string name = "PrecedenceCatalog.xml")
        {
            string pathName = Path.Combine(TempPath, name);
            File.WriteAllText(pathName, Catalog);
            return pathName;
        }

        /// <summary>
        /// Builds a component with an optional release date text and nested dependency nodes.
        /// </summary>
        private static ComponentInfo Component(string releaseId, string releaseDate = null, params ComponentInfo[] dependencies)
        {
            return new ComponentInfo { SoftwareComponent = new SoftwareComponent { ReleaseID = releaseId, ReleaseDate = releaseDate }, DependencyNodes = dependencies.ToList() };
        }

        private static string[] Ids(IEnumerable<SoftwareComponent> components)
        {
            return components.Select(component => component.ReleaseID).ToArray();
        }

        [Fact]
        public void ACatalogFileGivesItsLists()
        {
            PrecedenceCatalog catalog = new PrecedenceCatalog(WriteCatalog());

            Assert.Equal(new[] { "GRN01" }, Ids(catalog.GreenList));
            Assert.Equal(new[] { "BLK01" }, Ids(catalog.BlockList));
            Assert.Equal(new[] { "HID01" }, Ids(catalog.HiddenList));
            Assert.True(catalog.CheckIfSWBPresentInBlockList("BLK01"));
            // The block-list lookup is case-sensitive.
            Assert.False(catalog.CheckIfSWBPresentInBlockList("blk01"));
        }

        [Fact]
        public void TheDemoCatalogReplacesTheLocation()
        {
            // The setting points at a written catalog and wins over the missing path given to the
            // constructor.
            Set("PrecedenceCatalogFile", WriteCatalog("Demo.xml"));

            Assert.Equal(new[] { "BLK01" }, Ids(new PrecedenceCatalog(Path.Combine(TempPath, "missing.xml")).BlockList));
        }

        [Fact]
        public void AMissingCatalogLeavesTheListsEmpty()
        {
            PrecedenceCatalog catalog = new PrecedenceCatalog(Path.Combine(TempPath, "missing.xml"));
            List<ComponentInfo> components = new List<ComponentInfo> { Component("BLK01") };

            // With no file, the block list is null rather than empty.
            Assert.Null(catalog.BlockList);
            // Removal with no block list hands back the very list it was given.
            Assert.Same(components, catalog.RemoveBlockListComponents(components));
            Assert.False(catalog.CheckIfSWBPresentInBlockList("BLK01"));
        }

        [Fact]
        public void LocallyBlockedReleaseIdsJoinTheBlockList()
        {
            // "abc12" is upper-cased and kept once although it is listed twice, "bad" is not kept,
            // and "XYZ99" matches a known component. All of them follow BLK01 from the file.
            Set("LocalBlockedSWB", "abc12;bad;XYZ99;abc12");
            SoftwareComponent known = new SoftwareComponent { ReleaseID = "XYZ99", UpgradeReleaseIDs = new List<string> { "XYZ98" } };

            PrecedenceCatalog catalog = new PrecedenceCatalog(WriteCatalog(), new List<SoftwareComponent> { known });

            Assert.Equal(new[] { "BLK01", "ABC12", "XYZ99" }, Ids(catalog.BlockList));
            // A local id that matches a known component adds that component object itself, not a
            // copy.
            Assert.Same(known, catalog.BlockList[2]);
        }

        [Fact]
        public void BlockedComponentsAndTheirDependencyNodesAreRemoved()
        {
            PrecedenceCatalog catalog = new PrecedenceCatalog(WriteCatalog());
            // BLK01 sits two levels down under APP01, with SUB01 beneath it.
            ComponentInfo kept = Component("APP01", null, Component("LIB01", null, Component("BLK01", null, Component("SUB01"))));

            List<ComponentInfo> remaining = catalog.RemoveBlockListComponents(new List<ComponentInfo> { Component("BLK01"), kept });

            Assert.Same(kept, Assert.Single(remaining));
            // The nested BLK01 is cut from LIB01's nodes, taking SUB01 with it, while LIB01 itself
            // stays.
            Assert.Empty(kept.DependencyNodes[0].DependencyNodes);
        }

        [Theory]
        [InlineData(true, new[] { "GRN01", "OLD01" })]
        [InlineData(false, new[] { "OLD01" })]
        public void DelayedComponentsAreRemovedUnlessGreenListed(bool considerGreenList, string[] expected)
        {
            PrecedenceCatalog catalog = new PrecedenceCatalog(WriteCatalog());
            // The delay is 5 days. GRN01 (one day before now) and NEW01 (two days before) fall
            // inside that window, while OLD01 (13 days before) and APP01 are older.
            DateTime now = new DateTime(2026, 12, 14);
            ComponentInfo app = Component("APP01", "2026-01-01", Component("NEW01"));
            List<ComponentInfo> components = new List<ComponentInfo> { Component("GRN01", "2026-12-13"), Component("OLD01", "2026-12-01"), Component("NEW01", "2026-12-12") };

            List<ComponentInfo> remaining = catalog.RemoveDelayedComponents(5, components.Append(app).ToList(), now, considerGreenList);

            // NEW01 is removed in both cases; GRN01 survives only when the green list is
            // considered.
            Assert.Equal(expected.Append("APP01"), remaining.Select(component => component.SoftwareComponent.ReleaseID));
            // The recent NEW01 is also removed from APP01's dependency nodes.
            Assert.Empty(app.DependencyNodes);
        }
    }
}
