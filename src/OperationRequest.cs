using System;
using System.Collections.Generic;
using Torritix.Obviria.ServiceShell.Client;

namespace Torritix.Obviria.Update
{
    /// <summary>
    /// A client's request for an operation.
    /// </summary>
    public class OperationRequest
    {
        public OperationRequest(ApplicationInfo applicationInfo, string invocationName)
        {
            ApplicationInfo = applicationInfo;
            InvocationName = invocationName;
        }

        public ApplicationInfo ApplicationInfo { get; }

        public string InvocationName { get; }
    }

    /// <summary>
    /// A request to scan for updates: the catalog folder of the local plug-ins, if any, and the
    /// extended parameters.
    /// </summary>
    public class UpdatesScanRequest : OperationRequest
    {
        public UpdatesScanRequest(ApplicationInfo applicationInfo, string invocationName, Uri catalogUri, Dictionary<string, string> extendedParameters)
            : base(applicationInfo, invocationName)
        {
            CatalogUri = catalogUri;
            ExtendedParameters = extendedParameters;
        }

        public Uri CatalogUri { get; }

        public Dictionary<string, string> ExtendedParameters { get; }
    }

    /// <summary>
    /// A request to download or apply the packages of a scan.
    /// </summary>
    public class UpdatesApplyRequest : UpdatesScanRequest
    {
        public UpdatesApplyRequest(ApplicationInfo applicationInfo, string invocationName, Uri catalogUri, Dictionary<string, string> extendedParameters, List<TorritixUpdatePackageInfo> updateComponents)
            : base(applicationInfo, invocationName, catalogUri, extendedParameters)
        {
            UpdateComponents = updateComponents;
        }

        public List<TorritixUpdatePackageInfo> UpdateComponents { get; }
    }
}
