using IBM.XMS.Core;

namespace IBM.XMS.Formats.MFP.SIB.TRM
{
    /// <summary>
    /// Asks a named messaging engine to accept a client (after a redirecting bootstrap reply).
    /// </summary>
    public interface ITrmClientAttachRequest
    {
        string BusName { get; set; }

        string UserId { get; set; }

        string Password { get; set; }

        string CredentialType { get; set; }

        string MeName { get; set; }

        string SubnetName { get; set; }

        byte[] Encode(ICommsConnection connection);
    }
}
