namespace IBM.XMS.Comms.Multicast.RmmImpl
{
    using System;
    using System.Collections;
    using System.Net;
    using System.Text;
    using com.ibm.rmm.receiver;

    using IBM.XMS.Util;
    /// <summary>
    /// This class is the default handler for multicast stream messages.
    /// Messages received by this handler will be forwarded to an appropriate
    /// listener.
    /// </summary>
    internal class DefaultStreamHandler : Object, StreamSelector, MessageListener
    {
        //----------------------------------------------------------------------
        // Class data
        //----------------------------------------------------------------------

        private static TraceComponent tc = Tr.Register(typeof(DefaultStreamHandler), "XmsMulticast", null);
        //----------------------------------------------------------------------
        // Data members
        //----------------------------------------------------------------------
        /// <summary>
        /// The RMReceiver instance
        /// </summary>
        protected RMReceiver receiver;
        /// <summary>
        /// Indicates whether this handler has been started.
        /// </summary>
        protected bool started;
        /// <summary>
        /// The RMM topic string.
        /// </summary>
        protected string topic;
        /// <summary>
        /// /The IP address of the stream source.
        /// </summary>
        protected IPAddress sourceAddress;
        /// <summary>
        /// Indicates whether this handler receives reliable or unreliable
        /// messages. 
        /// </summary>
        protected bool isReliable;
        /// <summary>
        /// A list containing all the stream listeners.
        /// </summary>
        protected ArrayList listeners;
        /// <summary>
        /// listeners_copy is a REFERENCE copy of listeners. Is created after every change to listeners.
        /// This is used to iterate over a stable array each time onMessage is called. While this may not
        /// result on the proper invokation of ALL receivers connected at the moment when the message arrives,
        /// this solves a critical issue when iterating over an array that may be modified dynamically,
        /// as it happened with applications using subscribers with noLocal flag on.
        /// </summary>
        protected object[] listenersCopy = new object[0];

        /// <summary>
        /// Used to track the number of times a listener is added.
        /// </summary>
        protected Hashtable tracking;
        /// <summary>
        /// The StreamSetR instance that is wrapped by this handler. 
        /// </summary>
        protected StreamSetR streamSetR;
        /// <summary>
        /// A static Encoder for utf8
        /// </summary>
        protected static UTF8Encoding utf8Encoder_ = new UTF8Encoding(false, true);
        /// <summary>
        /// Static instance of byteBufferFactory.
        /// </summary>
        protected static IByteBufferFactory bufferFactory = ByteBufferFactory.Instance;

        //----------------------------------------------------------------------
        // Constructors
        //----------------------------------------------------------------------

        /// <summary>
        /// Creates a new instance of a DefaultStreamHandler for the specified
        /// topic, source address, and set of rmm,objects 
        /// </summary>
        /// <param name="topic">
        /// The topic.
        /// </param>
        /// <param name="reliable">
        /// True if reliable messages are to be received, false otherwise.
        /// </param>
        /// <param name="sourceAddress">
        /// The address from which messages should be accepted.
        /// </param>
        /// <param name="receiver">
        /// The RMReceiver instance.
        /// </param>
        public DefaultStreamHandler(string topic, bool reliable, IPAddress sourceAddress, RMReceiver receiver)
        {
            // The constructor does not start the stream. The stream set receiver is created only
            // by Start, either directly or on the first AddMulticastMessageReceiver.
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "DefaultStreamHandler");
            }
        
