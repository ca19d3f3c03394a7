using IBM.XMS.Util;
using IBM.XMS.Provider;
using IBM.XMS.Common;

namespace IBM.XMS.Client.WMQ.Messages
{
  /// <summary>
  /// The base class for all supported Messages.
  /// </summary>
  public abstract class WmqMessage : WmqMessageBase, ProviderMessage
  {
    /// <summary>
    /// Import message body from a wire format.
    /// </summary>
    /// <param name="wireformat">The wire format.</param>
    /// <param name="dataStart">The start of the body in the wire format.</param>
    /// <param name="dataEnd">The end of the body in the wire format.</param>
    /// <param name="encoding">The encoding of the wire format.</param>
    /// <param name="charSet">The character set of the wire format.</param>
    public abstract void ImportBody(byte[] wireformat, int dataStart, int dataEnd, int encoding, int charSet);

    /// <summary>
    /// Export the message body in its wire format.
    /// </summary>
    /// <param name="encoding">Desired encoding of the wire format.</param>
    /// <param name="characterSet">Desired character set of the wire format.</param>
    /// <returns>The message body in wire format.</returns>
    public abstract byte[] ExportBody(int encoding, int characterSet);

    /// <summary>
    /// Clear the message body.
    /// </summary>
    public virtual void ClearBody()
    {
    }

    #region Data Members

    /// <summary>
    /// Registered once for the type and shared by every message instance for tracing.
    /// </summary>
    private static readonly TraceComponent tc = Tr.Register(typeof(WmqMessage), "XmsCommon", "IBM.XMS.CWSMQMessages");

    /// <summary>
    /// Body class names, one for each body kind in the suffix. They are static readonly rather than
    /// const, so other assemblies read these values at run time instead of compiling in their own
    /// copy.
    /// </summary>
    public static readonly string CLASS_BYTES = "jms_bytes";
    public static readonly string CLASS_MAP = "jms_map";
    public static readonly string CLASS_NONE = "jms_none";
    public static readonly string CLASS_OBJECT = "jms_object";
    public static readonly string CLASS_STREAM = "jms_stream";
    public static readonly string CLASS_TEXT = "jms_text";

    /// <summary>
    /// Flag indicating whether the body is readonly.
    /// </summary>
    protected bool bodyReadOnly_ = false;

    #endregion Data Members

    #region Properties

    /// <summary>
    /// True if message body is readonly, false if writable.
    /// </summary>
    public bool BodyReadOnly
    {
      get { return bodyReadOnly_; }
      // Only stores the flag. Nothing in this class reads it, and ClearBody ignores it.
      set { bodyReadOnly_ = value; }
    }

    #endregion Properties

    /// <summary>
    /// Protected constructor.
    /// </summary>
    protected WmqMessage()
    {
    }
  }
}
