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
			Topic = (string)atopic.GetValue(0);

			PartitionLabel = (string)atopic.GetValue(1);

			GroupAddress = (string)atopic.GetValue(2);

			Enabled = (bool)atopic.GetValue(3);

			Reliable = (bool)atopic.GetValue(4);

			qop = (byte)atopic.GetValue(5);

			key = (byte[])atopic.GetValue(6);

			timeStamp = (long)atopic.GetValue(7);

			// Set this here to be sure it's false on initialisation
			rekey = false;
		}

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
