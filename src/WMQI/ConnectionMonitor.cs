using System;
using System.Threading;

using IBM.XMS;
using IBM.XMS.Core;
using IBM.XMS.Util;
using IBM.XMS.Formats.MFP.WMQI;

namespace IBM.XMS.WMQI
{
  /// <summary>
  /// Watches a client connection from a background thread. When nothing has been received for
  /// longer than the ping interval it sends a ping. After more than pingTimeoutMultiple such pings
  /// it reports the connection as lost.
  /// </summary>
  internal sealed class ConnectionMonitor
  {
    private static readonly TraceComponent tc = Tr.Register(typeof(ConnectionMonitor), "XmsWmqi",
                                                            "IBM.XMS.CWSWIMessages");

    private ClientConnectionImpl connection;
    private RTTOutgoing          outgoing;
    internal bool               die = false;

    private const int PING_PRIORITY = 40;

    private int         pingCnt;
    private long        lastReceiveTime;
    private long        pingClock;
    private BaseConfig  baseConfig;

    public ConnectionMonitor(ClientConnectionImpl connection, RTTOutgoing outgoing, BaseConfig baseConfig)
    {
      if(tc.EntryEnabled)  Tr.Entry(tc, "ConnectionMonitor");

      this.connection = connection;
      this.outgoing   = outgoing;
      this.baseConfig = baseConfig;
      this.Reset();

      // The thread starts only for a positive interval. Otherwise no pings are sent and silence is
      // never detected.
      if(baseConfig.clientPingInterval > 0)
      {
        System.Threading.Thread thread = new System.Threading.Thread(Run);
        thread.Start();
      }
      if(tc.EntryEnabled) Tr.Exit(tc, "ConnectionMonitor");
    }

    public void Stop()
    {
      if(tc.EntryEnabled)  Tr.Entry(tc, "Stop");

      lock(this)
      {
        // die is set under the same lock that XWait checks and waits on, so a Stop issued just
        // before the wait cannot be missed.
        die = true;
        // Wakes a sleeping XWait at once, so the thread ends without waiting out the rest of the
        // interval.
        System.Threading.Monitor.Pulse(this);
      }

      if(tc.EntryEnabled) Tr.Exit(tc, "Stop");
    }

    public void Run()
    {
      if(tc.EntryEnabled)  Tr.Entry(tc, "Run");

      IWmqiPingRequest pingRequest = WmqiMessageFactory.Instance.CreatePingRequest();

      pingRequest.MessageDataTag = new byte[0];
      pingRequest.QopQuery       = false;
      pingRequest.Priority       = PING_PRIORITY;
      pingRequest.NonStop        = false;
      pingRequest.Discriminator  = "";

      // values are in ticks
      long elapsedTime        = 0, 
           currTime           = 0,
           lastSendTime       = 0,
           nextSendTime       = 0;

      // values are in milliseconds
      long pingInterval = baseConfig.clientPingInterval * TimeSpan.TicksPerMillisecond;
      // Both values are now ticks, at 10,000 per millisecond. A 500 ms interval becomes 5,000,000
      // ticks.
      long pingMinSleepTime = baseConfig.pingMinSleepTime * TimeSpan.TicksPerMillisecond;
      int pingTimeoutMultiple = baseConfig.pingTimeoutMultiple;

      while(!die)
      {
        if (pingInterval <= 0)
          break;

        try
        {
          // get current time in ticks
          lastSendTime = DateTime.Now.Ticks;
          nextSendTime = lastSendTime + pingInterval;

          // get out of the way if the connection is closed
          if (!connection.IsActive)
            break;

          pingClock = lastSendTime;
          
          // Silence is measured from lastReceiveTime, which only Reset updates. Until Reset runs
          // again, every pass past the interval counts toward the limit.
          elapsedTime = lastSendTime - lastReceiveTime;

          if (elapsedTime > pingInterval)
          {
            // The increment comes before the test. With a multiple of 3, pings 1 to 3 are sent and
            // the fourth overdue pass reports the loss.
            if(++pingCnt <= pingTimeoutMultiple)
              outgoing.Send(pingRequest);
            else
            {
              // The loss is reported once and the thread ends, so no further pings follow.
              connection.SetException(new SIConnectionLostException());
              break;
            }
          }

          // re-fetch current time after the possible delay caused by the ping transmission
          currTime = DateTime.Now.Ticks;

          // the default sleep time
          elapsedTime = nextSendTime - currTime;
          
          // calculate sleep time taking into account the possible delay caused by the ping transmission
          pingClock = currTime;
          
          // Sleeps only when the remaining time is at least the minimum. A shorter gap skips the
          // sleep and the loop runs again at once.
          if (elapsedTime >= pingMinSleepTime)
          {
            XWait(elapsedTime);

            // get out if we are stopping
            if (die)
              break;
          }
        }
        catch(System.Exception e)
        {
          // Failures are traced and the loop carries on. pingCnt has already counted the failed
          // attempt.
          if (tc.EventEnabled) Tr.Exception(tc, e);
        }
      }

      if(tc.EntryEnabled) Tr.Exit(tc, "Run");
    }

    /// <summary>
    /// Starts a fresh silence period and clears the ping count.
    /// </summary>
    internal void Reset()
    {
      if(tc.EntryEnabled)  Tr.Entry(tc, "Reset");

      this.pingCnt  = 0;
      this.pingClock = DateTime.Now.Ticks;
      this.lastReceiveTime = this.pingClock;

      if(tc.EntryEnabled) Tr.Exit(tc, "Reset");
    }

    private void XWait(long ticks)
    {
      if(tc.EntryEnabled)  Tr.Entry(tc, "XWait", new object[]{ticks});

      lock(this)
      {
        if (!die)
        {
          try
          {
            // wait for the given number of ticks, or until pulsed by Stop
            Monitor.Wait(this, TimeSpan.FromTicks(ticks));
          }
          catch (Exception)
          { // if we don't get to sleep for the correct time it's no big deal
          }
        }
      }

      if(tc.EntryEnabled) Tr.Exit(tc, "XWait");
    }
  }
}
