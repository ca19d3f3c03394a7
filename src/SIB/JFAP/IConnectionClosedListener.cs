/*
 * Receives the link-level attachment object when a connection is closed.
 */
using System;

namespace IBM.XMS.SIB.JFAP
{
    internal interface IConnectionClosedListener
    {
        void ConnectionClosed(Object linkLevelAttachment);
    }
}
