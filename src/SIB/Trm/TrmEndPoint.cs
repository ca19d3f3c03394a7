/*
 * Holds a host, a port and a transport chain name, plus the TransportChain value derived from that
 * name. Every constructor ends in SetFields, either directly, after turning an int port into text,
 * after mapping a TransportChain to its chain name, or after splitting a host:port:chain string
 * that may carry a bracketed IPv6 host. ToString writes the same text form back out.
 */
using System;
using IBM.XMS.Comms;

namespace IBM.XMS.SIB.Trm {
  class TrmEndPoint {
    private string host;
    private string port;
    private string chain;

    /// <summary>
    /// The parameters shadow the fields, so trimming and defaults work on locals until the three
    /// assignments below. For example, host " myhost ", port "" and chain null become myhost, 7276
    /// and BootstrapBasicMessaging, which maps to TCP; an unknown chain name is stored as given and
    /// leaves the TCP initial value.
    /// </summary>
    private void SetFields(string host, string port, string chain) {
      if (host != null) {
        host = host.Trim();
      }
      if (port != null) {
        port = port.Trim();
      }
      if (chain != null) {
        chain = chain.Trim();
      }

      if (host == null || host == "") {
        host = TrmConstants.PROVIDER_ENDPOINTS_LOCALHOST;
      }

      if (port == null || port == "") {
        port = TrmConstants.PROVIDER_ENDPOINTS_PORT;
      }

      if (chain == null || chain == "") {
        chain = TrmConstants.PROVIDER_ENDPOINTS_TRANSPORT_CHAIN;
      }

      this.host = host;
      this.port = port;
      this.chain = chain;

      if (chain == TrmConstants.BOOTSTRAP_TRANSPORT_CHAIN_BASIC) {
        transportChain = TransportChain.TCP;
      }
      else if (chain == TrmConstants.BOOTSTRAP_TRANSPORT_CHAIN_SECURE) {
        transportChain = TransportChain.SSL;
      }
      else if (chain == TrmConstants.BOOTSTRAP_TRANSPORT_CHAIN_TUNNELED) {
        transportChain = TransportChain.HTTP;
      }
      else if (chain == TrmConstants.BOOTSTRAP_TRANSPORT_CHAIN_TUNNELED_SECURE) {
        transportChain = TransportChain.HTTPS;
      }
    }

    /// <summary>
    /// A TransportChain outside the four cases leaves chain null, which the string overload then
    /// replaces with the default basic chain.
    /// </summary>
    private void SetFields(string host, string port, TransportChain transportChain) {
      string chain = null;
      switch (transportChain) {
        case TransportChain.TCP:
          chain = TrmConstants.BOOTSTRAP_TRANSPORT_CHAIN_BASIC;
          break;
        case TransportChain.SSL:
          chain = TrmConstants.BOOTSTRAP_TRANSPORT_CHAIN_SECURE;
          break;
        case TransportChain.HTTP:
          chain = TrmConstants.BOOTSTRAP_TRANSPORT_CHAIN_TUNNELED;
          break;
        case TransportChain.HTTPS:
          chain = TrmConstants.BOOTSTRAP_TRANSPORT_CHAIN_TUNNELED_SECURE;
          break;
      }
      SetFields(host, port, chain);
    }

    private TransportChain transportChain = TransportChain.TCP;

    internal TrmEndPoint(string host, string port, string chain) {
      SetFields(host, port, chain);
    }

    internal TrmEndPoint(string host, int port, string chain) {
      SetFields(host, Convert.ToString(port), chain);
    }

