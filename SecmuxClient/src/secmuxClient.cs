/*
 * Reads seven positional arguments, with an optional "-v" eighth, into the server address and
 * port, the expected server certificate name, the client certificate file and password, and the
 * local listening address and port, then runs Client.RunClient with them. Too few arguments exit
 * with code 1 through DisplayUsage, and a non-numeric port returns 1.
 */
using System;

namespace SecmuxClient
{
    public class secmuxClient
    {
        static void DisplayUsage()
        {
            Console.WriteLine("To start the client specify:");
            // Argument order here matches the indices Main reads, with outPort at index 5 and
            // localIP at index 6.
            Console.WriteLine("clientSync machineName machinePort serverName clientCertificate clientCertificatePassword outPort localIP [-v]");
            Environment.Exit(1);
        }

        public static int Main(string[] args)
        {
            string serverCertificateName;
            string machineName;
            int machinePort;

            string certificate;
            string certificate_password;

            int outPort;
            string localIP;

            bool verbose = false;

            //possible input (7 params, no verbose)
            //possible input (8 params, with verbose)
            if (args == null || args.Length < 7)
            {
                DisplayUsage();
                return 1;
            }

            //read program params
            machineName = args[0];
            try
            {
                machinePort = int.Parse(args[1]);
                outPort = int.Parse(args[5]);
            }
            catch (System.FormatException)
            {
                // Both port arguments are echoed, whichever one failed to parse.
                Console.WriteLine("Port must be number, '{0}' and '{1}' provided.", args[1], args[5]);
                return 1;
            }

            serverCertificateName = args[2];
            certificate = args[3];
            certificate_password = args[4];
            localIP = args[6];

            //check for verbose
            if (args.Length >= 8 && args[7] == "-v")
            {
                // Only an exact "-v" in eighth place turns on printing of the loaded client
                // certificate.
                verbose = true;
            }

            Client clientStarter = new Client();

            clientStarter.RunClient(machineName, machinePort, serverCertificateName,
                certificate, certificate_password, verbose, outPort, localIP);

            // RunClient returns normally after printing the failures it handles, so 0 is returned
            // in those cases too.
            return 0;
        }
    }
}
