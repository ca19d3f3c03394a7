// Stand-in for an RTT publish/subscribe broker: the command line entry. Usage:
//   RttBroker.exe <port> <userId> <password>
using System;

namespace IBM.XMS.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: RttBroker.exe <port> <userId> <password>");
                return 2;
            }

            RttBroker broker = new RttBroker(args[1], args[2]);
            broker.Start(int.Parse(args[0]));
            Console.WriteLine("RTT broker listening on 127.0.0.1:" + broker.Port + ". Press Enter to stop.");
            if (Console.ReadLine() == null)
            {
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            broker.Stop();
            return 0;
        }
    }
}
