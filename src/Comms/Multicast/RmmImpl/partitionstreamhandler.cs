namespace IBM.XMS.Comms.Multicast.RmmImpl
{
    using System;
    using System.Collections;
    using System.Net;
    using System.Text;
    using System.Threading;
    using com.ibm.rmm.receiver;

    using IBM.XMS.Util;
    /// <summary>
    /// This class is the handler used for multicast stream messages, when they
    /// have a partition label. This class is used when non-partition listeners
    /// need to be created by a partition listener. A class of this type will be
    /// created when a partition listener is created, and this will create a
    /// non-partition handler once the first non-partition listener is created.
    /// </summary>
    internal class PartitionStreamHandler : DefaultStreamHandler
    {
        //----------------------------------------------------------------------
        // Class data
        //----------------------------------------------------------------------

        private static TraceComponent tc = Tr.Register(typeof(DefaultStreamHandler), "XmsMulticast", null);

        //----------------------------------------------------------------------
        // Data members
        //----------------------------------------------------------------------

        /// <summary>
        /// The partition label.
        /// </summary>
        private String partitionLabel;
        /// <summary>
        /// The groupAddress of the rmReceiver. This is required to spawn
        /// duplicates.
        /// </summary>
        private String groupAddress;
        /// <summary>
        /// The RMStreamReceiver instance.
        /// </summary>
        private RMMStreamReceiver streamReceiver;
        /// <summary>
        /// Indicates whether an initial stream has been created.
        /// </summary>
        private bool created;
        /// <summary>
        /// A list containing pending messages mapped to each listener.
        /// </summary>
        private Hashtable listenerBuffers;
        /// <summary>
        /// A list containing all listeners pending and started for this stream.
        /// </summary>
        private ArrayList partitionListeners;

        //----------------------------------------------------------------------
        // Constructors
        //----------------------------------------------------------------------

        /// <summary>
        /// Constructs an instance of a PartitionStreamHandler.
        /// </summary>
        /// <param name="partitionLabel">
        /// The partition label.
        /// </param>
        /// <param name="reliable">
        /// True iff reliable messgaes are to be received.
        /// </param>
        /// <param name="sourceAddress">
        /// The source IPaddress.
        /// </param>
        /// <param name="receiver">
        /// The RMReceiver instance.
        /// </param>
        /// <param name="streamReceiver">
        /// The RMStreamReceiver instance.
        /// </param>
        /// <param name="groupAddress">
        /// The group address of the associated RMReceiver.
        /// </param>
        public
        PartitionStreamHandler(String partitionLabel,
            bool reliable, IPAddress sourceAddress, RMReceiver receiver,
            RMMStreamReceiver streamReceiver, String groupAddress)
            : base(null, reliable, sourceAddress, receiver)
        {
            // The base is given a null topic, which is what makes acceptStream treat this instance
            // as a partition handler until it accepts a stream whose label matches.
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "PartitionStreamHandler");
            }

            this.partitionLabel = partitionLabel;
            this.streamReceiver = streamReceiver;
            this.groupAddress = groupAddress;
            // Created empty here, but SpawnDuplicate replaces it in the copy, so every handler
            // spawned from one partition listener buffers for the same pending listeners.
            this.partitionListeners = new ArrayList();
            this.listenerBuffers = new Hashtable();

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "PartitionStreamHandler");
            }
        }

        //----------------------------------------------------------------------
        // Public methods
        //----------------------------------------------------------------------

        /// <summary>
        /// Spawns a duplicate to create a non-partition handler.
        /// </summary>
        virtual public void SpawnDuplicate()
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "SpawnDuplicate");
            }

            // The copy starts with a null topic and created false, so it waits for the next stream
            // with the same label. Only the pending-listener list is shared; each handler keeps
            // its own buffers.
            PartitionStreamHandler newHandler = new PartitionStreamHandler(partitionLabel,
                isReliable, sourceAddress, receiver, streamReceiver, groupAddress);

            // Share the same partition listener array.
            newHandler.partitionListeners = this.partitionListeners;

            // Do not monitor for new streams if the new
            // handler uses a partioned addr/port -- don't want to
            // interfere with the PartitionHandler on that one.
            streamReceiver.AddStreamHandler(true, partitionLabel + "@"
                + groupAddress + "@" + sourceAddress, newHandler);

            // The copy was registered above under label@group@source. For label L, group G and
            // source S that is "L@G@S", which differs from the topic@group@source keys used in
            // acceptStream.
            newHandler.Start();


            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "SpawnDuplicate");
            }
        }

        /// <summary>
        /// Invoked to create a match and invoke any listeners.
        /// </summary>
        /// <param name="msg">
        /// The message.
        /// </param>
        override public void onMessage(byte[] msg)
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "onMessage");
            }
           
            if (tc.DebugEnabled)
            {
                Tr.Bytes(tc, msg);
            }

          
           
            // Lock order is this, then partitionListeners. Any other path that needs both must
            // take them in that order, or it can deadlock with this one.
            bool lockTaken = false;
            try
            {
                
                Monitor.Enter(this, ref lockTaken);

                // Until created, every message is also queued for each pending partition listener.
                // A listener that registers later through AddMulticastMessageReceiver still gets
                // messages that arrived before it. The same array is queued for every listener,
                // not a copy.
                if (!created)
                {
                    bool lockTaken1 = false;
                    try
                    {
                        Monitor.Enter(partitionListeners, ref lockTaken1);
                                          
                        for (int i = 0; i < partitionListeners.Count; i++)
                        {
                            ArrayList buff;
                            if (listenerBuffers.ContainsKey(partitionListeners[i]))
                            {
                                buff = (ArrayList)listenerBuffers[partitionListeners[i]];
                            }
                            else
                            {
                                buff = new ArrayList();
                                listenerBuffers.Add(partitionListeners[i], buff);
                            }
                            buff.Add(msg);
                        }
                    }
                    finally
                    {
                        if (lockTaken1) Monitor.Exit(partitionListeners);
                    }

                }

                // Live delivery to listeners already registered with the base happens inside the
                // same lock, so buffering and delivery of one message never interleave with
                // another message.
                base.onMessage(msg);


                
            }
            finally
            {
                if (lockTaken) Monitor.Exit(this);
            }

          

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "onMessage");
            }
        }

        /// <summary>
        /// Adds the specified listener to the list of listeners to notify when
        /// a message is received. Also messages pending are delivered to the
        /// listener.
        /// </summary>
        /// <param name="mmr">
        /// The listener to add.
        /// </param>
        virtual public void AddPartitionMulticastMessageReceiver(
            IMulticastStreamReceiveListener mmr)
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "AddPartitionMulticastMessageReceiver");
            }

            bool lockTaken = false;
            try
            {
                Monitor.Enter(this.partitionListeners, ref lockTaken);

                // Adding a listener that is already pending does nothing. The list is shared with
                // spawned duplicates, so all of them start buffering for it.
                if (!partitionListeners.Contains(mmr))
                {
                    partitionListeners.Add(mmr);
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(partitionListeners);
            }
                    if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "AddPartitionMulticastMessageReceiver");
            }
        }

        /// <summary>
        /// Removes the specified listener from the list of listeners.
        /// In addition, but pendings messages are removed.
        /// </summary>
        /// <param name="mmr">
        /// The listener to remove.
        /// </param>
        virtual public void RemovePartitionMulticastMessageReceiver(
            IMulticastStreamReceiveListener mmr)
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "RemovePartitionMulticastMessageReceiver");
            }

            bool lockTaken = false;
            try
            {
                Monitor.Enter(partitionListeners, ref lockTaken);
                // Removing a listener that is not pending does nothing.
                if (partitionListeners.Contains(mmr))
                {
                    partitionListeners.RemoveAt(partitionListeners
                            .IndexOf(mmr));
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(partitionListeners);
            }

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "RemovePartitionMulticastMessageReceiver");
            }
        }

        /// <summary>
        /// Adds a listener.
        /// </summary>
        /// <param name="mmr">
        /// The listener to add.
        /// </param>
        override public void AddMulticastMessageReceiver(
            IMulticastStreamReceiveListener mmr)
        {
           
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "AddMulticastMessageReceiver");
            }

            // While buffering, a pending listener has its queued messages replayed in arrival
            // order before the base registration, so it sees them ahead of any live message. It
            // then leaves the shared pending list.
            if (!created)
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(this.partitionListeners, ref lockTaken);
                    if (partitionListeners.Contains(mmr))
                    {
                        // Deliver any message buffers
                        if (listenerBuffers.ContainsKey(mmr))
                        {
                            ArrayList buff = (ArrayList)listenerBuffers[mmr];
                            foreach (byte[] b in buff)
                            {
                                mmr.OnMessage(topic, bufferFactory.Make(b));
                            }
                            listenerBuffers.Remove(mmr);
                        }

                        partitionListeners.RemoveAt(partitionListeners
                                .IndexOf(mmr));
                    }
                    // Once no partition listener is pending, buffering stops for good on this
                    // handler; created is never set back to false.
                    if (partitionListeners.Count == 0)
                    {
                        created = true; // done waiting, don't care about
                                        // partitionLabel now
                    }
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(partitionListeners);
                }
            }

            base.AddMulticastMessageReceiver(mmr);

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "AddMulticastMessageReceiver");
            }
        }

        /// <summary>
        /// Removes a listener.
        /// </summary>
        /// <param name="mmr">
        /// The listener to remove.
        /// </param>
        override public void RemoveMulticastMessageReceiver(
            IMulticastStreamReceiveListener mmr)
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "RemoveMulticastMessageReceiver");
            }

            if (!created)
            {
                // remove it from that list too so we know we can spawn
                // when it's gone
                lock (partitionListeners)
                {
                if (partitionListeners.Contains(mmr))
                {
                    partitionListeners.RemoveAt(partitionListeners
                            .IndexOf(mmr));
                }
                // An empty pending list ends buffering here just as it does in
                // AddMulticastMessageReceiver.
                if (partitionListeners.Count == 0)
                {
                    created = true; // done waiting, don't care about
                                    // partitionLabel now
                }
                }
            }

            base.RemoveMulticastMessageReceiver(mmr);

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "RemoveMulticastMessageReceiver");
            }
        }

        /// <summary>
        /// Informs this stream handler of any additional streams arriving, and
        /// tests these streams to see if this handler should accept them for
        /// processing. 
        ///
        /// If no topic has yet been defined (i.e. this is a "partition"
        /// handler), this method will parse the partition label out of the
        /// stream name and check if it matches the one for this handler. If a
        /// match occurs, it will set the topic and start passing the whole
        /// stream name to the super class to do any matching.
        /// </summary>
        /// <param name="streamTag">
        /// The tag for the stream.
        /// </param>
        /// <param name="taglen">
        /// The length of the tag.
        /// </param>
        /// <param name="streamId">
        /// The stream id for the stream.
        /// </param>
        /// <param name="sourceAddr">
        /// The address of the message source.
        /// </param>
        /// <param name="sourcePort">
        /// The port number of the message source.
        /// </param>
        /// <returns>
        /// True if the message should be accepted, false otherwise.
        /// </returns>
        override public bool acceptStream(byte[] streamTag, int taglen,
            long streamId, IPAddress sourceAddr, int sourcePort)
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "acceptStream");
            }

            if (tc.DebugEnabled)
            {
                Tr.Bytes(tc, streamTag, 0, taglen, "Stream");
            }

            // A stream is accepted only when the source matches, the tag carries a label, no
            // handler is registered and no topic is seen for topic@group@source, and the label
            // equals partitionLabel.
            bool accept = false;

            // only "partition" handlers have null topic (to be set)
            if (topic == null)
            {
                // check address first for optimization
                if (sourceAddress.Equals(sourceAddr))
                {
                    // Make a string from the streamTag
                    String streamTopic = utf8Encoder_.GetString(streamTag, 0, taglen);
                    String partitionTopic = null;

                    // parse label portion
                    if ((streamTopic.IndexOf('\u0001')) > 0)
                    {
                        partitionTopic = streamTopic.Substring(streamTopic
                                .IndexOf('\u0001') + 1); // always end of whole str
                        streamTopic = streamTopic.Substring(0, streamTopic
                                .IndexOf('\u0001'));

                        String t = streamTopic + "@" + groupAddress + "@"
                                + sourceAddress;            

                        // Need to synchronize with RMMStreamReceiver to ensure
                        // only one PartitionStreamHandler accepts this, in the
                        // case of multi-label PSHs
                        bool lockTaken = false;
                        try
                        {
                            Monitor.Enter(streamReceiver, ref lockTaken);

                            if (streamReceiver.ContainsStreamHandler(false, t)
                                || streamReceiver.HasSeenTopic(t))
                            // Handler already exists for this topic/address, or
                            // someone else has seen but not accepted

                            // Note: If someone else had seen this but not accepted and we DID
                            // accept, this code cannot tell whether an issue exists, would
                            // have to add a return code to avoid this
                            {
                                accept = false;
                            }
                            else if (partitionLabel.Equals(partitionTopic))
                            {
                                // Setting topic ends partition mode, so later calls go straight to
                                // base.acceptStream. The handler is registered and the topic
                                // marked seen while the stream receiver lock is held, so no other
                                // partition handler can claim the same key.
                                topic = streamTopic;
                                streamReceiver.AddStreamHandler(false, t, this);
                                streamReceiver.SeenTopic(t);
                                accept = true;
                            }
                        }
                        finally
                        {

                            // The lock is released before SpawnDuplicate runs below, so the copy
                            // is registered outside it.
                            if (lockTaken) Monitor.Exit(streamReceiver);
                        }
                    } // else no partition label on topic

                } // else source address mismatch

                // If this one accepts, create a new one
                if (accept)
                {
                    // Spawn a duplicate handler to start waiting for more streams
                    // NOTE: this will not monitor topics that have been seen but not
                    // accepted. A solution to this does exist, but is very tricky
                    // (dig unmatched queues up from receivers, test fragments to see
                    // if we accept the full string... )
                    SpawnDuplicate();
                }

            }
            else
            {
                // Call the super method if we already have a topic
                accept = base.acceptStream(streamTag, taglen, streamId, sourceAddr, sourcePort);
            }

            if (tc.DebugEnabled)
            {
                Tr.Debug(tc, "acceptStream returning " + accept);
            }

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "acceptStream");
            }

            return accept;
        }
    }
}
