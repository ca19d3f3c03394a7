// Stand-in for a SIB messaging engine: the command line entry. Usage:
//   MessagingEngine.exe <port> <busName> <meName> <userId> <password> [redirect] [tunnel=<tunnelPort>]
//     [multicastGroup=<group>] [multicastPort=<port>] [multicastInterface=<address>]
// With "redirect" the bootstrap port answers with a redirect to a second port of the engine.
// With "tunnel=<tunnelPort>" the engine also serves the HTTP tunnel on that port.
// With "multicastGroup=<address in 239.0.0.0/8>" it serves multicast consumers.
// Console lines: "quiesce" and "terminate" tell the clients so; an empty line (Enter) stops the engine.
using System;

namespace IBM.XMS.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: MessagingEngine.exe <port> <busName> <meName> <userId> <password> [redirect] [tunnel=<tunnelPort>]");
                return 2;
            }

            MessagingEngine engine = new MessagingEngine(args[1], args[2], args[3], args[4]);
            engine.Redirect = args.Length > 5 && args[5] == "redirect";
            engine.ReadMulticastOptions(args);
            engine.Start(int.Parse(args[0]));
            string tunnel = Array.Find(args, a => a.StartsWith("tunnel="));
            if (tunnel != null)
            {
                engine.StartTunnel(int.Parse(tunnel.Substring(7)));
                Console.WriteLine("HTTP tunnel on 127.0.0.1:" + engine.TunnelPort + ".");
            }
            Console.WriteLine("Messaging engine " + args[2] + " of bus " + args[1] + " listening on 127.0.0.1:" + engine.Port
                              + " (attach port " + engine.AttachPort + "). Type quiesce or terminate; press Enter to stop.");
            if (engine.MulticastGroup != null)
            {
                Console.WriteLine("Multicast consumers: group " + engine.MulticastGroup + ", port " + engine.MulticastPort + ", interface " + engine.MulticastInterface + ".");
            }
            string line;
            while ((line = Console.ReadLine()) != null && (line = line.Trim()).Length > 0)
            {
                if (line == "quiesce")
                {
                    engine.Quiesce();
                }
                else if (line == "terminate")
                {
                    engine.Terminate();
                }
                else
                {
                    Console.WriteLine("Commands: quiesce, terminate; Enter stops.");
                }
            }
            if (line == null)
            {
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            engine.Stop();
            return 0;
        }
    }
}
