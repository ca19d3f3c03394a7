/*
 * Creates a core connection to a messaging engine through a bootstrap exchange. CreateConnection
 * wraps the properties in ClientAttachProperties and calls Bootstrap, which tries each bootstrap
 * endpoint in turn until a reply returns OK or Redirect. On OK the bootstrap connection itself is
 * returned. On Redirect that connection is closed, DeserializeBootstrapReply turns the XML
 * endpoint data in the reply into new attach properties, and Attach connects to the endpoint named
 * there. The host, port, transport and names of the engine reached are written back into the
 * caller's SICoreConnectionProperties.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using IBM.XMS;
using IBM.XMS.Core;
using IBM.XMS.Comms;
using IBM.XMS.SIB.Comms.Client;
using IBM.XMS.Formats.MFP;
using IBM.XMS.Formats.MFP.SIB.TRM;
using IBM.XMS.Util;

namespace IBM.XMS.SIB.Trm
{
	internal class TrmSICoreConnectionFactoryImpl : TrmSICoreConnectionFactory
	{
		private static readonly TraceComponent tc = Tr.Register(typeof(TrmSICoreConnectionFactoryImpl),"XmsSibTRM","IBM.XMS.CWSITMessages");
		private static NLSHelper nls_ = tc.NLSHelper;				  

		public TrmSICoreConnectionFactoryImpl() : base()
		{
		}

		/// <summary>
		/// The first list item is the message key and the remaining items are its inserts. For
		/// ["KEY", "a", "b"] the inserts are ["a", "b"]; a one-item list gives null inserts, and an
		/// empty list returns "".
		/// </summary>
		private static String GetFailureMessage(IList list)
		{
			int size = list.Count;
			if (size == 0)
			{
				return "";
			}

			Object[] inserts = null;
			if (size > 1)
			{
				inserts = new Object[size - 1];
				for (int x = 0; x < (size - 1); ++x)
				{
					inserts[x] = list[x+1];
				}
			}

			return nls_.FormatResString((String) list[0], inserts);
		}

		internal override ISICoreConnection CreateConnection(Credentials credentials, SICoreConnectionProperties connectionProperties)
		{
			if(tc.EntryEnabled)
			{
				Tr.Entry(tc, "CreateConnection");
			}
			// No endpoint is passed here; the constructor taking an endpoint is used only after a
			// redirect, in DeserializeBootstrapReply.
			ClientAttachProperties cap = new ClientAttachProperties(connectionProperties,null);
			ISICoreConnection sc = Bootstrap(credentials, connectionProperties, cap);

			if(tc.EntryEnabled)
			{ 
				Tr.Exit(tc, "CreateConnection");
			}
			return sc;
		}

		/// <summary>
		/// Connects to the single attach endpoint in cap and returns the core connection only when
		/// the reply code is OK. Any other code becomes an SIResourceException naming the engine
		/// and bus, plus the reasons formatted by GetFailureMessage.
		/// </summary>
		private ISICoreConnection Attach(Credentials credentials, SICoreConnectionProperties connectionProperties, ClientAttachProperties cap)
		{
			if (tc.EntryEnabled) 
			{
				Tr.Entry(tc, "Attach");
			}

			ISICoreConnection sc = null;
			ClientSideConnection conn = new ClientSideConnection();

			TrmEndPoint endPoint = cap.AttachEndpoint;
			ConnectionProperties cp = new ConnectionProperties(new IPEndPoint(InternetProtocol.GetIPAddress(endPoint.Host),endPoint.Port),endPoint.Transport);
			ClientAttachHandler handler = new ClientAttachHandler(cap, credentials, cap.MEName, cap.Subnet);

			try 
			{
				conn.Connect(cp,handler,connectionProperties);
				ITrmClientAttachReply reply = handler.Reply.MakeInboundTrmClientAttachReply();
				TrmReturnCode rc = (TrmReturnCode)reply.ReturnCode;
				
				if (rc == TrmReturnCode.OK)
				{
					if (tc.DebugEnabled) 
					{
						Tr.Debug(tc, "Attach(): result = TrmReturnCode.OK");
					}
					// On success the endpoint actually used is written back to the caller's
					// properties.
					sc = conn.CoreConnection;
					connectionProperties.HostName = endPoint.Host;
					connectionProperties.Port = endPoint.Port;
					connectionProperties.Transport = endPoint.Transport;
				} 
				else 
				{
					if (tc.DebugEnabled) 
					{
						Tr.Debug(tc, "Client attach failed with " + rc);

						// Reasons are traced only when debug is on, but they are included in the
						// exception text either way.
						IEnumerator reasons = reply.FailureReason.GetEnumerator();
						while (reasons.MoveNext()) 
						{
							Tr.Debug(tc, "Reason: " + reasons.Current);
						}
					}

					//Problem with attaching to the messaging engine 
					throw (new SIResourceException(nls_.FormatResString("MIRRORED_FAILURE_CWSIT0010", cap.MEName, cap.BusName, GetFailureMessage(reply.FailureReason))));
				}
			}
			catch (SIAuthenticationException e1)
			{
				//Authentication exceptions need to be thrown on to the user!
				FFDCFilter.ProcessException(e1, "IBM.XMS.SIB.Trm.TrmSICoreConnectionFactoryImpl.Attach", "XMS_TRM_6", this);
				// Authentication errors are recorded through FFDCFilter and then thrown again
				// unchanged.
				throw e1;
			}
			catch (SIConnectionLostException e)
			{
				// An authentication failure can arrive as a lost connection. If the handler kept
				// an authentication exception, that one is thrown instead of the connection error.
				SIAuthenticationException sae = handler.AuthenticationException;

				if (sae != null) 
				{
					//We saw an authentication exception which masqueraded itself as a connection lost exception - throw the real one
					if (tc.EventEnabled) 
					{
						Tr.Exception(tc, sae);
					}
					throw sae;
				}
				else
				{
					if (tc.EventEnabled) 
					{
						Tr.Exception(tc, e);
					}
					throw e;
				}
			}

			if (tc.DebugEnabled)
			{
				Tr.Debug(tc, "Attach(): sc = " + sc);
			}	

			if (tc.EntryEnabled) 
			{
				Tr.Exit(tc, "Attach");
			}
			return sc;
		}

		private ISICoreConnection Bootstrap(Credentials credentials, SICoreConnectionProperties connectionProperties, ClientAttachProperties cap)
		{
			if (tc.EntryEnabled) 
			{
				Tr.Entry(tc, "Bootstrap");
			}

			ISICoreConnection sc = null;
			// Endpoints that threw and endpoints that answered with a failure code are collected
			// separately for the final error message.
			ArrayList bootstrapFailureEps = new ArrayList();
			ArrayList bootstrapResponseFailureEps = new ArrayList();

			bool bootstrapped = false;
			TrmReturnCode trmReturnCode = TrmReturnCode.NOK;
			ITrmClientBootstrapReply bootstrapReply = null;
			ClientBootstrapHandler handler = null;
			TrmEndPoint bootEndPoint = null;
			Exception lastException = null;

			// One ClientSideConnection is reused for every attempt; on OK the attempt that
			// succeeded supplies the core connection.
			ClientSideConnection conn = new ClientSideConnection();

			foreach(TrmEndPoint endPoint in cap.TrmEndpoints)
			{
				try
				{
					IPEndPoint ep = new IPEndPoint(InternetProtocol.GetIPAddress(endPoint.Host),endPoint.Port);
					ConnectionProperties cp = new ConnectionProperties(ep,endPoint.Transport);
					// A fresh handler is made for each endpoint. After the loop, handler refers to
					// the one for the endpoint that answered OK or Redirect, which the catch below
					// queries.
					handler = new ClientBootstrapHandler(cap, credentials, endPoint.Chain);

					if (tc.DebugEnabled) 
					{
						Tr.Debug(tc, "Bootstrap(): Making bootstrap request to " + ep);
					}
					conn.Connect(cp,handler,connectionProperties);
					bootstrapReply = handler.Reply.MakeInboundTrmClientBootstrapReply();
					trmReturnCode = (TrmReturnCode)bootstrapReply.ReturnCode;

					// Only OK and Redirect stop the loop; any other code is logged as a warning
					// and the next endpoint is tried.
					if (trmReturnCode == TrmReturnCode.OK || trmReturnCode == TrmReturnCode.Redirect)
					{
						bootEndPoint = endPoint;
						bootstrapped = true;
						break; // exit the loop
					}
					else
					{   // we get a proper bootstrap reply indicating a bootstrap failure (ex. bus doenst exist or auth failure)
						Tr.Warning(tc,"MIRRORED_FAILURE_CWSIT0009",new Object[] {endPoint.ToString(),cap.BusName,GetFailureMessage(bootstrapReply.FailureReason)});
						bootstrapResponseFailureEps.Add(endPoint);
						// dont exit but let the loop continue with the next boot list endpoint
					}
				}
				catch ( Exception excp )
				{
					// Any exception, including a failure to resolve the host, is caught for each
					// endpoint. The last one becomes the inner exception of the final error.
					Tr.Warning(tc, "BOOTSTRAP_FAILED_CWSIT0007", new Object[] { endPoint.ToString(), excp.ToString() } );
					bootstrapFailureEps.Add(endPoint);
					lastException = excp;
					// dont throw! let loop continue with next boot list endpoint
				}
			}
			if (bootstrapped)
			{  
				try
				{
					if (trmReturnCode == TrmReturnCode.OK)
					{
						if (tc.DebugEnabled) 
						{
							Tr.Debug(tc, "Bootstrap(): result = TrmReturnCode.OK, Staying with bootstrap messaging engine");
						}
						sc = conn.CoreConnection;
						bootstrapped = true;
						// A null or empty engine name in the reply falls back to the connection's
						// own MEName.
						connectionProperties.MEName = (bootstrapReply.MessageEngineName==null || bootstrapReply.MessageEngineName =="")?
							sc.MEName:bootstrapReply.MessageEngineName;
						connectionProperties.HostName = bootEndPoint.Host;
						connectionProperties.Port = bootEndPoint.Port;
						connectionProperties.Transport = bootEndPoint.Transport;
					}
					else if (trmReturnCode == TrmReturnCode.Redirect)
					{
						if (tc.DebugEnabled) 
						{
							Tr.Debug(tc, "Bootstrap(): result = TrmReturnCode.Redirect, Attempt to connect to redirected messaging engine");
						}
						// Non-Java bootstrap support is read before the connection is closed.
						// Without it the redirect reply cannot be handled, and an SIException is
						// thrown.
						bool nonJavaBootstrap = conn.SupportsNonJavaBootstrap;
						conn.Close();
						if (nonJavaBootstrap)
						{
							ClientAttachProperties redirectCap;
							try
							{
								redirectCap = DeserializeBootstrapReply(bootstrapReply,connectionProperties);
							}
							catch (Exception e)
							{
								FFDCFilter.ProcessException(e, "IBM.XMS.SIB.Trm.TrmSICoreConnectionFactoryImpl.Bootstrap", "XMS_TRM_4", this, bootstrapReply);
								// Any parse failure is wrapped in SIErrorException.
								throw new SIErrorException(e);
							}
							sc = Attach(credentials,connectionProperties,redirectCap);
						}
						else
						{
							if (tc.DebugEnabled)
							{
								Tr.Debug(tc, "Bootstrap(): Server does not support non-Java bootstrap (pre-6.0.2)");
								Tr.Debug(tc, "Bootstrap(): We cannot handle the redirect since the bootstrap reply is Java serialized data");
							}
							throw new SIException(nls_.FormatResString("MIRRORED_FAILURE_CWSIT0009",bootEndPoint.ToString(),cap.BusName,"Server does not support non-Java bootstrap, we cannot handle the redirect bootstrap response"));
						}
					}
				}
				catch (SIAuthenticationException e1)
				{   //Authentication exceptions need to be thrown on to the user!
					FFDCFilter.ProcessException(e1, "IBM.XMS.SIB.Trm.TrmSICoreConnectionFactoryImpl.Bootstrap", "XMS_TRM_5", this);
					throw e1;
				}
				catch ( SIConnectionLostException e )
				{
					// handler is non-null here, because bootstrapped is set only after a handler
					// was created for the endpoint that answered.
					SIAuthenticationException sae = handler.AuthenticationException;
					if (sae != null) 
					{				
						//We saw an authentication exception which masqueraded itself as a connection lost exception - throw the real one
						if (tc.EventEnabled) 
						{
							Tr.Exception(tc, sae);
						}

						throw sae;
					}
					else
					{
						if (tc.EventEnabled) 
						{
							Tr.Exception(tc, e);
						}
						throw e;
					}
				}
			}
			else // bootstrap failed!
			{
				// Example: if endpoint A threw and B replied with a failure code, the message
				// receives " A" and " B" as its two lists. An empty TrmEndpoints list gives two
				// empty lists and a null inner exception.
				StringBuilder excepEPList = new StringBuilder(100);
				StringBuilder failureEPList = new StringBuilder(100);
				foreach ( TrmEndPoint failureEp in bootstrapFailureEps)
				{ excepEPList.Append(" ");  excepEPList.Append(failureEp);}
				foreach (TrmEndPoint bootstrapResponseFailureEp in bootstrapResponseFailureEps)
				{ failureEPList.Append(" "); failureEPList.Append(bootstrapResponseFailureEp);}

				throw new SIResourceException(nls_.FormatResString("NO_BOOTSTRAP_CWSIT0006",cap.BusName,excepEPList.ToString(),failureEPList.ToString()), lastException);
			}
			
			if (tc.DebugEnabled)
			{
				Tr.Debug(tc, "Bootstrap(): sc = " + sc);
			}

			if (tc.EntryEnabled) 
			{
				Tr.Exit(tc, "Bootstrap");
			}

			return sc;
		}

		/// <summary>
		/// Parses the reply's endpoint data as XML. It reads the root element's name, host and port
		/// attributes and its channel elements, each of which has an order and a factory attribute.
		/// </summary>
		private static ClientAttachProperties DeserializeBootstrapReply(ITrmClientBootstrapReply reply, SICoreConnectionProperties resultProps)
		{
			string jfapChannelFactory = "com.ibm.ws.sib.jfapchannel.impl.WSJFapChannelFactory";
			string tcpChannelFactory = "com.ibm.ws.tcp.channel.impl.WSTCPChannelFactory";
			string sslChannelFactory = "com.ibm.ws.ssl.channel.impl.WSSSLChannelFactory";
			string httpOutboundChannelFactory = "com.ibm.ws.http.channel.outbound.impl.WSHttpOutboundChannelFactory";
			string httpTunnelFactory = "com.ibm.ws.httptunnel.channel.WSHttpTunnelOutboundChannelFactory";

			ClientAttachProperties bootstrapReplyCAP;
			string endPointData = UTF.UTFToString(reply.EndPointData,0,reply.EndPointData.Length);
			XmlTextReader xmlReader = null;
			try
			{
				xmlReader = new XmlTextReader(new StringReader(endPointData)); 
				// The resolver is set to null on both the reader and the document, so external
				// DTDs and entities are not fetched while loading.
				xmlReader.XmlResolver = null;
			}
			catch (ArgumentNullException e)
			{
				throw new SIErrorException(e);
			}

			//load xml into the Xml Document object
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			xmlDoc.Load(xmlReader);

			XmlNode root = xmlDoc.DocumentElement;
			XmlNodeList chanElmList = root.SelectNodes("channel");
			string targetChain = root.SelectSingleNode("@name").Value;
			string host = root.SelectSingleNode("@host").Value;
			int port = Int32.Parse(root.SelectSingleNode("@port").Value);

			string xpath;
			string[] chainNames = new string[chanElmList.Count];

			for (int x = 0; x < chanElmList.Count; ++x)
			{
				// chainNames[x] holds the factory of the channel whose order attribute is x, so
				// the array follows the order values, not document position.
				xpath = "channel[@order='" + x + "']/@factory";
				chainNames[x] = root.SelectSingleNode(xpath).Value;
			}
			
			// The chain must start with the JFAP factory and end with the TCP factory; otherwise
			// Transport is set to Unspecified and SIErrorException is thrown.
			if (!(chainNames[0] == jfapChannelFactory && chainNames[chanElmList.Count-1] == tcpChannelFactory))
			{
				resultProps.Transport = TransportChain.Unspecified;
				throw new SIErrorException();
			}

			// The factory at order 1 decides the transport: [jfap, tcp] gives TCP, [jfap, ssl,
			// tcp] gives SSL, [jfap, tunnel, http outbound, ssl, tcp] gives HTTPS, and [jfap,
			// tunnel, http outbound, tcp] gives HTTP. HTTPS is tested first because the HTTP test
			// also matches the start of an HTTPS chain. In an HTTP chain chainNames[3] is tcp, so
			// the HTTPS test fails.
			if (chainNames[1] == tcpChannelFactory)
			{
				resultProps.Transport = TransportChain.TCP;
			}
			else if (chainNames[1] == sslChannelFactory)
			{
				resultProps.Transport = TransportChain.SSL;
			}
			else if (chainNames[1] == httpTunnelFactory && chainNames[2] == httpOutboundChannelFactory
				&& chainNames[3] == sslChannelFactory)
			{
				resultProps.Transport = TransportChain.HTTPS;
			}
			else if (chainNames[1] == httpTunnelFactory && chainNames[2] == httpOutboundChannelFactory)
			{
				resultProps.Transport = TransportChain.HTTP;
			}
			else
			{
				resultProps.Transport = TransportChain.Unspecified;
				throw new SIErrorException();
			}

			// Bus, engine and subnet from the reply overwrite the caller's values. The returned
			// attach properties carry the host and port from the XML with the chosen transport.
			resultProps.BusName = reply.BusName;
			resultProps.MEName = reply.MessageEngineName;
			resultProps.Subnet = reply.SubnetName;

			TrmEndPoint Ep = new TrmEndPoint( host, port, resultProps.Transport );
			bootstrapReplyCAP = new ClientAttachProperties( resultProps, Ep );
			// The root element's name attribute becomes the target transport chain for the attach.
			resultProps.BootstrapParameters.TargetTransportChain = targetChain;

			if ( tc.DebugEnabled )
			{
				Tr.Debug(tc, "DeserializeBootstrapReply(): EndPointData (Bootstrap XML reply) = \n" + endPointData);
				Tr.Debug(tc, "DeserializeBootstrapReply(): Bootstrap reply EndPoint = " + Ep);
				Tr.Debug(tc, "DeserializeBootstrapReply(): Bootstrap reply TargetTransportChain = " + targetChain);
				Tr.Debug(tc, "DeserializeBootstrapReply(): Bootstrap reply BusName = " + bootstrapReplyCAP.BusName);
				Tr.Debug(tc, "DeserializeBootstrapReply(): Bootstrap reply MEName = " + bootstrapReplyCAP.MEName);
				Tr.Debug(tc, "DeserializeBootstrapReply(): Bootstrap reply Subnet = " + bootstrapReplyCAP.Subnet);
			}

			if ( xmlReader != null )
				xmlReader.Close();
			return bootstrapReplyCAP;
		}		  
	}
}
