namespace IBM.XMS.SIB.JFAP
{
	/// <summary>
	/// This class contians the constants required for JFAP tracing.
	/// </summary>
	internal struct JFAPTraceConstants
	{
		/// <summary>
		/// The MSG_GROUP constant contains the MsgGroup tag all CWSIxxxx messages have.
		/// Note that there is no leading slash in this group, nor must there be when
		/// the group tag is passed to RasLogging.
		/// </summary>
		public const string MSG_GROUP = "XmsSibJFAP";

		/// <summary>
		/// The MSG_BUNDLE constant contains the path to the message bundle for CWSIxxxx
		/// messages. There is no leading slah in the bundle path, not must there be when
		/// it is passed to RasLogging.
		/// </summary>
		public const string MSG_BUNDLE = "IBM.XMS.CWSIJMessages";
	}
}
