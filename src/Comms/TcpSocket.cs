/*
 * A Socket subclass that also implements ISocket, so a plain TCP socket can be used wherever
 * ISocket is expected without an extra wrapper. Accept and EndAccept wrap each accepted connection
 * in a SocketWrapper set to the base Socket type. The explicit ISocket members forward to the
 * inherited Socket members of the same name, and IsSecure always reports false.
 */
using System;
using System.Net;
using System.Net.Sockets;
using IBM.XMS.Util;

namespace IBM.XMS.Comms
{
  /// <summary>
  /// This is a wrapping class that makes .NET's Socket class look like TCP channel.
  /// </summary>
  internal class TcpSocket : Socket, ISocket , IDisposable
  {
    #region Constructor

    /// <summary>
    /// Passes the address family, socket type and protocol unchanged to Socket's constructor. No
    /// further state is kept.
    /// </summary>
    public TcpSocket(AddressFamily addressFamily, SocketType socketType, 
                     ProtocolType protocolType) 
      : base(addressFamily, socketType, protocolType)
    {

    }

    #endregion


   
    
    #region ISocket Members

    public ISocket Accept()
    {
      // base.Accept yields a plain Socket, which has to be wrapped to satisfy ISocket. Passing
      // typeof(Socket) makes the wrapper resolve its cached methods on Socket itself.
      return new SocketWrapper(base.Accept(), typeof(Socket));
    }

    public ISocket EndAccept(IAsyncResult _asyncResult)
    {
      // Same wrapping as Accept, applied to the socket produced by the asynchronous accept begun
      // through BeginAccept.
      return new SocketWrapper(base.EndAccept(_asyncResult), typeof(Socket));
    }

    /// <summary>
    /// Whether this is a secured socket (ie uses SSL).
    /// A plain TCP socket is never secure.
    /// </summary>
    public bool IsSecure
    {
      // A constant, in contrast to SocketWrapper.IsSecure, which inspects the wrapped socket's
      // type name.
      get { return false; }
    }

    protected override void Dispose(bool disposing)
    {
      // Adds nothing beyond the base disposal.
      base.Dispose(disposing);
    }


    /// <summary>
    /// Explicit interface members are not found by simple-name lookup inside the class. The
    /// unqualified names in these bodies therefore bind to the inherited Socket members instead of
    /// calling themselves.
    /// </summary>
    AddressFamily ISocket.AddressFamily
    {
      get
      {
        // AddressFamily here resolves to the inherited property, not to the enum type of the same
        // name.
        return AddressFamily;
      }
    }

    EndPoint ISocket.LocalEndPoint
    {
      get
      {
        return LocalEndPoint;
      }
    }

    EndPoint ISocket.RemoteEndPoint
    {
      get
      {
        return RemoteEndPoint;
      }
    }

    bool ISocket.Connected
    {
      get
      {
        return Connected;
      }
    }

    bool ISocket.Blocking
    {
      get
      {
        return Blocking;
      }
      set
      {
        Blocking = value;
      }
    }

    IAsyncResult ISocket.BeginAccept(AsyncCallback callback, object state)
    {
      // The result object comes from Socket. Completing the accept goes through the public
      // EndAccept above, which wraps the new connection.
      return BeginAccept(callback, state);
    }

    void ISocket.Bind(EndPoint localEP)
    {
      Bind(localEP);
    }

    void ISocket.Listen(int backlog)
    {
      Listen(backlog);
    }

    IAsyncResult ISocket.BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state)
    {
      return BeginConnect(remoteEP, callback, state);
    }

    void ISocket.EndConnect(IAsyncResult asyncResult)
    {
      EndConnect(asyncResult);
    }

    void ISocket.Connect(EndPoint remoteEP)
    {
      Connect(remoteEP);
    }

    IAsyncResult ISocket.BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
    {
      return BeginReceive(buffer, offset, size, socketFlags, callback, state);
    }

    int ISocket.EndReceive(IAsyncResult asyncResult)
    {
      return EndReceive(asyncResult);
    }

    int ISocket.Receive(byte[] buffer)
    {
      // The Receive and Send forwards return Socket's byte count unchanged, with no translation of
      // exceptions.
      return Receive(buffer);
    }

    int ISocket.Receive(byte[] buffer, SocketFlags socketFlags)
    {
      return Receive(buffer, socketFlags);
    }

    int ISocket.Receive(byte[] buffer, int size, SocketFlags socketFlags)
    {
      return Receive(buffer, size, socketFlags);
    }

    int ISocket.Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
    {
      return Receive(buffer, offset, size, socketFlags);
    }

    IAsyncResult ISocket.BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
    {
      return BeginSend(buffer, offset, size, socketFlags, callback, state);
    }

    int ISocket.EndSend(IAsyncResult asyncResult)
    {
      return EndSend(asyncResult);
    }

    int ISocket.Send(byte[] buffer)
    {
      return Send(buffer);
    }

    int ISocket.Send(byte[] buffer, SocketFlags socketFlags)
    {
      return Send(buffer, socketFlags);
    }

    int ISocket.Send(byte[] buffer, int size, SocketFlags socketFlags)
    {
      return Send(buffer, size, socketFlags);
    }

    int ISocket.Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
    {
      return Send(buffer, offset, size, socketFlags);
    }

    void ISocket.Close()
    {
      // Closes through the inherited Socket.Close.
      Close();
    }

    void ISocket.SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, object optionValue)
    {
      SetSocketOption(optionLevel, optionName, optionValue);
    }

    void ISocket.SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, byte[] optionValue)
    {
      SetSocketOption(optionLevel, optionName, optionValue);
    }

    void ISocket.SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue)
    {
      SetSocketOption(optionLevel, optionName, optionValue);
    }

    object ISocket.GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName)
    {
      return GetSocketOption(optionLevel, optionName);
    }

    void ISocket.GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, byte[] optionValue)
    {
      GetSocketOption(optionLevel, optionName, optionValue);
    }

    byte[] ISocket.GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionLength)
    {
      return GetSocketOption(optionLevel, optionName, optionLength);
    }

    void ISocket.Shutdown(SocketShutdown how)
    {
      Shutdown(how);
    }

    #endregion
  }
}
