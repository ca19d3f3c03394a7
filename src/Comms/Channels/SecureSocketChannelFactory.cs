/*
 * Builds secure-socket channels for one connection target. CreateChannel asks MakeSecureSocket for
 * a socket made by SocketFactory.CreateSecureSocket with the target's comms properties, and wraps
 * that socket in a SecureSocketChannel that gets the same properties. The socket may be bound to a
 * local host and a port or port range parsed from localAddress before it connects. If binding or
 * connecting fails, the socket is closed before the exception propagates.
 */
using System;
using System.Net;
using System.Net.Sockets;
using IBM.XMS.Util;
using IBM.XMS;

namespace IBM.XMS.Comms.Channels
{
    internal class SecureSocketChannelFactory : ChannelFactory
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(SecureSocketChannelFactory), "XmsComms", "IBM.XMS.CWSICMessages");

		/// <summary>
		/// Remote endpoint and comms properties used for every socket this factory makes.
		/// </summary>
		private ConnectionTarget target;
        /// <summary>
        /// Local bind specification in the form host(lower,upper); when null, no explicit bind is
        /// done.
        /// </summary>
        private string localAddress;

        public SecureSocketChannelFactory(ConnectionTarget target)
        {
            this.target = target;
        }
        public SecureSocketChannelFactory(ConnectionTarget target, String localAddress)
        {
            this.target = target;
            this.localAddress = localAddress;
        }
        public override IChannel CreateChannel()
        {
            // Arguments are evaluated left to right, so MakeSecureSocket's null check on target
            // runs before target.xmsCommsProps is read.
            return new SecureSocketChannel(MakeSecureSocket(target), target.xmsCommsProps);
        }


        internal ISocket MakeSecureSocket(ConnectionTarget target)
        {
            if (target == null)
            {
                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "Connect() : target is null!");
                }
                throw new ArgumentNullException("target");
            }

            if (tc.DebugEnabled)
            {
                Tr.Debug(tc, "Connect() : Establishing socket connection to " + target.ToString());
            }

            // The socket takes the target's address family, so any local address bound below must
            // be in that same family.
            ISocket socket = SocketFactory.CreateSecureSocket(target.host.AddressFamily, SocketType.Stream, ProtocolType.Tcp, target.xmsCommsProps);
            try 
            {
                if (localAddress != null) 
                {
                    int local_port_lower = 0;
                    int local_port_upper = 0;
                    // For example, "myhost(1000,1005)" splits into "myhost", "1000", "1005" and a
                    // trailing empty entry. "myhost(1000)" gives no upper bound, and "myhost"
                    // alone leaves both bounds at 0.
                    String[] Breakdown = localAddress.Split('(', ',', ')');
                    int Local_PORT = 0;
                    IPAddress ipAddress = null;
                    string strHostName = Breakdown.GetValue(0).ToString().Trim();

                    if (Breakdown.Length > 1 && (Breakdown.GetValue(1).ToString().Trim() != ""))
                    {
                        local_port_lower = int.Parse(Breakdown.GetValue(1).ToString());
                    }
                    if (Breakdown.Length > 2 && (Breakdown.GetValue(2).ToString().Trim() != ""))
                    {
                        local_port_upper = Int32.Parse(Breakdown.GetValue(2).ToString());
                    }
                    IPHostEntry hostEntry = new IPHostEntry();
                    hostEntry = Dns.GetHostEntry(strHostName);

                    // When several resolved addresses share the target's family, the last one in
                    // the list is kept.
                    for (int i = 0; i < hostEntry.AddressList.Length; i++)
                    {
                        if (hostEntry.AddressList[i].AddressFamily == target.host.AddressFamily)
                        {
                            ipAddress = hostEntry.AddressList[i];
                        }
                    }

                    if (local_port_lower > 0)
                    {
                        Local_PORT = local_port_lower;
                    } 
                    else if (local_port_upper > 0) 
                    {
                        Local_PORT = local_port_upper;
                    }
                    // With bounds 1000 and 1005, ports 1000 to 1005 are tried in turn. After 1005
                    // fails, the exception from that last attempt is rethrown.
                    if (local_port_upper > 0 && local_port_lower > 0)
                    {
                        while (Local_PORT <= local_port_upper)
                        {
                            try
                            {
                                socket.Bind(new IPEndPoint(ipAddress, Local_PORT));
                                break;
                            } //end try 
                            catch (Exception ce)
                            {
                                Local_PORT++;
                                // is the upper end of LOCAL_PORT range reached? 
                                if (Local_PORT > local_port_upper)
                                {
                                    throw ce;
                                }
                            } // try end 
                        } //end while
                    }
                    else 
                    {
                        // This binds a single port, or port 0 when no bounds were given, so the
                        // system chooses the port while the local IP stays fixed.
                        socket.Bind(new IPEndPoint(ipAddress, Local_PORT));
                    }
                }
                socket.Connect(target.host);
            }
            catch (SecurityException se)
            {
                // Security failures are reported through FFDC under probe XMS_COMMS_12 before the
                // socket is closed.
                FFDCFilter.ProcessException(se,
                                "IBM.XMS.Comms.Channels.SecureSocketChannelFactory.MakeSecureSocket",
                                "XMS_COMMS_12", this);
                socket.Close();
                throw se;
            }
            catch (Exception)
            {
                // Other failures, such as a FormatException from int.Parse, DNS errors or a failed
                // bind or connect, close the socket and rethrow it with its original stack.
                socket.Close();
                throw;
            }
            // Guard against a Connect that silently failed, so callers never get an unconnected socket
            if (!socket.Connected)
            {
                socket.Close();
                throw new System.Exception("Server not found.");
            }

            return socket;
        }
    }
}
