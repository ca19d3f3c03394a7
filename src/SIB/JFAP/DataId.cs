/*
 * Three short-backed identifiers, numbered explicitly from 1 to 3.
 */
namespace IBM.XMS.SIB.JFAP
{
    internal enum DataId : short
    {
        ProbeId = 1,
        Message = 2,
        Reason = 3
    }
}
