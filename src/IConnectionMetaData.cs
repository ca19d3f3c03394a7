namespace IBM.XMS
{
    /// <summary>
    /// Information about a connection.
    /// </summary>
    public interface IConnectionMetaData
    {
    }
}
