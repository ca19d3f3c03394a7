using System;

using IBM.XMS;

namespace IBM.XMS.Client.Impl
{
    /// <summary>
    /// The factory factory of the XMS client providers. The only one, WebSphere MQ, is not in this library.
    /// </summary>
    internal sealed class XmsFactoryFactoryImpl
    {
        /// <summary>
        /// No instances are created; access is only through the static member.
        /// </summary>
        private XmsFactoryFactoryImpl()
        {
        }

        /// <summary>
        /// Always throws. The message carries the requested connection type number.
        /// </summary>
        internal static XMSFactoryFactory GetClientFactory(int connectionType)
        {
            throw new PlatformNotSupportedException(connectionType.ToString());
        }
    }
}
