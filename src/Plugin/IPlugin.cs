using System;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.Obviria.Update.Plugin
{
    /// <summary>
    /// An update plug-in: it says what it would update and installs it.
    /// </summary>
    public interface IPlugin
    {
        Guid UniqueID { get; }

        /// <summary>
        /// Returns the updates the plug-in would install, as groups of files to download into the
        /// context's download folder.
        /// </summary>
        ComponentRequestInfo GetComponentRequestInfo(PluginContext pluginContext);

        /// <summary>
        /// Installs the update whose downloaded files are given.
        /// </summary>
        Task<UpdateResultInfo> UpdateAsync(ResponseInfo responseInfo, IProgress<UpdateProgressInfo> progress, CancellationToken cancellationToken);
    }

    public class UpdateResultInfo
    {
        public bool RebootSystem { get; set; }
    }

    /// <summary>
    /// What a plug-in reports while it installs.
    /// </summary>
    public class UpdateProgressInfo
    {
    }

    /// <summary>
    /// Carries a plug-in's progress reports back to the host.
    /// </summary>
    public class MarshalProgress<T> : Progress<T>
    {
    }
}
