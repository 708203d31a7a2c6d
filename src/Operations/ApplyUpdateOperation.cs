using System.Threading;
using Torritix.Obviria.Update.Plugin;

namespace Torritix.Obviria.Update.Operations
{
    /// <summary>
    /// Installs the downloaded packages of a scan through the plug-ins.
    /// </summary>
    internal class ApplyUpdateOperation : UpdateOperation
    {
        public ApplyUpdateOperation(UpdatesApplyRequest request, PluginManager globalPluginManager)
            : base(request, globalPluginManager)
        {
        }

        protected override OperationResult Main(CancellationToken cancellationToken)
        {
            return ApplyUpdates(cancellationToken);
        }
    }
}
