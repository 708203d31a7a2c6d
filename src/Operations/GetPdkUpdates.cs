/*
 * Runs the shared scan through the plug-ins, without passing on the cancellation token, and
 * returns the packages found as the operation's result.
 */
using System.Threading;
using Torritix.Obviria.Update.Plugin;

namespace Torritix.Obviria.Update.Operations
{
    /// <summary>
    /// Scans for updates through the plug-ins.
    /// </summary>
    internal class GetPdkUpdates : UpdateOperation
    {
        public GetPdkUpdates(UpdatesScanRequest request, PluginManager globalPluginManager)
            : base(request, globalPluginManager)
        {
        }

        protected override OperationResult Main(CancellationToken cancellationToken)
        {
            return ScanUpdates();
        }
    }
}
