// Stand-in for the HTTP tunnel chain of a SIB messaging engine: answers the client's tunnel POSTs and GET polls on
// 127.0.0.1 and carries each tunnel session's bytes to and from the engine's JFAP service.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IBM.XMS.Comms;
using IBM.XMS.Comms.Channels;
using IBM.XMS.SIB.JFAP;

namespace IBM.XMS.Stubs
{
    /// <summary>
    /// The tunnel listener. A GET without a session id opens a session, whose id and client retry interval the
    /// reply's cookie "tcsid.&lt;id&gt;=rti~&lt;ms&gt;" gives; a POST adds its body to what the session's JFAP
    /// service reads; a GET takes up to its Range's length of what the service wrote, or nothing.
    /// </summary>
    internal sealed class HttpTunnelServer
    {
        private const string TunnelUri = "/IBM_HTTP_TUNNEL/";
        private const int RetryInterval = 20;

        private readonly MessagingEngine engine_;
        private readonly Dictionary<int, TunnelSession> sessions_ = new Dictionary<int, TunnelSession>();
        private readonly List<TcpClient> clients_ = new List<TcpClient>();
        private TcpListener listener_;
        private int nextSessionId_;

        public HttpTunnelServer(MessagingEngine engine)
        {
            engine_ = engine;
        }

        /// <summary>Starts listening; port 0 picks a free port. Returns the port.</summary>
        public int Start(int port)
        {
            listener_ = new TcpListener(IPAddress.Loopback, port);
            listener_.Start();
            Thread thread = new Thread(Accept);
            thread.IsBackground = true;
            thread.Name = "MessagingEngine tunnel " + ((IPEndPoint)listener_.LocalEndpoint).Port;
            thread.Start();
            return ((IPEndPoint)listener_.LocalEndpoint).Port;
        }

        /// <summary>Stops listening and ends every session.</summary>
        public void Stop()
        {
            listener_.Stop();
            lock (sessions_)
            {
                foreach (TcpClient client in clients_)
                {
                    client.Close();
                }
                foreach (TunnelSession session in sessions_.Values)
                {
                    session.Close();
                }
                sessions_.Clear();
            }
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener_.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                client.NoDelay = true;
                lock (sessions_)
                {
                    clients_.Add(client);
                }
                Thread thread = new Thread(delegate () { Serve(client); });
                thread.IsBackground = true;
                thread.Start();
            }
        }

