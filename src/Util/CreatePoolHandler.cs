/*
 * Factory callback that builds an IPool from a name and a context object.
 */
using System;

using IBM.XMS.Util;

namespace IBM.XMS.Util
{
    public delegate IPool CreatePoolHandler(String name, object context);
}
