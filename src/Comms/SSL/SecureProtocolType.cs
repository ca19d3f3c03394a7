namespace IBM.XMS.Comms.SSL
{
    /// <summary>
    /// The protocols a secure socket may use.
    /// </summary>
    public enum SecureProtocolType
    {
        None = 0,
        SSL2 = 0x1,
        TLS1 = 0x2,
        Tls = TLS1
    }
}
