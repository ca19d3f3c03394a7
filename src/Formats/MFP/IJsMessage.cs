using System.Collections;

using IBM.XMS.Core;

namespace IBM.XMS.Formats.MFP
{
    /// <summary>
    /// A message as the comms layer handles it. Encode gives the parts whose concatenation is the
    /// encoded message; JsMessageFactory.CreateInboundJsMessage turns such bytes back into a message.
    /// </summary>
    public interface IJsMessage : ISIBusMessage
    {
        IList Encode(ICommsConnection connection);

        SIMessageHandle MessageHandle { get; set; }

        IJsMessage Received { get; }

        int RedeliveredCount { get; set; }

        long RemainingTimeToLive { get; }
    }
}
