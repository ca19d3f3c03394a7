namespace IBM.XMS.Comms.Matching
{
}

namespace IBM.XMS.Comms.XmsExceptions
{
}
