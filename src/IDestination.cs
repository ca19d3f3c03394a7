using System;

namespace IBM.XMS
{
    /// <summary>
    /// A queue or topic.
    /// </summary>
    public interface IDestination : XmsPropertyContext, XmsReadablePropertyContext, IDisposable
    {
        /// <summary>
        /// Gets the type of the destination.
        /// </summary>
        DestinationType TypeId
        {
            // Decides whether the destination is addressed by a queue name or a topic.
            get;
        }
    }
}
