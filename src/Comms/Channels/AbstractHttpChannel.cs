/*
 * Pairs two underlying channels, one for outgoing requests and one for receive requests, and gives
 * subclasses helpers for an HTTP-style exchange. ReadLine reads one byte at a time into a reusable
 * 1024-byte buffer kept per channel, dropping CR and stopping at LF. WriteRaw keeps calling Send
 * until the whole array is written. The Adjust, Digest and ContinueWithTransmission members
 * forward to an optional HttpWatcher so another object can edit requests, inspect responses and
 * stop retries. With no watcher they do nothing and transmission continues. Dispose uses
 * Interlocked so the two underlying channels are disposed only once.
 */
using System;
using System.Text;
using System.Threading;

using IBM.XMS.Util;


namespace IBM.XMS.Comms.Channels
{
  internal abstract class AbstractHttpChannel : AbstractChannel
  {
    static readonly TraceComponent tc = Tr.Register(typeof(AbstractHttpChannel),
      "XmsComms", "IBM.XMS.CWSICMessages");

    protected static readonly Encoding encoding = Encoding.UTF8;

    protected IChannel sendChannel;
    protected IChannel receiveChannel;

    protected const string EOL = "\r\n";

    const Int32 CR = 13;
    const Int32 LF = 10;

    /// <summary>
    /// Subclasses use this as the retry limit, and retryInterval as the Thread.Sleep delay in
    /// milliseconds between attempts.
    /// </summary>
    protected const int MAXRETRIES = 5;
    protected const int TIMEOUT = 3000;
    internal int retryInterval = 1500;

    /// <summary>
    /// Volatile so the retry loops on other threads see a watcher as soon as it is registered.
    /// </summary>
    protected volatile HttpWatcher watcher = null;

    // optimisations
    byte[] sendResponseBuffer = null;
    byte[] receiveResponseBuffer = null;
    protected AbstractHttpChannel(IChannel schannel, IChannel rchannel)
    {
      sendChannel = schannel;
      receiveChannel = rchannel;
    }

    /// <summary>
    /// Clips count to the bytes that actually exist after offset. For example, a 100-byte buffer
    /// with offset 40 and count 80 gives 60.
    /// </summary>
    protected int CalculateContentLength(byte[] buffer, int offset, int count)
    {
      return Math.Min((buffer.Length - offset), count);
    }

    public override void Dispose()
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "Dispose");
      }

      // Interlocked.Increment returns 1 only to the first caller, so later or concurrent calls
      // return without disposing again.
      if (Interlocked.Increment(ref disposed_) != 1)
      {
        return;
      }

      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "Client-side channel is disposing.");
      }
      sendChannel.Dispose();
      receiveChannel.Dispose();
      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "Dispose");
      }
    }

    /// <summary>
    /// Lazily allocates one 1024-byte buffer per underlying channel and reuses it for every line;
    /// for any other channel it returns null.
    /// </summary>
    private byte[] GetResponseBuffer(IChannel channel)
    {
      byte[] buffer = null;

      if (channel == sendChannel)
      {
        if (sendResponseBuffer == null)
        {
          sendResponseBuffer = new byte[1024];
        }

        buffer = sendResponseBuffer;

      }
      else if (channel == receiveChannel)
      {
        if (receiveResponseBuffer == null)
        {
          receiveResponseBuffer = new byte[1024];
        }
        buffer = receiveResponseBuffer;
      }

      return buffer;
    }

    protected string ReadLine(IChannel channel)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "ReadLine");
      }

      try
      {
        byte[] buffer = GetResponseBuffer(channel);
        int length = buffer.Length;

        int index = 0;
        int numBytes = channel.Receive(buffer, index, 1);

        // The loop ends at LF, on a read that returns something other than one byte, or when index
        // reaches length - 1, which caps a line at 1023 bytes. A CR does not advance index, so the
        // next byte overwrites it. For example, "OK\r\n" leaves index 2, and the result is "OK".
        while (buffer[index] != LF && numBytes == 1 && index < length - 1)
        {

          if (buffer[index] != CR)
          {
            index++;
          }

          numBytes = channel.Receive(buffer, index, 1);
        }

        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "ReadLine read " + encoding.GetString(buffer, 0, index));
        }

        if (tc.EntryEnabled)
        {
          Tr.Exit(tc, "ReadLine");
        }
        // Only the first index bytes are decoded, so the LF and any CR are left out.
        return encoding.GetString(buffer, 0, index);
      }
      catch (Exception e)
      {
        if (tc.EventEnabled)
        {
          Tr.Exception(tc, e);
        }
        throw e;
      }
    }

    protected void WriteRaw(String s, IChannel channel)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "WriteRaw");
      }

      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "WriteRaw: going to send " + s + ".");
      }
      try
      {
        byte[] buffer = encoding.GetBytes(s);
        WriteRaw(buffer, channel);
      }
      catch (Exception e)
      {
        if (tc.EventEnabled)
        {
          Tr.Exception(tc, e);
        }
        throw e;
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "WriteRaw");
      }
    }

    protected void WriteRaw(byte[] buffer, IChannel channel)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "WriteRaw");
      }

      int sent = 0;
      int lastSent = 0;
      // Send may write fewer bytes than asked, so the loop resends from the first unsent byte
      // until the whole array has gone.
      while (sent < buffer.Length)
      {
        lastSent = channel.Send(buffer, sent, buffer.Length - sent);
        sent += lastSent;
      }

      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "WriteRaw sent " + lastSent + " bytes");
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "WriteRaw");
      }
    }

    /// <summary>
    /// Replaces any earlier watcher; there is at most one at a time.
    /// </summary>
    public void RegisterWatcher(HttpWatcher w)
    {
      watcher = w;
    }
    public void AdjustResponse(HttpResponse response)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "AdjustResponse");
      }

      if (watcher != null)
      {
        watcher.AdjustResponse(response);
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "AdjustResponse");
      }
    }
    public void DigestResponse(HttpResponse response, IChannel channel)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "DigestResponse");
      }
      if (watcher != null)
      {
        watcher.DigestResponse(response, channel);
      }
      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "DigestResponse");
      }
    }

    public void AdjustRequest(HttpRequest request)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "AdjustRequest");
      }

      if (watcher != null)
      {
        watcher.AdjustRequest(request);
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "AdjustRequest");
      }
    }
    public void DigestRequest(HttpRequest request)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "DigestRequest");
      }

      if (watcher != null)
      {
        watcher.DigestRequest(request);
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "DigestRequest");
      }
    }

    /// <summary>
    /// Without a watcher the retry loops are always allowed to proceed.
    /// </summary>
    protected bool ContinueWithTransmission
    {
      get
      {
        if (watcher != null)
        {
          return watcher.ContinueWithTransmission;
        }

        return true;
      }
    }

    public int RetryInterval
    {
      get
      {
        return retryInterval;
      }
      set
      {
        retryInterval = value;
      }
    }
  }
}