    internal TrmEndPoint(string ep) {
      if (ep == null || ep.Trim() == "") {
        SetFields(null, null, null);
        return;
      }

      ep = ep.Trim();

      string host;
      string port;
      string chain;

      // Any bracket selects IPv6 parsing, because the colons inside an IPv6 address would
      // otherwise be split as port and chain separators.
      if (ep.IndexOf("[") != -1 || ep.IndexOf("]") != -1) {
        /*
         * The address over which to target the WAS endpoint is of the format:
         * [xxxx:xxxx:xxxx:xxxx:xxxx:xxxx:xxxx:xxxx]:port:chain or
         * [xxxx:xxxx:xxxx:xxxx:xxxx:xxxx:xxxx:xxxx]:port or
         * [xxxx:xxxx:xxxx:xxxx:xxxx:xxxx:xxxx:xxxx]
         */

        if (!ep.StartsWith("[") || ep.IndexOf("]") == -1 || ep.IndexOf("[") != ep.LastIndexOf("[") || ep.IndexOf("]") != ep.LastIndexOf("]")) {
          throw new ArgumentException("Invalid IPv6 endpoint. Endpoint = " + ep);
        }
        // For example, "[::1]:7276:BootstrapSecureMessaging" gives host ::1, then rest
        // 7276:BootstrapSecureMessaging once the colon is dropped, so port 7276 and chain SSL.
        // Both "[::1]" and "[::1]:" leave port and chain to the defaults.
        host = ep.Substring(1, ep.IndexOf("]") - 1);
        string rest = "";
        if (ep.Length > ep.IndexOf("]") + 1) {
          rest = ep.Substring(ep.IndexOf("]") + 1).Trim();
        }
        if (rest.Length > 0) {
          if (!rest.StartsWith(":")) {
            throw new ArgumentException("Invalid IPv6 endpoint. Endpoint = " + ep);
          }
          rest = rest.Substring(1);
          string[] tokens = rest.Split(':');
          if (tokens.Length > 2) {
            throw new ArgumentException("Invalid IPv6 endpoint. Endpoint = " + ep);
          }
          port = tokens[0];
          chain = tokens.Length > 1 ? tokens[1] : null;
        }
        else {
          port = null;
          chain = null;
        }
      }
      else {
        /*
         * The address over which to target the WAS endpoint is of the format:
         * xxxx:xxxx:chain
         */
        string[] tokens = ep.Split(':');
        // Up to three tokens are accepted. An empty one, such as the port in
        // "myhost::BootstrapSecureMessaging", becomes its default in SetFields.
        if (tokens.Length > 3) {
          throw new ArgumentException("Invalid endpoint. Endpoint = " + ep);
        }
        host = tokens[0];
        port = (tokens.Length > 1) ? tokens[1] : null;
        chain = (tokens.Length > 2) ? tokens[2] : null;
      }

      SetFields(host, port, chain);
    }

    internal TrmEndPoint(string host, string port) : this(host, port, (string)null) {
    }

    internal TrmEndPoint(string host, int port) : this(host, port, (string)null) {
    }

    internal TrmEndPoint() : this("") {
    }

    internal TrmEndPoint(string host, string port, TransportChain transportChain) {
      SetFields(host, port, transportChain);
    }

    internal TrmEndPoint(string host, int port, TransportChain transportChain) {
      SetFields(host, Convert.ToString(port), transportChain);
    }

    internal string Host {
      get {
        return host;
      }
    }

    /// <summary>
    /// Parses the stored text on each read, so a non-numeric port only shows up, as a
    /// FormatException from Convert.ToInt32, when Port or Equals runs.
    /// </summary>
    internal int Port {
      get {
        return Convert.ToInt32(port);
      }
    }

    internal string Chain {
      get {
        return chain;
      }
    }

    internal TransportChain Transport {
      get {
        return transportChain;
      }
    }

    /// <summary>
    /// Port is left out of the hash, which still agrees with Equals because equal endpoints always
    /// share host and chain.
    /// </summary>
    public override int GetHashCode() {
      return host.GetHashCode() ^ chain.GetHashCode();
    }

    public override bool Equals(object o) {
      if (!(o is TrmEndPoint))
        return false;

      TrmEndPoint tmp = (TrmEndPoint)o;
      // Ports are compared as numbers, so "07276" and "7276" are equal even though ToString writes
      // them differently.
      return host == tmp.Host && Convert.ToInt32(port) == tmp.Port && chain == tmp.Chain;
    }

    public override string ToString() {
      string str = "";
      // A host containing a colon is bracketed so the text parses back through the string
      // constructor; ::1 with the defaults gives [::1]:7276:BootstrapBasicMessaging.
      if (host.IndexOf(":") == -1) {
        str += host;
      }
      else {
        str = str + "[" + host + "]";
      }

      str = str + ":" + port + ":" + chain;

      return str;
    }
  }
}
