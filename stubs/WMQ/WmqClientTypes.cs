// Stand-in for the IBM MQ client (NMQI) and the XMS WMQ provider classes: the type names that
// ImplementationPackages.cs declares its WMQ interfaces with. No WMQ provider exists in this code base.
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
