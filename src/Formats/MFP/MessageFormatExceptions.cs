using System;

namespace IBM.XMS.Formats.MFP
{
    /// <summary>
    /// Thrown when a message cannot be encoded for the wire.
    /// </summary>
    public class MessageEncodeFailedException : Exception
    {
        public MessageEncodeFailedException(string message) : base(message)
        {
        }

        public MessageEncodeFailedException(string message, Exception cause) : base(message, cause)
        {
        }
    }

    /// <summary>
    /// Thrown when bytes from the wire cannot be decoded into a message.
    /// </summary>
    public class MessageDecodeFailedException : Exception
    {
        public MessageDecodeFailedException(string message) : base(message)
        {
        }

        public MessageDecodeFailedException(string message, Exception cause) : base(message, cause)
        {
        }
    }

    /// <summary>
    /// Thrown when a copy of a message cannot be made.
    /// </summary>
    public class MessageCopyFailedException : Exception
    {
        public MessageCopyFailedException(string message) : base(message)
        {
        }

        public MessageCopyFailedException(string message, Exception cause) : base(message, cause)
        {
        }
    }
}