        // Answers the requests of one HTTP connection; when it ends, so does the session it served.
        private void Serve(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            TunnelSession session = null;
            int id = 0;
            try
            {
                string line;
                while ((line = ReadLine(stream)) != null)
                {
                    HttpRequest request = new HttpRequest();
                    request.ParseOpeningLine(line);
                    while (!string.IsNullOrEmpty(line = ReadLine(stream)))
                    {
                        request.ParseHeader(line);
                    }
                    byte[] body = new byte[Math.Max(0, request.ContentLength)];
                    for (int read = 0; read < body.Length; )
                    {
                        int n = stream.Read(body, read, body.Length - read);
                        if (n == 0)
                        {
                            return;
                        }
                        read += n;
                    }

                    id = Property(request.Uri, "id");
                    lock (sessions_)
                    {
                        if (id == 0 && request.Method == HttpData.GET)
                        {
                            id = Interlocked.Increment(ref nextSessionId_);
                            sessions_[id] = Open();
                        }
                        sessions_.TryGetValue(id, out session);
                    }

                    HttpResponse response = new HttpResponse();
                    byte[] data = new byte[0];
                    if (session == null || !request.Uri.StartsWith(TunnelUri))
                    {
                        response.StatusCode = HttpStatusCode.NotFound;
                    }
                    else
                    {
                        response.StatusCode = HttpStatusCode.OK;
                        response.Cookie = new ArrayList { "tcsid." + id + "=rti~" + RetryInterval };
                        if (request.Method == HttpData.POST)
                        {
                            session.Post(Property(request.Uri, "csq"), body);
                        }
                        else
                        {
                            data = session.Poll(request.MaxLength);
                        }
                    }
                    response.ContentLength = data.Length;
                    byte[] head = Encoding.ASCII.GetBytes(response.ToString());
                    stream.Write(head, 0, head.Length);
                    stream.Write(data, 0, data.Length);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                client.Close();
                lock (sessions_)
                {
                    clients_.Remove(client);
                    sessions_.Remove(id);
                }
                if (session != null)
                {
                    session.Close();
                }
            }
        }

        // A new session with the engine's JFAP service behind it.
        private TunnelSession Open()
        {
            TunnelSession session = new TunnelSession();
            engine_.Serve(session, new ConversationMetaDataImpl(TransportChain.HTTP, true, false, true), true);
            return session;
        }

        // A number property (session id, client sequence number) of the tunnel URI's query, or 0.
        private static int Property(string uri, string name)
        {
            foreach (string property in uri.Substring(uri.IndexOf('?') + 1).Split('&'))
            {
                if (property.StartsWith(name + "="))
                {
                    return int.Parse(property.Substring(name.Length + 1));
                }
            }
            return 0;
        }

        // One header line without its CR LF, or null at the end of the stream.
        private static string ReadLine(NetworkStream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0)
                {
                    return null;
                }
                if (b != '\r')
                {
                    line.Append((char)b);
                }
            }
            return line.ToString();
        }
    }

    /// <summary>
    /// One tunnel session as the channel of the engine's JFAP connection: what it reads are the POSTed bytes,
    /// what it writes waits for the client's GET polls. Closing it ends a pending read with 0 bytes, as a socket does.
    /// </summary>
    internal sealed class TunnelSession : IChannel
    {
        private readonly List<byte> posted_ = new List<byte>();
        private readonly List<byte> written_ = new List<byte>();
        private readonly Queue<Read> reads_ = new Queue<Read>();
        private int clientSequence_;
        private bool closed_;

        private sealed class Read
        {
            public byte[] Buffer;
            public int Offset;
            public int Count;
            public TaskCompletionSource<int> Result;
        }

        // A POST whose client sequence number is not above the last one's repeats it: its body was had already.
        public void Post(int clientSequence, byte[] body)
        {
            lock (reads_)
            {
                if (clientSequence > clientSequence_)
                {
                    clientSequence_ = clientSequence;
                    posted_.AddRange(body);
                    Deliver();
                }
            }
        }

        public byte[] Poll(int maxLength)
        {
            lock (written_)
            {
                byte[] data = written_.GetRange(0, Math.Min(maxLength, written_.Count)).ToArray();
                written_.RemoveRange(0, data.Length);
                return data;
            }
        }

        // Called with reads_ locked.
        private void Deliver()
        {
            while (reads_.Count > 0 && (posted_.Count > 0 || closed_))
            {
                Read read = reads_.Dequeue();
                int n = Math.Min(read.Count, posted_.Count);
                posted_.CopyTo(0, read.Buffer, read.Offset, n);
                posted_.RemoveRange(0, n);
                read.Result.SetResult(n);
            }
        }

        private static Task<int> Completion(TaskCompletionSource<int> result, AsyncCallback callback)
        {
            if (callback != null)
            {
                result.Task.ContinueWith(task => callback(task));
            }
            return result.Task;
        }

        public IAsyncResult BeginSend(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            TaskCompletionSource<int> result = new TaskCompletionSource<int>(state);
            lock (written_)
            {
                written_.AddRange(new ArraySegment<byte>(buffer, offset, count));
            }
            result.SetResult(count);
            return Completion(result, callback);
        }

        public int EndSend(IAsyncResult asyncResult)
        {
            return ((Task<int>)asyncResult).Result;
        }

        public int Send(byte[] buffer, int offset, int count)
        {
            return EndSend(BeginSend(buffer, offset, count, null, null));
        }

        public IAsyncResult BeginReceive(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            TaskCompletionSource<int> result = new TaskCompletionSource<int>(state);
            lock (reads_)
            {
                reads_.Enqueue(new Read { Buffer = buffer, Offset = offset, Count = count, Result = result });
                Deliver();
            }
            return Completion(result, callback);
        }

        public int EndReceive(IAsyncResult asyncResult)
        {
            return ((Task<int>)asyncResult).Result;
        }

        public int Receive(byte[] buffer, int offset, int count)
        {
            return EndReceive(BeginReceive(buffer, offset, count, null, null));
        }

        public void Restart()
        {
        }

        public void Close()
        {
            lock (reads_)
            {
                closed_ = true;
                Deliver();
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
