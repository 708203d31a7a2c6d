// Stand-in for the machine inventory: the system id is the machine's service tag, here the
// machine's name.
using System;

namespace Torritix.Obviria.Update.Operations.Domain
{
    public static class InventoryDomain
    {
        public static string GetSystemId()
        {
            return Environment.MachineName;
        }
    }
}
