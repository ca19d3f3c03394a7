namespace IBM.XMS.Comms.Multicast.RmmImpl
{
    using System;
	using com.ibm.rmm.receiver;
    using IBM.XMS.Util;
	/// <summary>
	/// This class implements the LogEventListener interface for RMM, to
	/// enable output of Log events to be printed and included as XMS Diagnostic.
	/// 
	/// </summary>
	internal class RMMLogEventListener : LogEventListener
	{
        //----------------------------------------------------------------------
        // Class data
        //----------------------------------------------------------------------

        private static TraceComponent tc = Tr.Register(typeof(RMMLogEventListener), "XmsMulticast", null);
        
        static RMMLogEventListener()
        {

            if (tc.DebugEnabled)
            {
                Tr.Debug(tc, "@(#)clients/dotnetclient/src/code/Comms/Multicast/RmmImpl/RMMLogEventListener.cs, netClient, nn00 1.8");
            }

        }
		
		//----------------------------------------------------------------------
		// Public methods
		//----------------------------------------------------------------------

		/// <summary>
		/// Invoked to deliver a debug log event from RMM. These are configured
		/// through RMM config properties.
		/// 
		/// </summary>
		/// <param name="msgKey">
		/// A message key for the debug message.
		/// 
		/// </param>
		/// <param name="parms">
		/// An array of strings specifying the details of the debug trace
		/// message. The strings will be parameters that are substituted into
		/// a message supplied by the RMM locale specific message bundles.
		/// 
		/// </param>
		/// <param name="caller">
		/// Specifies the instance of the class that was invoking the .
		/// This paramater will be null for library wide debug messages.
		/// 
		/// </param>
		/// <param name="module">
		/// The fully qualified class name of the class (i.e
		///"com.ibm.rmm.Receiver.StreamSetR").
		/// 
		/// </param>
		virtual public void  onDebugEvent(int msgKey, object[] parms, System.Object caller, System.String module)
		{
			// No formatting is done when debug tracing is off. The timestamp is local time, and
			// "yyy" prints at least three year digits, so a four-digit year appears in full.
			// String.Join throws if parms is null, and null elements print as empty. caller is not
			// used.
			if (tc.DebugEnabled)
			{
                String time;
                DateTime currentTime = DateTime.Now;
                time = currentTime.ToString("yyy.MM.dd.HH.mm.ss.fff");
				Tr.Debug(tc, String.Format("{0}| RMM DebugEvent {1}: {2} |from {3}", time, msgKey, String.Join(":", parms), module));
			}
		}
		
		/// <summary>
		/// Invoked to deliver a log event from RMM. These are configured through
		/// RMM config properties.
		/// 
		/// </summary>
		/// <param name="msgKey">
		/// A message key for the debug message 
		/// </param>
		/// <param name="parms">
		/// An array of strings specifying the details of the trace
		/// message. The strings will be parameters that are substituted into
		/// a message supplied by the RMM locale specific message bundles.
		/// 
		/// </param>
		/// <param name="exception">
		/// if applicable or otherwise null.
		/// </param>
		/// <param name="module">
		/// The fully qualified class name of the class (i.e
		///"com.ibm.rmm.Receiver.StreamSetR").
		/// </param>
		virtual public void  onLogEvent(int msgKey, object[] parms, System.Exception exception, System.String module)
		{
			// Same format as debug events, tagged LogEvent. The exception argument is not written
			// out, and a null parms throws from String.Join.
			if (tc.DebugEnabled)
			{
                String time;
                DateTime currentTime = DateTime.Now;
                time = currentTime.ToString("yyy.MM.dd.HH.mm.ss.fff");
				Tr.Debug(tc, String.Format("{0}| RMM LogEvent {1}: {2} |from {3}", time, msgKey, String.Join(":", parms), module));
			}
		}
	}
}
