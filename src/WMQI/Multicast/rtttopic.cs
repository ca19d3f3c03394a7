using System;


namespace IBM.XMS.WMQI.Multicast
{
	using IBM.XMS.Comms.XmsExceptions;
	using IBM.XMS.Comms.Multicast;
	using IBM.XMS.WMQI;

	/// <summary>
	/// Title: RTTMulticastTopic
	/// 
	/// Description: This class represents a MulticastTopic as defined by the config
	///     file, and extends the MulticastTopic base class.
	/// </summary>
	internal class RTTMulticastTopic : MulticastTopic
	{

		// All the values represented by this class

		internal byte[] key;
		internal bool rekey;
		internal byte qop;
		internal long timeStamp;

		/// <summary>
		/// Constructor based on an array of objects.
		/// 
		/// This class is used to retreive config data.
		/// 
		/// We store an array of objects, parse this, and store it in an instance
		/// of this class.
		/// 
		/// </summary>
		internal RTTMulticastTopic(System.Array atopic)
		{
			Topic = (string)atopic.GetValue(WmqiTableOffsets.MulticastTableTopic);

			PartitionLabel = (string)atopic.GetValue(WmqiTableOffsets.MulticastTablePartitionLabel);

			GroupAddress = (string)atopic.GetValue(WmqiTableOffsets.MulticastTableGroupAddress);

			Enabled = (bool)atopic.GetValue(WmqiTableOffsets.MulticastTableEnabled);

			Reliable = (bool)atopic.GetValue(WmqiTableOffsets.MulticastTableReliable);

			qop = (byte)atopic.GetValue(WmqiTableOffsets.MulticastTableQop);

			key = (byte[])atopic.GetValue(WmqiTableOffsets.MulticastTableKey);

			timeStamp = (long)atopic.GetValue(WmqiTableOffsets.MulticastTableTimeStamp);

			// Set this here to be sure it's false on initialisation
			rekey = false;
		}

		/// <summary>
		/// Every qop value except 1, including 0, counts as having a quality of protection.
		/// </summary>
		internal bool HasQop
		{
			get
			{
				if (qop == 1)
				{
					return false;
				}
				else
				{
					return true;
				}
			}
		}
	}

}
