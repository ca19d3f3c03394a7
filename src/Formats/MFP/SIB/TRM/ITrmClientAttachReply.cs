using System.Collections;

using IBM.XMS.Core;

namespace IBM.XMS.Formats.MFP.SIB.TRM
{
    /// <summary>
    /// The answer to an attach request: a TrmReturnCode and, on failure, a message key and its inserts.
    /// </summary>
    public interface ITrmClientAttachReply
    {
        int ReturnCode { get; set; }

        IList FailureReason { get; set; }

        byte[] Encode(ICommsConnection connection);
    }
}
