/*
 * Gives each WMQI control message its fields as one ordered array of boxed cells, which the
 * subclass constructor sizes and fills with defaults and which its typed properties read and write
 * by fixed index with a cast. Encode hands that same array to WmqiMessageFactory.Segment, so a
 * property's index and the position of its default in the constructor call must agree. The
 * IJsMessage-style members (reliability, handle, timestamps, redelivery) return constants instead
 * of message state. Tables inside a message are WmqiTableImpl objects, which are lists of object[]
 * rows.
 */
using System.Collections;

using IBM.XMS.Core;

namespace IBM.XMS.Formats.MFP.WMQI
{
    /// <summary>
    /// A WMQI control message: its fields are the cells that WmqiMessageFactory encodes, in the order
    /// the subclass names them. Priority and Discriminator are not sent.
    /// </summary>
    internal abstract class WmqiMessageImpl : IWmqiMessage
    {
        /// <summary>
        /// Cells in encoding order. The length is fixed by the subclass constructor, and each
        /// getter's cast must match the boxed type exactly; for example, a cell boxed as int cannot
        /// be read as long.
        /// </summary>
        internal object[] fields_;
        /// <summary>
        /// Defaults to 4 and is only held here; no other member of this class reads it.
        /// </summary>
        private int priority_ = 4;
        private string discriminator_;

        /// <summary>
        /// Through params, each call with separate arguments gets a fresh array. A lone uncast null
        /// argument would instead become the array itself, leaving fields_ null; this is why some
        /// subclasses pass (object)null.
        /// </summary>
        protected WmqiMessageImpl(params object[] fields)
        {
            fields_ = fields;
        }

        /// <summary>
        /// The connection argument is not used. The result is a one-element list holding whatever
        /// Segment builds from this message and its cells.
        /// </summary>
        public IList Encode(ICommsConnection connection)
        {
            return new ArrayList { WmqiMessageFactory.Segment(this, fields_, null) };
        }

        public int Priority
        {
            get { return priority_; }
            set { priority_ = value; }
        }

        public string Discriminator
        {
            get { return discriminator_; }
            set { discriminator_ = value; }
        }

        /// <summary>
        /// These members report fixed values. Messages here are always best-effort non-persistent
        /// and have no pubend, timestamp or API message id.
        /// </summary>
        public Reliability Reliability
        {
            get { return Reliability.BestEffortNonPersistent; }
        }

        public bool Persistent
        {
            get { return false; }
        }

        public long PubendId
        {
            get { return 0; }
        }

        public long Timestamp
        {
            get { return 0; }
        }

        public byte[] ApiMessageIdAsBytes
        {
            get { return null; }
        }

        /// <summary>
        /// The setter discards its value, so reading MessageHandle back after setting it still
        /// gives null.
        /// </summary>
        public SIMessageHandle MessageHandle
        {
            get { return null; }
            set { }
        }

        /// <summary>
        /// A received message is its own received form, so callers get this same object back.
        /// </summary>
        public IJsMessage Received
        {
            get { return this; }
        }

        public int RedeliveredCount
        {
            get { return 0; }
            // The assigned count is dropped; the getter always returns 0.
            set { }
        }

        public long RemainingTimeToLive
        {
            get { return -1; }
        }

        /// <summary>
        /// string.Join calls ToString on each cell and writes null cells as empty text. For
        /// example, a fresh WmqiConnGrantMessageImpl prints as "WmqiConnGrantMessageImpl[, , 0, ,
        /// ]", and table cells print as the table's type name.
        /// </summary>
        public override string ToString()
        {
            return GetType().Name + "[" + string.Join(", ", fields_) + "]";
        }
    }

    /// <summary>
    /// A request or reply whose first field is its tracking number.
    /// </summary>
    internal abstract class WmqiTrackMessageImpl : WmqiMessageImpl
    {
        /// <summary>
        /// Cell 0 is always the tracking number. Every subclass passes an int 0 there, so Track
        /// reads 0 until it is set.
        /// </summary>
        protected WmqiTrackMessageImpl(params object[] fields) : base(fields)
        {
        }

