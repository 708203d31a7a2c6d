using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Torritix.Obviria.Update.Plugin
{
    /// <summary>
    /// The updates a plug-in would install.
    /// </summary>
    public class ComponentRequestInfo
    {
        public List<ComponentRequestGroupInfo> Groups { get; } = new List<ComponentRequestGroupInfo>();

        public ComponentRequestGroupInfo GetGroup(string uniqueId)
        {
            return Groups.First(group => group.UniqueID == uniqueId);
        }
    }

    /// <summary>
    /// One update package of a plug-in: its files and the groups it requires.
    /// </summary>
    public class ComponentRequestGroupInfo
    {
        public string UniqueID { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string ReleaseId { get; set; }

        public ComponentType ComponentType { get; set; }

        public TorritixUpdateSeverity.Category Category { get; set; }

        /// <summary>
        /// True when the updates that require this one must wait for a later run.
        /// </summary>
        public bool IsRebootRequiredToContinue { get; set; }

        /// <summary>
        /// The UniqueIDs of the groups this one requires.
        /// </summary>
        public List<string> RequiredGroups { get; } = new List<string>();

        public List<ComponentRequestItemInfo> RequestItemList { get; } = new List<ComponentRequestItemInfo>();
    }

    public class HashInfo
    {
        /// <summary>
        /// A HashType name, such as SHA256.
        /// </summary>
        public string AlgorithmName { get; set; }

        public byte[] Data { get; set; }
    }

    /// <summary>
    /// One file of an update: where it comes from and where it goes.
    /// </summary>
    public class ComponentRequestItemInfo
    {
        public Uri Source { get; set; }

        /// <summary>
        /// Where the file is downloaded to, in the plug-in's download folder.
        /// </summary>
        public string FilePathName { get; set; }

        public HashInfo Hash { get; set; }

        /// <summary>
        /// True when the file's place lies in the context's download folder.
        /// </summary>
        public bool IsValid(PluginContext pluginContext)
        {
            string folder = Path.GetFullPath(pluginContext.DownloadFolder) + Path.DirectorySeparatorChar;
            return FilePathName != null && Path.GetFullPath(FilePathName).StartsWith(folder, StringComparison.Ordinal);
        }

        /// <summary>
        /// The response for this file: the state given, or Failure when the file is not valid.
        /// </summary>
        public ResponseItemInfo ToResponseItemInfoWithValidation(PluginContext pluginContext, ResponseState state)
        {
            return new ResponseItemInfo(FilePathName, IsValid(pluginContext) ? state : ResponseState.Failure);
        }
    }

    public enum ResponseState
    {
        Success,
        Failure
    }

    public class ResponseItemInfo
    {
        public ResponseItemInfo(string filePathName, ResponseState state)
        {
            FilePathName = filePathName;
            State = state;
        }

        public string FilePathName { get; }

        public ResponseState State { get; }
    }

    /// <summary>
    /// The host's answer to a plug-in: the files of the update to install.
    /// </summary>
    public class ResponseInfo
    {
        public ResponseInfo(ReadOnlyCollection<ResponseItemInfo> items)
        {
            Items = items;
        }

        public ReadOnlyCollection<ResponseItemInfo> Items { get; }
    }
}
