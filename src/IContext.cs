namespace IBM.XMS
{
    /// <summary>
    /// A naming context from which administered objects are looked up.
    /// </summary>
    public interface IContext
    {
        /// <summary>
        /// Returns the administered object bound to the given name.
        /// </summary>
        object Lookup(string name);

        /// <summary>
        /// Closes the context.
        /// </summary>
        void Close();
    }
}
