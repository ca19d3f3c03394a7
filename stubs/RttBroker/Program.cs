// Stand-in for an RTT publish/subscribe broker: the command line entry. Usage:
//   RttBroker.exe <port> <userId> <password> [multicastGroup=<group>] [multicastPort=<port>] [multicastInterface=<address>]
// With "multicastGroup=<address in 239.0.0.0/8>" it offers the MULTICAST feature and serves multicast subscriptions.
using System;

namespace IBM.XMS.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: RttBroker.exe <port> <userId> <password> [multicastGroup=<group>] [multicastPort=<port>] [multicastInterface=<address>]");
                return 2;
            }

            RttBroker broker = new RttBroker(args[1], args[2]);
            broker.MulticastGroup = Option(args, "multicastGroup=", null);
            broker.MulticastPort = int.Parse(Option(args, "multicastPort=", "0"));
            broker.MulticastInterface = Option(args, "multicastInterface=", broker.MulticastInterface);
            broker.Start(int.Parse(args[0]));
            Console.WriteLine("RTT broker listening on 127.0.0.1:" + broker.Port + ". Press Enter to stop.");
            if (broker.MulticastGroup != null)
            {
                Console.WriteLine("Multicast: group " + broker.MulticastGroup + ", port " + broker.MulticastPort + ", interface " + broker.MulticastInterface + ".");
            }
            if (Console.ReadLine() == null)
            {
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            broker.Stop();
            return 0;
        }

        private static string Option(string[] args, string name, string otherwise)
        {
            string arg = Array.Find(args, a => a.StartsWith(name));
            return arg == null ? otherwise : arg.Substring(name.Length);
        }
    }
}
