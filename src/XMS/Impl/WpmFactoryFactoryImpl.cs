using System;

using IBM.XMS;

namespace IBM.XMS.Impl
{
    /// <summary>
    /// The factory factory for WebSphere Platform Messaging: connections to a SIB messaging engine.
    /// </summary>
    public class WpmFactoryFactoryImpl : SICoreFactoryFactoryImpl
    {
        private static readonly WpmFactoryFactoryImpl instance_ = new WpmFactoryFactoryImpl();

        private WpmFactoryFactoryImpl()
            : base(XMSC.CT_WPM)
        {
        }

        public static WpmFactoryFactoryImpl Instance
        {
            get { return instance_; }
        }
    }
}
