using System;

using IBM.XMS;
using IBM.XMS.Admin;

namespace IBM.XMS.Impl
{
    /// <summary>
    /// The factory factory for WebSphere MQ Integrator: connections to an RTT broker.
    /// </summary>
    public class WmqiFactoryFactoryImpl : SICoreFactoryFactoryImpl
    {
        private static readonly WmqiFactoryFactoryImpl instance_ = new WmqiFactoryFactoryImpl();

        private WmqiFactoryFactoryImpl()
            : base(XMSC.CT_RTT)
        {
        }

        public static WmqiFactoryFactoryImpl Instance
        {
            get { return instance_; }
        }

        /// <summary>
        /// The object of a WebSphere MQ JMS topic, or of a connection factory with the direct (broker) transport, else null.
        /// </summary>
        public static object GetObject(Reference reference)
        {
            string className = reference.ClassName;
            // "2".Equals treats a missing TRAN (null) as false, so a factory without TRAN is not
            // taken.
            bool directFactory = className.EndsWith("ConnectionFactory") && "2".Equals(reference.Properties["TRAN"]);
            // Requires the WebSphere MQ JMS package plus either a direct-transport connection
            // factory or a topic. For example, com.ibm.mq.jms.MQQueue gives null.
            if (!className.StartsWith("com.ibm.mq.jms.") || !(directFactory || className.EndsWith("Topic")))
            {
                return null;
            }
            return instance_.CreateAdministeredObject(reference);
        }
    }
}
