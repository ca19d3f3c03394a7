/*
 * Resolves administered object names through a web service proxy instead of a local directory. The
 * constructor rewrites the XMSC_IC_URL entry into an HTTP address for the proxy and copies the
 * environment into an Item array once. While copying, it renames the XMS provider and security
 * keys to their java.naming names through a static map. Lookup sends that array and the name to
 * the service, turns the returned class name and string properties into a Reference marked as COS
 * naming, and dereferences it. Close disposes the proxy, so no lookup can follow it.
 */
using System;
using System.Collections;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

using IBM.XMS.Util;
using IBM.XMS.Admin.WebReference;


namespace IBM.XMS.Admin
{
    public class WSInitialContext : InitialContext
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(WSInitialContext), "XmsAdmin", "IBM.XMS.XMSAOMessages");

        private const String JAVA_INITIAL_CONTEXT_FACTORY = "java.naming.factory.initial";
        private const String JAVA_OBJECT_FACTORIES = "java.naming.factory.object";
        private const String JAVA_STATE_FACTORIES = "java.naming.factory.state";
        private const String JAVA_URL_PKG_PREFIXES = "java.naming.factory.url.pkgs";
        private const String JAVA_PROVIDER_URL = "java.naming.provider.url";
        private const String JAVA_DNS_URL = "java.naming.dns.url";
        private const String JAVA_AUTHORITATIVE = "java.naming.authoritative";
        private const String JAVA_BATCHSIZE = "java.naming.batchsize";
        private const String JAVA_REFERRAL = "java.naming.referral";
        private const String JAVA_SECURITY_PROTOCOL = "java.naming.security.protocol";
        private const String JAVA_SECURITY_AUTHENTICATION = "java.naming.security.authentication";
        private const String JAVA_SECURITY_PRINCIPAL = "java.naming.security.principal";
        private const String JAVA_SECURITY_CREDENTIALS = "java.naming.security.credentials";
        private const String JAVA_LANGUAGE = "java.naming.language";
        private const String JAVA_APPLET = "java.naming.applet";

        /// <summary>
        /// Maps XMS property names to java.naming names; filled once by the static constructor and
        /// only read afterwards.
        /// </summary>
        private static readonly Hashtable javaPropertyMap = new Hashtable(); 
                
        private JndiLookup jndiService;
        
        
	    /// <summary>
	    /// Snapshot of env built in the constructor and sent with every lookup; later changes to
	    /// env are not seen.
	    /// </summary>
	    private Item[] envItems;

        static WSInitialContext()
        {
            javaPropertyMap[XMSAOConstants.XMSC_IC_PROVIDER_URL] =
                              JAVA_PROVIDER_URL;

            javaPropertyMap[XMSAOConstants.XMSC_IC_SECURITY_AUTHENTICATION] = 
							  JAVA_SECURITY_AUTHENTICATION;
            
            javaPropertyMap[XMSAOConstants.XMSC_IC_SECURITY_CREDENTIALS] = 
              				  JAVA_SECURITY_CREDENTIALS;
            
            javaPropertyMap[XMSAOConstants.XMSC_IC_SECURITY_PRINCIPAL] = 
							  JAVA_SECURITY_PRINCIPAL;
            
            javaPropertyMap[XMSAOConstants.XMSC_IC_SECURITY_PROTOCOL] = 
							  JAVA_SECURITY_PROTOCOL;
        }

        public WSInitialContext(Hashtable env)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc,"WSInitialContext");

            try
            {
                this.env = env;
                jndiService = new JndiLookup();

                // The URL is required; a missing one throws ArgumentNullException.
                String providerURL = (String)env[XMSAOConstants.XMSC_IC_URL];
                if (providerURL == null)
                    throw ExceptionHelper.Create(typeof(ArgumentNullException),
                                                 "REQUIRED_PROP_VALUE_XMSAO0200",
                                                 new object[] { XMSAOConstants.XMSC_IC_URL },
                                                 tc.NLSHelper, this);

                int providerIndex = 0;
                if (providerURL.IndexOf("://") > 0)
                    providerIndex = providerURL.IndexOf("://") + 3;

                providerURL = HTTP_URL_PREFIX + providerURL.Substring(providerIndex);

                envItems = new Item[env.Count];
                
                int iter = 0;
                // Keys are cast to String, so a non-string key throws InvalidCastException; the
                // array is sized from env.Count, giving one Item per entry.
                foreach (String key in env.Keys)
                {
                    envItems[iter] = new Item();

                    // Only the five provider and security keys in javaPropertyMap are renamed, for
                    // example the security principal key becomes java.naming.security.principal;
                    // all other keys pass under their own names.
                    if (javaPropertyMap.ContainsKey(key))
                            envItems[iter].key =
                                        javaPropertyMap[key];
                    else envItems[iter].key = key;
                    
                    envItems[iter].value = env[key];

                    iter++;
                }
				
                // The endpoint is set last, after the environment has been converted.
                jndiService.Url = providerURL;
			}
			finally
			{
                if (tc.EntryEnabled)
                    Tr.Exit(tc,"WSInitialContext");
			}
        }
        
        public override object Lookup(String name)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc,"Lookup", name);

            try
            {
                object ret = null;

                // A null or empty name returns null without calling the service.
                if (name != null && !name.Equals(""))
                {
                    ReferenceObject reference = null;

                    try
                    {
                        // Any failure of the service call is wrapped as an XMSException with the
                        // original as inner exception; errors from decoding or dereferencing below
                        // are not wrapped.
                        reference = jndiService.lookup(envItems, name);
                    }
                    catch (Exception e)
                    {
                        throw ExceptionHelper.Create(typeof(XMSException),
                                         "COS_SERVICE_ERROR_XMSAO0201",
                                         null,
                                         tc.NLSHelper, this, e);
                    }
                    // A null reply means the name is unknown, and Lookup returns null.
                    if (reference != null)
                    {
                        StringItem[] stringItemArray = reference.properties;
                        
                        Hashtable decodedMap = new Hashtable();
                        
                        if (stringItemArray != null)
                        {
                            for (int i = 0; i < stringItemArray.Length; i++)
                            {
                                // Add throws ArgumentException if the reply repeats a property
                                // key.
                                decodedMap.Add(stringItemArray[i].key,
                                    stringItemArray[i].value);
                            }
                        }
                        
                        // The map is replaced by whatever GetStringDecodedMap returns before it
                        // reaches Reference.
                        decodedMap = JcaReferenceUtils.GetStringDecodedMap(decodedMap);
                        
                        Reference objReference = new Reference(reference.className,
                            decodedMap);

                        if (objReference != null)
                        {
                            // COS naming makes Dereference convert these properties into WMQ short
                            // keys before asking the WMQ factory.
                            objReference.InstanceType = Reference.AdminInstanceType.CosnamingContext;

                            ret = objReference.Dereference();
                        }
                    }
                }
                if (tc.DebugEnabled)
                    Tr.Debug(tc, "Object " + (ret == null ? "not found" : "found"));
                return ret;
            }
            finally
            {
                if (tc.EntryEnabled)
                    Tr.Exit(tc, "Lookup");
            }
        }

        public override void Close()
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "Close");

            // Disposes the proxy before closing the base context.
            jndiService.Dispose();
            base.Close();

            if (tc.EntryEnabled)
                Tr.Exit(tc, "Close");
        }
    }
}
