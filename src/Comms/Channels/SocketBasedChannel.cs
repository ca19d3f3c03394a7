using System;

using System.Threading;
using System.Net;
using System.Net.Sockets;
using IBM.XMS.Util;

namespace IBM.XMS.Comms.Channels
{
    /// <summary>
    /// A channel over a single ISocket. It keeps the remote endpoint so that Restart can reconnect
    /// after the old socket is closed.
    /// </summary>
    internal class SocketBasedChannel : IChannel, IDisposable
    {
        private ISocket socket_;
        private EndPoint remoteEndPoint_;
        // used as 0-1 counter by Interlocked.Increment to implement Dispose/Close and ThrowIfDisposed logic
        private int disposed_ = 0;

        private void ThrowIfDisposed()
        {
            if (disposed_ != 0)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        private void SetSocketOptions()
        {
            // These options are applied at construction and again on every restart, so replacement
            // sockets behave alike.
            socket_.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, 1);
            socket_.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);
        }

        public SocketBasedChannel(ISocket s)
        {
            socket_ = s;
            // Captured now, because Restart needs the endpoint after the current socket has been
            // closed.
            remoteEndPoint_ = s.RemoteEndPoint;
            SetSocketOptions();
        }

        public IAsyncResult BeginSend(byte[] buffer, int offset, int count, AsyncCallback callback, Object state)
        {
            ThrowIfDisposed();
            IAsyncResult res = socket_.BeginSend(buffer, offset, count, SocketFlags.None, callback, state);

            // Wait until the send has completed before returning to the caller
            if (res != null)
            {
                // Blocks until the send completes, so the caller always gets a finished result and
                // EndSend can follow at once.
                res.AsyncWaitHandle.WaitOne();
            }

            return res;
        }

        public int EndSend(IAsyncResult asyncResult)
        {
            ThrowIfDisposed();
            return socket_.EndSend(asyncResult);
        }

        public int Send(byte[] buffer, int offset, int count)
        {
            ThrowIfDisposed();
            return socket_.Send(buffer, offset, count, SocketFlags.None);
        }

        public int Receive(byte[] buffer, int offset, int count)
        {
            ThrowIfDisposed();
            return socket_.Receive(buffer, offset, count, SocketFlags.None);
        }

        public IAsyncResult BeginReceive(byte[] buffer, int offset, int count, AsyncCallback callback, Object state)
        {
            ThrowIfDisposed();
            return socket_.BeginReceive(buffer, offset, count, SocketFlags.None, callback, state);
        }

        public int EndReceive(IAsyncResult asyncResult)
        {
            ThrowIfDisposed();
            return socket_.EndReceive(asyncResult);
        }

        /// <summary>
        /// Used to restart a potentially dead socket, Should only be used when the owner is completely sure
        /// that the channel is not in use.
        /// </summary>
        public void Restart()
        {
            ThrowIfDisposed();

            // Ensure the existing socket is closed before establishing a new connection.
            try
            {
                socket_.Close();
            }
            catch (Exception)
            {

                // ignore any exception that occurs as we are about to recreate the socket anyway
            }
            socket_ = SocketFactory.CreateSocket(remoteEndPoint_.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            SetSocketOptions();
            // A connect failure propagates with socket_ already replaced by the new, unconnected
            // socket.
            socket_.Connect(remoteEndPoint_);
        }

        public void Close()
        {
            Dispose();
        }

        public void Shutdown()
        {
            ThrowIfDisposed();
            try
            {
                // Ends both directions, which also ends any pending receive.
                socket_.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
                // the peer has already dropped the connection, so the receive ends anyway
            }
        }

        /// <summary>
        /// Close routes here too. The Interlocked counter lets only the first of any number of
        /// concurrent calls reach the socket's Dispose.
        /// </summary>
        public void Dispose()
        {
            // shortcuts away if the object has already been Disposed
            if (Interlocked.Increment(ref disposed_) != 1)
            {
                return;
            }

            socket_.Dispose();
        }

        // Returns result in the form of
        // SocketChannel(IP/ADDRESS:PORT1,IP/ADDRESS:PORT2)
        // where PORT1 is the socket local port used internally
        // PORT2 the remote port eg
        // SocketChannel(192.168.67.1:63153,127.0.0.1:2803)
        public override String ToString()
        {
            return "SocketChannel(" + socket_.LocalEndPoint + "," +
              socket_.RemoteEndPoint + ")";
        }

    }
}
