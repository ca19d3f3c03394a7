// Stand-in for the IBM MQ client (NMQI) and the XMS WMQ provider classes: the type names that
// ImplementationPackages.cs declares its WMQ interfaces with, and the WMQ factory factory that Reference.cs asks
// for administered objects. No WMQ provider exists in this code base.
namespace IBM.WMQ.Nmqi
{
    public class Phobj
    {
    }

    public class Hconn
    {
    }

    public class NmqiEnvironment
    {
    }

    public class NmqiMQ
    {
    }
}

namespace IBM.XMS.Client.WMQ
{
    public interface WmqConnection
    {
    }

    public interface WmqDestination
    {
    }
}

namespace IBM.XMS.Client.Impl
{
    public class WmqFactoryFactoryImpl
    {
        // No WMQ provider: no administered object becomes a WMQ object.
        public static object GetObject(IBM.XMS.Admin.Reference reference)
        {
            return null;
        }
    }
}
