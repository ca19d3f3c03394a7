/*
 * Picks an initial context implementation from the scheme at the start of the XMSC_IC_URL entry
 * and hands the same environment table to the chosen constructor, which does its own setup. An
 * unrecognised or missing URL fails with an XMSException that names it.
 */
using System;
using System.Collections;

using IBM.XMS.Util;

namespace IBM.XMS.Admin
{
    /// <summary>
    /// Creates the initial context that the URL prefix of XMSC_IC_URL names.
    /// </summary>
    public sealed class InitialContextFactory
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(InitialContextFactory), "XmsAdmin", "IBM.XMS.XMSAOMessages");

        /// <summary>
        /// Only static members are used; the private constructor stops instances from being
        /// created.
        /// </summary>
        private InitialContextFactory()
        {
        }

        public static IContext GetInitialContext(Hashtable env)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "GetInitialContext");

            String url = (String)env[XMSAOConstants.XMSC_IC_URL];
            IContext context;

            // Prefixes are tried in this order and the first match wins; HTTP, web services and
            // CosNaming URLs all share WSInitialContext.
            if (HasPrefix(url, InitialContext.LDAP_URL_PREFIX))
                context = new LDAPInitialContext(env);
            else if (HasPrefix(url, InitialContext.HTTP_URL_PREFIX)
                || HasPrefix(url, InitialContext.WEBSERVICES_URL_PREFIX)
                || HasPrefix(url, InitialContext.COSNAMING_URL_PREFIX))
                context = new WSInitialContext(env);
            else if (HasPrefix(url, InitialContext.FILE_URL_PREFIX))
                context = new FileInitialContext(env);
            else
                throw XMSFactoryFactory.CreateXMSAPIException(typeof(XMSException),
                                                              "UNABLE_TO_CREATE_INITIALCONTEXT_XMSAP0001",
                                                              new Object[] { url },
                                                              null,
                                                              null,
                                                              null);

            if (tc.EntryEnabled) Tr.Exit(tc, "GetInitialContext", context);
            return context;
        }

        private static bool HasPrefix(String url, String prefix)
        {
            // A null URL matches no prefix and so reaches the exception; the comparison ignores
            // case, so upper- and lower-case forms of a prefix are treated alike.
            return url != null && url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
