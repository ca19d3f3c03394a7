/*
 * Resolves names against an LDAP directory into XMS administered objects. The constructor turns
 * the XMSC_IC_URL entry of the environment into an LDAP path, and ProcessContext binds a top
 * DirectoryEntry anonymously. Lookup finds a child entry under that top entry, reads its
 * javaClassName and javaReferenceAddress attributes into a Reference and asks it to dereference
 * itself into a live object. Close releases the directory entry, so Lookup must not be called
 * afterwards.
 */
using System;
using System.Collections;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using IBM.XMS.Util;

namespace IBM.XMS.Admin
{
    public class LDAPInitialContext : InitialContext
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(LDAPInitialContext), "XmsAdmin", "IBM.XMS.XMSAOMessages");

        /// <summary>
        /// Root of every lookup; set only by ProcessContext, which the constructor runs, and closed
        /// by Close.
        /// </summary>
        private DirectoryEntry topEntry = null;

        public LDAPInitialContext(Hashtable env)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "LDAPInitialContext");

            if (topEntry != null) topEntry.AuthenticationType = AuthenticationTypes.None;

            try
            {
                this.env = env;

                // The URL is required; without it the constructor throws before any directory
                // access.
                String providerURL = (String)env[XMSAOConstants.XMSC_IC_URL];
                if (providerURL == null)
                    throw ExceptionHelper.Create(typeof(ArgumentNullException),
                                                 "REQUIRED_PROP_VALUE_XMSAO0120",
                                                 new object[] { XMSAOConstants.XMSC_IC_URL },
                                                 tc.NLSHelper, this);

                int providerIndex = providerURL.IndexOf("://");
                if (providerIndex > 0)
                    providerURL = providerURL.Remove(0, providerIndex + 3);

                String url = LDAP_URL_PREFIX;

                if (providerURL.Length == 0
                    || providerURL[0] == '/'
                    || providerURL[0] == ':')
                    url = url + "localhost";

                url += providerURL;

                ProcessContext(url);
            }
            finally
            {
                if (tc.EntryEnabled)
                    Tr.Exit(tc, "LDAPInitialContext");
            }
        }

        private void ProcessContext(String url)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "ProcessContext", url);
            try
            {
                // RefreshCache forces the bind now, so a bad URL or an unreachable server fails in
                // the constructor and is wrapped as an XMSException with the original as inner
                // exception.
                topEntry = new DirectoryEntry(url);
                topEntry.AuthenticationType = AuthenticationTypes.None;
                topEntry.RefreshCache();
            }
            catch (Exception e)
            {
                throw ExceptionHelper.Create(typeof(XMSException),
                                             "LDAP_SERVICE_ERROR_XMSAO0121",
                                             null, tc.NLSHelper, this, e);
            }
            finally
            {
                if (tc.EntryEnabled)
                    Tr.Exit(tc, "ProcessContext");
            }
        }

        public override object Lookup(String name)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "Lookup", name);

            DirectoryEntry currentEntry = this.topEntry;

            object o = null;
            // The one COM error code tested below is swallowed so that Lookup returns null; every
            // other COM error becomes an XMSException, and other exception types propagate
            // unchanged.
            try
            {
                // A null or empty name returns null without touching the directory.
                if (name != null && !name.Equals(""))
                {
                    // Names are relative to the top entry; "MyQueue" becomes "CN=MyQueue", while
                    // names already starting with cn= or CN= are used as given.
                    if (!name.StartsWith("cn=") && !name.StartsWith("CN="))
                        name = "CN=" + name;

                    DirectoryEntry newEntry = currentEntry.Children.Find(name);
                    if (newEntry == null) return o;
                    newEntry.AuthenticationType = AuthenticationTypes.None;
                    PropertyCollection attrs = newEntry.Properties;
                    PropertyValueCollection attr = attrs["javaClassName"];

                    // Only entries with exactly one string class name yield an object; anything
                    // else leaves o null and Lookup returns null.
                    if ((attr != null) &&
                        (attr.Count == 1) &&
                        (attr[0] is string))
                    {
                        ArrayList refProps = new ArrayList();

                        // Each string value is passed on whole; the Reference constructor splits
                        // it on '#' and drops values without four parts.
                        PropertyValueCollection refAddrs = attrs["javaReferenceAddress"];

                        if (refAddrs != null)
                        {
                            for (int j = 0; j < refAddrs.Count; j++)
                            {
                                if (refAddrs[j] is string)
                                    refProps.Add(refAddrs[j]);
                            }
                        }

                        Reference reference = new Reference((String)attr[0], refProps);
                        
                        if (reference != null)
                        {
                            // Marking the reference as LDAP keeps Dereference from rewriting its
                            // properties, which it does only for COS naming.
                            reference.InstanceType = Reference.AdminInstanceType.LdapContext;
                            o = reference.Dereference();
                        }
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                // Check if error indicates that name could not be found
                if (e.ErrorCode != -2147016656)
                    throw ExceptionHelper.Create(typeof(XMSException),
                                                 "LDAP_SERVICE_ERROR_XMSAO0121",
                                                 null, tc.NLSHelper, this, e);
            }
            finally
            {
                if (tc.DebugEnabled)
                    Tr.Debug(tc, "Object " + (o == null ? "not found" : "found"));
                if (tc.EntryEnabled)
                    Tr.Exit(tc, "Lookup");
            }
            return o;
        }

        public override void Close()
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "Close");

            // Closes the directory entry before the base context; a later Lookup would go through
            // the closed topEntry.
            topEntry.Close();
            base.Close();

            if (tc.EntryEnabled)
                Tr.Exit(tc, "Close");
        }
    }
}
