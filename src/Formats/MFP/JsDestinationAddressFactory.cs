/*
 * Both methods construct a JsDestinationAddressImpl. The inherited SI form leaves the messaging
 * engine uuid and the bus name null, while CreateJsDestinationAddress sets all four values from
 * its arguments.
 */
using IBM.XMS.Core;
using IBM.XMS.Util;

namespace IBM.XMS.Formats.MFP
{
    /// <summary>
    /// Creates destination addresses; SIDestinationAddressFactory.Instance is an instance of this class.
    /// </summary>
    public class JsDestinationAddressFactory : SIDestinationAddressFactory
    {
        public override ISIDestinationAddress CreateSIDestinationAddress(string destinationName, bool localOnly)
        {
            return new JsDestinationAddressImpl(destinationName, localOnly, null, null);
        }

        public IJsDestinationAddress CreateJsDestinationAddress(string destinationName, bool localOnly, SIBUuid8 me, string busName)
        {
            return new JsDestinationAddressImpl(destinationName, localOnly, me, busName);
        }
    }
}
