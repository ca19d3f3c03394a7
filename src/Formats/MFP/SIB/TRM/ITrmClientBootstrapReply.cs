using System.Collections;

using IBM.XMS.Core;

namespace IBM.XMS.Formats.MFP.SIB.TRM
{
    /// <summary>
    /// The answer to a bootstrap request. ReturnCode is a TrmReturnCode; for NOK, FailureReason
    /// holds a message key followed by its inserts; for Redirect, EndPointData holds the UTF-8 XML
    /// end point the client attaches to next.
    /// </summary>
    public interface ITrmClientBootstrapReply
    {
        int ReturnCode { get; set; }

        IList FailureReason { get; set; }

        string MessageEngineName { get; set; }

        string BusName { get; set; }

        string SubnetName { get; set; }

        byte[] EndPointData { get; set; }

        byte[] Encode(ICommsConnection connection);
    }
}
