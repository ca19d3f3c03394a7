using System;

namespace IBM.XMS.Core.Impl
{
	/// <summary>
	/// This is a list of constants used by the XMS core message component
	/// during trace manipulation.  The constants are the resource bundle information
	/// and trace group.
	/// </summary>
	class TraceConstants
	{
      /// <summary>
      /// Trace group and message bundle names passed to Tr.Register by the core implementation
      /// classes.
      /// </summary>
      internal const String MSG_GROUP = "XmsCore";
      internal const String MSG_BUNDLE = "IBM.XMS.CWSIRMessages";
	}
}
