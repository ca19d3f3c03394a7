using IBM.XMS;
using IBM.XMS.Util;

namespace IBM.XMS.Comms.Channels
{
  /// <summary>
  /// The HttpTunnelChannelFactory creates a channel factory for a tunnelled HttpChannel
  /// </summary>
  class HttpTunnelChannelFactory : ChannelFactory {

    private static readonly 
      TraceComponent tc = 
      Tr.Register(typeof(HttpTunnelChannelFactory),
              "XmsComms",
              "IBM.XMS.CWSICMessages");

    private HttpChannelFactory channelFactory;

    /// <summary>
    /// Construct a tunnelled HttpChannel factory from the supplied HttpChannel factory.
    /// </summary>
    /// <param name="channelFactory"></param>
    public HttpTunnelChannelFactory(HttpChannelFactory channelFactory) {
      this.channelFactory = channelFactory;
    }

    /// <summary>
    /// Return a tunnelled channel overlaid on the inner channelfactory channel.
    /// </summary>
    public override IChannel CreateChannel() {
      // The cast assumes the inner factory always creates an HttpChannel, or it throws
      // InvalidCastException. Each call wraps a fresh inner channel, so tunnelled channels never
      // share one.
      return new HttpTunnelChannel((HttpChannel)channelFactory.CreateChannel());
    }
  } // HttpTunnelChannelFactory
} // namespace
