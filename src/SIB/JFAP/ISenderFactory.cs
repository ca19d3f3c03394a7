/*
 * Makes an ISender for a given comms connection.
 */
using IBM.XMS.Comms;

namespace IBM.XMS.SIB.JFAP
{
    internal interface ISenderFactory
    {
        ISender Make(IBM.XMS.Comms.IConnection connection);
    }
}
