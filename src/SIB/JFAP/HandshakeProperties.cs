/*
 * Short identifiers, numbered 1 through 11, for the properties a handshake can carry, from product
 * version to product id.
 */
namespace IBM.XMS.SIB.JFAP
{
    internal enum HandshakeProperties : short
    {
        ProductVersion = 1,
        FAPLevel = 2,
        MaxMessageSize = 3,
        MaxTransmissionSize = 4,
        HeartbeatInterval = 5,
        SourceMessageEngineName = 6,
        Capabilities = 7,
        ConnectionObjectId = 8,
        UserId = 9,
        Password = 10,
        ProductId = 11
    }
}
