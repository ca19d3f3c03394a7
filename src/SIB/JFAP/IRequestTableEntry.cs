/*
 * Table entry that pairs a request id with its receive and send listeners and a state object.
 */
namespace IBM.XMS.SIB.JFAP
{
    internal interface IRequestTableEntry
    {
        IReceiveListener ReceiveListener { get; }
        ISendListener    SendListener    { get; }
        ushort           Id              { get; }
        object           State           { get; }
    }
}
