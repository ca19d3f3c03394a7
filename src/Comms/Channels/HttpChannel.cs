/*
 * Sends and receives over HTTP on top of two underlying channels. Send writes a POST header and
 * the body on the send channel, then reads the response. Receive writes a GET limited to the
 * caller's count, then reads the response and its body into the caller's buffer. Both loops retry,
 * sleeping RetryInterval between attempts, while the watcher allows. After an exception, the next
 * attempt first restarts the underlying channel, and an exception that comes once attempts reaches
 * MAXRETRIES disposes this channel and is rethrown. AcceptResponse parses the status line and the
 * headers up to the first blank line.
 */
using System;
using System.Net;
using System.Threading;
using IBM.XMS.Util;

namespace IBM.XMS.Comms.Channels
{
  internal class HttpChannel : AbstractHttpChannel
  {
    static readonly TraceComponent tc = Tr.Register(typeof(HttpChannel),
               "XmsComms", "IBM.XMS.CWSICMessages");

    public HttpChannel(IChannel schannel, IChannel rchannel) : base(schannel, rchannel)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "HttpChannel");
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "HttpChannel");
      }
    }

    public override int Send(byte[] buffer, int offset, int count)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "Send");
      }

      bool redo = true;
      bool dredge = false;
      int bytesSent = 0;

      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "HttpChannel: Send invoked. Buffer is " + buffer.Length + " bytes. Offset = " +
             offset + ". Count = " + count);
        Tr.Bytes(tc, buffer, offset, count, "HttpChannel: Send is attempting to send :");
      }

      int attempts = 0;
      HttpStatusCode retCode = (HttpStatusCode)0;
      HttpRequest request = new HttpRequest();

      // The clipped length is sent both as the Content-Length header and as the byte count in one
      // Send call, so the header matches the body.
      int contentLength = CalculateContentLength(buffer, offset, count);

      // If the watcher already says stop, the loop is skipped and 0 is returned.
      redo = ContinueWithTransmission;

      while (redo)
      {
        try
        {
          // An earlier attempt threw, so the send channel is restarted before it is used again.
          if (dredge)
          {
            sendChannel.Restart();
            dredge = false;
          }

          request.Method = "POST";
          request.ContentLength = contentLength;

          AdjustRequest(request);
          WriteRaw(request.ToString(), sendChannel);

          bytesSent = sendChannel.Send(buffer, offset, contentLength);

          if (tc.DebugEnabled)
          {
            Tr.Debug(tc, "HttpChannel : sent " + bytesSent + " bytes of data on " + sendChannel);
          }

          HttpResponse response = AcceptResponse(sendChannel);

          if (response != null)
          {
            retCode = response.StatusCode;
          }

          DigestResponse(response, sendChannel);

          // Retry while there is no response or the status is not OK. With MAXRETRIES at 5,
          // attempts runs from 0 to 5, giving at most six tries before the last result is returned
          // without a further check.
          redo = (response == null || retCode != HttpStatusCode.OK)
            && attempts < MAXRETRIES
            && ContinueWithTransmission;

          if (tc.DebugEnabled)
          {
            Tr.Debug(tc, "Send: status is " + retCode + "!!");
          }
        }
        catch (Exception e)
        {
          if (tc.EventEnabled)
          {
            Tr.Exception(tc, e);
          }

          // After an exception redo keeps its previous value, which is true, so the loop sleeps
          // and retries until attempts reaches MAXRETRIES.
          if (attempts >= MAXRETRIES)
          {
            FFDCFilter.ProcessException(e, "IBM.XMS.Comms.Channels.HttpChannel.Send", "XMS_COMMS_6", this);
            Dispose();
            throw e;
          }
          dredge = true;
        }
        if (redo)
        {
          if (tc.DebugEnabled)
          {
            Tr.Debug(tc, "retrying ...");
          }
          Thread.Sleep(RetryInterval);
          attempts++;
        }
      }
      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "Send");
      }

      return bytesSent;
    }

    public override int Receive(byte[] buffer, int offset, int count)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "Receive");
      }

      bool redo = true;
      bool dredge = false;
      bool reCheckStatus = false;
      int received = 0;
      int responseLen = 0;
      int numBytes = 0;
      int attempts = 0;
      HttpStatusCode retCode = (HttpStatusCode)0;
      HttpRequest request = new HttpRequest();

      redo = ContinueWithTransmission;

      while (redo)
      {
        try
        {
          // Reset on each attempt so a failed partial read does not count toward the next one.
          reCheckStatus = false;
          received = 0;
          responseLen = 0;

          if (dredge)
          {
            receiveChannel.Restart();
            dredge = false;
          }

          AdjustRequest(request);
          request.Method = "GET";

          // Limits the response to at most count bytes, the room the caller gave.
          request.MaxLength = count;

          WriteRaw(request.ToString(), receiveChannel);

          HttpResponse response = AcceptResponse(receiveChannel);

          if (response != null)
          {
            retCode = response.StatusCode;
            responseLen = response.ContentLength;
          }

          if (tc.DebugEnabled)
          {
            Tr.Debug(tc, "Receive: AcceptResponse returned");
            Tr.Debug(tc, "got the response with status " + retCode);
            Tr.Debug(tc, "content length: " + responseLen);
          }

          // Reads the body until responseLen bytes arrive or a read returns 0. For example,
          // responseLen 500 filled by reads of 300 and 200 ends with received at 500.
          if (responseLen > 0)
          {
            do
            {
              numBytes = receiveChannel.Receive(buffer, (offset + (received)), responseLen - received);
              received += numBytes;

              if (tc.DebugEnabled)
              {
                Tr.Debug(tc, "outbound receive: Read " + numBytes + "bytes");
              }
            } while (numBytes > 0 && received < responseLen);

          }

          DigestResponse(response, receiveChannel);

          // An attempt fails on a missing response, a status other than OK, or a body shorter than
          // its Content-Length.
          reCheckStatus = response == null ||
            retCode != HttpStatusCode.OK ||
            (received != responseLen);


          // A good but empty response is also retried when the caller asked for bytes, which polls
          // until data arrives.
          redo = (reCheckStatus || (received == 0 && count != 0))
            && attempts < MAXRETRIES
            && ContinueWithTransmission;
        }
        catch (Exception e)
        {
          if (tc.EventEnabled)
          {
            Tr.Exception(tc, e);
          }

          if (attempts >= MAXRETRIES)
          {
            FFDCFilter.ProcessException(e, "IBM.XMS.Comms.Channels.HttpChannel.Receive", "XMS_COMMS_7", this);
            Dispose();
            throw e;
          }
          dredge = true;
          // An exception counts as a failed attempt.
          reCheckStatus = true;
        }
        if (redo)
        {
          // Only failed attempts count toward MAXRETRIES. An empty but successful poll resets the
          // count, so polling continues without limit while the watcher allows.
          if (reCheckStatus) { attempts++; } else { attempts = 0; }
          if (tc.DebugEnabled)
          {
            Tr.Debug(tc, "sleeping for " + RetryInterval);
          }
          Thread.Sleep(RetryInterval);
        }
        else if (tc.DebugEnabled)
        {
          Tr.Bytes(tc, buffer, offset, received, "Received bytes :");
        }
      }

      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "RECEIVE : exit " + numBytes);
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "Receive");
      }

      // May be 0 when count is 0, when the watcher stops the loop, or when failures run out the
      // retries.
      return received;
    }

    internal HttpResponse AcceptResponse(IChannel channel)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "AcceptResponse");
      }

      HttpResponse response = null;

      String line = null;
      String line2 = null;
      line = ReadLine(channel);

      //the annoying blank line :)
      if (line != null && line != "")
      {
        // A non-empty status line starts a response; an empty first line leaves response null,
        // which Send and Receive treat as a failed attempt.
        response = new HttpResponse();
        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "THE response is " + line);
        }
        response.ParseOpeningLine(line);

        // Each header line is parsed until the blank line that ends the header block.
        for (line2 = ReadLine(channel); line2 != null && line2 != ""; line2 = ReadLine(channel))
        {
          if (tc.DebugEnabled)
          {
            Tr.Debug(tc, "THE response header is " + line2);
          }
          response.ParseHeader(line2);
        }
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "AcceptResponse");
      }

      return response;
    }

    public override void Restart()
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "Restart");
      }

      sendChannel.Restart();
      receiveChannel.Restart();

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "Restart");
      }
    }
  }
}
