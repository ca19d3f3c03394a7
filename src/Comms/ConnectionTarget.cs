using System;
using System.Collections;
using System.Net;
using System.Text;

using IBM.XMS.Util;

namespace IBM.XMS.Comms
{
	/// <summary>
	/// This is an inmutable class containing details of host, chain and properties
	/// concerning a connection.
	/// </summary>
	public sealed class ConnectionTarget
	{		
		
		/// <summary>
		/// Create a new ConnectionTarget as a copy of another one.
		/// </summary>
		/// <param name="ct">The Connection Target object to copy.</param>
		public ConnectionTarget(ConnectionTarget ct)
		{
			// A shallow copy: the endpoint, chain and property table are shared with ct.
			host	= ct.host;
			chain	= ct.chain;
			xmsCommsProps = ct.xmsCommsProps;
		}
		
		/// <summary>
		/// Create a new ConnectionTarget from a host and transport chain
		/// to connect to.
		/// 
		/// Host must be an IPEndPoint. To create an IPEndPoint used IPAddress.Parse and pass the
		/// returning value to IPEndPoint.
		/// </summary>
		/// <param name="host">IPEndPoint detailing the host to connect to.
		/// Host must be an IPEndPoint.</param>
		/// <param name="chain">Transport Chain to optionally use for transports</param>
		public ConnectionTarget(IPEndPoint host, TransportChain chain)
		{
			this.host = host;
			this.chain = chain;
			this.xmsCommsProps = null;
		}
		
		/// <summary>
		/// Create a new ConnectionTarget from a host, transport chain and xmsCommsProps.
		/// xmsCommsProps is used to specify additional information specific to an XMS connection.
		/// These values will be prefixed with com.ibm.xms.
		/// 
		/// Currently available properties:
		/// javax.net.ssl.keyStore
		/// javax.net.ssl.keyStorePassword
		/// javax.net.ssl.trustStore
		/// 
		/// Host must be an IPEndPoint. To create an IPEndPoint used IPAddress.Parse, and pass the
		/// returning value to IPEndPoint.
		/// </summary>
		public ConnectionTarget(IPEndPoint host, TransportChain chain, Hashtable xmsCommsProps)
		{
			this.host = host;
			this.chain = chain;
			this.xmsCommsProps = xmsCommsProps;
		}
		
		/// <summary>
		/// Leaves every field null. chain must be set before GetHashCode or Equals is used.
		/// </summary>
		public ConnectionTarget()
		{}
		
		public override int GetHashCode()
		{			
			// The properties are left out of the hash. Targets that differ only in properties
			// share a hash and are told apart by Equals.
			return (host == null ? 0 : host.GetHashCode()) | chain.GetHashCode();
		}
		
		public override bool Equals(object o)
		{
			// No need to look at anything else
			if(this == o) return true;

			ConnectionTarget ct = o as ConnectionTarget;
			// We're apples and oranges so no longer equal
			if(ct == null) return false;
		
			// Ensure proper transport chain and host details
			if(!Object.Equals(ct.host, host) || !ct.chain.Equals(chain)) return false;
			
			// Take care of the XMSCommsProps now as it may be null!
			if(ct.xmsCommsProps == null && xmsCommsProps == null) return true;
			// A null table never equals an empty one.
			if(ct.xmsCommsProps == null || xmsCommsProps == null) return false;
			
			// If we've got here we need to check the properties
			bool equal = false;
			// Both directions are checked because a key missing on one side reads as null. For
			// example, {a=1} against {a=1,b=2} fails only on the second pass. Values are cast to
			// string, so a non-string value throws.
			IDictionaryEnumerator dictionaryEnum = xmsCommsProps.GetEnumerator();
			while(dictionaryEnum.MoveNext())
			{
				// The flag named equal is set on the first mismatch, and the method returns its
				// negation.
				if(!String.Equals((string) ct.xmsCommsProps[dictionaryEnum.Key], (string)dictionaryEnum.Value))
				{
					// Not equal. Can break out
					equal = true;
					break;
				}
			}
			if(equal) return false;
			// Now need to check for other not equal case - the other direction
			dictionaryEnum = ct.xmsCommsProps.GetEnumerator();
			while(dictionaryEnum.MoveNext())
			{
				// Here we're checking our props against the other ConnectionTarget
				if(!String.Equals((string) xmsCommsProps[dictionaryEnum.Key], (string)dictionaryEnum.Value))
				{
					// Not equal. Can break out
					equal = true;
					break;
				}
			}

			// Left the code without finding any inequalities, so can assume equals
			return !equal;
		}
		
		public override string ToString()
		{
			StringBuilder buff = new StringBuilder();
			buff.AppendFormat("({0}, {1})", host, chain);
			if(xmsCommsProps != null)
			{
				IDictionaryEnumerator dictionaryEnum = xmsCommsProps.GetEnumerator();
				while(dictionaryEnum.MoveNext())
				{	
					// Entries are appended directly after "(host, chain)".
					buff.AppendFormat("{0}={1}", dictionaryEnum.Key.ToString(), (string) dictionaryEnum.Value);
				}
			}
			return buff.ToString();
		}
		
		/// <summary>
		/// Destination host for this ConnectionTarget
		/// </summary>
		public IPEndPoint host;
		/// <summary>
		/// Transport chain that should be used for this connection
		/// </summary>
		public TransportChain chain;
		/// <summary>
		/// Additional properties
		/// </summary>
		public Hashtable xmsCommsProps;
	}
}
