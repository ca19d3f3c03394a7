namespace IBM.XMS.Formats.MFP.SIB.TRM
{
    /// <summary>
    /// The kinds of TRM first contact message; the value leads the encoded message as an i16.
    /// </summary>
    public enum TrmFirstContactMessageType
    {
        ClientBootstrapRequest = 1,
        ClientBootstrapReply = 2,
        ClientAttachRequest = 3,
        ClientAttachReply = 4
    }
}
