/*
 * Keeps at most one proxy-queue conversation group per conversation. Create builds a
 * ProxyQueueConversationGroupImpl, passes this factory to it and records it in a Hashtable keyed
 * by the conversation. When a group is closed it calls GroupCloseNotification, which drops that
 * entry so the conversation can get a new group later. Every read or write of the map happens
 * under lock(this), so a concurrent Create and close notification cannot interleave.
 */
using System;
using System.Collections;

using IBM.XMS.SIB.JFAP;
using IBM.XMS.SIB.Comms;
using IBM.XMS.Util;
using IBM.XMS.SIB.Comms.Client.ProxyQueue;

namespace IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl
{
  internal sealed class ProxyQueueConversationGroupFactoryImpl :
    ProxyQueueConversationGroupFactory
  {
    /// <summary>
    /// Maps each conversation to the group created for it. Keys use the conversation's own Equals
    /// and GetHashCode, as Hashtable does. An entry lives from a successful Create until
    /// GroupCloseNotification removes it.
    /// </summary>
    private Hashtable convToGroupMap_;

    ///////////////////////////////////////////////////////////////////////////
    // Trace for component
    ///////////////////////////////////////////////////////////////////////////
    private static readonly TraceComponent tc =
      Tr.Register(typeof(ProxyQueueConversationGroupFactoryImpl),
      "XmsSibComms",
      "IBM.XMS.CWSICMessages");

    ///////////////////////////////////////////////////////////////////////////
    // Constructors
    ///////////////////////////////////////////////////////////////////////////

    /// <summary>
    /// Constructor.
    /// </summary>
    public ProxyQueueConversationGroupFactoryImpl()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "ctor()");
      convToGroupMap_ = new Hashtable();
      if (tc.EntryEnabled) Tr.Exit(tc, "ctor()");
    }

    ///////////////////////////////////////////////////////////////////////////
    // Methods for ProxyQueueConversationGroupFactory
    ///////////////////////////////////////////////////////////////////////////

    /// <summary>
    /// Create a ProxyQueueConversationGroup for the specified conversation.
    /// </summary>
    /// <param name="conversation">The conversation.</param>
    /// <returns>ProxyQueueConversationGroup The new group.</returns>

    public override IProxyQueueConversationGroup Create(IConversation conversation)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Create()");

      try
      {
        if (conversation == null)
        {
          if (tc.DebugEnabled) Tr.Debug(tc, "Create(): conversation = null.");
          // A null conversation fails before the lock is taken, so the map is never touched.
          throw new ArgumentNullException("conversation");
        }

        lock (this)
        {
          // A second Create for the same conversation throws instead of replacing the group, so
          // the first group and its map entry stay in place.
          if (convToGroupMap_.ContainsKey(conversation))
          {
            if (tc.DebugEnabled) Tr.Debug(tc, "Create(): conversation already contained in map.");
            throw new ArgumentException();
          }

          // The group gets this factory so that its Close can call GroupCloseNotification on this
          // same map.
          IProxyQueueConversationGroup ret = new
            ProxyQueueConversationGroupImpl(conversation, this);

          // Add runs only after the duplicate check above, so it cannot fail on an existing key
          // here.
          convToGroupMap_.Add(conversation, ret);

          if (tc.DebugEnabled) Tr.Debug(tc, "Create(): Returning: " + ret);
          return ret;
        }
      }
      finally
      {
        // This is in a finally block, so the exit trace is written even when an argument exception
        // is thrown.
        if (tc.EntryEnabled) Tr.Exit(tc, "Create()");
      }
    }

    ///////////////////////////////////////////////////////////////////////////
    // Methods for internal consumption
    ///////////////////////////////////////////////////////////////////////////

    /// <summary>
    /// Called by a ProxyQueueConversationGroup during its close() method.
    /// Provides a mechanism for the factory to tidy up.
    /// </summary>
    /// <param name="conversation">conversation.</param>
    /// <param name="group">The ProxyQueueConversationGroup to remove.</param>

    internal void GroupCloseNotification(IConversation conversation, IProxyQueueConversationGroup group)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "GroupCloseNotification()");

      if (conversation == null)
      {
        if (tc.DebugEnabled) Tr.Debug(tc, "GroupCloseNotification(): conversation == null.");
        throw new ArgumentNullException("conversation");
      }

      // The group is only null-checked and traced. Removal below uses the conversation alone as
      // the key.
      if (group == null)
      {
        if (tc.DebugEnabled) Tr.Debug(tc, "GroupCloseNotification(): group == null.");
        throw new ArgumentNullException("group");
      }

      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "GroupCloseNotification(): conversation = " + conversation);
        Tr.Debug(tc, "GroupCloseNotification(): group = " + group);
      }

      lock (this)
      {
        // An unknown conversation is traced rather than treated as an error. A repeat notification
        // for the same conversation therefore does nothing harmful.
        if (convToGroupMap_.ContainsKey(conversation))
        {
          convToGroupMap_.Remove(conversation);
        }
        else
        {
          if (tc.DebugEnabled) Tr.Debug(tc, "GroupCloseNotification(): Group unknown.");
        }
      }

      if (tc.EntryEnabled) Tr.Exit(tc, "GroupCloseNotification()");
    }
  }
}
