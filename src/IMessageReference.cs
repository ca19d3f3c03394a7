using System;

namespace IBM.XMS
{

    /// <summary> 
    /// A reference to an XMS Message. Using this reference it is possible to
    /// retrieve the message, flatten the message into a byte array or obtain a
    /// clone of the message all without the object exposing all its content.
    /// </summary>
    public abstract class IMessageReference : ICloneable
    {
        /// <summary> 
        /// Indicates that the message that this XMSMessageReference object references 
        /// does not have an serialzed version of itself.
        /// </summary> 
        public const int NO_DATA = 0;

        /// <summary> 
        /// Indicates that the message that this XMSMessageReference object references 
        /// only has its header information parsed.
        /// </summary> 
        public const int HEADER_DATA = 1;

        /// <summary> 
        /// Indicates that the message that this XMSMessageReference object references 
        /// has its header and and body information parsed.
        /// </summary>
        public const int FULL_DATA = 2;

        /// <summary> 
        /// Returns the amount of data in the XMSMessage that this object references. 
        /// </summary>
        /// <returns> 
        /// NO_DATA, HEADER_DATA or FULL_DATA
        /// </returns>
        public abstract int GetDataQuantity();

        /// <summary> 
        /// Returns a reference to an XMSMessage.
        /// <P>
        /// The message retured is the same message that beging referenced by this 
        /// WMMessageReference. So any changes made to message retrun from this
        /// method will result in changing the message that this XMSMessageReference 
        /// object references.
        ///<P>
        ///Memory management of the XMSMessage is of the upmost importance. If 
        ///this XMSMessageReference object is released from memory or the method 
        ///release() is called then the message object returned from this method is 
        ///released aswell. If the message returned is to be saved the it should be 
        ///cloned first using the clone method.
        /// </summary>
        /// <returns> An XMSMessage.
        /// <code>NULL</code> if this XMSMessageReference no longer has a reference to a message object.
        /// </returns>
        public abstract IMessage GetMessage();

        /// <summary> 
        /// The Application will mostly use this object to pass messages around in an efficient way.
        /// When using this object the JMSMessage will not be parsed into the body of the message.
        /// </summary> 
        /// <returns>
        /// return XMSMessage as a flattened byte[] without parsing the whole message.
        /// </returns>
        public abstract byte[] Flatten();

        /// <summary> 
        /// Returns a clone of the XMSMessageReference.
        /// <P>
        /// Note that the clone itself will reference a clone of the XMSMessage object
        /// that is referenced by the original XMSMessageReference.
        /// </summary> 
        /// <returns> A clone of the XMSMessageReference.
        /// </returns>
        public abstract Object Clone();

        #region boiler plate code
        /// <summary>
        /// Subclasses report their state from GetDataQuantity as one of NO_DATA (0), HEADER_DATA
        /// (1) or FULL_DATA (2). The message from GetMessage is the referenced object itself, so a
        /// caller that keeps it beyond this reference should keep a Clone instead.
        /// </summary>
        protected IMessageReference()
        {
        }
        #endregion
    }//public abstract class IMessageReference
}
