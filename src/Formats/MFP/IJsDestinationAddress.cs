using IBM.XMS.Core;
using IBM.XMS.Util;

namespace IBM.XMS.Formats.MFP
{
    /// <summary>
    /// A destination on the bus: its name, the bus it belongs to and, for a temporary
    /// or localised destination, the uuid of the messaging engine that holds it.
    /// </summary>
    public interface IJsDestinationAddress : ISIDestinationAddress
    {
        bool LocalOnly { get; }

        SIBUuid8 ME { get; }

        string BusName { get; }
    }
}
