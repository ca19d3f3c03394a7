/*
 * A plain holder of public fields with no checks. A caller fills in the host, port, transport, bus
 * and bootstrap settings and passes the object to ISICoreConnectionFactory.CreateConnection
 * together with the user name and password.
 */
using System;
using System.Collections;
using IBM.XMS.Comms;

namespace IBM.XMS.Core
{
  /// <summary>
  /// The properties of a connection to create.
  /// </summary>
  public class SICoreConnectionProperties
  {
    public string HostName;

    public int Port;

    public TransportChain Transport;

    public string LocalAddress;

    public string MEName;

    public string BusName;

    public string Subnet;

    public string MulticastInterface;

    public SubscriptionProtocol SubscriptionProtocol;

    public BootstrapParameters BootstrapParameters;

    /// <summary>
    /// The Hashtable holds untyped keys and values, so readers must cast what they take out.
    /// </summary>
    public Hashtable XmsCommsProperties;

    public int NonPersistentMap;

    public int PersistentMap;

    public int ClientPingInterval;
  }
} // Namespace IBM.XMS.Core