        public int Track
        {
            get { return (int)fields_[0]; }
            set { fields_[0] = value; }
        }

        /// <summary>
        /// Status reads cell 1 as an int. Among the subclasses here, only the publish, control
        /// release, unsubscribe and subscribe replies put an int in that cell.
        /// </summary>
        public int Status
        {
            get { return (int)fields_[1]; }
            set { fields_[1] = value; }
        }

        /// <summary>
        /// Another name for Status that uses the same cell, so setting either one changes both.
        /// </summary>
        public int URStatus
        {
            get { return Status; }
            set { Status = value; }
        }
    }

    internal class WmqiConnGrantMessageImpl : WmqiMessageImpl, IWmqiConnGrantMessage
    {
        /// <summary>
        /// Five cells: Server, Connection, Client, ClientId, PublisherId. Client starts as int 0
        /// and the strings start as null.
        /// </summary>
        public WmqiConnGrantMessageImpl() : base(null, null, 0, null, null)
        {
        }

        public string Server
        {
            get { return (string)fields_[0]; }
            set { fields_[0] = value; }
        }

        public string Connection
        {
            get { return (string)fields_[1]; }
            set { fields_[1] = value; }
        }

        public int Client
        {
            get { return (int)fields_[2]; }
            set { fields_[2] = value; }
        }

        public string ClientId
        {
            get { return (string)fields_[3]; }
            set { fields_[3] = value; }
        }

        public string PublisherId
        {
            get { return (string)fields_[4]; }
            set { fields_[4] = value; }
        }
    }

    internal class WmqiConnFailMessageImpl : WmqiMessageImpl, IWmqiConnFailMessage
    {
        /// <summary>
        /// Two int cells, Code then Version, both 0 at first.
        /// </summary>
        public WmqiConnFailMessageImpl() : base(0, 0)
        {
        }

        public int Code
        {
            get { return (int)fields_[0]; }
            set { fields_[0] = value; }
        }

        public int Version
        {
            get { return (int)fields_[1]; }
            set { fields_[1] = value; }
        }
    }

    internal class WmqiErrorMessageImpl : WmqiMessageImpl, IWmqiErrorMessage
    {
        /// <summary>
        /// Two int cells, Code then Id, both 0 at first.
        /// </summary>
        public WmqiErrorMessageImpl() : base(0, 0)
        {
        }

        public int Code
        {
            get { return (int)fields_[0]; }
            set { fields_[0] = value; }
        }

        public int Id
        {
            get { return (int)fields_[1]; }
            set { fields_[1] = value; }
        }
    }

    internal class WmqiStartDeliveryRequestImpl : WmqiTrackMessageImpl, IWmqiStartDeliveryRequest
    {
        /// <summary>
        /// This message and the five after it carry only the tracking number, as one int cell.
        /// </summary>
        public WmqiStartDeliveryRequestImpl() : base(0)
        {
        }
    }

    internal class WmqiStartDeliveryReplyImpl : WmqiTrackMessageImpl, IWmqiStartDeliveryReply
    {
        public WmqiStartDeliveryReplyImpl() : base(0)
        {
        }
    }

    internal class WmqiStopDeliveryReplyImpl : WmqiTrackMessageImpl, IWmqiStopDeliveryReply
    {
        public WmqiStopDeliveryReplyImpl() : base(0)
        {
        }
    }

    internal class WmqiDisconnectRequestImpl : WmqiTrackMessageImpl, IWmqiDisconnectRequest
    {
        public WmqiDisconnectRequestImpl() : base(0)
        {
        }
    }

    internal class WmqiDisconnectReplyImpl : WmqiTrackMessageImpl, IWmqiDisconnectReply
    {
        public WmqiDisconnectReplyImpl() : base(0)
        {
        }
    }

    internal class WmqiTopicQueryReplyImpl : WmqiTrackMessageImpl, IWmqiTopicQueryReply
    {
        public WmqiTopicQueryReplyImpl() : base(0)
        {
        }
    }

