/*
 * Opens an outbound channel to the endpoint and transport in the connection properties and wraps
 * it in a comms connection. Send and Receive go straight through that connection, and
 * RequestReplyExchange is a send followed by a read into the reply buffer. Activate starts a
 * thread that reads segments through a SegmentReader and hands each to the receive listener. Any
 * exception ends that loop after a SIConnectionLostException is reported to the listener. Close
 * shuts the channel and joins the listener thread, so no callback runs after it returns.
 */
using System;
using System.Net;
using System.Threading;
using IBM.XMS.Comms;
using IBM.XMS.Comms.Channels;
using IBM.XMS.Core;
using IBM.XMS.Util;

namespace IBM.XMS.WMQI
{
  internal class ConversationImpl : IConversation, IDisposable
  {
    private static readonly TraceComponent tc = Tr.Register(
      typeof(ConversationImpl), "XmsWmqi", "IBM.XMS.CWSWIMessages");

    private IChannel channel = null;
    private IBM.XMS.Comms.IConnection connection = null;
    private bool isClosed = false;
    private Thread listenerThread;

    private IReceiveListener receiveListener;
    private SegmentReader segmentReader;

    internal ConversationImpl(ConnectionProperties connProps, IReceiveListener receiveListener, BaseConfig baseConfig)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "ConversationImpl");

      ConnectionTarget ct = new ConnectionTarget((IPEndPoint)connProps.EndPoint, connProps.Transport);
      this.channel = ChannelFactory.CreateOutboundChannel(ct, connProps.LocalAddress);
      this.connection = IBM.XMS.Comms.ConnectionFactory.NewConnection(channel);
      // Segments are limited to the configured maximum message size plus the extra allowance.
      this.segmentReader = new SegmentReader(this, baseConfig.maxMessageSize + baseConfig.messageSizeExtraAllowance);

      this.receiveListener = receiveListener;

      if (tc.EntryEnabled) Tr.Exit(tc, "ConversationImpl");
    }

    public void Activate()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Activate");

      listenerThread = new Thread(this.MessageListener);
      listenerThread.Start();

      if (tc.EntryEnabled) Tr.Exit(tc, "Activate");
    }

    public void Close()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Close");

      lock(this)
      {
        if(!isClosed)
        {
          SocketBasedChannel socketChannel = channel as SocketBasedChannel;
          // A socket channel is shut down first, so a listener blocked reading from it can end
          // before the join below.
          if (socketChannel != null) socketChannel.Shutdown(); else channel.Close();
          Thread listener = listenerThread;
          // Skipping the join when Close runs on the listener thread itself, for example from
          // OnError, avoids a thread waiting on itself forever.
          if (listener != null && listener.IsAlive && listener != Thread.CurrentThread)
          {
            listener.Join(); // ensure that no more callbacks occur
          }
          channel.Close();
          isClosed = true;
        }
      }

      if (tc.EntryEnabled) Tr.Exit(tc, "Close");
    }

    public void Send(IByteBuffer data)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Send");
      if (tc.DebugEnabled)
      {
        Tr.Bytes(null, data.ByteArray, data.Position, data.NumberRemaining, "Send");
      }
      connection.Send(data);
      if (tc.EntryEnabled) Tr.Exit(tc, "Send");
    }

    public int RequestReplyExchange(IByteBuffer data, IByteBuffer reply)
    {
      Send(data);
      // The reply is read into the buffer's remaining space, starting at its current position.
      return Receive(reply, reply.Position, reply.NumberRemaining);
    }


    public int Receive(IByteBuffer data, int offset, int len)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Receive");
      // The limit bounds the read to len bytes; afterwards the position is reset to offset, so the
      // caller reads the received bytes from their start.
      data.Position = offset;
      data.Limit = offset + len;
      int result = connection.Receive(data);
      data.Position = offset;
      if (tc.EntryEnabled) Tr.Exit(tc, "Receive" , result);
      return result;
    }

    public void Dispose(bool disposing)
    {
      Close();
    }

    public void Dispose()
    {
      Dispose(true);
      System.GC.SuppressFinalize(this);
    }

    private void MessageListener()
    {
      if(tc.EntryEnabled) Tr.Entry(tc, "MessageListener");

      while(true)
      {
        try
        {
          IByteBuffer data = segmentReader.Get();
          receiveListener.OnNewData(data, this, null);
        }
        catch(ThreadAbortException)
        {
          // listener thread aborted, just exit normally
          break;
        }
        catch(Exception e)
        {
          if (tc.EventEnabled) Tr.Exception(tc, e);
          // Clearing listenerThread before calling OnError means a Close made from that callback
          // finds no thread to join.
          listenerThread = null;
          receiveListener.OnError(new SIConnectionLostException(e), this, null);
          break;
        }
      }

      if(tc.EntryEnabled) Tr.Exit(tc, "MessageListener");
    }
  }
}
