using System;
using System.Security.Principal;

namespace Torritix.Obviria.User
{
    /// <summary>
    /// The user logged on to the machine, where the platform has Windows identities.
    /// </summary>
    public static class LogonUser
    {
        private static string _CurrentUserName;

        /// <summary>
        /// Raised when the identity found differs from the last one.
        /// </summary>
        public static event EventHandler<WindowsIdentity> UserChangedEvent;

        /// <summary>
        /// Returns the current Windows identity, or null on a platform without one.
        /// </summary>
        public static WindowsIdentity GetUserIdentity()
        {
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }

            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            if (identity.Name != _CurrentUserName)
            {
                _CurrentUserName = identity.Name;
                UserChangedEvent?.Invoke(null, identity);
            }
            return identity;
        }
    }
}
