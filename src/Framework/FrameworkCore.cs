using System;

namespace Torritix.Obviria.FrameworkCore
{
    /// <summary>
    /// The service is blocked (initializing, or in a self or chained update) and takes no
    /// operation.
    /// </summary>
    public class ServiceBlockedException : Exception
    {
        /// <summary>
        /// The id under which the blocked (or ready) service reports progress and result.
        /// </summary>
        public static readonly Guid SERVICE_BLOCKED_GUID = new Guid("5E2B7B1C-3F4A-4C55-9A57-0E6A1D3C8B21");

        public ServiceBlockedException()
            : base("The service is blocked")
        {
        }
    }

    /// <summary>
    /// A reboot is pending, so the service takes no operation.
    /// </summary>
    public class RebootPendingException : Exception
    {
        public RebootPendingException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The service is busy with another operation.
    /// </summary>
    public class ServiceBusyException : Exception
    {
        public ServiceBusyException()
            : base("The service is busy")
        {
        }

        public ServiceBusyException(string message)
            : base(message)
        {
        }
    }
}
