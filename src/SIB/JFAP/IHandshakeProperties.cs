/*
 * Settable handshake values: major and minor versions, FAP level, size limits, heartbeat, source
 * ME name, capabilities and product id.
 */
namespace IBM.XMS.SIB.JFAP
{
    internal interface IHandshakeProperties
    {
	    short MinorVersion { get; set;}
	    short MajorVersion { get; set;}
	    short FAPLevel { get; set;}
	    /// <summary>
	    /// Declared as long, while MaxTransmissionSize is an int.
	    /// </summary>
	    long MaxMessageSize { get; set;}
	    short HeartbeatInterval { get; set;}
	    string SourceMEName { get; set;}
	    short Capabilities { get; set;}
	    int MaxTransmissionSize { get; set;}
	    ProductId ProductId { get; set; }
    }
}
