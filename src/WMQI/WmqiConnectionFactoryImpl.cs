using System.Net;
using IBM.XMS.Comms;
using IBM.XMS.Util;
using IBM.XMS.Core;

namespace IBM.XMS.WMQI
{
  /// <summary>
  ///  The basic connection factory
  /// </summary>
  internal class WmqiConnectionFactoryImpl : WmqiConnectionFactory
  {
    private static readonly TraceComponent tc = Tr.Register(typeof(WmqiConnectionFactoryImpl), "XmsWmqi", "IBM.XMS.CWSWIMessages");

    public WmqiConnectionFactoryImpl()
    {
    }

    /// <summary>
    ///  Get a handle to the top of the chain, for authentication - at the present time
    ///  only null security is supported
    /// </summary>
    private Security GetSecurity()
    {
      return new NoSecurity();
    }

    /// <summary>
    ///  Creates a SI connection to a Pub Sub broker, setups up all the comms
    /// </summary>
    internal override ISICoreConnection CreateConnection(Credentials credentials, SICoreConnectionProperties siConnProps)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "CreateConnection");

      ISICoreConnection sc = null;

      try
      {
        BaseConfig dummyConfig = new BaseConfig();
        // A positive interval overrides the default. Otherwise the default is written back into
        // siConnProps, so the caller sees the interval actually in use.
        if (siConnProps.ClientPingInterval > 0)
        {
          dummyConfig.clientPingInterval = siConnProps.ClientPingInterval;
        }
        else
        {
          siConnProps.ClientPingInterval = dummyConfig.clientPingInterval;
        }


        ConnectionProperties connProps = new ConnectionProperties(new IPEndPoint(InternetProtocol.GetIPAddress(siConnProps.HostName), siConnProps.Port), siConnProps.Transport, siConnProps.LocalAddress);

        ClientConnectionImpl clientConnectionImpl = new ClientConnectionImpl(GetSecurity(), connProps, credentials, dummyConfig);

        // The core connection wraps the client connection before Connect runs. Connect blocks
        // until the handshake completes and throws on failure.
        sc = new CoreConnection(clientConnectionImpl, dummyConfig);

        clientConnectionImpl.Connect();     // waits to the handshake gets through and back
      }
      catch (SIAuthenticationException e)
      {
        // Authentication failures are recorded through FFDC before being rethrown. A lost
        // connection is rethrown without that record.
        FFDCFilter.ProcessException(e, "IBM.XMS.WMQI.WmqiConnectionFactoryImpl.CreateConnection", "XMS_WMQI_2", this);
        throw e;
      }
      catch (SIConnectionLostException e2)
      {
        throw e2;
      }
      finally
      {
        // The exit trace sits in finally, so it is written on failure paths as well.
        if (tc.EntryEnabled) Tr.Exit(tc, "CreateConnection");
      }

      if (tc.DebugEnabled)
        Tr.Debug(tc, "CreateConnection(): sc = " + sc);

      return sc;
    }
  }
}
