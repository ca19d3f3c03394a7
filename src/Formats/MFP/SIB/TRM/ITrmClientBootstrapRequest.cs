using IBM.XMS.Core;

namespace IBM.XMS.Formats.MFP.SIB.TRM
{
    /// <summary>
    /// Asks a messaging engine of the bus to accept a client, or to say where it should attach.
    /// </summary>
    public interface ITrmClientBootstrapRequest
    {
        string BusName { get; set; }

        string UserId { get; set; }

        string Password { get; set; }

        string CredentialType { get; set; }

        string TargetGroupName { get; set; }

        string TargetGroupType { get; set; }

        string TargetSignificance { get; set; }

        string ConnectionProximity { get; set; }

        string ConnectionMode { get; set; }

        string TargetTransportChain { get; set; }

        string BootstrapTransportChain { get; set; }

        byte[] Encode(ICommsConnection connection);
    }
}
