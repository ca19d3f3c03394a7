namespace IBM.XMS
{
    /// <summary>
    /// The type of a destination.
    /// </summary>
    public enum DestinationType
    {
        /// <summary>
        /// Starts at 1, so default(DestinationType), which is 0, matches neither member.
        /// </summary>
        Queue = 1,
        Topic = 2
    }
}
