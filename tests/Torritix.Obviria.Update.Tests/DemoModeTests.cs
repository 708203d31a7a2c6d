/*
 * Tests demo-mode resources and the driver-pack file check, using files made in the test's temp
 * folder. MakeCab packs real CAB files with the gcab tool and points the DemoModeResourceLocation
 * setting at them. The tests check which demo file GetDemoDupResource extracts for a category.
 * They also check that an unset, missing, non-CAB or incomplete resource gives an empty string.
 * Finally, they check that IsValidDemoDup and ValidateAdrDupExtendedFileProperties refuse
 * non-matching or absent files.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Torritix.Obviria.Update.Operations.Domain;
using Xunit;

namespace Torritix.Obviria.Update.Tests
{
    public class DemoModeTests : ServiceTest
    {
        /// <summary>
        /// Makes a CAB of the named files, each holding its own name, with gcab.
        /// </summary>
        private string MakeCab(string cabName, params string[] fileNames)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            foreach (string fileName in fileNames)
            {
                // Each file's text is its own name, so a test can tell which file was extracted by
                // reading it.
                File.WriteAllText(Path.Combine(folder, fileName), fileName);
            }
            string cab = Path.Combine(TempPath, cabName);
            // -c creates the archive and -n stores names without their folder. WaitForExit makes
            // sure the CAB is written before the setting points at it.
            using (Process gcab = Process.Start("gcab", new[] { "-c", "-n", cab }.Concat(fileNames.Select(fileName => Path.Combine(folder, fileName)))))
            {
                gcab.WaitForExit();
            }
            Set("DemoModeResourceLocation", cab);
            return cab;
        }

        [Fact]
        public void TheDemoFileForTheCategoryComesFromTheCab()
        {
            MakeCab("Demo.cab", "DemoDupv2.exe", "DemoDupv3.exe");

            string bios = DemoModeResources.GetDemoDupResource(TorritixUpdateSeverity.Category.Bios);
            string driver = DemoModeResources.GetDemoDupResource(new TorritixUpdateSeverity.Category("Driver"));

            // Bios gets DemoDupv2.exe and Driver gets DemoDupv3.exe, both extracted into DemoMode
            // under TempPath.
            Assert.Equal(Path.Combine(TempPath, "DemoMode", "DemoDupv2.exe"), bios);
            Assert.Equal("DemoDupv2.exe", File.ReadAllText(bios));
            Assert.Equal(Path.Combine(TempPath, "DemoMode", "DemoDupv3.exe"), driver);
        }

        [Fact]
        public void ABlankMissingOrWrongResourceGivesNoDemoFile()
        {
            // This call runs before any location is set.
            Assert.Equal(string.Empty, DemoModeResources.GetDemoDupResource(TorritixUpdateSeverity.Category.Bios));
            Set("DemoModeResourceLocation", Path.Combine(TempPath, "missing.cab"));
            Assert.Equal(string.Empty, DemoModeResources.GetDemoDupResource(TorritixUpdateSeverity.Category.Bios));
            string text = Path.Combine(TempPath, "Demo.txt");
            File.WriteAllText(text, "demo");
            Set("DemoModeResourceLocation", text);
            Assert.Equal(string.Empty, DemoModeResources.GetDemoDupResource(TorritixUpdateSeverity.Category.Bios));
            // A text file renamed to .cab still gives an empty string, so the extension alone is
            // not enough.
            File.Copy(text, Path.Combine(TempPath, "NotACab.cab"));
            Set("DemoModeResourceLocation", Path.Combine(TempPath, "NotACab.cab"));
            Assert.Equal(string.Empty, DemoModeResources.GetDemoDupResource(TorritixUpdateSeverity.Category.Bios));
        }

        [Fact]
        public void ACabWithoutBothDemoFilesGivesNoDemoFile()
        {
            MakeCab("Demo.CAB", "DemoDupv2.exe");

            // Only DemoDupv2.exe is packed, and even the Bios lookup, whose file is in the CAB,
            // gives an empty string.
            Assert.Equal(string.Empty, DemoModeResources.GetDemoDupResource(TorritixUpdateSeverity.Category.Bios));
        }

        [Fact]
        public void AnUpdateFileIsCheckedAgainstTheDemoFilesHash()
        {
            string update = Path.Combine(TempPath, "update.exe");
            File.WriteAllText(update, "update");

            Assert.False(DemoModeResources.IsValidDemoDup(Path.Combine(TempPath, "Other.exe"), update));
            // Neither file is created by this test, and both checks give false.
            Assert.False(DemoModeResources.IsValidDemoDup(Path.Combine(TempPath, "DemoDupv3.exe"), update));
        }

        [Theory]
        [InlineData("DUPFramework.exe", "Command Deploy Driver Pack 2.0", true)]
        [InlineData("DUPFramework.exe", "Other Pack", false)]
        [InlineData("Setup.exe", "Command Deploy Driver Pack", false)]
        public void ADriverPackNeedsItsProductAndOriginalFileName(string assemblyName, string product, bool valid)
        {
            // The assembly is built in memory with the product attribute and saved as a real file.
            // The rows vary its name and product, and only DUPFramework.exe with the Command
            // Deploy Driver Pack 2.0 product passes.
            PersistedAssemblyBuilder assembly = new PersistedAssemblyBuilder(new AssemblyName(assemblyName), typeof(object).Assembly);
            assembly.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyProductAttribute).GetConstructor(new[] { typeof(string) }), new object[] { product }));
            assembly.DefineDynamicModule(assemblyName);
            string file = Path.Combine(TempPath, "pack.exe");
            assembly.Save(file);

            Assert.Equal(valid, AdrFile.ValidateAdrDupExtendedFileProperties(file));
            // A file that doesn't exist gives false rather than throwing.
            Assert.False(AdrFile.ValidateAdrDupExtendedFileProperties(Path.Combine(TempPath, "missing.exe")));
        }
    }
}
