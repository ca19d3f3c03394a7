namespace IBM.XMS.SIB.JFAP
{
    /// <summary>
    /// The state of a JFAP connection.
    /// </summary>
    internal enum ConnectionState
    {
        /// <summary>
        /// Open is the first member and value 0, so it is the default state.
        /// </summary>
        Open,
        Invalidating,
        Closed
    }
}
