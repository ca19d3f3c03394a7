using System;
using System.Collections;
using System.Reflection;

namespace IBM.XMS
{
    /// <summary> 
    /// XMSC initial context object.
    /// Use InitialContext to get administered objects.
    /// An InitialContext can also provide the means to store and bind administered objects in some 
    /// administered objects name space.
    /// </summary> 
    public class InitialContext : IContext
    {
        #region Constants
        /// <summary>
        /// File URL prefix.
        /// </summary>
        public const string FILE_URL_PREFIX = "file://";

        /// <summary>
        /// LDAP URL prefix.
        /// </summary>
        public const string LDAP_URL_PREFIX = "LDAP://";

        /// <summary>
        /// HTTP URL prefix.
        /// </summary>
        public const string HTTP_URL_PREFIX = "http://";

        /// <summary>
        /// COSNAMING URL prefix.
        /// </summary>
        public const string COSNAMING_URL_PREFIX = "cosnaming://";

        /// <summary>
        /// WEBSERVICES URL prefix.
        /// </summary>
        public const string WEBSERVICES_URL_PREFIX = "wsvc://";
        #endregion

        #region Fields
        private const string INITIAL_CONTEXT_ASSEMBLY = "IBM.XMS.Admin";
        private const string INITIAL_CONTEXT_FACTORY_CLASSNAME = "IBM.XMS.Admin.InitialContextFactory";

        private IContext context;
        /// <summary>
        /// Initial context environment properties.
        /// </summary>        
        protected Hashtable env = new Hashtable();
        #endregion

        /// <summary>
        /// Parameter-less constructor
        /// </summary>
        protected InitialContext()
        {
        }

        /// <summary>
        /// Constructor with environment properties.
        /// </summary>
        public InitialContext(Hashtable env)
        {
            // With a null env the default empty table is kept and no context is built, so Lookup
            // throws until XMSC_IC_URL is added.
            if (env != null)
            {
                this.env = env;
                GetInitialContext();
            }
        }

        #region Methods

        /// <summary>
        /// Adds a new environment property to the current object's environment.
        /// </summary>
        public object AddToEnvironment(string propName, object propVal)
        {
            // The Hashtable indexer gives null for an absent key, so null is returned both for a
            // new property and for one previously set to null.
            object prevVal = env[propName];
            env[propName] = propVal;
            // Only this exact, case-sensitive key rebuilds the context. Other properties take
            // effect only at the next rebuild.
            if (propName.Equals("XMSC_IC_URL"))
            {
                GetInitialContext();
            }
            return prevVal;
        }

        /// <summary>
        /// Removes an environment property from the current object's environment.
        /// </summary>
        public object RemoveFromEnvironment(string propName)
        {
            // Removing XMSC_IC_URL does not drop an existing context; Lookup keeps using it.
            object prevVal = env[propName];
            env.Remove(propName);
            return prevVal;
        }

        /// <summary>
        /// Gets the current object's environment.
        /// </summary>
        public Hashtable Environment
        {
            // This is the live table. Editing it directly skips the context rebuild that
            // AddToEnvironment does for XMSC_IC_URL.
            get { return env; }
        }

        /// <summary>
        /// Retrieve a administered object from this object's context.
        /// </summary>
        public virtual object Lookup(string name)
        {
            if (context != null)
            {
                return context.Lookup(name);
            }
            else
            {
                // The error inserts the key name and its current value, which is null if the URL
                // was never set.
                throw XMSFactoryFactory.CreateXMSAPIException(typeof(IllegalStateException),
                                                      "NO_INITIAL_CONTEXT_URL_XMSAP0002",
                                                      new Object[] { "XMSC_IC_URL", env["XMSC_IC_URL"] },
                                                      this,
                                                      null,
                                                      null);
            }
        }

        /// <summary>
        /// Closes the naming context this InitialContext represent and releases all resources attached to the naming context.
        /// </summary>
        public virtual void Close()
        {
            if (context != null)
            {
                context.Close();
            }
            env.Clear();
        }

        /// <summary>
        /// Gets the IContext instance based on the environment properties
        /// </summary>
        private IContext GetInitialContext()
        {
            try
            {
                // Without XMSC_IC_URL the current context is left as it was, possibly null.
                if (env != null && env.ContainsKey("XMSC_IC_URL"))
                {
                    context = IBM.XMS.Admin.InitialContextFactory.GetInitialContext(env);
                }
            }
            catch (TargetInvocationException e)
            {
                // Only TargetInvocationException is translated, and its inner exception becomes
                // the linked cause. Any other exception propagates unchanged.
                throw XMSFactoryFactory.CreateXMSAPIException(typeof(XMSException),
                                                              "UNABLE_TO_CREATE_INITIALCONTEXT_XMSAP0001",
                                                              new Object[] { env["XMSC_IC_URL"] },
                                                              this,
                                                              e.InnerException,
                                                              null);
            }
            return context;
        }

        #endregion
    }
}
