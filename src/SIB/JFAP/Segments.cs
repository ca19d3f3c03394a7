/*
 * Classifies JFAP segment types: the transmission layout each uses, which types are reserved, and
 * which values count as known.
 */
using System;
using IBM.XMS.Util;

namespace IBM.XMS.SIB.JFAP
{
	internal sealed class SegmentHelpers
	{
		public TransmissionLayout SegmentToLayout(JFAPSegmentType segment)
		{
			switch(segment)
			{
				case JFAPSegmentType.Unknown:
					return TransmissionLayout.Unknown;
				case JFAPSegmentType.HeartBeatRequest:
				case JFAPSegmentType.HeartBeatResponse:
				// Heartbeats and physical close use only the primary layout, and the three segment
				// parts keep their own layouts. Every other type, LogicalClose and Ping included,
				// uses the conversation layout.
				case JFAPSegmentType.PhysicalClose:
					return TransmissionLayout.PrimaryOnly;    
				case JFAPSegmentType.SegmentStart:
					return TransmissionLayout.SegmentStart;
				case JFAPSegmentType.SegmentMiddle:
					return TransmissionLayout.SegmentMiddle;
				case JFAPSegmentType.SegmentEnd:
					return TransmissionLayout.SegmentEnd;
				default:
					return TransmissionLayout.Conversation;
			}
		}

		/// <summary>
		/// Nine types are reserved: heartbeat request and response, the three segment parts,
		/// logical close, ping, ping response and physical close.
		/// </summary>
		public static bool IsReserved(JFAPSegmentType seg)
		{
			switch(seg)
			{
				case JFAPSegmentType.HeartBeatRequest:
				case JFAPSegmentType.HeartBeatResponse:
				case JFAPSegmentType.SegmentStart:
				case JFAPSegmentType.SegmentMiddle:
				case JFAPSegmentType.SegmentEnd:
				case JFAPSegmentType.LogicalClose:
				case JFAPSegmentType.Ping:
				case JFAPSegmentType.PingResponse:
				case JFAPSegmentType.PhysicalClose:
					return true;
				default:
					return false;
			}
		}

		public static bool IsKnown(JFAPSegmentType seg)
		{
			// A value must be a defined enum member and also non-zero as a byte, so a member whose
			// byte value is zero never counts as known.
			return Enum.IsDefined(typeof(JFAPSegmentType), seg) &&
				(byte) seg != 0;
		}
	}

	internal class JFAPConstants
	{
		public const int NO_TRANSACTION  = 0;
		public const int NO_ORDER_CONTEXT = 0;
	}

}
