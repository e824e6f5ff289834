/*
 * Parses the command-line arguments and starts the TLS server, which blocks in its accept loop.
 * Fewer than four arguments prints usage and exits with code 1, and a non-numeric port returns 1.
 * A non-numeric fifth argument keeps the default ActivityLogger.BASE_INTERVAL.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace SecmuxServer;

internal class secmuxServer
{
    // The certificate parameter is required.
    private static void DisplayUsage()
    {
        Console.WriteLine("To start the server specify:");
        Console.WriteLine("serverSync certificateFile.cer certificatePassword port modules_hostname [activityInterval]");
        // Ends the process here, so Main never indexes into a short args array.
        Environment.Exit(1);
    }

    private static int Main(string[] args)
    {
        if (args == null || args.Length < 4)
        {
            DisplayUsage();
        }

        string certificate = args[0];
        string certPassword = args[1];
        int port;
        string modules_hostname;
        int activityInterval = ActivityLogger.BASE_INTERVAL;

        try
        {
            port = int.Parse(args[2]);
        } catch (FormatException)
        {
            Console.WriteLine("Port must be number, '{0}' provided.", args[2]);
            return 1;
        }

        modules_hostname = args[3];
        
        if(args.Length > 4)
        {
            try
            {
                activityInterval = int.Parse(args[4]);
            } catch (FormatException)
            {
                Console.WriteLine("ActivityLoggerInterval must be number, '{0}' provided. Setting it with default value.", args[4]);
            }
        }

        Server server = new Server();
        // RunServer returns only when the server certificate fails to load, and Main still returns
        // 0 in that case.
        server.RunServer(certificate, certPassword, port, modules_hostname, activityInterval);
        return 0;
    }
}
