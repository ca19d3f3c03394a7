namespace IBM.XMS
{
    /// <summary>
    /// A message whose body is a stream of bytes.
    /// </summary>
    public interface IBytesMessage : IMessage
    {
        /// <summary>
        /// Gets the length of the body in bytes.
        /// </summary>
        long BodyLength
        {
            // Counts the whole body, however much of it ReadBytes has already read.
            get;
        }

        /// <summary>
        /// Reads bytes from the body into the array and returns the number read.
        /// </summary>
        int ReadBytes(byte[] array);

        /// <summary>
        /// Writes the array to the body.
        /// </summary>
        void WriteBytes(byte[] value);
    }
}
