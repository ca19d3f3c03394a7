using System;
using System.Net.Sockets;
using System.Diagnostics;

using IBM.XMS;
using IBM.XMS.Util;

namespace IBM.XMS.Comms.Channels {
  /// <summary>
  /// Decorator class that overlays the tunnel protocol over the endpoint
  ///  channel as identified by the supplied uri.
  /// 
  /// It returns a channel attached to the appropriate HttpTunnel object, such that
  /// all HTTP requests and responses may be monitored and tunnel state updated to 
  /// reflect the current session configuration.
  /// </summary>
  class HttpTunnelChannel : AbstractHttpTunnelChannel
  {
    private static readonly
      TraceComponent tc =
        Tr.Register(typeof(HttpTunnelChannel),
      "XmsComms",
      "IBM.XMS.CWSICMessages");

    public HttpTunnelChannel(HttpChannel channel)
      :base(channel)
    {
      // A zero-byte Receive runs the tunnel bookkeeping once at construction. It pushes the retry
      // interval to the wrapped channel and restarts a tunnel already flagged closed, all before
      // the first Send.
      this.Receive(new byte[1], 0, 0);
    }

    #region Public Methods
    /// <summary>
    /// Send data with tunnel - generate proper URI 
    /// and add all required Cookies to the HTTP request
    /// </summary>
    /// <param name="buffer"></param>
    /// <param name="offset"></param>
    /// <param name="count"></param>
    /// <returns></returns>
    public override int Send(Byte[] buffer, int offset, int count)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Send");
      int bytes = 0;
      try
      {
        if (tc.DebugEnabled) {
          Tr.Debug(tc, "HttpTunnelChannel: Send invoked. Buffer is "+buffer.Length+" bytes. Offset = "+offset+". Count = "+count);
          Tr.Bytes(tc, buffer, offset, count, "HttpTunnelChannel: Send is attempting to send :");
        }
        // The data goes out in blocks of at most 32768 bytes. For example, count 70000 is sent as
        // 32768, 32768 and 4464.
        while (bytes < count) {
          int result=0;
          // compute length of blocks to send: max length is 32768 bytes
          int blocksize = Math.Min(count - bytes, 32768);
          // pass the retry interval onto the Channel being passed
          // the configured settings, so that underlying protocol may 
          // apply them correctly
          channel.RetryInterval = tunnel.RetryInterval;
          result=channel.Send(buffer, (offset + bytes), blocksize);
          if (tc.DebugEnabled) Tr.Debug(tc, "Http tunnel channel: send returned "+result);
          // Only a block accepted whole is counted. On a short send the loop stops, so the
          // returned total covers complete blocks only and can be less than count.
          if (blocksize==result)
          {
            bytes += result;
            // The client sequence number advances once per block, not once per call.
            tunnel.IncrementClientSequenceNumber();
          }
          else
          {
            if (tc.DebugEnabled) Tr.Debug(tc, "Http tunnel channel: failed to send required data");
            break;
          }
        }
      }
      catch (ObjectDisposedException ode)
      {
        if (tc.EventEnabled) Tr.Exception(tc, ode);
        // A disposed wrapped channel disposes this channel too before the exception is rethrown.
        this.Dispose();
        throw ode;
      }
      catch (Exception e)
      {
        if (tc.EventEnabled) Tr.Exception(tc, e);
        throw e;
      }
      finally
      { // deal with requested close of connection
        // This runs even while an exception is propagating, so a tunnel flagged closed during the
        // send is always restarted.
        if (tunnel.Closed == true)
        {
          Restart();
        }
      }

      if (tc.EntryEnabled) Tr.Exit(tc, "Send");
      return bytes;
    } // Send()

    /// <summary>
    /// Tunnel based implementation of the Receive method.
    /// </summary>
    /// <param name="buffer"></param>
    /// <param name="offset"></param>
    /// <param name="count"></param>
    /// <returns></returns>
    override public int Receive (Byte [] buffer, int offset, int count)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Receive");
      int bytes = 0;
      try
      {
        // pass the retry interval onto the Channel being passed
        // the configured settings, so that underlying protocol may 
        // apply them correctly
        channel.RetryInterval = tunnel.RetryInterval;
        bytes = channel.Receive(buffer,offset,count);
        if (tc.DebugEnabled) Tr.Debug(tc, "HttpTunnelChannel: Receive: read "+bytes+"count is "+count);
      }
      catch (ObjectDisposedException ode)
      {
        if (tc.EventEnabled) Tr.Exception(tc, ode);
        // Unlike Send, a disposed wrapped channel leads to a restart attempt here rather than
        // Dispose.
        Restart();
        throw ode;
      }
      catch (Exception e)
      {
        if (tc.EventEnabled) Tr.Exception(tc, e);
        throw e;
      }

      // This is reached only after a successful read.
      if (tunnel.Closed == true)
      {
        Restart();
      }

      if (tc.DebugEnabled) 
      {
        Tr.Bytes(tc, buffer, offset, bytes, "HttpTunnelChannel: RECEIVE : exit "+bytes+"buf:");
      }
      if (tc.EntryEnabled) Tr.Exit(tc, "Receive");
      return bytes;
    } // Receive()

    /// <summary>
    /// Restart never propagates a failure. Any exception, including this channel already being
    /// disposed, is traced and ends in Dispose.
    /// </summary>
    override public void Restart()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Restart");

      try 
      {
        this.ThrowIfDisposed();
        // The closed flag is cleared under the tunnel's lock before the wrapped channel restarts.
        lock(tunnel)
        {
          if (tunnel.Closed == true)
            tunnel.Closed=false;
        }
        channel.Restart();

      }
      catch (Exception e)
      {
        if (tc.EventEnabled) Tr.Exception(tc, e);
        this.Dispose();
      }
      if (tc.EntryEnabled) Tr.Exit(tc, "Restart");
    } // Restart()
    #endregion
  } // HttpTunnelChannel
} // namespace IBM.XMS.Comms.Channels
