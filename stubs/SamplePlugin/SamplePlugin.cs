// A plug-in standing in for a vendor's: it offers the updates listed in updates.xml beside it. An
// update is applicable while its file is not yet in the target folder (setting
// SamplePluginTarget); installing copies the file there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.FrameworkCore.Utility;
using Torritix.Obviria.Update;
using Torritix.Obviria.Update.Plugin;

namespace Torritix.Obviria.SamplePlugin
{
    public class SamplePlugin : IPlugin
    {
        private static readonly string _Folder = Path.GetDirectoryName(typeof(SamplePlugin).Assembly.Location);

        public Guid UniqueID { get; } = new Guid("0B6F1C52-7A43-4E0B-8C1D-2F5A9E3D6B47");

        private static string TargetFolder => new ConfigValue<string>("SamplePluginTarget", Path.Combine(FilePathUtility.TempPath, "SamplePluginTarget"));

        private static IEnumerable<XElement> Updates => XDocument.Load(Path.Combine(_Folder, "updates.xml")).Root.Elements("Update");

        public ComponentRequestInfo GetComponentRequestInfo(PluginContext pluginContext)
        {
            ComponentRequestInfo requestInfo = new ComponentRequestInfo();
            foreach (XElement update in Updates.Where(update => !File.Exists(Path.Combine(TargetFolder, Path.GetFileName((string)update.Attribute("File"))))))
            {
                string source = Path.Combine(_Folder, (string)update.Attribute("File"));
                ComponentRequestGroupInfo group = new ComponentRequestGroupInfo
                {
                    UniqueID = (string)update.Attribute("ReleaseId"),
                    ReleaseId = (string)update.Attribute("ReleaseId"),
                    Name = (string)update.Attribute("Name"),
                    Description = (string)update.Attribute("Name"),
                    ComponentType = new ComponentType((string)update.Attribute("ComponentType")),
                    Category = new TorritixUpdateSeverity.Category((string)update.Attribute("Category")),
                    IsRebootRequiredToContinue = (bool?)update.Attribute("RebootToContinue") == true
                };
                group.RequiredGroups.AddRange(((string)update.Attribute("Requires") ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries));
                group.RequestItemList.Add(new ComponentRequestItemInfo
                {
                    Source = new Uri(source),
                    FilePathName = Path.Combine(pluginContext.DownloadFolder, Path.GetFileName(source)),
                    Hash = new HashInfo { AlgorithmName = "SHA256", Data = SHA256.HashData(File.ReadAllBytes(source)) }
                });
                requestInfo.Groups.Add(group);
            }
            return requestInfo;
        }

        /// <summary>
        /// Copies the downloaded files to the target folder; a reboot is needed when one of their
        /// updates says so.
        /// </summary>
        public Task<UpdateResultInfo> UpdateAsync(ResponseInfo responseInfo, IProgress<UpdateProgressInfo> progress, CancellationToken cancellationToken)
        {
            bool rebootSystem = false;
            Directory.CreateDirectory(TargetFolder);
            foreach (ResponseItemInfo item in responseInfo.Items)
            {
                if (item.State != ResponseState.Success)
                {
                    throw new InvalidOperationException("File not downloaded: " + item.FilePathName);
                }

                File.Copy(item.FilePathName, Path.Combine(TargetFolder, Path.GetFileName(item.FilePathName)), true);
                rebootSystem |= Updates.Any(update => Path.GetFileName((string)update.Attribute("File")) == Path.GetFileName(item.FilePathName) && (bool?)update.Attribute("Reboot") == true);
            }
            return Task.FromResult(new UpdateResultInfo { RebootSystem = rebootSystem });
        }
    }
}
