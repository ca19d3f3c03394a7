/*
 * Creates connections by translating its XMS properties into SICore connection properties,
 * choosing the core connection factory for its connection type and opening a core connection with
 * its user id and password.
 */
using System;

using IBM.XMS;
using IBM.XMS.Core;
using IBM.XMS.Util;

namespace IBM.XMS.Impl
{
    /// <summary>
    /// A connection factory: its properties become the SICore connection properties of the connections it creates.
    /// </summary>
    internal class ConnectionFactoryImpl : XmsPropertyContextImpl, IConnectionFactory
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(ConnectionFactoryImpl), "XmsExternal", "IBM.XMS.CWSIAXMSMessages");

        /// <summary>
        /// The type is stored as a property so CreateConnection can read it back like any other
        /// setting.
        /// </summary>
        internal ConnectionFactoryImpl(int connectionType)
        {
            SetIntProperty(XMSC.CONNECTION_TYPE, connectionType);
        }

        public IConnection CreateConnection()
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "CreateConnection");

            ISICoreConnection coreConnection = null;
            try
            {
                SICoreConnectionProperties connectionProperties = PropertyMapper.XmsToSIConnectionFactoryProperties(properties_);
                ISICoreConnectionFactory factory = ConnectionFactoryFactory.GetFactory(GetIntProperty(XMSC.CONNECTION_TYPE));
                coreConnection = factory.CreateConnection(GetStringProperty(XMSC.USERID), GetStringProperty(XMSC.PASSWORD), connectionProperties);
            }
            catch (Exception e)
            {
                // Any failure in mapping, factory lookup or connecting comes out as an XMS
                // exception; one that already is an XMS exception passes through unchanged.
                throw ExceptionMapper.Map(e, "CreateConnection", "XMS_IMPL_1", this);
            }

            // Reached only if none of the steps above threw.
            IConnection connection = new ConnectionImpl(coreConnection);

            if (tc.EntryEnabled) Tr.Exit(tc, "CreateConnection", connection);
            return connection;
        }
    }
}
