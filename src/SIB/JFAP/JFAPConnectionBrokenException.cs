/*
 * Connection-broken error. Being an SIConnectionLostException, it is caught by handlers for that
 * type.
 */
using System;
using IBM.XMS.Core;

namespace IBM.XMS.SIB.JFAP
{
	internal class JFAPConnectionBrokenException : SIConnectionLostException
	{
		public JFAPConnectionBrokenException()
		{
		}

		public JFAPConnectionBrokenException(String msg) : base(msg) 
		{
		}

		public JFAPConnectionBrokenException(Exception t) : base(t)
		{
		}

		public JFAPConnectionBrokenException(String msg, Exception t) : base(msg, t)
		{
		}
	}
}
