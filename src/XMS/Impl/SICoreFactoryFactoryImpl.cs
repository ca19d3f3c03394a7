using System;

using IBM.XMS;
using IBM.XMS.Util;

namespace IBM.XMS.Impl
{
    /// <summary>
    /// The factory factory of a connection type whose connections come from an SICore connection factory.
    /// </summary>
    public abstract class SICoreFactoryFactoryImpl : XMSFactoryFactory
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(SICoreFactoryFactoryImpl), "XmsExternal", "IBM.XMS.CWSIAXMSMessages");

        private int connectionType_;
        private IConnectionMetaData metaData_ = new ConnectionMetaDataImpl();

        internal SICoreFactoryFactoryImpl(int connectionType)
        {
            connectionType_ = connectionType;
        }

        public override IConnectionMetaData MetaData
        {
            get { return metaData_; }
        }

        public override IConnectionFactory CreateConnectionFactory()
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "CreateConnectionFactory", connectionType_);

            IConnectionFactory factory = new ConnectionFactoryImpl(connectionType_);

            if (tc.EntryEnabled) Tr.Exit(tc, "CreateConnectionFactory");
            return factory;
        }

        public override IDestination CreateQueue(string name)
        {
            return DestinationImpl.CreateQueue(name);
        }

        public override IDestination CreateTopic(string name)
        {
            return DestinationImpl.CreateTopic(name);
        }
    }
}
