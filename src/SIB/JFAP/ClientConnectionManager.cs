/*
 * Shares one outbound JFAP connection among all conversations opened to the same target (transport
 * chain, remote endpoint and comms properties). Connect finds or creates a reference-counted entry
 * for the target, builds the physical connection on first use and opens a new conversation on it.
 * MakeConnection records each connection's target, so CloseConversationHandler, given the
 * connection as sender, can find its entry and close it once no conversations remain. A failure
 * while connecting is stored in the entry and thrown to the caller.
 */
using System;
using System.Net;
using System.Collections;

using IBM.XMS.Comms;
using IBM.XMS.Core;
using IBM.XMS.Util;

namespace IBM.XMS.SIB.JFAP
{
	internal sealed class ClientConnectionTracker
	{


		private static TraceComponent tc = Tr.Register(typeof(ClientConnectionTracker), "XmsSibJFAP", "IBM.XMS.CWSIJMessages");

		/// <summary>
		/// Maps a ConnectionTarget to its ConnectionData; its lock also guards the shared target
		/// field.
		/// </summary>
		private Hashtable connTable = new Hashtable();

		/// <summary>
		/// Maps each connection back to its target, so the close handler can find its entry.
		/// </summary>
		private Hashtable connToTargetTable = new Hashtable();

		private sealed class ConnectionData
		{
			public JFAPClientConnection conn;

			/// <summary>
			/// Once set, Connect throws this instead of using the connection.
			/// </summary>
			public SIConnectionLostException except = null;

			public int refCount = 0;
		}

		/// <summary>
		/// Reusable lookup key, changed only under the connTable lock; entries are stored under a
		/// copy so later lookups cannot alter them.
		/// </summary>
		private ConnectionTarget target = new ConnectionTarget();

		public ClientConnectionTracker()
		{
		}

		private JFAPClientConnection MakeConnection(ConnectionTarget target, String localAddress)
		{
			bool httpTunnel = false;
			bool encrypted = false;
			// HTTP and HTTPS tunnel; SSL and HTTPS encrypt, so HTTPS sets both flags.
			if (target.chain == TransportChain.HTTP || target.chain == TransportChain.HTTPS)
			{
				httpTunnel = true;
			}
			if (target.chain == TransportChain.SSL || target.chain == TransportChain.HTTPS)
			{
				encrypted = true;
			}

			IBM.XMS.Comms.IConnection conn = ConnectionFactory.NewConnection(ChannelFactory.CreateOutboundChannel(target,localAddress));
			IConversationMetaData convMetaData = new ConversationMetaDataImpl(target.chain, false, encrypted, httpTunnel);
			JFAPClientConnection jfapConn = new JFAPClientConnection(conn, Sender_InterlockedFactory.Instance, convMetaData);
			lock (connToTargetTable)
			{
				connToTargetTable.Add(jfapConn,target);
			}
			return jfapConn;
		}

		public IConversation Connect(IPEndPoint remoteHost, IConversationReceiveListener convRecvListener, TransportChain transportType, SICoreConnectionProperties siProps)
		{
			if (convRecvListener == null)
			{
				throw new ArgumentNullException("convRecvListener");
			}

			ConnectionData conn = null;
			ConnectionTarget connTarget = null;
			IConversation newConv = null;

			lock (connTable)
			{
				target.chain = transportType;
				target.host = remoteHost;
				target.xmsCommsProps = siProps?.XmsCommsProperties;
				conn = (ConnectionData)connTable[target];
				if (conn == null)
				{
					conn = new ConnectionData();
					connTarget = new ConnectionTarget(target);
					conn.refCount++;
					connTable.Add(connTarget ,conn); // intentionally clone IPEndPoint.
				}
				else
				{
					lock (conn) 
					{
						conn.refCount++;
					}
				}

				lock (conn)
				{
					// Both are null only in an entry whose connection has not yet been made.
					if (conn.conn == null && conn.except == null)
					{

						ConnectionTarget newConnTarget = new ConnectionTarget(remoteHost, transportType, siProps?.XmsCommsProperties);
						try
						{  
						        conn.conn = MakeConnection(newConnTarget,siProps?.LocalAddress);
						}
						catch (SIConnectionLostException e)
						{
							conn.except = e;
							lock (connTable)
							{
								connTable.Remove(newConnTarget);
							}
						}
					}
				}
				if (conn.except != null)
				{
					throw conn.except;
				}

				newConv = conn.conn.NewConversation(convRecvListener);
				newConv.Activate();
				conn.conn.StartReceive();
			}
			// Later conversations wait for the first one's handshake, outside the connTable lock
			// so other Connect calls are not blocked meanwhile.
			if (!newConv.First)
			{
				conn.conn.handshakeComplete_.WaitOne();
			}
			return newConv;
		}

		internal void CloseConversationHandler(Object sender, ConversationEventArgs args)
		{
			JFAPClientConnection jfapConn = (JFAPClientConnection)sender;

			bool doClose = false;
			ConnectionData connData = null;
			ConnectionTarget connTarget = null;

			lock(connToTargetTable)
			{
				connTarget = (ConnectionTarget)connToTargetTable[jfapConn];
				if (connTarget == null)
				{
					if (tc.DebugEnabled)
					{
						Tr.Debug(tc, "CloseConversationHandler() : connection " + jfapConn.ToString() + " not found!");
					}
					throw new InvalidOperationException("connection not found");
				}
			}
			
			lock (connTable)
			{
				connData = (ConnectionData)connTable[connTarget];
				if (connData == null)
				{
					throw new InvalidOperationException();
				}

				lock (connData) 
				{
					// The entry is dropped only when the connection has no conversations left,
					// whatever refCount holds.
					if (jfapConn.conversations_.Count == 0)
					{
						if (tc.EntryEnabled)
						{
							Tr.Debug(tc, "conn.conversations_.Count is 0 and connData.refCount:" + connData.refCount);
						}
						connData.refCount = 0;
						connTable.Remove(connTarget);
						doClose = true;
					}
				}
			}

			// Close runs after the connTable lock is released.
			if (doClose)
			{
				connData.conn.Close();
				lock(connToTargetTable)
				{
					connTarget = (ConnectionTarget)connToTargetTable[jfapConn];
					connToTargetTable.Remove(jfapConn );
				}
			}
		}
	}
	
}
