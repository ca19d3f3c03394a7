namespace IBM.XMS.Formats.MFP
{
    /// <summary>
    /// The kind of body a JMS message carries.
    /// </summary>
    public enum JsBodyType : byte
    {
        None = 0,
        Text = 1,
        Bytes = 2
    }
}
