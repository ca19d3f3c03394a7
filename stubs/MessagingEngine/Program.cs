// Stand-in for a SIB messaging engine: the command line entry. Usage:
//   MessagingEngine.exe <port> <busName> <meName> <userId> <password> [redirect] [tunnel=<tunnelPort>]
// With "redirect" the bootstrap port answers with a redirect to a second port of the engine.
// With "tunnel=<tunnelPort>" the engine also serves the HTTP tunnel on that port.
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
            engine.Start(int.Parse(args[0]));
            if (args[args.Length - 1].StartsWith("tunnel="))
            {
                engine.StartTunnel(int.Parse(args[args.Length - 1].Substring(7)));
                Console.WriteLine("HTTP tunnel on 127.0.0.1:" + engine.TunnelPort + ".");
            }
            Console.WriteLine("Messaging engine " + args[2] + " of bus " + args[1] + " listening on 127.0.0.1:" + engine.Port
                              + " (attach port " + engine.AttachPort + "). Type quiesce or terminate; press Enter to stop.");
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
