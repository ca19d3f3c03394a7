using System;

using IBM.XMS;

namespace IBM.XMS.Impl
{
    /// <summary>
    /// Information about the connections of a factory factory.
    /// </summary>
    internal class ConnectionMetaDataImpl : IConnectionMetaData
    {
    }
}
