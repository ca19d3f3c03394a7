// Stand-in for the SIB JNDI lookup web service: the command line entry. Usage:
//   JndiLookup.exe <port> <bindings file>
using System;

namespace IBM.XMS.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: JndiLookup.exe <port> <bindings file>");
                return 2;
            }

            JndiLookup service = new JndiLookup(args[1]);
            service.Start(int.Parse(args[0]));
            Console.WriteLine("JNDI lookup service for " + args[1] + " at http://127.0.0.1:" + service.Port
                              + "/SIBXJndiLookup/services/JndiLookup. Press Enter to stop.");
            if (Console.ReadLine() == null)
            {
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            service.Stop();
            return 0;
        }
    }
}
