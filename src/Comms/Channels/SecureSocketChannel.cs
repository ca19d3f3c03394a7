/*
 * Wraps a socket that must already be secure as a channel. Each send and receive call, blocking or
 * async, first checks that the channel is not disposed, then passes through to the socket with no
 * flags. Restart replaces the socket with a new secure one, connected to the remote endpoint saved
 * at construction and built from the same comms properties. Dispose takes effect only once.
 */
using System;
using System.Net;
using System.Net.Sockets;

using IBM.XMS;
using IBM.XMS.Util;

namespace IBM.XMS.Comms.Channels
{
  class SecureSocketChannel : IChannel, IDisposable
  {
    ISocket socket_;
    /// <summary>
    /// Saved at construction because Restart needs it after the old socket is closed.
    /// </summary>
    EndPoint remoteEndPoint_;
    /// <summary>
    /// Kept only so Restart can pass them to SocketFactory when it builds the new socket.
    /// </summary>
    System.Collections.Hashtable xmsCommsProps_;
    /// <summary>
    /// "0" initially. Uses System.Threading.Interlocked.Increment()
    /// </summary>
    int disposed_;

    void ThrowIfDisposed()
    {
      // Any nonzero value means disposed. Repeated Dispose calls can push the counter past 1, so
      // the test is against zero.
      if (disposed_ != 0)
        throw new ObjectDisposedException(GetType().FullName);
    }

    void SetSocketOptions()
    {
      // NoDelay sends small writes at once, and KeepAlive probes idle links. Restart calls this
      // again because the options belong to the socket being replaced.
      socket_.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, 1);
      socket_.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);
    }

    public SecureSocketChannel(ISocket socket, System.Collections.Hashtable xmsCommsProps)
    {
      // Checked before any field is set, so a socket that is not secure never yields a channel.
      if (!socket.IsSecure)
        throw new ArgumentException("Secure socket required", "socket");

      socket_ = socket;
      xmsCommsProps_ = xmsCommsProps;
      remoteEndPoint_ = socket.RemoteEndPoint;
      SetSocketOptions();
    }

    /// <summary>
    /// <see cref="IChannel.BeginSend(Byte[], int, int, AsyncCallback, object)"/>
    /// </summary>
    public IAsyncResult BeginSend(Byte[] buffer, int offset, int count, AsyncCallback callback, object state)
    {
      ThrowIfDisposed();

      return socket_.BeginSend(buffer, offset, count, SocketFlags.None, callback, state);
    }

    /// <summary>
    /// <see cref="IChannel.EndSend(IAsyncResult)"/>
    /// </summary>
    public int EndSend(IAsyncResult asyncResult)
    {
      ThrowIfDisposed();

      return socket_.EndSend(asyncResult);
    }

    /// <summary>
    /// <see cref="IChannel.Send(byte[], int, int)"/>
    /// </summary>
    public int Send(byte[] buffer, int offset, int count)
    {
      ThrowIfDisposed();

      return socket_.Send(buffer, offset, count, SocketFlags.None);
    }

    /// <summary>
    /// <see cref="IChannel.Receive(byte[], int, int)"/>
    /// </summary>
    public int Receive(byte[] buffer, int offset, int count)
    {
      ThrowIfDisposed();

      return socket_.Receive(buffer, offset, count, SocketFlags.None);
    }

    /// <summary>
    /// <see cref="IChannel.BeginReceive(Byte[], int, int, AsyncCallback, object)"/>
    /// </summary>
    public IAsyncResult BeginReceive(Byte[] buffer, int offset, int count, AsyncCallback callback, object state)
    {
      ThrowIfDisposed();

      return socket_.BeginReceive(buffer, offset, count, SocketFlags.None, callback, state);
    }

    /// <summary>
    /// <see cref="IChannel.EndReceive(IAsyncResult)"/>
    /// </summary>
    public int EndReceive(IAsyncResult asyncResult)
    {
      ThrowIfDisposed();

      return socket_.EndReceive(asyncResult);
    }

    /// <summary>
    /// <see cref="IChannel.Restart()"/>
    /// </summary>
    public void Restart()
    {
      ThrowIfDisposed();

      try
      {
        // A failed close is ignored, because the socket is discarded either way.
        socket_.Close();
      }
      catch (Exception)
      {
        // ignore
      }
      // If Connect then throws, socket_ already refers to the new, unconnected socket, and the
      // exception reaches the caller.
      socket_ = SocketFactory.CreateSecureSocket(remoteEndPoint_.AddressFamily, SocketType.Stream, ProtocolType.Tcp, xmsCommsProps_);
      SetSocketOptions();
      socket_.Connect(remoteEndPoint_);
    }

    /// <summary>
    /// <see cref="IChannel.Close()"/>
    /// </summary>
    public void Close()
    {
      Dispose();
    }

    /// <summary>
    /// Implement IDisposable.
    /// Do not make this method virtual.
    /// </summary>
    public void Dispose()
    {
      // Increment returns 1 only to the first caller, so the socket is disposed once, even when
      // calls are repeated or concurrent.
      if (System.Threading.Interlocked.Increment(ref disposed_) != 1)
        return;

      socket_.Dispose();
    }
  }
}
