using System;
using System.Collections;

using IBM.XMS.Util;

namespace IBM.XMS.SIB.Trm
{
  //------------------------------------------------------------------------------
  // Class: ClientAttachProperties
  //------------------------------------------------------------------------------
  /// <summary>
  /// This class holds the ClientAttach properties.
  /// </summary>
  //------------------------------------------------------------------------------
  internal class ClientAttachProperties
  {
    // Trace component
    private static readonly TraceComponent tc =
        Tr.Register(typeof(ClientAttachProperties),
                    "XmsSibTRM", 
                    "IBM.XMS.CWSITMessages");

    // NLS object used for NLS formatting 
    private static NLSHelper nls_ = tc.NLSHelper;

    // The name of the bus to connect to.
    private string busName_;

    // The name of the message engine to connect to.
    private string meName_;

    // Name of the subnet (may be null).
    private string subnet_;

    // The subscription protocol defined in the SIConnection
    private IBM.XMS.Core.SubscriptionProtocol subscriptionProtocol_;
    
    // the bootstrap parameters to use
    private IBM.XMS.Core.BootstrapParameters bootstrapParameters_;

    // A List of TrmEndpoints.
    private TrmEndPoint[] trmEndpoints_;

    // true if user has supplied the ProviderEndPoints parameter
    private bool userDefinedEPs_ = false;

    // the multicast Interface
    private string multicastInterface_ = "none";