    internal class WmqiPublishReplyImpl : WmqiTrackMessageImpl, IWmqiPublishReply
    {
        /// <summary>
        /// This reply and the next two carry two int cells, the tracking number and Status.
        /// </summary>
        public WmqiPublishReplyImpl() : base(0, 0)
        {
        }
    }

    internal class WmqiControlReleaseReplyImpl : WmqiTrackMessageImpl, IWmqiControlReleaseReply
    {
        public WmqiControlReleaseReplyImpl() : base(0, 0)
        {
        }
    }

    internal class WmqiUnsubscribeReplyImpl : WmqiTrackMessageImpl, IWmqiUnsubscribeReply
    {
        public WmqiUnsubscribeReplyImpl() : base(0, 0)
        {
        }
    }

    internal class WmqiSubscribeRequestImpl : WmqiTrackMessageImpl, IWmqiSubscribeRequest
    {
        /// <summary>
        /// Seven cells after construction. Cell 1 is the Subject string, so this message keeps a
        /// string in the cell that Status reads as an int.
        /// </summary>
        public WmqiSubscribeRequestImpl() : base(0, null, null, 0, false, false, null)
        {
        }

        public string Subject
        {
            get { return (string)fields_[1]; }
            set { fields_[1] = value; }
        }

        public string Query
        {
            get { return (string)fields_[2]; }
            set { fields_[2] = value; }
        }

        public int SubscriptionMode
        {
            get { return (int)fields_[3]; }
            set { fields_[3] = value; }
        }

        public bool MulticastEnabled
        {
            get { return (bool)fields_[4]; }
            set { fields_[4] = value; }
        }

        public bool ReliableMulticast
        {
            get { return (bool)fields_[5]; }
            set { fields_[5] = value; }
        }

        public string DurableSubName
        {
            get { return (string)fields_[6]; }
            set { fields_[6] = value; }
        }
    }

    internal class WmqiSubscribeReplyImpl : WmqiTrackMessageImpl, IWmqiSubscribeReply
    {
        /// <summary>
        /// Each reply builds its own three tables, so no two messages share rows. The table
        /// properties have no setter: callers fill the returned table through AddRow, and the cell
        /// keeps the same table object.
        /// </summary>
        public WmqiSubscribeReplyImpl() : base(0, 0, false, new WmqiTableImpl(), new WmqiTableImpl(), new WmqiTableImpl(), null)
        {
        }

        public int Id
        {
            get { return (int)fields_[1]; }
            set { fields_[1] = value; }
        }

        public bool MulticastEnabled
        {
            get { return (bool)fields_[2]; }
            set { fields_[2] = value; }
        }

        public IWmqiTable TopicsTable
        {
            get { return (IWmqiTable)fields_[3]; }
        }

        public IWmqiTable TminsTable
        {
            get { return (IWmqiTable)fields_[4]; }
        }

        public IWmqiTable StartTimeTable
        {
            get { return (IWmqiTable)fields_[5]; }
        }

        public string ReconnId
        {
            get { return (string)fields_[6]; }
            set { fields_[6] = value; }
        }
    }

    internal class WmqiFeatureExchangeMessageImpl : WmqiMessageImpl, IWmqiFeatureExchangeMessage
    {
        /// <summary>
        /// Cell 0 is the Query flag and cell 1 a new, empty Features table that callers fill in
        /// place.
        /// </summary>
        public WmqiFeatureExchangeMessageImpl() : base(false, new WmqiTableImpl())
        {
        }

        public bool Query
        {
            get { return (bool)fields_[0]; }
            set { fields_[0] = value; }
        }

        public IWmqiTable Features
        {
            get { return (IWmqiTable)fields_[1]; }
        }
    }

    internal class WmqiPingRequestImpl : WmqiMessageImpl, IWmqiPingRequest
    {
        /// <summary>
        /// QopQuery and NonStop both start false. MessageDataTag starts as null, and the setter
        /// stores the caller's array itself rather than a copy.
        /// </summary>
        public WmqiPingRequestImpl() : base(false, false, null)
        {
        }

        public bool QopQuery
        {
            get { return (bool)fields_[0]; }
            set { fields_[0] = value; }
        }

