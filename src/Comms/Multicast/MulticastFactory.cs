/*
 * Supplies one process-wide multicast factory, created lazily by reflection from a named class
 * with a parameterless constructor and cached in a static field. Callers use the returned object
 * to get receivers and stream receivers and to close it. Instance always asks for the RMM
 * implementation class.
 */
using System;
using IBM.XMS.Util;
using System.Reflection;
using System.Collections.Specialized;



namespace IBM.XMS.Comms.Multicast
{
  public abstract class MulticastFactory
  {
    private static MulticastFactory factory_;

    private static readonly TraceComponent tc =
      Tr.Register(typeof(MulticastFactory),
      "XmsComms", "IBM.XMS.CWSICMessages");

    public abstract IMulticastReceiver GetReceiver(NameValueCollection properties, string groupAddress,
                                         string multicastInterface, string streamId,
                                         bool isReliable, int dataPort);

    public abstract IMulticastStreamReceiver GetStreamReceiver(NameValueCollection properties);

    public abstract void Close();

    public static MulticastFactory Instance
    {
      get
      {
        return GetInstance("IBM.XMS.Comms.Multicast.RmmImpl.RMMFactory");
      }
    }

    public static MulticastFactory GetInstance(string implClassName)
    {

      lock (typeof(MulticastFactory))
      {

        Tr.Entry(tc, "GetFactory");

        // Only the first successful creation uses implClassName; once factory_ is set, every later
        // call returns it whatever name is passed.
        if (factory_ == null)
        {
          try
          {
            factory_ = (MulticastFactory)
                    XMSClasses.GetType("IBM.XMS.Comms", implClassName).
                                GetConstructor(new System.Type[] { }).Invoke(new object[] { });
          }
          catch (Exception ex1)
          {
            // On failure factory_ stays null, so a later call retries creation.
            FFDCFilter.ProcessException(ex1, "IBM.XMS.Comms.Multicast.MulticastFactory",
                                        "XMS_COMMS_1");
          }
        }

        Tr.Exit(tc, "GetFactory");
        return factory_;
      }
    }
  }
}
