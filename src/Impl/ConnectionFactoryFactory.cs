/*
 * Maps a connection type constant to a shared core connection factory instance, throwing
 * PlatformNotSupportedException with the type's number as the message for any type other than
 * CT_WPM or CT_RTT.
 */
using System;

using IBM.XMS.Util;
using IBM.XMS.Core;
using IBM.XMS.SIB.Trm;
using IBM.XMS.WMQI;

namespace IBM.XMS.Impl
{
	internal class ConnectionFactoryFactory
	{
		internal static ISICoreConnectionFactory GetFactory(int connectionType)
		{
			ISICoreConnectionFactory factory = null;

			switch (connectionType)
			{
				case XMSC.CT_WPM:
					factory = TrmSICoreConnectionFactory.Instance;
					break;
				case XMSC.CT_WMQ:
					// CT_WMQ is rejected exactly like an unknown value, so no factory is returned
					// for it.
					throw new PlatformNotSupportedException(connectionType.ToString());
				case XMSC.CT_RTT:
					XMSClasses.GetType("IBM.XMS.WMQI", "IBM.XMS.WMQI.WmqiConnectionFactory");
					factory = WmqiConnectionFactory.Instance;
					break;
				default:
					throw new PlatformNotSupportedException(connectionType.ToString());
			}
			// Each branch reaching this return has assigned an Instance, because every other
			// branch throws.
			return factory;
		}

		// Trace support
		static private TraceComponent tc = Tr.Register("ConnectionFactoryFactory", "XmsExternal", "IBM.XMS.CWSIAXMSMessages");
	}

}
