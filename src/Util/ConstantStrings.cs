/*
 * Holds string constants for the XmsComms component name, its message file and one error key; the
 * private constructor blocks instances.
 */
using System;

namespace IBM.XMS.Util
{
    public sealed class ConstantStrings
    {
        public const string ComponentNameXmsComms = "XmsComms";
        public const string ComponentMessageFile = "IBM.XMS.CWSICMessages";
        public const string COMMS_ERROR_SICO4002 = "COMMS_ERROR_SICO4002";

        private ConstantStrings()
        {
        }
    }
}
