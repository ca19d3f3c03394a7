/*
 * Probe identifier constants for the admin lookup and dereference error paths.
 */
using System;

namespace IBM.XMS.Admin
{
    class AdminProbeIds
    {
        internal const String Reference_Lookup_1 = "XMS_ADMIN_1";
        internal const String Reference_Dereference_1 = "XMS_ADMIN_10";

    }
}
