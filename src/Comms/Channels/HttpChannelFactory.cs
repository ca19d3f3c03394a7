/*
 * Builds an HttpChannel from two channels made by a wrapped plain or secure socket factory, one
 * for sends and one for receives. If creating the second channel throws, the first is closed and
 * the exception is rethrown, so no half-built pair stays open.
 */
using IBM.XMS.Util;

namespace IBM.XMS.Comms.Channels
{
  internal class HttpChannelFactory : ChannelFactory
  {
    static readonly TraceComponent tc = Tr.Register(typeof(HttpChannelFactory),
               "XmsComms", "IBM.XMS.CWSICMessages");

    /// <summary>
    /// Set by either constructor, which restricts the wrapped factory to the plain or secure socket
    /// type.
    /// </summary>
    private ChannelFactory channelFactory;

    public HttpChannelFactory(SocketChannelFactory channelFactory)
    {
      this.channelFactory = channelFactory;
    }

    public HttpChannelFactory(SecureSocketChannelFactory channelFactory)
    {
      this.channelFactory = channelFactory;
    }

    public override IChannel CreateChannel()
    {
      IChannel schannel = channelFactory.CreateChannel();
      IChannel rchannel;
      try
      {
        rchannel = channelFactory.CreateChannel();
      }
      catch (System.Exception)
      {
        schannel.Close();
        throw;
      }

      HttpChannel channel = new HttpChannel(schannel, rchannel);

      return channel;
    }
  }
}
