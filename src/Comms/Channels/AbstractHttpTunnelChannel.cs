/*
 * Wraps an AbstractHttpChannel and registers a new HttpTunnel as its watcher at construction, so
 * the tunnel sees each request and response that channel handles. Dispose runs only once; it
 * clears the tunnel and then disposes the wrapped channel.
 */
using System.Threading;

using IBM.XMS.Util;

namespace IBM.XMS.Comms.Channels
{
  internal abstract class AbstractHttpTunnelChannel : AbstractChannel
  {
    static readonly TraceComponent tc = Tr.Register(typeof(AbstractHttpTunnelChannel),
                                   "XmsComms",
                                   "IBM.XMS.CWSICMessages");

    /// <summary>
    /// Volatile because Dispose sets it to null and other threads may read it.
    /// </summary>
    protected volatile HttpTunnel tunnel;
    protected AbstractHttpChannel channel;

    protected AbstractHttpTunnelChannel(AbstractHttpChannel channel)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "AbstractHttpTunnelChannel");
      }
      this.channel = channel;

      tunnel = new HttpTunnel();
      channel.RegisterWatcher(tunnel);

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "AbstractHttpTunnelChannel");
      }
    }

    public override void Dispose()
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "Dispose");
      }

      // Only the first Dispose call passes this check; later calls trace their exit and return.
      if (Interlocked.Increment(ref disposed_) != 1)
      {
        if (tc.EntryEnabled)
        {
          Tr.Exit(tc, "Dispose");
        }
        return;
      }

      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "Client-side channel is disposing.");
      }

      tunnel = null;
      channel.Dispose();
      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "Dispose");
      }
    }
  }
}
