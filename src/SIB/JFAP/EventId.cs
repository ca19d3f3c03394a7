/*
 * Short-typed event codes; JFAPInternalError is 0 and the rest count up from 1.
 */
namespace IBM.XMS.SIB.JFAP
{
    internal enum EventId : short
    {
        JFAPInternalError  = 0,
        ConnectionQuiescing,
        MEQuiescing,
        METerminated,
        AsyncException
    }
}
