/*
 * Two calls on a client connection: Connect reports its outcome as a bool, and Fail receives the
 * exception.
 */
using System;

namespace IBM.XMS.SIB.JFAP
{
    internal interface IClientComponentHandshake
    {
        bool Connect(IClientConnection cc);
        void Fail(IClientConnection cc, Exception ex);
    }
}