        public bool NonStop
        {
            get { return (bool)fields_[1]; }
            set { fields_[1] = value; }
        }

        public byte[] MessageDataTag
        {
            get { return (byte[])fields_[2]; }
            set { fields_[2] = value; }
        }
    }

    /// <summary>
    /// With no constructor of its own, this class calls base() with no arguments, so params gives
    /// an empty array. It encodes no cells and prints as "WmqiPingReplyImpl[]".
    /// </summary>
    internal class WmqiPingReplyImpl : WmqiMessageImpl, IWmqiPingReply
    {
    }

    internal class WmqiNotUnderstoodMessageImpl : WmqiMessageImpl, IWmqiNotUnderstoodMessage
    {
        public WmqiNotUnderstoodMessageImpl() : base(0)
        {
        }

        public int Version
        {
            get { return (int)fields_[0]; }
            set { fields_[0] = value; }
        }
    }

    internal class WmqiQopUpdateMessageImpl : WmqiMessageImpl, IWmqiQopUpdateMessage
    {
        public WmqiQopUpdateMessageImpl() : base(0)
        {
        }

        public int QopCode
        {
            get { return (int)fields_[0]; }
            set { fields_[0] = value; }
        }
    }

    internal class WmqiMulticastControlRequestImpl : WmqiMessageImpl, IWmqiMulticastControlRequest
    {
        /// <summary>
        /// The (object)null cast makes params build a one-element array holding null. An uncast
        /// null would become fields_ itself, and both Message and ToString would then have no array
        /// to index or join.
        /// </summary>
        public WmqiMulticastControlRequestImpl() : base((object)null)
        {
        }

        public byte[] Message
        {
            get { return (byte[])fields_[0]; }
            set { fields_[0] = value; }
        }
    }

    internal class WmqiMulticastControlReplyImpl : WmqiMessageImpl, IWmqiMulticastControlReply
    {
        public WmqiMulticastControlReplyImpl() : base((object)null)
        {
        }

        public byte[] Message
        {
            get { return (byte[])fields_[0]; }
            set { fields_[0] = value; }
        }
    }

    internal class WmqiMulticastTopicsUpdateMessageImpl : WmqiMessageImpl, IWmqiMulticastTopicsUpdateMessage
    {
        /// <summary>
        /// The only cell is a new, empty topics table, filled in place through the getter.
        /// </summary>
        public WmqiMulticastTopicsUpdateMessageImpl() : base(new WmqiTableImpl())
        {
        }

        public IWmqiTable TopicsTable
        {
            get { return (IWmqiTable)fields_[0]; }
        }
    }

    internal class WmqiFreeWindowAdvertisementMessageImpl : WmqiMessageImpl, IWmqiFreeWindowAdvertisementMessage
    {
        /// <summary>
        /// The 0L literals box as long, which the (long) unboxing in Start and NumAvail requires. A
        /// plain 0 would box as int and make both getters throw InvalidCastException.
        /// </summary>
        public WmqiFreeWindowAdvertisementMessageImpl() : base(0L, 0L)
        {
        }

        public long Start
        {
            get { return (long)fields_[0]; }
            set { fields_[0] = value; }
        }

        public long NumAvail
        {
            get { return (long)fields_[1]; }
            set { fields_[1] = value; }
        }
    }

    /// <summary>
    /// A table of a WMQI message, the list of its rows.
    /// </summary>
    internal class WmqiTableImpl : ArrayList, IWmqiTable
    {
        /// <summary>
        /// The first index picks a row through ArrayList's indexer, and the second indexes into
        /// that row's object[]. For example, after AddRow(new object[] { "a", 1 }), this[0, 1]
        /// gives 1.
        /// </summary>
        public object this[int row, int column]
        {
            get { return ((object[])this[row])[column]; }
            // Writes into the stored row array itself, so a caller that still holds that array
            // sees the change.
            set { ((object[])this[row])[column] = value; }
        }

        /// <summary>
        /// Stores the caller's array as it is, without copying it or checking its length, so rows
        /// may have different column counts.
        /// </summary>
        public void AddRow(object[] row)
        {
            Add(row);
        }
    }
}
