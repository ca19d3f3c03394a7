/*
 * Translates connection-factory and destination properties between the XMS names that client code
 * uses and the native names of three messaging back ends. The tables are grouped by connection
 * type (WPM, WMQI, WMQ) and by whether the properties belong to an admin object or a destination
 * URI. The static constructor fills six PropertyMapping tables once. GetMapping picks one of them,
 * and the XmsToNative and NativeToXms overloads pass each entry through that table's name lists
 * and, where one is registered, a ValueMapping that also translates the value. A separate path,
 * XmsToSIConnectionFactoryProperties, reads an XMS hashtable through a PropertyMapper instance and
 * fills an SICoreConnectionProperties object directly.
 */
namespace IBM.XMS.Impl
{
  using System;
  using System.Collections;

  using IBM.XMS;
  using IBM.XMS.Core;
  using IBM.XMS.Comms;
  using IBM.XMS.Util;

  /// <summary>
  /// Wraps a caller's hashtable so that the typed getters inherited from PropertyContext can read
  /// it. Instances are only created inside XmsToSIConnectionFactoryProperties; the static members
  /// do the table-driven mapping without any instance.
  /// </summary>
  internal class PropertyMapper : PropertyContext
  {
    // Default trace component
    private static readonly TraceComponent tc =
      Tr.Register(typeof(PropertyMapper), "XmsExternal", "IBM.XMS.CWSIAXMSMessages");

    // The set of properties to map
    private Hashtable propertiesToMap;

    // An allowable object type for an admin object (connection factory or destination)
    public enum ObjectType
    {
      /// <summary>
      /// Selects which of a connection type's two tables GetMapping returns; there, any value other
      /// than AdminObject is treated as DestinationURI.
      /// </summary>
      AdminObject = 0,
      DestinationURI = 1
    };

    // The mappings for SIB connection factories | destinations
    private static PropertyMapping sibXmsAdminObjectMapping = new PropertyMapping();
    /// <summary>
    /// Each table is static, shared by every caller and filled once by the static constructor; only
    /// the private Make methods call AddMap on them.
    /// </summary>
    private static PropertyMapping sibXmsDestinationURIMapping = new PropertyMapping();

    // The mappings for RTT connection factories | destinations
    private static PropertyMapping wmqiXmsAdminObjectMapping = new PropertyMapping();
    private static PropertyMapping wmqiXmsDestinationURIMapping = new PropertyMapping();

    // The mappings for WMQ connection factories | destinations
    private static PropertyMapping wmqXmsAdminObjectMapping = new PropertyMapping();
    private static PropertyMapping wmqXmsDestinationURIMapping = new PropertyMapping();

    // Class constructor
    static PropertyMapper()
    {
      // Build the mappings for each connection factory and destination type
      MakeSibToXmsMapForAdminObject();
      // Runs before any static member is first used, so GetMapping never hands out a table that is
      // still empty; each Make method only appends to its own table.
      MakeSibToXmsMapForDestinationURI();
      MakeWmqiToXmsMapForAdminObject();
      MakeWmqiToXmsMapForDestinationURI();
      MakeWmqToXmsMapForAdminObject();
      MakeWmqToXmsMapForDestinationURI();
    }

    // Constructor
    private PropertyMapper(Hashtable propertiesToMap)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "PropertyMapper");

      // Stores the caller's table reference, so reads see exactly the caller's entries and
      // SetObjectProperty writes straight back into that same table.
      this.propertiesToMap = propertiesToMap;

