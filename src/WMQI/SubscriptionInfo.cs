using System;
using System.Collections;
using IBM.XMS.Comms.Multicast;
using IBM.XMS.Util;
using IBM.XMS.Formats.MFP.WMQI;

namespace IBM.XMS.WMQI
{
  internal class SubscriptionInfo
  {
    public String topic = "t"; //the original topic string
    public String selector = "s"; //the selector string
    public VectorClock tmin = new VectorClock();
    public VectorClock delivered = new VectorClock();
    public Hashtable catchupDone = new Hashtable();
    public bool acked = true; //whether the last message has been acked

    public SubscriptionInfo(String id)
    {
      reconnId = id;
    }

    public SubscriptionInfo()
    {
    }


    //Utility method to test if catchupDone is empty
    public virtual bool CatchupEmpty
    {
      get { return catchupDone.Count == 0; }
    }

    //Utility method to test multicastEnabled
    public virtual bool MulticastEnabled
    {
      get { return multicastEnabled; }
      set { multicastEnabled = value; }
    }

    //Utility method to test multicastReliable
    public virtual bool MulticastReliable
    {
      get { return multicastReliable; }
      set { multicastReliable = value; }
    }


    //Utility methods to compare a message to tmin
    //Returns TRUE to allow delivery, FALSE to drop the message
    //Called with msg
    public virtual bool GreaterThanTmin(IWmqiMessage msg)
    {
      long key, val;
      key = 0;
      val = 0;

      if (msg is IWmqiControlSilenceMessage)
      {
        key = ((IWmqiControlSilenceMessage)msg).PubEnd;
        val = ((IWmqiControlSilenceMessage)msg).EndTS;
      }

      else if (msg is IWmqiGapMessage)
      {
        key = ((IWmqiGapMessage) msg).PubEnd;
        val = ((IWmqiGapMessage) msg).EndTS;
      }
      else
      {
        key = msg.PubendId;
        val = msg.Timestamp;
      }

      if (val > tmin[key])
        return true;

      return false;
    }

    //Utility methods to advance the tmin vector clock when we see silence or gaps
    //Called with msg
    public virtual void AdvanceTmin(IWmqiMessage msg)
    {
      long key, val;

      if (msg is IWmqiControlSilenceMessage)
      {
        key = ((IWmqiControlSilenceMessage) msg).PubEnd;
        val = ((IWmqiControlSilenceMessage) msg).EndTS;
      }

      else if (msg is IWmqiGapMessage)
      {
        key = ((IWmqiGapMessage) msg).PubEnd;
        val = ((IWmqiGapMessage) msg).EndTS;
      }
      else
      {
        key = msg.PubendId;
        val = msg.Timestamp;
      }

      // tmin only ever moves forward, so an older silence or gap never lowers it.
      if (val > tmin[key]) tmin.Set(key, val);
    }

    //Utility methods to advance the delivered vector clock
    //TRUE if this was a new message
    //FALSE if this message was seen earlier - duplicate
    public virtual bool AdvanceDelivered(IWmqiMessage msg)
    {
      long key, val;

      if (msg is IWmqiControlSilenceMessage)
      {
        key = ((IWmqiControlSilenceMessage) msg).PubEnd;
        val = ((IWmqiControlSilenceMessage) msg).EndTS;
      }

      else if (msg is IWmqiGapMessage)
      {
        key = ((IWmqiGapMessage) msg).PubEnd;
        val = ((IWmqiGapMessage) msg).EndTS;
      }

      else
      {
        key = msg.PubendId;
        val = msg.Timestamp;
      }

      // An equal timestamp counts as a duplicate. With delivered[3] = 50, a second message stamped
      // 50 returns false and leaves the clock unchanged.
      if (val > delivered[key])
      {
        delivered.Set(key, val);
        return true;
      }

      return false;
    }

    //Methods used at catchup time
    public virtual void InitializeCatchup()
    {
      //iterate through the delivered vector clock looking for states where
      //tmin correspond to delivered. If this is the case, this publication point
      //is already caught up from what the app was told. If tmin is newer, then
      //we need to wait until this publisher comes active again before moving on

      IEnumerator it = delivered.GetEnumerator();

      while (it.MoveNext())
      {
        StampPair curDelivered = (StampPair) it.Current;

        long pubid = curDelivered.pid;

        if (tmin[pubid] > curDelivered.stamp)
          ChangeCatchup(pubid, false);
        else
          ChangeCatchup(pubid, true);
      }

      //At this point has to be check the other way around, we might have something
      //in the tmin vector clock, but nothing in delivered yet if the connection
      //was lost early enough. This pubid/timestamp needs to have an entry in the
      //catch-up list

      IEnumerator it2 = tmin.GetEnumerator();

      while (it2.MoveNext())
      {
        StampPair curTmin = (StampPair) it2.Current;

        if (curTmin.stamp > delivered[curTmin.pid])
          ChangeCatchup(curTmin.pid, false);
        else
          ChangeCatchup(curTmin.pid, true);
      }
    }

    //Catchup changer
    public virtual void ChangeCatchup(long pubend, bool state)
    {
      Boolean b = state;
      // Keys are boxed longs. Hashtable lookups must also use long, because an int key of the same
      // value would not match.
      catchupDone[pubend] = b;
    }

    //Catchup resolver
    public virtual bool GetCatchup(long pubend)
    {
      // A pubend with no entry counts as caught up.
      return !catchupDone.Contains(pubend) || (bool) catchupDone[pubend];
    }

    public void AddMulticastTopic(MulticastTopic multicastTopic)
    {
      // The table is created on first add. Until then, change and delete do nothing and
      // MulticastTopics returns null.
      if (multicastTopics == null)
        multicastTopics = new Hashtable();
      // Hashtable.Add throws if a topic is already present. Use ChangeMulticastTopic to replace an
      // entry.
      multicastTopics.Add(multicastTopic.Topic, multicastTopic);
    }

    public void ChangeMulticastTopic(MulticastTopic multicastTopic)
    {
      if (multicastTopics != null)
        multicastTopics[multicastTopic.Topic] = multicastTopic;
    }

    public void DeleteMulticastTopic(MulticastTopic multicastTopic)
    {
      if (multicastTopics != null)
        multicastTopics.Remove(multicastTopic.Topic);
    }

    public Hashtable MulticastTopics
    {
      get { return multicastTopics; }
    }


    public override String ToString()
    {
      return
      "\nTmins= " + tmin +
      " \ndelivered= " + delivered +
      " \nCatchup= " + catchupDone +
      " \n";
    }


    public int subid = 0;
    public SubscriptionMode subMode = SubscriptionMode.Default;
    public Object tsi = null;
    public bool active = false;
    /// <summary>
    /// -1 means no match index has been assigned.
    /// </summary>
    public int matchIndex = -1;
    public bool multicastEnabled = false;
    public bool multicastReliable = false;
    public Object[][] parsedTopic = null;
    public Object parsedSelector = null;
    private Hashtable multicastTopics = null;
    public String reconnId = null;
    public String appName = null;
    public bool isJMSdurable = false;
    public IWmqiMessage latest = null;
  }
}
