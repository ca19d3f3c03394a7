using System.Net.Sockets;
using System.Security;
using System.Web;
using IBM.XMS;
using IBM.XMS.Formats.MFP;
using IBM.XMS.Formats.MFP.WMQI;
using IBM.XMS.Util;
using IBM.XMS.WMQI.Multicast;
using nls = IBM.XMS.NLS.ResourceHelper;

namespace IBM.XMS.WMQI
{
}
