using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Threading;
using System.Dynamic;

namespace SecmuxClient
{
    /// <summary>
    /// Runs one TLS session to the server and relays it to local TCP connections accepted one at a
    /// time.
    /// </summary>
    public class Client
    {
        private X509Certificate clientCertificate = null;

        private Hashtable certificateErrors = new Hashtable();

        // The following method is invoked by the RemoteCertificateValidationDelegate.
        private bool ValidateServerCertificate(
              object sender,
              X509Certificate certificate,
              X509Chain chain,
              SslPolicyErrors sslPolicyErrors)
        {
            // Runs on every handshake, so this line prints even when the errors value is None.
            Console.WriteLine("Server Certificate error: {0}", sslPolicyErrors);

            // Do not allow this client to communicate with unauthenticated servers.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Steps run in order: load the certificate, connect, handshake, send HELLO, then relay;
        /// each failure returns before the next step starts.
        /// </summary>
        public void RunClient(string machineName, int machinePort,
            string serverName, string certificate, string certificate_password,
            bool verbose, int outPort, string localIP)
        {
            //get client ssl ceritificate and testing
            try
            {
                // Loads the certificate file with its password; a missing file or a wrong password
                // lands in one of the two catch blocks below.
                clientCertificate = new X509Certificate2(
                    certificate, certificate_password
                );

                if (verbose)
                {
                    Console.WriteLine("+");
                    Console.WriteLine(clientCertificate);
                    Console.WriteLine("+");
                }
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                Console.WriteLine("Exception: {0}", e.Message);
                return;
            }
            catch (System.IO.FileNotFoundException e)
            {
                Console.WriteLine("Exception: {0}", e.Message);
                return;
            }

            //connect to the server using tcp on machinename:machinePort
            TcpClient client;
            try
            {
                client = new TcpClient(machineName, machinePort);
            }
            catch (System.Net.Sockets.SocketException e)
            {
                Console.WriteLine("Exception: {0}", e.Message);
                return;
            }

            //secure the connection (ssl)
            SslStream sslStream = new SslStream(
                client.GetStream(),
                // Do not leave the inner stream open:
                false,
                // Wrap with a RemoteCertificateValidationCallback:
                new RemoteCertificateValidationCallback (ValidateServerCertificate),
                // No local certificate selection callback:
                null
            );

            // Create a collection of X509 certificates:
            X509CertificateCollection clientCertificates = new X509CertificateCollection();

            // Add the client authentiation cert to the collection:
            clientCertificates.Add(clientCertificate);

            try
            {
                // The final true asks for a check of certificate revocation during the handshake.
                sslStream.AuthenticateAsClient(serverName, clientCertificates, true);
            }
            catch (AuthenticationException e)
            {
                Console.WriteLine("Exception: {0}", e.Message);
                if (e.InnerException != null)
                {
                    Console.WriteLine("Inner exception: {0}", e.InnerException.Message);
                }
                Console.WriteLine("Authentication failed - closing the connection.");
                // Closing the TcpClient here also ends the SslStream, since it was built without
                // leaving the inner stream open.
                client.Close();
                return;
            }

            //check client authentification
            if (!checkAuthentification(sslStream, client))
                return;

            //Start the local forwarding server
            startServer(localIP, outPort, sslStream);

            client.Close();
            Console.WriteLine("Client closed.");
        }

        /// <summary>
        /// Sends HELLO and waits up to 2000 ms for a line back; a timeout or a closed channel shows
        /// up as IOException and ends the session.
        /// </summary>
        private bool checkAuthentification(
            SslStream sslStream, TcpClient client
        ) {
            sslStream.ReadTimeout = 2000;
            sslStream.WriteTimeout = 2000;
            sendMessage(sslStream, "HELLO");
            try {
                // Any reply admits the client; an empty one means the server closed the channel.
                if (ReadMessage(sslStream) == "")
                    throw new IOException("The server closed the channel.");
            } catch(IOException) {
                Console.WriteLine("Client authentification failed.");
                client.Close();
                sslStream.Close();
                return false;
            }
            return true;
        }

        TcpListener server;
        Stream stream;
        /// <summary>
        /// Accepts local connections in turn. This thread copies server to local, and the thread
        /// started in forwardToServer copies local to server.
        /// </summary>
        private void startServer(string localIP, int outPort, SslStream sslStream) {
            //command receiving server
            try {
                IPAddress localAddr = IPAddress.Parse(localIP);
                server = new TcpListener(localAddr, outPort);

                // Start listening for client requests.
                server.Start();

				while(true) {
                    Console.Write("Waiting for a connection... ");
                    TcpClient client = server.AcceptTcpClient();
                    Console.WriteLine("Connected!");

                    stream = client.GetStream();
                    // The TLS read must block with no limit while waiting for server data, so the
                    // 2000 ms handshake limit is removed.
                    sslStream.ReadTimeout = Timeout.Infinite;
                    // A local read waits with no limit, so a quiet local client keeps its
                    // connection.
                    stream.ReadTimeout = Timeout.Infinite;

                    try
                    {
                        // The reader thread uses the stream field, not the stream packed in
                        // thread_params, so it follows each later reassignment of that field.
                        Thread listener = new Thread(this.forwardToServer);
                        Streams thread_params = new Streams(sslStream, stream);
                        listener.Start(thread_params);

                        int i;
                        string data;

                        byte[] buffer = new byte[4096];

                        do
                        {
                            // Loop to receive all the data sent by the server.
                            Console.WriteLine("Waiting for read from ssl...");
                            // A return of 0 means the server closed the channel and ends the client.
                            i = sslStream.Read(buffer, 0, buffer.Length);

                            // Translate data bytes to a UTF8 string.
                            data = Encoding.UTF8.GetString(buffer, 0, i);

                            //terminate if <STOP> incoming
                            if (data == "<STOP>\r\n")
                            {
                                client.Close();
                                sslStream.Close();
                                server.Stop();
                                return;
                            }

                            Console.WriteLine("Waiting for write to stream...({0})", i);
                            try
                            {
                                stream.Write(buffer, 0, i);
                            }
                            catch (Exception)
                            {
                                // The local client has left; forwardToServer accepts the next one,
                                // which gets the data that follows.
                            }
                        } while (i != 0);
                        return;
                    }
                    catch (IOException e)
                    {
                        Console.WriteLine("Exception ...");
                        Console.WriteLine(e.GetBaseException());
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("General exception ...");
                        Console.WriteLine(e.GetBaseException());
                    }
                    finally
                    {
                        //close connections
                        stream.Close();
                        client.Close();
                    }
                }
            }
            catch(SocketException e) {
                Console.WriteLine($"SocketException: {e}");
            }
            finally {
                 //stop the server
                server.Stop();
            }
        }

        static void sendMessage(
            SslStream sslStream,
            string messageIn)
        {
            // A CRLF is appended only when the text has none anywhere, so "HELLO" goes out as
            // "HELLO\r\n".
            string suffix = messageIn.Contains("\r\n") ? "" : "\r\n";
            byte[] message = Encoding.UTF8.GetBytes(messageIn + suffix );

            //send message
            sslStream.Write(message);
            sslStream.Flush();
        }

        /// <summary>
        /// Reads until a CRLF appears anywhere or the stream ends; bytes after the CRLF in the same
        /// read are kept in the result.
        /// </summary>
        static string ReadMessage(
            Stream sslStream)
        {
            // Read the  message sent by the server.
            // The end of the message is signaled using the
            // "\r\n" marker.
            byte[] buffer = new byte[2048];
            StringBuilder messageData = new StringBuilder();
            int bytes = -1;
            do
            {
                // Read the server's message.
                bytes = sslStream.Read(buffer, 0, buffer.Length);

                // Use Decoder class to convert from bytes to UTF8.
                Decoder decoder = Encoding.UTF8.GetDecoder();
                char[] chars = new char[decoder.GetCharCount(buffer, 0, bytes)];
                decoder.GetChars(buffer, 0, bytes, chars, 0);
                messageData.Append(chars);
                // Check for end of line.
                if (messageData.ToString().IndexOf("\r\n") != -1)
                {
                    break;
                }
            } while (bytes != 0);

            return messageData.ToString();
        }

        /// <summary>
        /// Copies local to server until a read returns 0 or throws, then accepts the next local
        /// client itself and carries on.
        /// </summary>
        public void forwardToServer(object o)
        { 
            Streams thread_parameters = (Streams)o;
            int i = 0;
            byte[] buffer = new byte[4096];

            while (true)
            {
                do
                {
                    try
                    {
                        Console.WriteLine("Waiting for read from stream...");
                        i = stream.Read(buffer, 0, buffer.Length);

                        Console.WriteLine("Waiting for write to ssl...({0})", i);
                        if (thread_parameters == null || thread_parameters.sslStream == null) {
                            return;
                        }
                        // A write of zero bytes happens once, when the local side closes, before
                        // the loop ends.
                        thread_parameters.sslStream.Write(buffer, 0, i);
                    }
                    catch (Exception)
                    {
                        break;
                    }
                } while (i != 0);
                stream.Close();
                Console.WriteLine("waiting for client to connect ...");

                //wait for new connection to client
                try
                {
                    // Later local connections are accepted here, while startServer goes on
                    // relaying server data to the stream field.
                    TcpClient client = server.AcceptTcpClient();
                    stream = client.GetStream();
                } catch (Exception)
                {
                    // The loop exits when the listener is stopped, because the blocked accept then
                    // throws.
                    break;
                }
            } 
        }

    }
}
