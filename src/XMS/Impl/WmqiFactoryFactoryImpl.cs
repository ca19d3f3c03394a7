using System;

using IBM.XMS;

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
    }
}