            this.topic = topic;
            this.isReliable = reliable;
            this.sourceAddress = sourceAddress;
            this.receiver = receiver;

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "DefaultStreamHandler");
            }
        }

        //----------------------------------------------------------------------
        // Public methods
        //----------------------------------------------------------------------

        /// <summary>
        /// Obtains the number of listeners.
        /// </summary>
        /// <returns>
        /// The number of listeners.
        /// </returns>
        virtual public int ListenerCount 
        {
            get 
            {
                // The list is created lazily on the first add, so a handler with no listeners yet
                // reports 0.
                if (listeners == null)
                {
                    return 0;
                }
                return listeners.Count;
            }
        }

        /// <summary>
        /// Invoked to deliver an RMM event.
        /// </summary>
        /// <param name="e">
        /// The event.
        /// </param>
        virtual public void onEvent(Event e)
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "onEvent");
            }
            
            if (tc.EventEnabled)
            {
                // Events are only traced. No state changes here.
                Tr.Event(tc, "EVENT type: " + e.getType() + ": " + e.getDescription());
                Tr.Event(tc, "Source: " + e.getSourceAddress() + ":" + e.getSourcePort());
                Tr.Event(tc, "Event fields: IntF: " + e.getIntField());
            }

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "onEvent");
            }
        }

        /// <summary>
        /// Invoked to create a match and invoke any listeners.
        /// </summary>
        /// <param name="msg">
        /// The message.
        /// </param>
        virtual public void onMessage(byte[] msg)
        {
            if (tc.EntryEnabled) 
            {
                Tr.Entry(tc, "onMessage");
            }
        
            if (tc.DebugEnabled)
            {
                Tr.Bytes(tc, msg);
            }
           
            // Iteration uses the snapshot array, so an add or remove during delivery replaces
            // listenersCopy without disturbing this loop. A listener added mid-delivery may miss
            // this message.
            lock (this)
            {
                IMulticastStreamReceiveListener mmr = null;
          
                //This iteration instead of the synchronized avoids iterating over a list that changes

                foreach (var o in listenersCopy)
                {
                    mmr = (IMulticastStreamReceiveListener)o;
                    // Make is called once per listener, so each listener gets its own buffer
                    // object. An exception from a listener propagates, and later listeners in the
                    // snapshot do not get this message.
                    mmr.OnMessage(topic, bufferFactory.Make(msg));
                }
            }

            if (tc.EntryEnabled) 
            {
                Tr.Exit(tc, "onMessage");
            }
        }

        /// <summary>
        /// Adds the specified listener to the list of listeners to notify when
        /// a message is received.
        /// </summary>
        /// <param name="mmr">
        /// The listener to add.
        /// </param>
        virtual public void AddMulticastMessageReceiver(
            IMulticastStreamReceiveListener mmr)
        {
            if (tc.EntryEnabled) 
            {
                Tr.Entry(tc, "AddMulticastMessageReceiver");
            }
           

            if (listeners == null)
            {
                listeners = new ArrayList();
            }
            if (tracking == null)
            {
                tracking = new Hashtable();
            }

           
                // A listener added twice is held once in the list, with tracking recording 2. It
                // keeps receiving until it has been removed twice.
                if (listeners.Contains(mmr))
                {
                    tracking[mmr] = (int)tracking[mmr] + 1;
                }
                else
                {
                    listeners.Add(mmr);
                    //copy created to make syncronization of iteration unnecessary
                   listenersCopy = listeners.ToArray();
                
                    tracking[mmr] = 1;
                }

            // The first listener starts the handler. Later adds skip this because started stays
            // true.
            if (!started)
            {
                Start();
            }

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "AddMulticastMessageReceiver");
            }
        }

        /// <summary>
        /// Starts this receiver.
        /// </summary>
        virtual public void Start()
        {
            if (tc.EntryEnabled) 
            {
                Tr.Entry(tc, "Start");
            }

            // This instance is passed as the stream selector, so acceptStream decides which
            // streams reach onMessage.
            streamSetR = receiver.createStreamSetReceiver(this, isReliable);
            streamSetR.setMessageListener(this);

            // This flag is set even if no listener has been added, for example when a caller
            // invokes Start directly.
            this.started = true;

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "Start");
            }
        }

        /// <summary>
        /// Removes the specified listener from the list of listeners.
        /// </summary>
        /// <param name="mmr">
        /// The listener to remove.
        /// </param>
        virtual public void RemoveMulticastMessageReceiver(
            IMulticastStreamReceiveListener mmr)
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "RemoveMulticastMessageReceiver");
            }

            // Nothing to do if there are no listeners
            if (listeners == null) 
            {
                return;
            }

            // The listener must have been added before. With no tracking entry, the cast of a null
            // value throws.
            int c = (int)tracking[mmr];
            if (c == 1) 
            {
                // The tracking entry is left at 1. A later add finds the listener missing from the
                // list and resets the count to 1.
                listeners.RemoveAt(listeners.IndexOf(mmr));
                //copy created to make syncronization of iteration unnecessary
                listenersCopy = listeners.ToArray();
            }             
            else
            {
                tracking[mmr] = c - 1;
            }

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "RemoveMulticastMessageReceiver");
            }
        }

        /// <summary>
        /// Informs this stream handler of any additional streams arriving, and
        /// tests these streams to see if this handler should accept them for
        /// processing.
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
        virtual public bool acceptStream(byte[] streamTag, int taglen, long streamId, IPAddress sourceAddr, int sourcePort)
        {
            if (tc.EntryEnabled) 
            {
                Tr.Entry(tc, "acceptStream");
            }

            if (tc.DebugEnabled) 
            {
                Tr.Bytes(tc, streamTag, 0, taglen, "Stream");
            }

            bool accept = false;

            // The source address is compared first, so a matching topic from another host is
            // rejected without decoding the tag.
            if (sourceAddress.Equals(sourceAddr))
            {
                // Make a string from the streamTag
                String streamTopic = utf8Encoder_.GetString(streamTag, 0, taglen);

                if (streamTopic.IndexOf('\u0001') > 0)
                {
                    streamTopic = streamTopic.Substring(0, streamTopic.IndexOf('\u0001'));
                }

                // The comparison is exact and case-sensitive, including any "IPv6//" prefix in
                // topic.
                if (streamTopic.Equals(topic))
                {
                    accept = true;
                }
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

        /// <summary>
        /// Closes the handler.
        /// </summary>
        virtual public void Close()
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "Close");
            }

            // streamSetR is set only by Start, so Close must not be called on a handler that was
            // never started.
            streamSetR.close();
        
            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "Close");
            }
        }
    }
}
