/*
 * Resolves a host string to one IPAddress, taking a literal address as given or looking the name
 * up in DNS and preferring an IPv4 result.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace IBM.XMS.Util
{
    public sealed class InternetProtocol
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(InternetProtocol), "XmsUtil", "IBM.XMS.CWSICMessages");

        private InternetProtocol()
        {
        }

        /// <summary>
        /// The address of a host given as a literal address or a name; IPv4 addresses are preferred.
        /// </summary>
        public static IPAddress GetIPAddress(string host)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "GetIPAddress", host);

            IPAddress address;
            if (!IPAddress.TryParse(host, out address))
            {
                IPAddress[] addresses = Dns.GetHostAddresses(host);
                // The first address returned is kept when no IPv4 address exists, for example when
                // a host resolves only to IPv6 addresses.
                address = addresses[0];
                foreach (IPAddress a in addresses)
                {
                    if (a.AddressFamily == AddressFamily.InterNetwork)
                    {
                        address = a;
                        break;
                    }
                }
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "GetIPAddress", address);
            return address;
        }
    }
}
