/*
 * Creates plain sockets as TcpSocket directly. Secure sockets are built by loading a SecureSocket
 * type by name, invoking its four-argument constructor through reflection, and wrapping the
 * resulting Socket together with that type.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using System.Reflection;
using IBM.XMS.Util;

namespace IBM.XMS.Comms
{
    public class SocketFactory
    {

        #region Static data members

        private static readonly TraceComponent tc =
                        Tr.Register(typeof(SocketFactory),
                                    ConstantStrings.ComponentNameXmsComms,
                                    ConstantStrings.ComponentMessageFile);

        /// <summary>
        /// Cached after the first lookup, so later calls skip the name-based type load.
        /// </summary>
        private static Type secureSocketType;


        #endregion Static data members

        #region Public static methods


        public static ISocket CreateSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
        {
            return new TcpSocket(addressFamily, socketType, protocolType);
        }


        public static ISocket CreateSecureSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType, Hashtable xmsCommsProps)
        {
            Socket socket = null;
        
            // Lazily load the SecureSocket type
            if (secureSocketType == null)
            {
                secureSocketType = XMSClasses.GetType("IBM.XMS.Comms.SSL",
                                        "IBM.XMS.Comms.SSL.SecureSocket");
            }

            Type[] types = { typeof(AddressFamily), typeof(SocketType), typeof(ProtocolType), typeof(Hashtable) };
            // Selects the public constructor whose parameter types match these four exactly, in
            // this order.
            ConstructorInfo info = secureSocketType.GetConstructor(types);

            try
            {
                // The constructed object is cast to Socket, so the loaded type must derive from
                // Socket.
                socket = (Socket)info.Invoke(new object[] { addressFamily, socketType, protocolType, xmsCommsProps });
            }
            catch (TargetInvocationException e)
            {
                // unwrap the invocation exception.
                if (e.InnerException == null)
                {
                    throw e;
                }
                throw ExceptionHelper.Create(typeof(Exception), ConstantStrings.COMMS_ERROR_SICO4002, null, tc.NLSHelper, null, e.InnerException, null);
            }

            // The wrapper receives the loaded type along with the socket instance.
            return new SocketWrapper(socket, secureSocketType);
        }

        #endregion Public static methods
    }
}
