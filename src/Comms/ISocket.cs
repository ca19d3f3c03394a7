/*
 * Mirrors the members of System.Net.Sockets.Socket: blocking and Begin/End asynchronous connect,
 * accept, send and receive, plus socket options and shutdown. Channels can therefore drive a plain
 * socket or an SSL one through a single type. The interface extends IDisposable.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace IBM.XMS.Comms
{
  /// <summary>
  /// A socket, plain or secure, as the channels see it.
  /// </summary>
  public interface ISocket : IDisposable
  {
    AddressFamily AddressFamily
    {
      get;
    }

    EndPoint LocalEndPoint
    {
      get;
    }

    EndPoint RemoteEndPoint
    {
      get;
    }

    bool Connected
    {
      get;
    }

    /// <summary>
    /// Both readable and settable, as on Socket, so a caller can switch between blocking and
    /// non-blocking calls.
    /// </summary>
    bool Blocking
    {
      get;
      set;
    }

    /// <summary>
    /// Whether this is a secured socket (ie uses SSL).
    /// </summary>
    bool IsSecure
    {
      get;
    }

    /// <summary>
    /// Accept returns an ISocket rather than a Socket, so an accepted connection stays behind the
    /// same abstraction.
    /// </summary>
    ISocket Accept();

    /// <summary>
    /// Each Begin call is paired with its End call, which takes the IAsyncResult the Begin call
    /// returned.
    /// </summary>
    IAsyncResult BeginAccept(AsyncCallback callback, object state);

    ISocket EndAccept(IAsyncResult asyncResult);

    void Bind(EndPoint localEP);

    void Listen(int backlog);

    IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state);

    void EndConnect(IAsyncResult asyncResult);

    void Connect(EndPoint remoteEP);

    /// <summary>
    /// offset and size select the part of the buffer to fill; EndReceive then returns the number of
    /// bytes read.
    /// </summary>
    IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state);

    int EndReceive(IAsyncResult asyncResult);

    /// <summary>
    /// These overloads follow Socket.Receive: without an offset, data goes in from index 0; without
    /// a size, up to the buffer's length.
    /// </summary>
    int Receive(byte[] buffer);

    int Receive(byte[] buffer, SocketFlags socketFlags);

    int Receive(byte[] buffer, int size, SocketFlags socketFlags);

    int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags);

    IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state);

    int EndSend(IAsyncResult asyncResult);

    /// <summary>
    /// The Send overloads take the same offset and size defaults as Receive and return the number
    /// of bytes sent.
    /// </summary>
    int Send(byte[] buffer);

    int Send(byte[] buffer, SocketFlags socketFlags);

    int Send(byte[] buffer, int size, SocketFlags socketFlags);

    int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags);

    void Close();

    void Shutdown(SocketShutdown how);

    /// <summary>
    /// There are three setter overloads, for option values given as an object, a byte array or an
    /// int.
    /// </summary>
    void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, object optionValue);

    void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, byte[] optionValue);

    void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue);

    object GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName);

    void GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, byte[] optionValue);

    byte[] GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionLength);
  }
}
