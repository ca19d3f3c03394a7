/*
 * Serves as the base for factory factories tied to a single connection type code, which the
 * subclass passes to the constructor. It creates connection factories of that type, plus queues
 * and topics. It also builds administered objects from a Reference: the kind of object is chosen
 * from the class name, and the reference's properties are copied on after mapping them to XMS
 * names. WmqiFactoryFactoryImpl and WpmFactoryFactoryImpl call CreateAdministeredObject from their
 * GetObject methods once they have filtered the class name.
 */
using System;
using System.Collections;

using IBM.XMS;
using IBM.XMS.Admin;
using IBM.XMS.Core;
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
        /// <summary>
        /// One metadata object is kept per factory factory, and the same instance is returned on
        /// every read.
        /// </summary>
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

            // Each call returns a new factory of this connection type.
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

        /// <summary>
        /// The connection factory, queue or topic that an administered object of this connection type's provider
        /// describes, with its properties renamed to XMS names; null when its class names none of them.
        /// </summary>
        internal object CreateAdministeredObject(Reference reference)
        {
            // The reference and its ClassName must be non-null; otherwise a NullReferenceException
            // is thrown here or in the next step.
            if (tc.EntryEnabled) Tr.Entry(tc, "CreateAdministeredObject", reference.ClassName);

            // Only the part after the last dot is used. Example: "com.ibm.mq.jms.MQTopic" gives
            // "MQTopic". With no dot, LastIndexOf returns -1, so the whole name is used.
            string className = reference.ClassName.Substring(reference.ClassName.LastIndexOf('.') + 1);
            XmsPropertyContextImpl administeredObject = null;
            // The order of the tests matters: "Factory" is checked first, so
            // "MQQueueConnectionFactory" becomes a connection factory rather than a queue.
            // Contains is case-sensitive, and a name matching none of the three leaves the result
            // null with no properties set.
            if (className.Contains("Factory"))
            {
                // The cast relies on the connection factory being an XmsPropertyContextImpl.
                administeredObject = (XmsPropertyContextImpl)CreateConnectionFactory();
            }
            else if (className.Contains("Queue"))
            {
                // Destinations start with an empty name. Within this method, the loop below is the
                // only way they receive further properties.
                administeredObject = DestinationImpl.CreateQueue(string.Empty);
            }
            else if (className.Contains("Topic"))
            {
                administeredObject = DestinationImpl.CreateTopic(string.Empty);
            }

            if (administeredObject != null)
            {
                // Native property names are translated into XMS names for this connection type.
                // Each mapped pair is then set in turn, so a name that appears twice keeps its
                // last value.
                foreach (DictionaryEntry property in PropertyMapper.NativeToXms(reference.Properties, (ConnectionType)connectionType_,
                                                                                PropertyMapper.ObjectType.AdminObject, true))
                {
                    administeredObject.SetObjectProperty((string)property.Key, property.Value);
                }
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "CreateAdministeredObject", administeredObject);
            return administeredObject;
        }
    }
}
