using System;
using System.Net;
using System.Net.Http;

namespace Torritix.Obviria.ServiceShell.Proxy
{
    /// <summary>
    /// Chooses the proxy for an address.
    /// </summary>
    public static class ProxySelector
    {
        /// <summary>
        /// Returns .NET's default proxy for the address, or null when the address is reached
        /// directly.
        /// </summary>
        public static WebProxy GetAutoSelectedWebProxy(Uri destination, ICredentials credentials = null)
        {
            Uri proxyUri = HttpClient.DefaultProxy.GetProxy(destination);
            if (proxyUri == null || proxyUri == destination)
            {
                return null;
            }

            return new WebProxy(proxyUri) { Credentials = credentials };
        }
    }
}
