/*
 * Keys for the environment Hashtable passed to InitialContextFactory.GetInitialContext; each
 * constant's value is its own name. The factory and the file context both read the URL under
 * XMSC_IC_URL.
 */
using System;

namespace IBM.XMS.Admin
{
    /// <summary>
    /// Names of the initial context environment properties.
    /// </summary>
    public sealed class XMSAOConstants
    {
        private XMSAOConstants()
        {
        }

        public const String XMSC_IC_URL = "XMSC_IC_URL";
        public const String XMSC_IC_PROVIDER_URL = "XMSC_IC_PROVIDER_URL";
        public const String XMSC_IC_SECURITY_AUTHENTICATION = "XMSC_IC_SECURITY_AUTHENTICATION";
        public const String XMSC_IC_SECURITY_CREDENTIALS = "XMSC_IC_SECURITY_CREDENTIALS";
        public const String XMSC_IC_SECURITY_PRINCIPAL = "XMSC_IC_SECURITY_PRINCIPAL";
        public const String XMSC_IC_SECURITY_PROTOCOL = "XMSC_IC_SECURITY_PROTOCOL";
    }
}
