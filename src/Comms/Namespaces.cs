// Namespaces that some files import and that hold no types.
namespace IBM.XMS.Comms.Internal.Conn
{
}

namespace IBM.XMS.Comms.Trm
{
}

namespace IBM.XMS.Comms.Matching
{
}

namespace IBM.XMS.Comms.XmsExceptions
{
}
