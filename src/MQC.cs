using System;
using System.Text;
using IBM.XMS;
using nls = IBM.XMS.NLS.ResourceHelper;

namespace IBM.XMS
{
    public partial struct MQC
    {
      /// <summary>
      /// Each _NONE field is a zero-filled array sized to its field. MQCI_NONE and MQCI_NEW_SESSION
      /// are both 24 bytes, the latter from 24 ASCII characters. Readonly fixes only the reference,
      /// so writing into one of these shared arrays changes it for every user.
      /// </summary>
      public static readonly byte[] MQCFAC_NONE = new byte[8];  //  MQ Client Facility

      public static readonly byte[] MQCT_NONE = new byte[128];  //  MQ MQCD client transport name

      public static readonly byte[] MQCONNID_NONE = new byte[24];

      public static readonly byte[] MQMTOK_NONE = new byte[16];

      public static readonly byte[] MQITII_NONE = new byte[16];    //  Integrated Transport Info Identifier

      // Iniital value of Message ID field used for MQI calls.
      public static readonly byte[] MQMI_NONE = new byte[24];

      // Inital value of Correlation ID field in MQMD
      public static readonly byte[] MQCI_NONE = new byte[24];

      // Initial value for Correlation ID specifying the new session to be created.
      public static readonly byte[] MQCI_NEW_SESSION = Encoding.ASCII.GetBytes("AMQ!NEW_SESSION_CORRELID");

      public static readonly byte[] MQACT_NONE = new byte[32];

      public static readonly byte[] MQGI_NONE = new byte[24];   //  Group Identifier

      public static readonly byte[] MQOII_NONE = new byte[24];   // Object Instance Identifier

      // API Exit Service Identifier (MQBACF)
      public static readonly byte[] MQSID_NONE = new byte[40];

      public static readonly byte[] MQXPDA_NONE = new byte[48];   // MQ Exit signature for the specific product (MQXEPP)

      public static readonly byte[] MQXUA_NONE = new byte[16];   // Exit User Area
    }
}
