using IBM.XMS.Formats.MFP;

namespace IBM.XMS.SIB.Comms.Client.ProxyQueue
{
  /// <summary>
  /// The proxy queue of a browser session.
  /// </summary>
  internal interface IBrowserProxyQueue : IProxyQueue
  {
    /// <summary>
    /// Browser queues are read through Next, not through a callback.
    /// </summary>
    IJsMessage Next();

    BrowserSessionProxy IBrowserSession { set; }

    void Reset();

    void Close();
  }
}
