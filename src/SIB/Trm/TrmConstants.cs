/*
 * Collects the string constants of the TRM client: the trace group and message bundle each class
 * registers with, client property names, the values those properties accept and a _DEFAULT alias
 * choosing one value per group. These are const fields, so C# copies their values into the code
 * that reads them, and a change only takes effect where that code is rebuilt.
 */
namespace IBM.XMS.SIB.Trm
{
  class TrmConstants {
    public const string TRACE_GROUP =
      "XmsSibTRM";

    public const string MESSAGE_RESOURCE_BUNDLE =
      "IBM.XMS.CWSITMessages";

    #region Client Properties

    /// <summary>
    /// Names such as busName, targetTransportChain or connectionMode are property keys, while the
    /// constants grouped after a key, such as CONNECTION_MODE_NORMAL, are the values for it.
    /// </summary>
    public const string BUSNAME =
      "busName";

    public const string TARGET_TRANSPORT_CHAIN =
      "targetTransportChain";

    // InboundBasicMessaging over TCP (DEFAULT)
    public const string TARGET_TRANSPORT_CHAIN_BASIC =
      "InboundBasicMessaging";

    // InboundSecureMessaging over SSL
    public const string TARGET_TRANSPORT_CHAIN_SECURE =
      "InboundSecureMessaging";

    public const string TARGET_TRANSPORT_CHAIN_DEFAULT =
      TARGET_TRANSPORT_CHAIN_BASIC;

    // BootstrapBasicMessaging over TCP (DEFAULT)
    public const string BOOTSTRAP_TRANSPORT_CHAIN_BASIC =
      "BootstrapBasicMessaging";

    // BootstrapSecureMessaging over SSL
    public const string BOOTSTRAP_TRANSPORT_CHAIN_SECURE =
      "BootstrapSecureMessaging";

    // BootstrapTunneledMessaging over TCP and HTTP
    public const string BOOTSTRAP_TRANSPORT_CHAIN_TUNNELED =
      "BootstrapTunneledMessaging";

    // BootstrapTunneledMessaging over SSL and HTTP
    public const string BOOTSTRAP_TRANSPORT_CHAIN_TUNNELED_SECURE =
      "BootstrapTunneledSecureMessaging";

    /// <summary>
    /// TrmEndPoint maps only the four bootstrap chain names above to a TransportChain, comparing
    /// them exactly and case-sensitively; any other chain name keeps the TCP default.
    /// </summary>
    public const string BOOTSTRAP_TRANSPORT_CHAIN_DEFAULT =
      BOOTSTRAP_TRANSPORT_CHAIN_BASIC;

    //The name of the client property to set provider endpoints.
    public const string PROVIDER_ENDPOINTS =
      "providerEndpoints";

    /// <summary>
    /// TrmEndPoint falls back to this host, and to the port and chain below, whenever the matching
    /// part of an endpoint is null, empty or blank after trimming.
    /// </summary>
    public const string PROVIDER_ENDPOINTS_LOCALHOST =
      "localhost";

    /// <summary>
    /// Kept as text because TrmEndPoint stores ports as strings and only parses them when Port is
    /// read or endpoints are compared.
    /// </summary>
    public const string PROVIDER_ENDPOINTS_PORT =
      "7276";

    /// <summary>
    /// Being the basic bootstrap chain, an endpoint that names no chain maps to TransportChain.TCP
    /// in TrmEndPoint.
    /// </summary>
    public const string PROVIDER_ENDPOINTS_TRANSPORT_CHAIN =
      BOOTSTRAP_TRANSPORT_CHAIN_BASIC;

    public const string REMOTE_TARGET_GROUP =
      "remoteTargetGroup"; //used to be "bootstrapTargetGroup"

    public const string REMOTE_TARGET_TYPE =
      "remoteTargetType"; //used to be "bootstrapTargetType"

    public const string REMOTE_TARGET_TYPE_BUSMEMBER =
      "BusMember"; // TARGET_TYPE_BUSMEMBER

    public const string REMOTE_TARGET_TYPE_CUSTOM =
      "Custom"; // TARGET_TYPE_CUSTOM

    public const string REMOTE_TARGET_TYPE_DESTINATION =
      "Destination"; // TARGET_TYPE_DESTINATION

    public const string REMOTE_TARGET_TYPE_ME =
      "ME"; // TARGET_TYPE_ME

    public const string REMOTE_TARGET_TYPE_MEUUID =
       "MEUuid";

    /// <summary>
    /// Each _DEFAULT constant is an alias of one value in its group, so changing a default means
    /// pointing the alias at another member rather than editing a literal.
    /// </summary>
    public const string REMOTE_TARGET_TYPE_DEFAULT =
      REMOTE_TARGET_TYPE_BUSMEMBER;

    public const string TARGET_SIGNIFICANCE =
      "targetSignificance"; // TARGET_SIGNIFICANCE

    public const string TARGET_SIGNIFICANCE_REQUIRED =
      "Required"; // REQUIRED

    public const string TARGET_SIGNIFICANCE_PREFERRED =
      "Preferred"; // PREFERRED

    public const string TARGET_SIGNIFICANCE_DEFAULT =
      TARGET_SIGNIFICANCE_PREFERRED;

    public const string CONNECTION_PROXIMITY =
      "connectionProximity";

    public const string CONNECTION_PROXIMITY_SERVER =
      "Server";

    public const string CONNECTION_PROXIMITY_CLUSTER =
      "Cluster";

    // CONNECTION_PROXIMITY_HOST is currently equivalent to CONNECTION_PROXIMITY_SERVER
    public const string CONNECTION_PROXIMITY_HOST =
      "Host";

    public const string CONNECTION_PROXIMITY_BUS =
      "Bus";

    public const string CONNECTION_PROXIMITY_GROUP =
      "Group";

    public const string CONNECTION_PROXIMITY_DEFAULT =
      CONNECTION_PROXIMITY_BUS;

    /// <summary>
    /// Credentials always uses this as its credential type and offers no way to choose either of
    /// the two subject types below.
    /// </summary>
    public const string CREDENTIAL_USERID_PASSWORD =
      "Userid+Password";

    public const string CREDENTIAL_USER_SUBJECT =
      "User subject";

    public const string CREDENTIAL_SIB_SUBJECT =
      "SIB subject";

    public const string CONNECTION_MODE =
      "connectionMode";

    public const string CONNECTION_MODE_NORMAL =
      "Normal";

    public const string CONNECTION_MODE_RECOVERY =
      "Recovery";

    public const string CONNECTION_MODE_DEFAULT =
      CONNECTION_MODE_NORMAL;


    public const string SUBSCRIPTION_PROTOCOL =
      "subscriptionProtocol";

    public const string SUBSCRIPTION_PROTOCOL_UNICAST =
      "Unicast";

    public const string SUBSCRIPTION_PROTOCOL_MULTICAST =
      "Multicast";

    public const string SUBSCRIPTION_PROTOCOL_UNICAST_AND_MULTICAST =
      "UnicastAndMulticast";

    public const string SUBSCRIPTION_PROTOCOL_DEFAULT =
      SUBSCRIPTION_PROTOCOL_UNICAST;

    public const string MULTICAST_INTERFACE =
      "multicastInterface";

    public const string MULTICAST_INTERFACE_NONE =
      "none";

    public const string MULTICAST_INTERFACE_DEFAULT =
      MULTICAST_INTERFACE_NONE;
    #endregion


  }
}
