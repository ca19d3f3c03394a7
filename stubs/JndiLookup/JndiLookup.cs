// Stand-in for the SIB JNDI lookup web service (SIBXJndiLookup): listens on 127.0.0.1 and answers the SOAP lookup
// call with the class name and properties of the administered object bound to the name in a JMSAdmin .bindings file.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using IBM.XMS.Admin;

namespace IBM.XMS.Stubs
{
    /// <summary>
    /// A loopback JNDI lookup service over the bindings of one .bindings file. An unbound name is answered
    /// with a SOAP fault, as the service answers a NameNotFoundException.
    /// </summary>
    public class JndiLookup
    {
        private const string LookupNamespace = "http://www.ibm.com/xmlns/prod/websphere/messaging/jndilookup";
        private const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

        private readonly Hashtable bindings_;
        private TcpListener listener_;

        public JndiLookup(string bindingsPath)
        {
            bindings_ = FileInitialContext.ReadBindings(bindingsPath);
        }

        /// <summary>The port it listens on.</summary>
        public int Port
        {
            get { return ((IPEndPoint)listener_.LocalEndpoint).Port; }
        }

        /// <summary>Starts listening; port 0 picks a free port (see Port).</summary>
        public void Start(int port)
        {
            listener_ = new TcpListener(IPAddress.Loopback, port);
            listener_.Start();
            Thread thread = new Thread(Accept);
            thread.IsBackground = true;
            thread.Name = "JndiLookup accept " + Port;
            thread.Start();
        }

        public void Stop()
        {
            listener_.Stop();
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
                ThreadPool.QueueUserWorkItem(delegate { Serve(client); });
            }
        }

        // One HTTP request: POST of a SOAP envelope; the answer closes the connection.
        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                int length = 0;
                string header;
                // The request line and the headers are read alike, and only Content-Length and
                // Expect are acted on. Any method or path therefore gets the lookup answer. A
                // chunked request body, which HTTP/1.1 servers must accept, is read here as empty
                // and answered with a fault.
                while ((header = ReadLine(stream)).Length > 0)
                {
                    string[] parts = header.Split(new char[] { ':' }, 2);
                    if (parts.Length == 2 && parts[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
                        length = int.Parse(parts[1].Trim());
                    }
                    else if (parts.Length == 2 && parts[0].Trim().Equals("Expect", StringComparison.OrdinalIgnoreCase))
                    {
                        Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                    }
                }
                byte[] body = new byte[length];
                for (int read = 0; read < length; )
                {
                    int n = stream.Read(body, read, length - read);
                    if (n == 0)
                    {
                        return;
                    }
                    read += n;
                }

                bool fault;
                byte[] answer = Answer(body, out fault);
                // Every answer closes the connection, so each connection carries one request,
                // unlike the keep-alive default of an HTTP/1.1 server.
                Write(stream, Encoding.ASCII.GetBytes((fault ? "HTTP/1.1 500 Internal Server Error" : "HTTP/1.1 200 OK")
                                                      + "\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: " + answer.Length
                                                      + "\r\nConnection: close\r\n\r\n"));
                Write(stream, answer);
            }
        }

        private static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r')
                {
                    line.Append((char)b);
                }
            }
            return line.ToString();
        }

        private static void Write(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        // The lookup response for the name in the request, or a fault.
        private byte[] Answer(byte[] request, out bool fault)
        {
            MemoryStream output = new MemoryStream();
            XmlWriter writer = XmlWriter.Create(output, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
            writer.WriteStartElement("soapenv", "Envelope", SoapNamespace);
            writer.WriteStartElement("soapenv", "Body", SoapNamespace);
            try
            {
                XmlDocument document = new XmlDocument();
                document.Load(new MemoryStream(request));
                XmlNode name = document.GetElementsByTagName("name", LookupNamespace)[0];
                Reference reference = (name == null) ? null : Reference.Lookup(name.InnerText, bindings_);
                if (reference == null)
                {
                    throw new Exception("javax.naming.NameNotFoundException: " + (name == null ? null : name.InnerText));
                }

                writer.WriteStartElement("lookupResponse", LookupNamespace);
                writer.WriteStartElement("lookupReturn", LookupNamespace);
                writer.WriteElementString("className", LookupNamespace, reference.ClassName);
                writer.WriteStartElement("properties", LookupNamespace);
                foreach (DictionaryEntry property in reference.Properties)
                {
                    writer.WriteStartElement("items", LookupNamespace);
                    writer.WriteElementString("key", LookupNamespace, (string)property.Key);
                    writer.WriteElementString("value", LookupNamespace, (string)property.Value);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                fault = false;
            }
            catch (Exception e)
            {
                writer.WriteStartElement("soapenv", "Fault", SoapNamespace);
                writer.WriteElementString("faultcode", "soapenv:Server");
                writer.WriteElementString("faultstring", e.Message);
                writer.WriteEndElement();
                fault = true;
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.Flush();
            return output.ToArray();
        }
    }
}
