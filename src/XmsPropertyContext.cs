namespace IBM.XMS
{
    /// <summary>
    /// An object whose properties can be set.
    /// </summary>
    public interface XmsPropertyContext
    {
        /// <summary>
        /// Sets the value of an int property.
        /// </summary>
        void SetIntProperty(string name, int value);

        /// <summary>
        /// Sets the value of a string property.
        /// </summary>
        void SetStringProperty(string name, string value);
    }
}