      if (tc.EntryEnabled) Tr.Exit(tc, "PropertyMapper");
    }

    // Public methods
    public override object GetObjectProperty(string name)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "GetObjectProperty");

      // The Hashtable indexer returns null for an absent key instead of throwing, so a missing
      // property reads as null here.
      object value = propertiesToMap[name];
      if (tc.DebugEnabled) Tr.Debug(tc, "GetObjectProperty(): value = " + ((value != null) ? value.ToString() : null));

      if (tc.EntryEnabled) Tr.Exit(tc, "GetObjectProperty");
      return value;
    }

    public override void SetObjectProperty(string name, object value)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "SetObjectProperty");

      if (tc.DebugEnabled) Tr.Debug(tc, "SetObjectProperty(): " + name + " " + ((value != null) ? value.ToString() : null));
      // The indexer adds the key if it is absent and overwrites it otherwise; because the table is
      // the caller's, the change is visible to the caller.
      propertiesToMap[name] = value;

      if (tc.EntryEnabled) Tr.Exit(tc, "SetObjectProperty");
    }

    // Internal ConnectionFactory properties mapping
    internal static SICoreConnectionProperties XmsToSIConnectionFactoryProperties(Hashtable xmsProps)
    {
      // Builds the core connection settings by switching on XMSC_CONNECTION_TYPE. A value of 3
      // fills the SIB bus settings and 2 fills the RTT host settings. Any other value, or no such
      // property, returns an SICoreConnectionProperties with nothing set by this method.
      if (tc.EntryEnabled) Tr.Entry(tc, "XmsToSIConnectionFactoryProperties");

      // Create an object that can map
      PropertyMapper mapper = new PropertyMapper(xmsProps);

      SICoreConnectionProperties siccProps = new SICoreConnectionProperties();

      if (mapper.PropertyExists("XMSC_CONNECTION_TYPE"))
      {
        int connectionType = mapper.GetIntProperty("XMSC_CONNECTION_TYPE");
        // The two branches exclude each other, so one call never sets both the bus and bootstrap
        // fields and the RTT host, port and ping fields.
        if (connectionType == 3) // --> It must be a WPM ConnectionFactory
        {
          // Set a whole load of stuff relating to SIB messaging
          siccProps.BusName = mapper.GetStringProperty("busName");
          siccProps.Transport = TransportChain.Unspecified;
          siccProps.MulticastInterface = mapper.GetStringProperty("XMSC_WPM_MULTICAST_INTERFACE");
          siccProps.Subnet = "";

          // Populate the legacy comms properties.
          Hashtable props = new Hashtable();
          // These two entries are copied from the raw table, not read through the mapper. An
          // absent key copies as null, so the new table always holds both keys.
          props["XMSC_WPM_SSL_CIPHER_SUITE"] = xmsProps["XMSC_WPM_SSL_CIPHER_SUITE"];
          props["XMSC_WPM_SSL_KEYRING_LABEL"] = xmsProps["XMSC_WPM_SSL_KEYRING_LABEL"];
          
          siccProps.XmsCommsProperties = props;

          siccProps.LocalAddress = mapper.GetStringProperty("XMSC_WPM_LOCAL_ADDRESS");

          // Handle mapping of subscription protocol.
          SubscriptionProtocol protocol = SubscriptionProtocol.Unicast;
          // The integer codes are the ones in the SIB subscription protocol value table: 0, 1 and
          // 2. Any other code, or no multicast property, leaves the Unicast default in place.
          if (mapper.PropertyExists("multicast"))
          {
            switch (mapper.GetIntProperty("multicast"))
            {
              case 1:
                protocol = SubscriptionProtocol.Multicast;
                break;

              case 2:
                protocol = SubscriptionProtocol.UnicastAndMulticast;
                break;

              case 0:
                protocol = SubscriptionProtocol.Unicast;
                break;
            }
          }
          siccProps.SubscriptionProtocol = protocol;

          // Build BootstrapParameters from the provider endpoints string.
          if (mapper.PropertyExists("XMSC_WPM_PROVIDER_ENDPOINTS"))
          {
            // The bootstrap parameters and the two reliability maps below are filled only when
            // provider endpoints are given; without endpoints, none of them is assigned.
            siccProps.BootstrapParameters = new BootstrapParameters();

            siccProps.BootstrapParameters.ProviderEndpoints = mapper.GetStringProperty("XMSC_WPM_PROVIDER_ENDPOINTS");
            siccProps.BootstrapParameters.TargetTransportChain = mapper.GetStringProperty("XMSC_WPM_TARGET_TRANSPORT_CHAIN");
            siccProps.BootstrapParameters.TargetSignificance = mapper.GetStringProperty("XMSC_WPM_TARGET_SIGNIFICANCE");
            siccProps.BootstrapParameters.TargetGroupType = mapper.GetStringProperty("XMSC_WPM_TARGET_TYPE");
            siccProps.BootstrapParameters.TargetGroupName = mapper.GetStringProperty("XMSC_WPM_TARGET_GROUP");
            siccProps.BootstrapParameters.ConnectionProximity = mapper.GetStringProperty("XMSC_WPM_CONNECTION_PROXIMITY");

            // Each target setting falls back to a default when it is null or empty. For example, a
            // table holding only XMSC_WPM_PROVIDER_ENDPOINTS yields chain InboundBasicMessaging,
            // significance Preferred, type BusMember and proximity Bus, while TargetGroupName
            // keeps whatever the getter returned.
            if ((siccProps.BootstrapParameters.TargetTransportChain == null) ||
                (siccProps.BootstrapParameters.TargetTransportChain == ""))
            {
              siccProps.BootstrapParameters.TargetTransportChain = "InboundBasicMessaging";
            }           

            if ((siccProps.BootstrapParameters.TargetSignificance == null) ||
                (siccProps.BootstrapParameters.TargetSignificance == ""))
            {
              siccProps.BootstrapParameters.TargetSignificance = "Preferred";
            }

            if ((siccProps.BootstrapParameters.TargetGroupType == null) ||
                (siccProps.BootstrapParameters.TargetGroupType == ""))
            {
              siccProps.BootstrapParameters.TargetGroupType = "BusMember";
            }           

            if ((siccProps.BootstrapParameters.ConnectionProximity == null) ||
                (siccProps.BootstrapParameters.ConnectionProximity == ""))
            {
              siccProps.BootstrapParameters.ConnectionProximity = "Bus";
            }

            // These are read as the integer XMS reliability codes, such as 45 or 5, and are passed
            // on as numbers; the reliability value table is not applied here.
            siccProps.NonPersistentMap = mapper.GetIntProperty("XMSC_WPM_NON_PERSISTENT_MAP");
            siccProps.PersistentMap = mapper.GetIntProperty("XMSC_WPM_PERSISTENT_MAP");
          }
        }
        else if (connectionType == 2) // --> It must be a RTT ConnectionFactory
        {
          // Work out the underlying transport protocol used by the comms.
          TransportChain transport = TransportChain.Unspecified;
          // Only protocol code 1 becomes TCP; every other code leaves the transport Unspecified.
          if (mapper.GetIntProperty("XMSC_RTT_CONNECTION_PROTOCOL") == 1)
          {
            transport = TransportChain.TCP;
          }


          siccProps.HostName = mapper.GetStringProperty("XMSC_RTT_HOST_NAME");
          siccProps.Port = mapper.GetIntProperty("XMSC_RTT_PORT");
          siccProps.Transport = transport;
          siccProps.SubscriptionProtocol = SubscriptionProtocol.Unicast;

          string localAddr;
          localAddr = mapper.GetStringProperty("XMSC_RTT_LOCAL_ADDRESS");
          // Null, empty, whitespace-only and the exact text "null" all count as no local address.
          // For example, "  " and "null" both store null.
          if (((localAddr != null) && (localAddr.Trim().Length != 0))
             && (!localAddr.Equals("null")))
          {
            siccProps.LocalAddress = localAddr;
          }
          else
          {
            siccProps.LocalAddress = null;
          }

          // Any exception raised while reading the ping interval is caught and the interval is set
          // to 0, so this one field never aborts the conversion.
          try
          {
            siccProps.ClientPingInterval = mapper.GetIntProperty("XMSC_RTT_BROKER_PING_INTERVAL");
          }
          catch (Exception)
          {
            siccProps.ClientPingInterval = 0;
          }
        }
      }

      if (tc.EntryEnabled) Tr.Exit(tc, "XmsToSIConnectionFactoryProperties");
      return siccProps;
    }

    // Internal comms protocol mapping
    internal static int TransportChainToXMSConnectionProtocol(Enum Transport)
    {
      // Converts a transport chain into the XMS connection protocol code: TCP gives 1, SSL 2, HTTP
      // 3 and HTTPS 4. Any other member, such as Unspecified, gives 0.
      if (tc.EntryEnabled) Tr.Entry(tc, "TransportChainToXMSConnectionProtocol");

      int value = 0;
      TransportChain transport = (TransportChain)Transport;
      if (transport == TransportChain.TCP)
      {
        value = 1;
      }
      else if (transport == TransportChain.SSL)
      {
        value = 2;
      }
      else if (transport == TransportChain.HTTP)
      {
        value = 3;
      }
      else if (transport == TransportChain.HTTPS)
      {
        value = 4;
      }
      if (tc.DebugEnabled) Tr.Debug(tc, "XmsToSIConnectionFactoryProperties(): value = " + value.ToString());

      if (tc.EntryEnabled) Tr.Exit(tc, "XmsToSIConnectionFactoryProperties");
      return value;
    }

    // Internal map function (to be used generically)
    // Get the correct mapping for the given connection type
    private static PropertyMapping GetMapping(ConnectionType connType, ObjectType obType)
    {
      // The try/finally runs the exit trace on every path, including the returns inside the switch
      // and the NotSupportedException thrown for an unrecognised connection type.
      try
      {
        if (tc.EntryEnabled) Tr.Entry(tc, "GetMapping");

        // Each connection type owns an admin-object table and a destination-URI table, which gives
        // the six tables filled by the static constructor.
        switch (connType)
        {
          case ConnectionType.WPM:
            return ((obType == ObjectType.AdminObject) ? sibXmsAdminObjectMapping : sibXmsDestinationURIMapping);
          case ConnectionType.WMQI:
            return ((obType == ObjectType.AdminObject) ? wmqiXmsAdminObjectMapping : wmqiXmsDestinationURIMapping);
          case ConnectionType.WMQ:
            return ((obType == ObjectType.AdminObject) ? wmqXmsAdminObjectMapping : wmqXmsDestinationURIMapping);
          default:
            throw new NotSupportedException("Connection type : " + connType.ToString());
        }
      }
      finally
      {
        if (tc.EntryEnabled) Tr.Exit(tc, "GetMapping");
      }
    }

    // Generic map from a given XMS Hastable to a native Hastable
    internal static Hashtable XmsToNative(IDictionary xmsProps, ConnectionType connType, ObjectType obType)
    {
      // Produces a new hashtable keyed by native names and only reads the input dictionary. Each
      // entry is translated on its own, then a step that depends on the connection type renames or
      // drops the destination keys.
      if (tc.EntryEnabled) Tr.Entry(tc, "XmsToNative");

      // Create native props ready to pass through to native code
      Hashtable nativeProps = new Hashtable();

      // Get the appropriate mapper
      PropertyMapping mapping = GetMapping(connType, obType);

      // Go through each supplied XMS prop
      foreach (DictionaryEntry xmsProp in xmsProps)
      {
        // Unknown XMS names come back unchanged, so unmapped entries are carried over under their
        // original keys. For example, with the SIB admin table, XMSC_WPM_READ_AHEAD = -1 becomes
        // readAhead = AsConnection.
        DictionaryEntry nativeProp = mapping.XmsToNative(xmsProp);
        // Hashtable.Add throws ArgumentException if two input entries produce the same native key,
        // for instance an unmapped XMS name that equals another entry's native name.
        nativeProps.Add(nativeProp.Key, nativeProp.Value);
      }

      // Remove mismatching destronly properties
      switch (connType)
      {
        case ConnectionType.WPM:
          {
            // For WPM the topicSpace entry is dropped whether or not it was present; Remove on an
            // absent key does nothing.
            nativeProps.Remove("topicSpace");
            break;
          }
        case ConnectionType.WMQI:
          {
            // The mapped TOP entry is moved back to the key DEST_DISCRIM. Because the indexer
            // yields null for an absent key, DEST_DISCRIM is always present afterwards, with a
            // null value when there was no TOP entry.
            nativeProps["DEST_DISCRIM"] = nativeProps["TOP"];
            nativeProps.Remove("TOP");
            break;
          }
        case ConnectionType.WMQ:
          {
            // Both destination keys get the same treatment: QU returns to DEST_NAME and TOP to
            // DEST_DISCRIM. Each is added with a null value if its source key was absent.
            nativeProps["DEST_NAME"] = nativeProps["QU"];
            nativeProps.Remove("QU");
            nativeProps["DEST_DISCRIM"] = nativeProps["TOP"];
            nativeProps.Remove("TOP");
            break;
          }
      }

      if (tc.EntryEnabled) Tr.Exit(tc, "XmsToNative");
      return nativeProps;
    }

    // Generic map from a given native Hastable to an XMS Hastable
    internal static Hashtable NativeToXms(IDictionary nativeProps, ConnectionType connType, ObjectType obType, bool removeUnrecognised)
    {
      // Builds a new XMS-keyed table from native entries. When removeUnrecognised is true, an
      // entry is dropped if its native name is not in the table, or if its value is null and the
      // registered native type is a primitive such as int, long or bool. String entries with null
      // values are kept.
      if (tc.EntryEnabled) Tr.Entry(tc, "NativeToXms");

      // Create xms props ready to pass through to XMS code
      Hashtable xmsProps = new Hashtable();

      // Get the appropriate mapper
      PropertyMapping mapping = GetMapping(connType, obType);

      // Go through each supplied native prop
      foreach (DictionaryEntry nativeProp in nativeProps)
      {
        // Check if we should remove the property
        bool add = true;
        if (removeUnrecognised)
        {
          // The || stops at an unknown name, so GetNativeType is only called for registered names
          // and cannot return null here. With the RTT admin table, PORT = null is dropped because
          // its type is int, while HOST = null is kept. The keys are cast to String, so a
          // non-string key throws InvalidCastException when filtering is on.
          if (!mapping.IsNativeProperty((String)nativeProp.Key) ||
              ((nativeProp.Value == null) &&
               mapping.GetNativeType((String)nativeProp.Key).IsPrimitive))
          {
            add = false;
          }
        }
        if (add)
        {
          DictionaryEntry xmsProp = mapping.NativeToXms(nativeProp);
          // As in XmsToNative, Add throws if two entries produce the same XMS key.
          xmsProps.Add(xmsProp.Key, xmsProp.Value);
        }
        else if (tc.DebugEnabled) Tr.Debug(tc,
                                           "Prop removed (unrecognised or primitive type being set to null): " +
                                           (String)nativeProp.Key);
      }

      if (tc.EntryEnabled) Tr.Exit(tc, "NativeToXms");
      return xmsProps;
    }

    // Generic map from a given XMS property to a native property
    internal static DictionaryEntry XmsToNative(String xmsPropName, Object xmsPropValue, ConnectionType connType, ObjectType obType)
    {
      // Single-entry form of XmsToNative. No destination-key renaming happens here, so a WMQ
      // DEST_NAME comes back named QU.
      if (tc.EntryEnabled) Tr.Entry(tc, "XmsToNative");

      // Get the appropriate mapper
      PropertyMapping mapping = GetMapping(connType, obType);

      DictionaryEntry xmsProp = new DictionaryEntry(xmsPropName, xmsPropValue);
      DictionaryEntry nativeProp = mapping.XmsToNative(xmsProp);

      if (tc.EntryEnabled) Tr.Exit(tc, "XmsToNative");
      return nativeProp;
    }

    // Generic map from a given native property to an Xms property
    internal static DictionaryEntry NativeToXms(String nativePropName, Object nativePropValue, ConnectionType connType, ObjectType obType)
    {
      // Single-entry form of NativeToXms with no filtering: an unknown native name or a null value
      // is translated as far as possible and returned.
      if (tc.EntryEnabled) Tr.Entry(tc, "NativeToXms");

      // Get the appropriate mapper
      PropertyMapping mapping = GetMapping(connType, obType);

      DictionaryEntry nativeProp = new DictionaryEntry(nativePropName, nativePropValue);
      DictionaryEntry xmsProp = mapping.NativeToXms(nativeProp);

      if (tc.EntryEnabled) Tr.Exit(tc, "NativeToXms");
      return xmsProp;
    }

    // Return the type of a native property
    internal static Type GetNativeType(String nativePropName, ConnectionType connType, ObjectType obType)
    {
      // Returns null when the name is not registered in the chosen table; an unknown connection
      // type throws NotSupportedException from GetMapping.
      if (tc.EntryEnabled) Tr.Entry(tc, "GetNativeType");

      // Get the appropriate mapper
      PropertyMapping mapping = GetMapping(connType, obType);
      Type type = mapping.GetNativeType(nativePropName);

      if (tc.EntryEnabled) Tr.Exit(tc, "GetNativeType");
      return type;
    }

    // Build the SIB connection factory mapping
    private static void MakeSibToXmsMapForAdminObject()
    {
      // Each AddMap call gives the XMS name, native name, an optional value table, the XMS type
      // and the native type. Entries with a null value table translate the name only and copy the
      // value.
      sibXmsAdminObjectMapping.AddMap("XMSC_PASSWORD", "password", null, typeof(string), typeof(string));
      sibXmsAdminObjectMapping.AddMap("XMSC_USERID", "userName", null, typeof(string), typeof(string));
      sibXmsAdminObjectMapping.AddMap("busName", "busName", null, typeof(string), typeof(string));
      sibXmsAdminObjectMapping.AddMap("XMSC_CLIENT_ID", "clientID", null, typeof(string), typeof(string));
      sibXmsAdminObjectMapping.AddMap("durableSubscriptionHome", "durableSubscriptionHome", null, typeof(string), typeof(string));
      sibXmsAdminObjectMapping.AddMap("XMSC_WPM_TEMP_Q_PREFIX", "temporaryQueueNamePrefix", null, typeof(string), typeof(string));
      sibXmsAdminObjectMapping.AddMap("XMSC_WPM_TEMP_TOPIC_PREFIX", "temporaryTopicNamePrefix", null, typeof(string), typeof(string));
      sibXmsAdminObjectMapping.AddMap("XMSC_WPM_PROVIDER_ENDPOINTS", "providerEndpoints", null, typeof(string), typeof(string));
      sibXmsAdminObjectMapping.AddMap("XMSC_WPM_TARGET_GROUP", "target", null, typeof(string), typeof(string));
      sibXmsAdminObjectMapping.AddMap("XMSC_WPM_TARGET_TRANSPORT_CHAIN", "targetTransportChain", null, typeof(string), typeof(string));
      sibXmsAdminObjectMapping.AddMap("XMSC_WPM_MULTICAST_INTERFACE", "multicastInterface", null, typeof(string), typeof(string));

      // Subscription protocol values
      ValueMapping valueMap = new ValueMapping();
      // Both directions are keyed by ToString. XMS 1 maps to the enum member Multicast, and the
      // reverse key is the member's name, so native text Multicast maps back to 1.
      valueMap.AddMap(0, SubscriptionProtocol.Unicast);
      valueMap.AddMap(1, SubscriptionProtocol.Multicast);
      valueMap.AddMap(2, SubscriptionProtocol.UnicastAndMulticast);
      // The XMS side is an integer code while the native side is registered as string, matching
      // the member-name text used as the reverse key.
      sibXmsAdminObjectMapping.AddMap("multicast", "subscriptionProtocol", valueMap, typeof(int), typeof(string));

      // Target significance values
      valueMap = new ValueMapping();
      // Identity value tables change no listed value, and an unlisted value also passes through
      // unchanged, because a failed lookup keeps the original.
      valueMap.AddMap("Preferred", "Preferred");
      valueMap.AddMap("Required", "Required");
      sibXmsAdminObjectMapping.AddMap("XMSC_WPM_TARGET_SIGNIFICANCE", "targetSignificance", valueMap, typeof(string), typeof(string));

      // Target type values
      valueMap = new ValueMapping();
      valueMap.AddMap("BusMember", "BusMember");
      valueMap.AddMap("Custom", "Custom");
      valueMap.AddMap("ME", "ME");
      sibXmsAdminObjectMapping.AddMap("XMSC_WPM_TARGET_TYPE", "targetType", valueMap, typeof(string), typeof(string));

      // Connection proximity values
      valueMap = new ValueMapping();
      valueMap.AddMap("Bus", "Bus");
      valueMap.AddMap("Host", "Host");
      valueMap.AddMap("Cluster", "Cluster");
      valueMap.AddMap("Server", "Server");
      sibXmsAdminObjectMapping.AddMap("XMSC_WPM_CONNECTION_PROXIMITY", "connectionProximity", valueMap, typeof(string), typeof(string));

      // Read ahead values
      ValueMapping readAheadMap = new ValueMapping();
      // Example: XMS -2 becomes Default, and native AlwaysOff becomes 0.
      readAheadMap.AddMap(1, "AlwaysOn");
      readAheadMap.AddMap(0, "AlwaysOff");
      readAheadMap.AddMap(-2, "Default");
      readAheadMap.AddMap(-1, "AsConnection");
      sibXmsAdminObjectMapping.AddMap("XMSC_WPM_READ_AHEAD", "readAhead", readAheadMap, typeof(int), typeof(string));

      // Reliability values
      ValueMapping reliabilityMap = new ValueMapping();
      // One reliability table serves both persistence mappings below. Its codes and names must
      // stay distinct, because ValueMapping.AddMap throws on a repeated key in either direction.
      reliabilityMap.AddMap(45, "AssuredPersistent");
      reliabilityMap.AddMap(5, "BestEffortNonPersistent");
      reliabilityMap.AddMap(15, "ExpressNonPersistent");
      reliabilityMap.AddMap(25, "ReliableNonPersistent");
      reliabilityMap.AddMap(35, "ReliablePersistent");
      reliabilityMap.AddMap(0, "None");
      sibXmsAdminObjectMapping.AddMap("XMSC_WPM_NON_PERSISTENT_MAP", "nonPersistentMapping", reliabilityMap, typeof(int), typeof(string));
      sibXmsAdminObjectMapping.AddMap("XMSC_WPM_PERSISTENT_MAP", "persistentMapping", reliabilityMap, typeof(int), typeof(string));

      // These numeric and boolean entries have primitive native types, so filtered NativeToXms
      // drops them when their value is null.
      sibXmsAdminObjectMapping.AddMap("timeToLive", "timeToLive", null, typeof(long), typeof(long));
      sibXmsAdminObjectMapping.AddMap("priority", "priority", null, typeof(int), typeof(int));
      sibXmsAdminObjectMapping.AddMap("XMSC_WPM_INHIBIT_DESTINATION", "inhibitJMSDest", null, typeof(bool), typeof(bool));
      // topicSpace is registered so it can be read back from native form, but the table form of
      // XmsToNative removes it from WPM output after mapping.
      sibXmsAdminObjectMapping.AddMap("topicSpace", "topicSpace", null, typeof(string), typeof(string));
      // The generic destination keys map to SIB topic and queue names; unlike WMQI and WMQ, WPM
      // output keeps these native names.
      sibXmsAdminObjectMapping.AddMap("DEST_DISCRIM", "topicName", null, typeof(string), typeof(string));
      sibXmsAdminObjectMapping.AddMap("DEST_NAME", "queueName", null, typeof(string), typeof(string));

      // Delivery mode values
      ValueMapping deliveryModeMap = new ValueMapping();
      deliveryModeMap.AddMap(-2, "Application");
      deliveryModeMap.AddMap(1, "NonPersistent");
      deliveryModeMap.AddMap(2, "Persistent");
      sibXmsAdminObjectMapping.AddMap("deliveryMode", "deliveryMode", deliveryModeMap, typeof(int), typeof(string));
    }

    // Build the SIB destination URI mapping
    private static void MakeSibToXmsMapForDestinationURI()
    {
      // The destination URI table holds only per-destination settings; any other name in a URI
      // passes through unchanged.
      sibXmsDestinationURIMapping.AddMap("timeToLive", "timeToLive", null, typeof(long), typeof(long));
      sibXmsDestinationURIMapping.AddMap("priority", "priority", null, typeof(int), typeof(int));
      sibXmsDestinationURIMapping.AddMap("busName", "busName", null, typeof(string), typeof(string));

      // Delivery mode values
      ValueMapping deliveryModeMap = new ValueMapping();
      // A separate ValueMapping is built here rather than reusing the admin table's instance, with
      // the same delivery mode contents.
      deliveryModeMap.AddMap(-2, "Application");
      deliveryModeMap.AddMap(1, "NonPersistent");
      deliveryModeMap.AddMap(2, "Persistent");
      sibXmsDestinationURIMapping.AddMap("deliveryMode", "deliveryMode", deliveryModeMap, typeof(int), typeof(string));

      // Read ahead values
      ValueMapping readAheadMap = new ValueMapping();
      readAheadMap.AddMap(1, "AlwaysOn");
      readAheadMap.AddMap(0, "AlwaysOff");
      readAheadMap.AddMap(-2, "Default");
      readAheadMap.AddMap(-1, "AsConnection");
      sibXmsDestinationURIMapping.AddMap("XMSC_WPM_READ_AHEAD", "readAhead", readAheadMap, typeof(int), typeof(string));
    }

    // Build the RTT connection factory mapping
    private static void MakeWmqiToXmsMapForAdminObject()
    {
      // Native names here are short codes. Both sides use the same types, so a value is only
      // changed where a value table is given.
      wmqiXmsAdminObjectMapping.AddMap("XMSC_CLIENT_ID", "CID", null, typeof(string), typeof(string));
      wmqiXmsAdminObjectMapping.AddMap("XMSC_RTT_HOST_NAME", "HOST", null, typeof(string), typeof(string));
      wmqiXmsAdminObjectMapping.AddMap("XMSC_RTT_PORT", "PORT", null, typeof(int), typeof(int));
      wmqiXmsAdminObjectMapping.AddMap("XMSC_RTT_LOCAL_ADDRESS", "LA", null, typeof(string), typeof(string));

      // Connection protocol values
      ValueMapping protocolMap = new ValueMapping();
      // Only XMS protocol 1 is translated, to native 2 and back again; any other code passes
      // through unchanged in both directions.
      protocolMap.AddMap(1, 2);
      wmqiXmsAdminObjectMapping.AddMap("XMSC_RTT_CONNECTION_PROTOCOL", "TRAN", protocolMap, typeof(int), typeof(int));

      // The table form of XmsToNative renames the resulting TOP key back to DEST_DISCRIM for this
      // connection type.
      wmqiXmsAdminObjectMapping.AddMap("DEST_DISCRIM", "TOP", null, typeof(string), typeof(string));
      wmqiXmsAdminObjectMapping.AddMap("priority", "PRI", null, typeof(int), typeof(int));
      wmqiXmsAdminObjectMapping.AddMap("timeToLive", "EXP", null, typeof(long), typeof(long));
      wmqiXmsAdminObjectMapping.AddMap("multicast", "MCAST", null, typeof(int), typeof(int));
      wmqiXmsAdminObjectMapping.AddMap("targetClient", "TC", null, typeof(string), typeof(string));
      wmqiXmsAdminObjectMapping.AddMap("brokerDurSubQueue", "BDSUB", null, typeof(string), typeof(string));
      wmqiXmsAdminObjectMapping.AddMap("brokerVersion", "BVER", null, typeof(int), typeof(int));
      wmqiXmsAdminObjectMapping.AddMap("XMSC_WMQ_BROKER_PUBQ_QMGR", "BPQM", null, typeof(string), typeof(string));
      wmqiXmsAdminObjectMapping.AddMap("CCSID", "CCS", null, typeof(int), typeof(int));
      wmqiXmsAdminObjectMapping.AddMap("encoding", "ENC", null, typeof(string), typeof(string));
      wmqiXmsAdminObjectMapping.AddMap("failIfQuiesce", "FIQ", null, typeof(int), typeof(int));

      // Delivery mode values
      ValueMapping deliveryModeMap = new ValueMapping();
      // An identity table: -2, -1, 1 and 2 map to themselves, and any other value passes through
      // because a failed lookup keeps the original.
      deliveryModeMap.AddMap(-2, -2);
      deliveryModeMap.AddMap(-1, -1);
      deliveryModeMap.AddMap(1, 1);
      deliveryModeMap.AddMap(2, 2);
      wmqiXmsAdminObjectMapping.AddMap("deliveryMode", "PER", deliveryModeMap, typeof(int), typeof(int));
    }

    // Build the RTT destination URI mapping
    private static void MakeWmqiToXmsMapForDestinationURI()
    {
      // Destination URIs use long native names such as expiry and persistence, unlike the short
      // codes of the admin table.
      wmqiXmsDestinationURIMapping.AddMap("timeToLive", "expiry", null, typeof(long), typeof(long));
      wmqiXmsDestinationURIMapping.AddMap("priority", "priority", null, typeof(int), typeof(int));
      wmqiXmsDestinationURIMapping.AddMap("multicast", "multicast", null, typeof(int), typeof(int));
      wmqiXmsDestinationURIMapping.AddMap("DEST_DISCRIM", "TOP", null, typeof(string), typeof(string));

      // Delivery mode values
      ValueMapping deliveryModeMap = new ValueMapping();
      deliveryModeMap.AddMap(-2, -2);
      deliveryModeMap.AddMap(-1, -1);
      deliveryModeMap.AddMap(1, 1);
      deliveryModeMap.AddMap(2, 2);
      wmqiXmsDestinationURIMapping.AddMap("deliveryMode", "persistence", deliveryModeMap, typeof(int), typeof(int));
    }

    // Build the WMQ connection factory mapping
    private static void MakeWmqToXmsMapForAdminObject()
    {
      // Connection mode values
      ValueMapping connectionModeMap = new ValueMapping();
      // Identity table for connection modes 0 and 1; other modes pass through unchanged.
      connectionModeMap.AddMap(0, 0);
      connectionModeMap.AddMap(1, 1);

      // Delivery mode values
      ValueMapping deliveryModeMap = new ValueMapping();
      deliveryModeMap.AddMap(-2, -2);
      deliveryModeMap.AddMap(-1, -1);
      deliveryModeMap.AddMap(1, 1);
      deliveryModeMap.AddMap(2, 2);

      // Share conversations values
      ValueMapping shareConvMap = new ValueMapping();
      shareConvMap.AddMap(1, 1);
      shareConvMap.AddMap(0, 0);

      // Most entries below are string on both sides and carry no value table, so their values pass
      // through untouched.
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_CONNECTION_MODE", "TRAN", connectionModeMap, typeof(int), typeof(int));
      wmqXmsAdminObjectMapping.AddMap("XMSC_CLIENT_ID", "CID", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_QUEUE_MANAGER", "QMGR", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_HOST_NAME", "HOST", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_PORT", "PORT", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_CHANNEL", "CHAN", null, typeof(string), typeof(string));
      // CCSID, brokerVersion and failIfQuiesce are registered twice in this table, first as string
      // and later as int. Lookups use ArrayList.IndexOf, which finds the first match, so the
      // string registrations are the ones that GetNativeType and the filter in NativeToXms see.
      wmqXmsAdminObjectMapping.AddMap("CCSID", "CCS", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_RECEIVE_EXIT", "RCX", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_RECEIVE_EXIT_INIT", "RCXI", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_SECURITY_EXIT", "SCX", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_SECURITY_EXIT_INIT", "SCXI", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_SEND_EXIT", "SDX", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_SEND_EXIT_INIT", "SDXI", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_SYNCPOINT_ALL_GETS", "SPAG", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_USE_CONNECTION_POOLING", "UCP", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_POLLING_INTERVAL", "PINT", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_RESCAN_INTERVAL", "RINT", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_MSG_BATCH_SIZE", "MBS", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("failIfQuiesce", "FIQ", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_LOCAL_ADDRESS", "LA", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_BROKER_CONTROLQ", "BCON", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_BROKER_PUBQ", "BPUB", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_BROKER_SUBQ", "BSUB", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_BROKER_QMGR", "BQM", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("brokerVersion", "BVER", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_MESSAGE_SELECTION", "MSEL", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_PUB_ACK_INTERVAL", "PAI", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_STATUS_REFRESH_INTERVAL", "SRI", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_SUBSCRIPTION_STORE", "SUBST", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_CLEANUP_LEVEL", "CL", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_CLEANUP_INTERVAL", "CLINT", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_SPARSE_SUBSCRIPTIONS", "SSUBS", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_TEMPORARY_MODEL", "TM", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_TEMP_Q_PREFIX", "TQPFX", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_CLIENT_RECONNECT_TIMEOUT", "CRT", null, typeof(int), typeof(int));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_SSL_CERT_STORES", "SCRL", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_SSL_CIPHER_SUITE", "SCPHS", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_SSL_FIPS_REQUIRED", "SFIPS", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_SSL_PEER_NAME", "SPEER", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_SSL_KEY_RESETCOUNT", "SRC", null, typeof(string), typeof(string));
      // DEST_NAME and DEST_DISCRIM map to QU and TOP; the table form of XmsToNative then moves
      // them back to the generic keys for WMQ.
      wmqXmsAdminObjectMapping.AddMap("DEST_NAME", "QU", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("DEST_DISCRIM", "TOP", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("priority", "PRI", null, typeof(int), typeof(int));
      wmqXmsAdminObjectMapping.AddMap("timeToLive", "EXP", null, typeof(long), typeof(long));
      wmqXmsAdminObjectMapping.AddMap("multicast", "MCAST", null, typeof(int), typeof(int));
      wmqXmsAdminObjectMapping.AddMap("targetClient", "TC", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("brokerDurSubQueue", "BDSUB", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("brokerVersion", "BVER", null, typeof(int), typeof(int));
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_BROKER_PUBQ_QMGR", "BPQM", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("CCSID", "CCS", null, typeof(int), typeof(int));
      wmqXmsAdminObjectMapping.AddMap("encoding", "ENC", null, typeof(string), typeof(string));
      wmqXmsAdminObjectMapping.AddMap("failIfQuiesce", "FIQ", null, typeof(int), typeof(int));
      wmqXmsAdminObjectMapping.AddMap("deliveryMode", "PER", deliveryModeMap, typeof(int), typeof(int));
      // shareConvMap keeps 0 and 1 as they are; any other value passes through unchanged.
      wmqXmsAdminObjectMapping.AddMap("XMSC_WMQ_SHARE_CONV_ALLOWED", "SCALD", shareConvMap, typeof(int), typeof(int));
    }

    // Build the WMQ destination URI mapping
    private static void MakeWmqToXmsMapForDestinationURI()
    {
      // Delivery mode values
      ValueMapping deliveryModeMap = new ValueMapping();
      deliveryModeMap.AddMap(-2, -2);
      deliveryModeMap.AddMap(-1, -1);
      deliveryModeMap.AddMap(1, 1);
      deliveryModeMap.AddMap(2, 2);

      // Unlike the WMQ admin table, each name here is registered once, so its lookups are
      // unambiguous.
      wmqXmsDestinationURIMapping.AddMap("DEST_NAME", "QU", null, typeof(string), typeof(string));
      wmqXmsDestinationURIMapping.AddMap("DEST_DISCRIM", "TOP", null, typeof(string), typeof(string));
      wmqXmsDestinationURIMapping.AddMap("priority", "priority", null, typeof(int), typeof(int));
      wmqXmsDestinationURIMapping.AddMap("timeToLive", "expiry", null, typeof(long), typeof(long));
      wmqXmsDestinationURIMapping.AddMap("multicast", "multicast", null, typeof(int), typeof(int));
      wmqXmsDestinationURIMapping.AddMap("targetClient", "TC", null, typeof(string), typeof(string));
      wmqXmsDestinationURIMapping.AddMap("brokerDurSubQueue", "BDSUB", null, typeof(string), typeof(string));
      wmqXmsDestinationURIMapping.AddMap("brokerVersion", "BVER", null, typeof(int), typeof(int));
      wmqXmsDestinationURIMapping.AddMap("CCSID", "CCS", null, typeof(int), typeof(int));
      wmqXmsDestinationURIMapping.AddMap("encoding", "ENC", null, typeof(string), typeof(string));
      wmqXmsDestinationURIMapping.AddMap("failIfQuiesce", "FIQ", null, typeof(int), typeof(int));
      wmqXmsDestinationURIMapping.AddMap("deliveryMode", "persistence", deliveryModeMap, typeof(int), typeof(int));
    }

    // Internal: Property mapping between XMS and native names
    internal class PropertyMapping
    {
      // Lists of XMS property names, native property names and their respective value mappings
      ArrayList xmsNames = new ArrayList();
      /// <summary>
      /// Five parallel lists: the element at a given index in each list describes one mapping.
      /// AddMap appends to all of them together, and nothing removes entries.
      /// </summary>
      ArrayList nativeNames = new ArrayList();
      ArrayList valueMaps = new ArrayList();
      ArrayList xmsTypes = new ArrayList();
      ArrayList nativeTypes = new ArrayList();

      // Add a new mapping
      internal bool AddMap(String xmsName, String nativeName, ValueMapping valueMap, Type xmsType, Type nativeType)
      {
        // Returns false and records nothing if either name or either type is null. A null value
        // table is allowed and means the value is copied as it is. Repeated names are not
        // rejected.
        if (tc.EntryEnabled) Tr.Entry(tc, "AddMap");
        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "AddMap(): xmsName = " + xmsName);
          Tr.Debug(tc, "AddMap(): nativeName = " + nativeName);
          Tr.Debug(tc, "AddMap(): valueMap = " + ((valueMap == null) ? "null" : "provided"));
          Tr.Debug(tc, "AddMap(): xmsType = " + xmsType);
          Tr.Debug(tc, "AddMap(): nativeType = " + nativeType);
        }

        // Make sure we got all the required params
        bool valid = false;
        if ((xmsName != null) && (nativeName != null) && (xmsType != null) && (nativeType != null))
        {
          // Add the  names to their respective lists
          xmsNames.Add(xmsName);
          nativeNames.Add(nativeName);
          valueMaps.Add(valueMap);
          xmsTypes.Add(xmsType);
          nativeTypes.Add(nativeType);
          valid = true;
        }

        if (tc.EntryEnabled) Tr.Exit(tc, "AddMap");
        return valid;
      }

      // Map a native entry to an Xms entry
      internal DictionaryEntry NativeToXms(DictionaryEntry nativeEntry)
      {
        // Finds the native name by position with IndexOf, so the first registration of a repeated
        // name wins. Unknown names are returned with their value untouched.
        if (tc.EntryEnabled) Tr.Entry(tc, "NativeToXms");

        // Default name mapping = same name
        Object xmsName = nativeEntry.Key;

        // Default value mapping = same value
        Object xmsValue = nativeEntry.Value;

        // Try to map the name
        int index = nativeNames.IndexOf(nativeEntry.Key);
        if (index != -1)
        {
          // We have a mapping !
          xmsName = xmsNames[index];

          // Try to map the value
          if ((nativeEntry.Value != null) && (valueMaps != null) && (valueMaps[index] != null))
          {
            // ValueMapping keys are strings, so the native value is matched by its ToString text;
            // an int 2 and a string "2" find the same entry.
            Object mappedValue = ((ValueMapping)valueMaps[index]).NativeToXms(nativeEntry.Value);
            if (mappedValue != null)
            {
              // We have a mapping !
              xmsValue = mappedValue;
            }
            else if (tc.DebugEnabled) Tr.Debug(tc, "Value was not found in value mapping: " + nativeEntry.Value?.ToString());
          }
        }

        // Construct an XMS dictionary entry to return
        DictionaryEntry xmsEntry = new DictionaryEntry(xmsName, xmsValue);

        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "Native Entry: " + nativeEntry.Key?.ToString() + " = " + nativeEntry.Value?.ToString());
          Tr.Debug(tc, "Xms Entry: " + xmsEntry.Key?.ToString() + " = " + xmsEntry.Value?.ToString());
        }

        if (tc.EntryEnabled) Tr.Exit(tc, "NativeToXms");
        return xmsEntry;
      }

      // Map an XMS entry to a native entry
      internal DictionaryEntry XmsToNative(DictionaryEntry xmsEntry)
      {
        // Mirror of NativeToXms using the XMS name list. With the SIB admin table,
        // XMSC_WPM_PERSISTENT_MAP = 45 becomes persistentMapping = AssuredPersistent, while an
        // unlisted code such as 99 stays 99.
        if (tc.EntryEnabled) Tr.Entry(tc, "XmsToNative");

        // Default name mapping = same name
        Object nativeName = xmsEntry.Key;

        // Default value mapping = same value
        Object nativeValue = xmsEntry.Value;

        // Try to map the name
        int index = xmsNames.IndexOf(xmsEntry.Key);
        if (index != -1)
        {
          // We have a mapping !
          nativeName = nativeNames[index];

          // Try to map the value
          if ((xmsEntry.Value != null) && (valueMaps != null) && (valueMaps[index] != null))
          {
            Object mappedValue = ((ValueMapping)valueMaps[index]).XmsToNative(xmsEntry.Value);
            if (mappedValue != null)
            {
              // We have a mapping !
              nativeValue = mappedValue;
            }
            else if (tc.DebugEnabled) Tr.Debug(tc, "Value was not found in value mapping: " + xmsEntry.Value?.ToString());
          }
        }

        // Construct a native dictionary entry to return
        DictionaryEntry nativeEntry = new DictionaryEntry(nativeName, nativeValue);

        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "Xms Entry: " + xmsEntry.Key?.ToString() + " = " + xmsEntry.Value?.ToString());
          Tr.Debug(tc, "Native Entry: " + nativeEntry.Key?.ToString() + " = " + nativeEntry.Value?.ToString());
        }

        if (tc.EntryEnabled) Tr.Exit(tc, "XmsToNative");
        return nativeEntry;
      }

      // Return the type of a given native property name
      internal Type GetNativeType(String nativePropName)
      {
        // Returns null for an unregistered name rather than throwing; for a name registered twice,
        // it returns the type of the first registration.
        int index = nativeNames.IndexOf(nativePropName);
        if (index == -1)
        {
          return null;
        }
        return (Type)nativeTypes[index];
      }

      // Return the type of a given xms property name
      internal Type GetXmsType(String xmsPropName)
      {
        // Same positional lookup over the XMS names, with the same null result for an unknown
        // name.
        int index = xmsNames.IndexOf(xmsPropName);
        if (index == -1)
        {
          return null;
        }
        return (Type)xmsTypes[index];
      }

      // Return true if a given property name is an XMS one
      internal bool IsXmsProperty(String name)
      {
        // ArrayList.Contains compares with Equals, so names match case-sensitively.
        return (xmsNames.Contains(name));
      }

      // Return true if a given property name is a native one
      internal bool IsNativeProperty(String name)
      {
        return (nativeNames.Contains(name));
      }
    }

    // Internal: Value mapping
    internal class ValueMapping
    {
      // Value mapping names hashtable - will be named on the given Xms value name
      Hashtable xmsValueNames = new Hashtable();

      // Value mapping names hashtable - will be named on the given native value name
      Hashtable nativeValueNames = new Hashtable();

      // Add a new value mapping
      internal bool AddMap(Object XmsValue, Object NativeValue)
      {
        // Stores each pair in both directions, keyed by the ToString text of the value: XMS text
        // to native object, and native text to XMS object. Returns false without storing anything
        // if either value is null.
        bool valid = false;

        // Ensure that both values are supplied
        if ((XmsValue != null) && (NativeValue != null))
        {
          // Hashtable.Add throws ArgumentException on a repeated key, so within one table no two
          // XMS values and no two native values may share the same text.
          xmsValueNames.Add(XmsValue.ToString(), NativeValue);
          nativeValueNames.Add(NativeValue.ToString(), XmsValue);
          valid = true;
        }

        return valid;
      }

      // Return the native of a given Xms value
      internal Object XmsToNative(Object XmsValue)
      {
        // The lookup calls ToString on the argument, so a null argument throws
        // NullReferenceException; the PropertyMapping callers only pass non-null values. An
        // unknown value returns null, which those callers treat as no mapping.
        return xmsValueNames[XmsValue.ToString()];
      }

      // Return the Xms of a given native value
      internal Object NativeToXms(Object NativeValue)
      {
        // Reverse lookup. For SubscriptionProtocol entries the key is the enum member's name, so
        // native Multicast returns the integer 1.
        return nativeValueNames[NativeValue.ToString()];
      }
    }
  }
}
