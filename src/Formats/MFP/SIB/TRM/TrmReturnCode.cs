namespace IBM.XMS.Formats.MFP.SIB.TRM
{
    /// <summary>
    /// Outcome carried by a TRM bootstrap or attach reply.
    /// </summary>
    public enum TrmReturnCode
    {
        OK = 0,
        NOK = 1,
        Redirect = 2
    }
}
