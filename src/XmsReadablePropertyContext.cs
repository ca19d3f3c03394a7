namespace IBM.XMS
{
    /// <summary>
    /// An object whose properties can be read.
    /// </summary>
    public interface XmsReadablePropertyContext
    {
        /// <summary>
        /// Gets the value of an int property.
        /// </summary>
        int GetIntProperty(string name);

        /// <summary>
        /// Gets the value of a string property.
        /// </summary>
        string GetStringProperty(string name);
    }
}
