/*
 * Declares fields for a connection factory that extends WmqPropertyContext and implements
 * ProviderConnectionFactory. Static fields hold state shared by every factory instance: a
 * validator table, a property handler, assembly names and a cached Type with its flag. Each
 * instance holds its own Nmqi environment.
 */
using IBM.XMS.Client.WMQ.Common;
using IBM.XMS.Util;
using IBM.XMS.Util.NLS;
using IBM.XMS.Util.KeyStore;
using System;
using System.Collections;
using Debug = System.Diagnostics.Debug;
using IBM.WMQ.Nmqi;
using IBM.XMS.Client.WMQ.Client;
using IBM.XMS.Client.WMQ.MqInterfaces;
using IBM.XMS.Common;
using IBM.XMS.Provider;
using XmsCoreResources = IBM.XMS.Impl.NLS.XmsCoreResources;
using IBM.XMS.Impl.NLS;

namespace IBM.XMS.Client.WMQ.Factories
{
    /// <summary>
    ///<para>Represents a connection factory used for creating connections within the Point-to-Point or Publish/Subscribe messaging domains.</para>
    /// </summary>
    ///
    public partial class WmqConnectionFactory : WmqPropertyContext, ProviderConnectionFactory
    {
        /* Method tracing */
        private static readonly TraceComponent tc = MqTrace.Register(
                "WmqConnectionFactory",
                typeof(IBM.XMS.Client.WMQ.Resources.XmsWMQCoreResources),
                IBM.XMS.Impl.NLS.XmsCoreResources.BundleName
                );
        
        /// <summary>
        /// Static, so one table is shared by every factory instance; Hashtable keys and values are
        /// untyped objects.
        /// </summary>
        private static Hashtable propertyValidators;

        private IBM.WMQ.Nmqi.NmqiEnvironment nmqiEnvironment;

        /// <summary>
        /// Internal and static, so it is visible across the assembly and shared by all factories
        /// rather than held per instance.
        /// </summary>
        internal static WmqPropertyHandler propertyStore;

        /// <summary>
        /// Both assembly names start as null, so code that reads them must handle the unset case.
        /// </summary>
        private static string IBM_WMQ_BASE_ASSEMBLY_FULLNAME     = null;
        private static string IBM_WMQ_SPI_ASSEMBLY_FULLNAME      = null;
        /// <summary>
        /// A fully qualified type name kept as text, the form a reflective type lookup takes.
        /// </summary>
        private const string  IBM_WMQ_V6_CONNECTION_WRAPPER      = "IBM.XMS.Client.WMQ.MqV6Impl.XmsWmqV6ConnectionWrapper";
        /// <summary>
        /// Paired with the cached Type below; they start as false and null.
        /// </summary>
        private static Boolean loadedMqiCommonServices_          = false;
        private static Type    mqiCommonServicesType_            = null;
        private const  int     INITIAL_CAPACITY                  = 48;

        /// <summary>
        /// Prefix text kept alongside the two override setting names below.
        /// </summary>
        private const string XMS_OVERRIDE_KEY_PREFIX             = "jmscf.";
        private const string XMS_OVERRIDE_CONN_DETAILS           = "overrideConnectionDetails";
        private const string XMS_OVERRIDE_CONN_DETAILS_FILE      = "overrideConnectionDetailsFile";
    }
}
