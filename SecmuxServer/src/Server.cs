/*
 * Runs a TLS front end on the loopback interface that requires a client certificate. It maps each
 * known certificate to a backend port and relays bytes both ways between the TLS stream and a
 * plain TCP connection to modules_hostname. RunServer loads the server certificate and the client
 * configuration, starts a thread that reloads client certificates periodically, then starts one
 * ProcessClient thread per accepted connection. ProcessClient copies client-to-service bytes
 * itself and starts forwardToClient for the reverse direction, handing it both streams through a
 * Streams object. Each reload bumps last_validated, which makes connection threads recheck their
 * client's certificate on their next read.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace SecmuxServer;

/// <summary>
/// Bundles the two ends of one relay and the logger for the service-to-client direction, so they
/// can be passed as the single object argument of a thread start.
/// </summary>
public class Streams
{
    public SslStream sslStream;
    public Stream stream;
    public ActivityLogger activityLogger;

    public Streams(SslStream sslStream, Stream stream, ActivityLogger activityLogger)
    {
        this.sslStream = sslStream;
        this.stream = stream;
        this.activityLogger = activityLogger;
    }
}

public class Server
{
    private string modules_hostname;
    private ServiceConfigurationManager serviceConfigurationManager;
    private int REFRESH_CERTIFICATES_TIME = 120000;

    private int activityInterval;

    X509Certificate serverCertificate = null;
    /// <summary>
    /// Counts certificate loads. It is 1 after the first load in RunServer and is incremented by
    /// each refresh. Connection threads compare it with their own copy to know when to recheck
    /// their client.
    /// </summary>
    private int last_validated = 0;

    public Server()
    {
        string? time = Environment.GetEnvironmentVariable("REFRESH_TIME");
        if (time != null)
        {
            try
            {
                // REFRESH_TIME is given in seconds. For example, 60 becomes 60000 ms for
                // Thread.Sleep. When it is unset or not a number, the default of 120000 ms
                // applies.
                REFRESH_CERTIFICATES_TIME = int.Parse(time) * 1000;
            }
            catch (FormatException)
            {
                Console.WriteLine("Refresh certificate time is in bad format, using default one.");
            }
        }
    }

    private void refreshCertificates()
    {
        // Loops forever on its own thread. Each pass sleeps first, so the first reload happens one
        // full interval after startup.
        while (true)
        {
            Thread.Sleep(REFRESH_CERTIFICATES_TIME);
            serviceConfigurationManager.loadCertificates();
            last_validated = last_validated + 1;
            Console.WriteLine("Certificates REFRESHED. LastValidated={0}.", last_validated);
        }
    }    

    public void RunServer(string certificate, string certificate_password, int port, string modules_hostname_param, int activityInterval)
    {
        this.activityInterval = activityInterval;

        try
        {
            // The password-protected file must carry the private key that AuthenticateAsServer
            // later needs to act as the server.
            serverCertificate = new X509Certificate2(certificate, certificate_password);
        } catch(System.Security.Cryptography.CryptographicException e)
        {
            Console.WriteLine("Exception: {0}", e.Message);
            return;
        } catch(System.IO.FileNotFoundException e)
        {
            Console.WriteLine("Exception: {0}", e.Message);
            return;
        } catch (System.Exception)
        {
            // Any other load error is reported only as a format problem, and RunServer returns
            // without ever listening.
            Console.WriteLine("Certificate is in wrong format.");
            return;
        }
        

        serviceConfigurationManager = new ServiceConfigurationManager();
        // Client certificates must be loaded before the first accept, because
        // ValidateClientCertificate reads them during each handshake.
        serviceConfigurationManager.loadCertificates();
        last_validated = last_validated + 1;

        modules_hostname = modules_hostname_param;
        Console.WriteLine(serverCertificate.ToString(true));
            
        // Bound to the loopback address, so only connections from the same host are accepted.
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);        
        listener.Start();

        Thread refreshThread = new Thread(new ThreadStart(refreshCertificates));
        refreshThread.Start();

        while(true)
        {
            Console.WriteLine("Waiting for a client to connect...");
            TcpClient client = listener.AcceptTcpClient();
            // Each client is handled on its own thread. This loop never ends, so RunServer does
            // not return once listening has started.
            Thread t = new Thread(ProcessClient);
            t.Start(client);
        }
    }

    private bool ValidateClientCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
    {
        // A handshake is accepted only when the chain has no policy errors and the certificate is
        // both in the loaded collection and mapped to a service configuration by its hash.
        if(sslPolicyErrors == SslPolicyErrors.None && serviceConfigurationManager.isKnownCertificate(certificate))
            return true;

        Console.WriteLine("Certificate error: {0}", sslPolicyErrors);
        Console.WriteLine("IsKnownCertificate: {0}", serviceConfigurationManager.isKnownCertificate(certificate));
        return false;
    }

    private int ValidateClientCertificateFromConfiguration(X509Certificate clientCertificate)
    {
        if(!serviceConfigurationManager.isKnownCertificate(clientCertificate))
        {
            return 0;
        }
        // Returns the current generation so the caller's copy matches until the next reload. The
        // value 0 signals rejection, and it cannot be mistaken for a generation because
        // generations start at 1.
        return last_validated;
    }

    private void ProcessClient(object obj)
    {
        TcpClient client = (TcpClient)obj;
        SslStream sslStream = new SslStream(client.GetStream(), false, new RemoteCertificateValidationCallback(ValidateClientCertificate), null);

        int lastValidation = 0;
        ActivityLogger inActivityLogger = null, outActivityLogger = null;
        Stream? stream = null;

        try
        {
            // Demands a client certificate and skips revocation checks. ValidateClientCertificate
            // decides acceptance during this call, and a rejection surfaces as an
            // AuthenticationException.
            sslStream.AuthenticateAsServer(serverCertificate, clientCertificateRequired: true, checkCertificateRevocation: false);
            DisplaySecurityLevel(sslStream);
            DisplaySecurityServices(sslStream);
            DisplayCertificateInformation(sslStream);
            DisplayStreamProperties(sslStream);
            Console.WriteLine("RemoteCert HASH: {0}", sslStream.RemoteCertificate.GetCertHashString());

            // All three lookups use the certificate hash key that loadCertificates stored. Both
            // log files sit in that service's authorization directory.
            int targetPort = serviceConfigurationManager.getPortByCertificate(sslStream.RemoteCertificate);
            string inActivityLogFile = serviceConfigurationManager.getInActivityLogFileByCertificate(sslStream.RemoteCertificate);
            string outActivityLogFile = serviceConfigurationManager.getOutActivityLogFileByCertificate(sslStream.RemoteCertificate);
            // A bind_port of 0, for example when service.yaml has no bind_port, drops the
            // connection before anything is read or forwarded.
            if (targetPort == 0)
            {
                sslStream.Close();
                client.Close();
                return;
            }

            // The first line the client sends is treated as a greeting. Only an exact HELLO
            // followed by CRLF gets a HELLO reply, and any other text is still consumed and never
            // forwarded.
            string messageData = ReadMessage(sslStream);            

            if(messageData == "HELLO\r\n")
            {
                sendMessage(sslStream, "HELLO");
            }            

            // One logger per direction, created only after the greeting, so greeting bytes are not
            // counted.
            inActivityLogger = new ActivityLogger(inActivityLogFile, activityInterval);
            outActivityLogger = new ActivityLogger(outActivityLogFile, activityInterval);

            while(true)
            {
                // Read a message from the client.
                TcpClient moduleClient = new TcpClient(modules_hostname, targetPort);
                // A fresh backend connection is opened for this client. The loop body ends with
                // break, so it runs once.
                stream = moduleClient.GetStream();
                // Reads from the client block with no time limit, so an idle client keeps this
                // thread and its backend connection open.
                sslStream.ReadTimeout = Timeout.Infinite;

                // The reverse direction runs on a separate thread that shares sslStream: this loop
                // reads from it while forwardToClient writes to it.
                Thread t = new Thread(forwardToClient);
                Streams sslAndStream = new Streams(sslStream, stream, outActivityLogger);
                t.Start(sslAndStream);

                int bytes = 0;
                byte[] buffer = new byte[256];    
                do
                {
                    Console.WriteLine("Waiting for read from ssl...");
                    bytes = sslStream.Read(buffer, 0, buffer.Length);
                    // Starting from 0 while last_validated is at least 1 forces a check after the
                    // first read. After that, the certificate is rechecked once per reload, after
                    // a read returns and before its bytes are forwarded.
                    if(lastValidation != last_validated)
                    {
                        // A certificate that vanished from the reloaded set yields 0. The client
                        // is then sent <STOP> and the connection ends. The finally block still
                        // runs after this return, and its writeFile calls find acc at 0 and write
                        // nothing.
                        lastValidation = ValidateClientCertificateFromConfiguration(sslStream.RemoteCertificate);
                        if (lastValidation == 0)
                        {
                            Console.WriteLine("Client validation from certificate configuration failed.");
                            sendMessage(sslStream, "<STOP>");
                            Console.WriteLine("Sent <STOP> symbol.");
                            inActivityLogger.writeFile();
                            outActivityLogger.writeFile();
                            sslStream.Close();
                            client.Close();
                            return;
                        }
                    }

                    inActivityLogger.log(bytes);

                    Console.WriteLine("Waiting for write to stream... ({0})", bytes);
                    // A zero-byte read means the client closed its side. Writing zero bytes sends
                    // nothing, and the loop then exits.
                    stream.Write(buffer, 0, bytes);
                } while(bytes != 0);
                
                Console.WriteLine("not listening");
                // The normal end when the client disconnects. The finally block closes these
                // streams again and flushes both loggers.
                stream.Close();
                client.Close();
                sslStream.Close();
                break;
            }
        }
        catch(AuthenticationException e)
        {
            // Raised when the handshake fails, including when ValidateClientCertificate returns
            // false.
            Console.WriteLine("Exception: {0}", e.Message);
            if (e.InnerException != null)
            {
                Console.WriteLine("Inner exception: {0}", e.InnerException.Message);
            }
            Console.WriteLine("Authentication failed - closing the connection.");
            sslStream.Close();
            client.Close();
        }
        catch (IOException e)
        {
            // I/O errors, such as a connection dropping mid-read, are only logged. Cleanup is left
            // to finally.
            Console.WriteLine("Exception: {0}", e.Message);
        }
        catch (ArgumentNullException e)
        {
            Console.WriteLine("ArgumentNullException: {0}", e);
        }
        catch (SocketException e)
        {
            Console.WriteLine("SocketException: {0}", e);
            return;
        }
        finally
        {
            // The client stream will be closed with the sslStream
            // because we specified this behavior when creating
            // the sslStream. Closing the service stream ends forwardToClient.
            Console.WriteLine("Closing thread...");
            stream?.Close();
            // The loggers are still null if the connection ended before the greeting. Otherwise
            // the unfinished window is flushed so its bytes reach the log.
            if (inActivityLogger != null)
            {
                inActivityLogger.writeFile();
            }
            if (outActivityLogger != null)
            {
                outActivityLogger.writeFile();
            }
            sslStream.Close();
            client.Close();
        }
    }

    private void sendMessage(SslStream sslStream, string message)
    {
        // A message that already contains CRLF anywhere is sent as is. Otherwise CRLF is appended,
        // so HELLO goes out as HELLO\r\n.
        string ending = message.Contains("\r\n") ? "" : "\r\n";
        byte[] messageBody = Encoding.UTF8.GetBytes(message + ending);
        sslStream.Write(messageBody);
        sslStream.Flush();
    }

    private string ReadMessage(SslStream sslStream)
    {
        // Read the  message sent by the client.
        // The client signals the end of the message using a
        // line break.
        byte[] buffer = new byte[2048];
        StringBuilder messageData = new StringBuilder();
        // Reads until the text gathered so far contains CRLF or a read returns 0 bytes. Any bytes
        // after the CRLF in the same read stay in the returned string.
        int bytes = -1;
        do
        {
            // Read the client's test message.
            bytes = sslStream.Read(buffer, 0, buffer.Length);

            // Use Decoder class to convert from bytes to UTF8
            // in case a character spans two buffers.
            Decoder decoder = Encoding.UTF8.GetDecoder();
            char[] chars = new char[decoder.GetCharCount(buffer,0,bytes)];
            decoder.GetChars(buffer, 0, bytes, chars,0);
            messageData.Append (chars);

            // Check for EOF.
            if (messageData.ToString().IndexOf("\r\n") != -1 && messageData.ToString() != "\r\n")
            {
                break;
            }
        } while (bytes != 0);

        return messageData.ToString();
    }

    private static void DisplaySecurityLevel(SslStream stream)
    {
        Console.WriteLine("Cipher: {0} strength {1}", stream.CipherAlgorithm, stream.CipherStrength);
        Console.WriteLine("Hash: {0} strength {1}", stream.HashAlgorithm, stream.HashStrength);
        Console.WriteLine("Key exchange: {0} strength {1}", stream.KeyExchangeAlgorithm, stream.KeyExchangeStrength);
        Console.WriteLine("Protocol: {0}", stream.SslProtocol);
    }
    private static void DisplaySecurityServices(SslStream stream)
    {
        Console.WriteLine("Is authenticated: {0} as server? {1}", stream.IsAuthenticated, stream.IsServer);
        Console.WriteLine("IsSigned: {0}", stream.IsSigned);
        Console.WriteLine("Is Encrypted: {0}", stream.IsEncrypted);
    }
    private static void DisplayStreamProperties(SslStream stream)
    {
        Console.WriteLine("Can read: {0}, write {1}", stream.CanRead, stream.CanWrite);
        Console.WriteLine("Can timeout: {0}", stream.CanTimeout);
    }
    private static void DisplayCertificateInformation(SslStream stream)
    {
        Console.WriteLine("Certificate revocation list checked: {0}", stream.CheckCertRevocationStatus);

        X509Certificate localCertificate = stream.LocalCertificate;
        if (stream.LocalCertificate != null)
        {
            Console.WriteLine("Local cert was issued to {0} and is valid from {1} until {2}.",
                localCertificate.Subject,
                localCertificate.GetEffectiveDateString(),
                localCertificate.GetExpirationDateString());
        }
        else
        {
            Console.WriteLine("Local certificate is null.");
        }
        // Display the properties of the client's certificate.
        X509Certificate remoteCertificate = stream.RemoteCertificate;
        if (stream.RemoteCertificate != null)
        {
            Console.WriteLine("Remote cert was issued to {0} and is valid from {1} until {2}.",
                remoteCertificate.Subject,
                remoteCertificate.GetEffectiveDateString(),
                remoteCertificate.GetExpirationDateString());
        }
        else
        {
            Console.WriteLine("Remote certificate is null.");
        }
    }


    void forwardToClient(object o)
    {
        Console.WriteLine("Creating new thread.");

        Streams sslAndStream = (Streams)o;
        int bytes = 0;
        byte[] buffer = new byte[256];
        // Copies service-to-client bytes in 256-byte chunks. It stops when the service closes and
        // a read returns 0, or when any exception occurs, such as ProcessClient closing one of the
        // streams.
        do
        {
            try
            {
                Console.WriteLine("Waiting for read from stream...");
                bytes = sslAndStream.stream.Read(buffer, 0, buffer.Length);

                // Counts toward the out log. ProcessClient also flushes this same logger when the
                // connection ends.
                sslAndStream.activityLogger.log(bytes);

                Console.WriteLine("Waiting for write to ssl...({0})", bytes);
                sslAndStream.sslStream.Write(buffer, 0, bytes);
            }
            catch (Exception)
            {
                break;
            }
        } while (bytes != 0);
        return;
    }
}
