/*
 * Downloads the files of each requested package, using the requests that the last scan stored in
 * the Pdk applicability cache. For each package in order, it reports progress, then fetches and
 * checks every file of the package's group. Each package gets its own result code, and a failure
 * in one package does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Logger;
using Torritix.Obviria.ServiceShell.Proxy;
using Torritix.Obviria.Update.Plugin;

namespace Torritix.Obviria.Update.Operations
{
    /// <summary>
    /// Fetches the files of each package of a scan and checks them.
    /// </summary>
    internal class DownloadOperation : UpdateOperation
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(DownloadOperation));

        public DownloadOperation(UpdatesApplyRequest request, PluginManager globalPluginManager)
            : base(request, globalPluginManager)
        {
        }

        protected override OperationResult Main(CancellationToken cancellationToken)
        {
            ApplicabilityCacheData cacheData = ApplicabilityCachesManager.GetCacheInstance(CacheCatalogType.Pdk).GetData();
            List<UpdateComponentDownloadResult> results = new List<UpdateComponentDownloadResult>();
            for (int index = 0; index < _UpdateComponents.Count; index++)
            {
                TorritixUpdatePackageInfo package = _UpdateComponents[index];
                // Reports the zero-based index with package progress 0, so the first of four
                // packages shows 0/4 overall while it downloads.
                UpdateStage(index, _UpdateComponents.Count, package.Name, 0, true, package.ReleaseId);
                // Cancellation is checked before each package, and each remaining package is
                // marked Cancelled without a fetch. A cancel that stops an HTTP request mid-fetch
                // throws instead and is reported as Failure.
                DownloadResultCode code = cancellationToken.IsCancellationRequested ? DownloadResultCode.Cancelled : DownloadPackage(cacheData, package, cancellationToken);
                results.Add(new UpdateComponentDownloadResult(code, package));
            }
            return new UpdatesDownloadResult(results);
        }

        private DownloadResultCode DownloadPackage(ApplicabilityCacheData cacheData, TorritixUpdatePackageInfo package, CancellationToken cancellationToken)
        {
            try
            {
                // If the scan data is null, the PluginId is null, the plug-in id is missing or the
                // group is not found, this throws and ends as Failure through the catch.
                ComponentRequestGroupInfo componentGroupInfo = cacheData.ComponentRequestInfoDictionary[package.PluginId.Value].GetGroup(package.Identifier);
                foreach (ComponentRequestItemInfo itemInfo in componentGroupInfo.RequestItemList)
                {
                    Fetch(itemInfo.Source, itemInfo.FilePathName, cancellationToken);
                    // Each file is checked right after its fetch, so the first bad file stops the
                    // package and later files are not fetched.
                    if (!VerifyPluginDownload(itemInfo))
                    {
                        return DownloadResultCode.Failure;
                    }
                }
                _Logger.ActivityNormal(ApplicationName, $"Downloaded {componentGroupInfo.RequestItemList.Count} files for Plugin update '{componentGroupInfo.Name}'");
                return DownloadResultCode.Success;
            }
            catch (Exception e)
            {
                // Any exception, from the lookup, the copy or HTTP, is logged with the release id
                // and becomes Failure rather than ending the loop.
                _Logger.Error("Download of update " + package.ReleaseId + " failed", e);
                return DownloadResultCode.Failure;
            }
        }

        /// <summary>
        /// Copies a local source; fetches a remote one through the proxy chosen for it.
        /// </summary>
        private static void Fetch(Uri source, string filePathName, CancellationToken cancellationToken)
        {
            // Creates the target folder first, so the copy or create does not fail on a fresh
            // path.
            Directory.CreateDirectory(Path.GetDirectoryName(filePathName));
            if (source.IsFile)
            {
                File.Copy(source.LocalPath, filePathName, true);
                return;
            }

            WebProxy webProxy = ProxySelector.GetAutoSelectedWebProxy(source);
            // With no proxy selected, the handler bypasses proxies. The call to .Result blocks the
            // operation thread until the response headers arrive, and File.Create overwrites any
            // earlier file.
            using (HttpClient client = new HttpClient(new HttpClientHandler { Proxy = webProxy, UseProxy = webProxy != null }))
            using (Stream input = client.GetStreamAsync(source, cancellationToken).Result)
            using (FileStream output = File.Create(filePathName))
            {
                input.CopyTo(output);
            }
        }
    }
}
