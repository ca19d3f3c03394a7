namespace IBM.XMS.Formats.MFP.SIB.TRM
{
    /// <summary>
    /// A TRM first contact message as received; MessageType tells which Make method reads it.
    /// </summary>
    public interface ITrmFirstContactMessage
    {
        TrmFirstContactMessageType MessageType { get; }

        ITrmClientBootstrapRequest MakeInboundTrmClientBootstrapRequest();

        ITrmClientBootstrapReply MakeInboundTrmClientBootstrapReply();

        ITrmClientAttachRequest MakeInboundTrmClientAttachRequest();

        ITrmClientAttachReply MakeInboundTrmClientAttachReply();
    }
}