    //------------------------------------------------------------------------------
    // Constructor: ClientAttachProperties
    //------------------------------------------------------------------------------
    /// <summary>
    /// Constructor.
    /// </summary>
    ///
    /// <param name="siProps">The SIConnection properties.</param>
    /// <param name="attachEndPoint">The TrmEndpoint to attach to (override endpoints
    ///   in siProps if any, or null).</param>
    //------------------------------------------------------------------------------ 
    public ClientAttachProperties(
      IBM.XMS.Core.SICoreConnectionProperties siProps,
      TrmEndPoint attachEndPoint)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "ClientAttachProperties");
      }

      // Initialize directly.
      this.subnet_ = siProps.Subnet;

      // Check that busName is not null - if it is, throw an exception.
      busName_ = siProps.BusName;
      // Only null is rejected; an empty bus name passes. siProps itself must not be null, because
      // Subnet is read from it above.
      if (busName_ == null)
      {
        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "ctor(): Bus name is null.");
        }

        throw new IBM.XMS.Core.SIException(nls_.FormatResString("NULL_PROPERTY_CWSIT0003", new object[] {
                                                          "BusName", 
                                                          (string)null}));
      }
      // The ME name is not checked and may be null.
      meName_ = siProps.MEName;

      bootstrapParameters_ = siProps.BootstrapParameters;

      // Work out where we can attach to.
      if (attachEndPoint != null)
      {
        // Connect to a specific address.
        this.AttachEndpoint = attachEndPoint;
      }
      else
      {
        // We have no specific endpoint to connect to, so we should use
        // the end points defined in the SIConnection, if any.
        if (bootstrapParameters_ == null)
        {
          // Bootstrap parameters are only required when no explicit attach endpoint is given.
          throw new IBM.XMS.Core.SIException(nls_.FormatResString("NULL_PROPERTY_CWSIT0003", new object[] {
                                                            "BootstrapParameters", 
                                                            (string)null}));
        }

        string trmEndpoints = bootstrapParameters_.ProviderEndpoints;
        // An empty string is rejected as well as null, because splitting it would give one empty
        // entry that cannot be parsed.
        if ((trmEndpoints == null) || (trmEndpoints.Length == 0))
        {
          throw new IBM.XMS.Core.SIException(nls_.FormatResString("NULL_PROPERTY_CWSIT0003", new object[] {
                                                            "providerEndpoints", 
                                                            (string)null}));
        }
        
        // Split apart the comma separated list.
        string[] endpointStrings = trmEndpoints.Split(new char[] {','});
        
        // Construct the TrmEndpoints list.
        this.trmEndpoints_ = new TrmEndPoint[endpointStrings.Length];        
        // One slot per comma-separated entry, in the order given, so the first listed endpoint
        // ends up at index 0.
        for (int i = 0; i < endpointStrings.Length; i++)
        {
          // Each entry must read host:port:chain; fewer than three colon-separated parts throws
          // IndexOutOfRangeException, and any parts after the third are ignored. An empty entry,
          // such as one left by a trailing comma, also throws here.
          string[] endpoint = endpointStrings[i].Split(new char[] {':'});
          String host = endpoint[0];
          String port = endpoint[1];
          String chain = endpoint[2];
          // The port must parse as an Int32, or this throws FormatException or OverflowException.
          // For example "hostA:7276:ChainX" gives host "hostA", port 7276, chain "ChainX".
          this.trmEndpoints_[i] = new TrmEndPoint(host, Convert.ToInt32(port), chain);
        }
      }

      // A null interface keeps the default "none".
      if(siProps.MulticastInterface != null)
      {
        multicastInterface_ = siProps.MulticastInterface; 
      }
      
      // Copy in the subscription protocol.
      subscriptionProtocol_ = siProps.SubscriptionProtocol;

      // This is not reached when the constructor throws, so trace shows an entry with no matching
      // exit in that case.
      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "ClientAttachProperties");
      }
    }


    //------------------------------------------------------------------------------
    // Property: BusName
    //------------------------------------------------------------------------------
    /// <summary>
    /// Get the BusName.
    ///
    /// <code>Read-Only</code>
    /// </summary>
    //------------------------------------------------------------------------------
    public string BusName
    {
      get
      {
        return busName_;
      }
    }

    //------------------------------------------------------------------------------
    // Property: MEName
    //------------------------------------------------------------------------------
    /// <summary>
    /// Get the target ME.
    ///
    /// <code>Read-Only</code>
    /// </summary>
    //------------------------------------------------------------------------------
    public string MEName
    {
      get
      {
        return meName_;
      }
    }

    //------------------------------------------------------------------------------
    // Property: Subnet
    //------------------------------------------------------------------------------
    /// <summary>
    /// Get the target subnet.
    ///
    /// <code>Read-Only</code>
    /// </summary>
    //------------------------------------------------------------------------------
    public string Subnet
    {
      get
      {
        return subnet_;
      }
    }

    //------------------------------------------------------------------------------
    // Property: TrmEndpoints
    //------------------------------------------------------------------------------
    /// <summary>
    /// Get the available endpoints (a list of type TrmEndpoint).
    ///
    /// <code>Read-Only</code>
    /// </summary>
    //------------------------------------------------------------------------------
    public ICollection TrmEndpoints
    {
      get
      {
        // This is the live array. After AttachEndpoint is set, a collection returned earlier still
        // holds the old endpoints.
        return trmEndpoints_;
      }
    }

    //------------------------------------------------------------------------------
    // Property: AttachEndpoint
    //------------------------------------------------------------------------------
    /// <summary>
    /// Get /Set the endpoint to attach to.  This is generally not known until we are
    /// already connecting, so this value must be settable.
    /// </summary>
    //------------------------------------------------------------------------------
    public TrmEndPoint AttachEndpoint
    {
      get
      {
        // Returns index 0, which is the endpoint set through the setter or the first entry from
        // ProviderEndpoints. The constructor always fills the array or throws, so it is never null
        // here.
        return trmEndpoints_[0];
      }
      set
      {
        // Replaces the whole list with a single entry, so any endpoints parsed from
        // ProviderEndpoints are dropped.
        trmEndpoints_ = new TrmEndPoint[1];
        trmEndpoints_[0] = value;
      }
    }

    //------------------------------------------------------------------------------
    // Property: UserDefinedProviderEPs
    //------------------------------------------------------------------------------
    /// <summary>
    /// True if ProviderEndpoints was provided on connection factory.
    /// </summary>
    //------------------------------------------------------------------------------
    public bool UserDefinedProviderEPs
    {
      get
      {
        return userDefinedEPs_;
      }
    }

    //------------------------------------------------------------------------------
    // Property: BootstrapParameters
    //------------------------------------------------------------------------------
    /// <summary>
    /// Get the bootstrap parameters.
    /// </summary>
    //------------------------------------------------------------------------------
    public IBM.XMS.Core.BootstrapParameters BootstrapParameters
    {
      get
      {
        return bootstrapParameters_;
      }
    }
  }
}
