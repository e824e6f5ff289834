/*
 * Drives the built serverSync and clientSync programs end to end as child `dotnet` processes
 * inside a fresh temporary directory. The constructor makes the certificates and starts an
 * in-process echo listener that stands in as the relayed service. Each test lays out a
 * client_certificates registry with Register, launches processes through Start (Server and Client
 * wrap it), then talks to them over loopback sockets. Run collects each process's standard output
 * so tests can wait for log lines and assert on them. Dispose kills every launched process tree
 * and deletes the directory.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace SecmuxTests;

/// <summary>
/// Runs serverSync and clientSync as users do (`dotnet &lt;dll&gt; args`), with certificates made
/// here, trust through SSL_CERT_FILE and an echo listener of the test's own as the service.
/// </summary>
public class TunnelTests : IDisposable
{
    /// <summary>
    /// The same password protects every exported .pfx and is passed to the programs, so only the
    /// wrong-password cases differ from it.
    /// </summary>
    const string Password = "secret";
    /// <summary>
    /// Used as each child process's working directory, so the relative names such as server.pfx and
    /// client_certificates resolve here.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("secmux").FullName;
    readonly List<Process> processes = new();
    readonly TcpListener echo = new(IPAddress.Loopback, 0);
    /// <summary>
    /// One CopyToAsync task per accepted service connection; EndOfEitherSide polls these to see
    /// that the server closed its side. The test thread and the accept loop both touch the list,
    /// hence the locks.
    /// </summary>
    readonly List<Task> serviceConnections = new();
    /// <summary>
    /// When set before Start, it is passed as REFRESH_TIME to every process launched afterwards.
    /// </summary>
    string? refreshTime;

    public TunnelTests()
    {
        // Only the server certificate names localhost, which is what lets the wrongName case fail
        // TLS validation against "otherhost".
        MakeCertificate("server", "localhost");
        MakeCertificate("client", "client");
        MakeCertificate("other", "other");
        echo.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var stream = (await echo.AcceptTcpClientAsync()).GetStream();
                // Copying the stream into itself echoes every byte back until the peer closes.
                lock (serviceConnections) serviceConnections.Add(stream.CopyToAsync(stream));
            }
        });
    }

    public void Dispose()
    {
        foreach (var process in processes)
            if (!process.HasExited) process.Kill(true);
        echo.Stop();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void ServerStart_RejectsBadArguments()
    {
        var tooFew = Start("serverSync.dll", "server.pfx", Password, "1");
        Assert.Equal(1, tooFew.Finish());
        Assert.Contains("To start the server specify:", tooFew.Output);

        var badPort = Start("serverSync.dll", "server.pfx", Password, "x", "127.0.0.1");
        Assert.Equal(1, badPort.Finish());
        Assert.Contains("Port must be number, 'x' provided.", badPort.Output);

        // "soon" is not a number, so the interval message is expected even though the wrong
        // password is what raises the exception.
        var wrongPassword = Start("serverSync.dll", "server.pfx", "wrong", FreePort().ToString(), "127.0.0.1", "soon");
        wrongPassword.Finish();
        Assert.Contains("ActivityLoggerInterval must be number, 'soon' provided.", wrongPassword.Output);
        Assert.Contains("Exception: ", wrongPassword.Output);
    }

    [Fact]
    public void ClientStart_RejectsBadArguments()
    {
        var tooFew = Start("clientSync.dll", "localhost", "1", "localhost", "client.pfx", Password, "2");
        Assert.Equal(1, tooFew.Finish());
        Assert.Contains("To start the client specify:", tooFew.Output);

        var badPort = Start("clientSync.dll", "localhost", "x", "localhost", "client.pfx", Password, "2", "127.0.0.1");
        Assert.Equal(1, badPort.Finish());
        // Both port arguments are reported together, the bad 'x' and the valid '2'.
        Assert.Contains("Port must be number, 'x' and '2' provided.", badPort.Output);

        var wrongPassword = Client(FreePort(), "localhost", "client", FreePort(), "wrong");
        wrongPassword.Finish();
        Assert.Contains("Exception: ", wrongPassword.Output);
    }

    [Fact]
    public void RegisteredClient_RelaysEachLocalConnectionAndLogsActivity()
    {
        var users = Register("example", "users", "client", $"bind_port: {Port(echo)}");
        // A file that cannot be parsed as a certificate must be skipped, which the server logs
        // below.
        File.WriteAllText(Path.Combine(users, "unreadable.crt"), "not a certificate");
        Register("example", "archive", "other", $"bind_port: {Port(echo)}");
        // A service folder with no authentification directory must not stop the server from
        // loading the others.
        Directory.CreateDirectory(Path.Combine(dir, "client_certificates", "noclients", "authorization"));
        int serverPort = FreePort(), outPort = FreePort();
        var server = Server(serverPort);
        var client = Client(serverPort, "localhost", "client", outPort, Password, "-v");
        client.WaitFor("Waiting for a connection");
        Assert.Contains("CN=client", client.Output);
        Assert.Contains("Skipping client certificate", server.Output);

        // A quiet local client keeps its connection; one that leaves before its reply costs the
        // next one nothing.
        using (var quiet = new TcpClient("127.0.0.1", outPort))
        {
            // Idles past several seconds before sending, to show a silent local connection is not
            // dropped.
            Thread.Sleep(6000);
            Assert.Equal("first", Exchange(quiet.GetStream(), "first"));
        }
        using (var gone = new TcpClient("127.0.0.1", outPort))
            gone.GetStream().Write("gone"u8);
        // The length of "gone" is 4 bytes; waiting for this line keeps the next exchange from
        // racing the abandoned one.
        client.WaitFor("Waiting for write to stream...(4)");
        Assert.Equal("second!", Exchange(outPort, "second!"));

        client.Process.Kill(true);
        var authorization = Path.Combine(dir, "client_certificates", "example", "authorization");
        foreach (var log in new[] { "in_activity.log", "out_activity.log" })
        {
            var file = Path.Combine(authorization, log);
            Until(() => File.Exists(file), () => log + " not written:\n" + server.Output);
            // Timestamps fall on whole minutes, and 16B equals "first" (5) + "gone" (4) +
            // "second!" (7).
            Assert.Matches(new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:00, 16B$", RegexOptions.Multiline), File.ReadAllText(file));
        }
    }

    [Fact]
    public void Admission_RefusesWhatTheRegistryOrServerNameDoesNotAllow()
    {
        Register("example", "archive", "client", $"bind_port: {Port(echo)}");
        Register("nobind", "users", "other", "name: web");
        int serverPort = FreePort(), outPort = FreePort();
        var server = Server(serverPort);

        var archived = Client(serverPort, "localhost", "client", outPort, Password);
        archived.Finish();
        Assert.Contains("Client authentification failed.", archived.Output);
        Assert.Contains("IsKnownCertificate: False", server.Output);
        // A refused client must never open its local listening port.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", outPort));

        var wrongName = Client(serverPort, "otherhost", "other", outPort, Password);
        wrongName.Finish();
        Assert.Contains("Authentication failed - closing the connection.", wrongName.Output);

        var noBindPort = Client(serverPort, "localhost", "other", outPort, Password);
        noBindPort.Finish();
        Assert.Contains("Client authentification failed.", noBindPort.Output);
        // The nobind registry entry lacks bind_port, so the known certificate is still refused.
        Assert.Contains("RemoteCert HASH", server.Output);
    }

    [Fact]
    public void RevokedClient_GetsStopOnItsNextDataAndCloses()
    {
        var users = Register("example", "users", "client", $"bind_port: {Port(echo)}");
        int serverPort = FreePort(), outPort = FreePort();
        // A one-second refresh lets the server notice the moved certificate quickly.
        refreshTime = "1";
        var server = Server(serverPort);
        var client = Client(serverPort, "localhost", "client", outPort, Password);
        client.WaitFor("Waiting for a connection");
        using var local = new TcpClient("127.0.0.1", outPort);
        Assert.Equal("before", Exchange(local.GetStream(), "before"));

        var archive = Directory.CreateDirectory(Path.Combine(users, "..", "archive")).FullName;
        File.Move(Path.Combine(users, "client.crt"), Path.Combine(archive, "client.crt"));
        // Searching only text written after this point ignores refreshes that happened before the
        // move.
        server.WaitFor("Certificates REFRESHED", server.Output.Length);
        // The revocation takes effect only when the tunnel next carries data, so this write is
        // what triggers the stop.
        local.GetStream().Write(Encoding.UTF8.GetBytes("after"));

        Assert.Equal(0, client.Finish());
        Assert.Contains("Client closed.", client.Output);
        Assert.Contains("Sent <STOP> symbol.", server.Output);
    }

    [Fact]
    public void EndOfEitherSide_EndsTheOther()
    {
        Register("example", "users", "client", $"bind_port: {Port(echo)}");
        int serverPort = FreePort(), outPort = FreePort();
        var server = Server(serverPort);
        // A client whose connection resets frees its service connection.
        using (var reset = new TcpClient("127.0.0.1", serverPort))
        {
            // Talks TLS directly to the server, accepting any server certificate, to control how
            // the connection ends.
            var tls = new SslStream(reset.GetStream(), false, (_, _, _, _) => true);
            tls.AuthenticateAsClient("localhost",
                new X509CertificateCollection { X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(dir, "client.pfx"), Password) }, false);
            // The server answers the HELLO line with the same text before relaying; "data" then
            // goes through to the echo service.
            Assert.Equal("HELLO\r\n", Exchange(tls, "HELLO\r\n"));
            Assert.Equal("data", Exchange(tls, "data"));
            // Closing with a zero linger time resets the connection rather than closing it
            // gracefully.
            reset.Client.Close(0);
        }
        Until(() => { lock (serviceConnections) return serviceConnections.All(relay => relay.IsCompleted); },
            () => "service connection still open:\n" + server.Output);

        // A server that ends ends the client.
        var client = Client(serverPort, "localhost", "client", outPort, Password);
        client.WaitFor("Waiting for a connection");
        Assert.Equal("first", Exchange(outPort, "first"));
        server.Process.Kill(true);
        Assert.Equal(0, client.Finish());
        Assert.Contains("Client closed.", client.Output);
    }

    Run Server(int port)
    {
        var server = Start("serverSync.dll", "server.pfx", Password, port.ToString(), "127.0.0.1");
        // Returns only once the server is listening, so later connections do not race its
        // start-up.
        server.WaitFor("Waiting for a client to connect");
        return server;
    }

    /// <summary>
    /// Argument order is server host, server port, the name the server certificate must match,
    /// client .pfx, password, local port, and local bind address, followed by any extra flags.
    /// </summary>
    Run Client(int serverPort, string serverName, string certificate, int outPort, string password, params string[] more) =>
        Start("clientSync.dll", new[] { "localhost", serverPort.ToString(), serverName, certificate + ".pfx", password,
            outPort.ToString(), "127.0.0.1" }.Concat(more).ToArray());

    Run Start(string program, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
        // The program DLLs are expected next to the test assembly.
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["SSL_CERT_FILE"] = Path.Combine(dir, "trust.pem");
        if (refreshTime != null) info.Environment["REFRESH_TIME"] = refreshTime;
        var run = new Run(Process.Start(info)!);
        // Recorded so Dispose can kill it even if a test fails first.
        processes.Add(run.Process);
        return run;
    }

    /// <summary>Lays out client_certificates/&lt;service&gt;/ with the certificate under role.</summary>
    string Register(string service, string role, string certificate, string yaml)
    {
        // Directory.CreateDirectory tolerates existing folders and the yaml is overwritten, so one
        // service can be registered under several roles; File.Copy throws if the same certificate
        // is copied into one role twice.
        var root = Path.Combine(dir, "client_certificates", service);
        Directory.CreateDirectory(Path.Combine(root, "authorization", "web"));
        File.WriteAllText(Path.Combine(root, "authorization", "web", "service.yaml"), yaml);
        var roleDir = Directory.CreateDirectory(Path.Combine(root, "authentification", role)).FullName;
        File.Copy(Path.Combine(dir, certificate + ".crt"), Path.Combine(roleDir, certificate + ".crt"));
        return roleDir;
    }

    void MakeCertificate(string name, string dnsName)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(dnsName);
        request.CertificateExtensions.Add(names.Build());
        // The validity window runs from one day before now to one day after.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        File.WriteAllBytes(Path.Combine(dir, name + ".pfx"), certificate.Export(X509ContentType.Pfx, Password));
        // The .crt is the DER certificate without its key; trust.pem collects the PEM of all three
        // certificates.
        File.WriteAllBytes(Path.Combine(dir, name + ".crt"), certificate.Export(X509ContentType.Cert));
        File.AppendAllText(Path.Combine(dir, "trust.pem"), certificate.ExportCertificatePem() + "\n");
    }

    static string Exchange(int port, string text)
    {
        using var local = new TcpClient("127.0.0.1", port);
        return Exchange(local.GetStream(), text);
    }

    static string Exchange(Stream stream, string text)
    {
        // A missing reply fails after ten seconds instead of blocking the test forever.
        stream.ReadTimeout = 10000;
        stream.Write(Encoding.UTF8.GetBytes(text));
        // Sizing by character count matches the UTF-8 byte count only for ASCII, which all test
        // strings are; ReadExactly waits for that many echoed bytes.
        var buffer = new byte[text.Length];
        stream.ReadExactly(buffer);
        return Encoding.UTF8.GetString(buffer);
    }

    static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>
    /// Asks the OS for an unused loopback port and releases it at once so a child process can bind
    /// it.
    /// </summary>
    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = Port(listener);
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Polls every 100 ms for up to 20 seconds; the failure message is built only on timeout, so it
    /// includes the latest output.
    /// </summary>
    static void Until(Func<bool> done, Func<string> failure)
    {
        var deadline = DateTime.Now.AddSeconds(20);
        while (!done())
        {
            if (DateTime.Now >= deadline) Assert.Fail(failure());
            Thread.Sleep(100);
        }
    }

    class Run
    {
        public readonly Process Process;
        readonly StringBuilder output = new();
        readonly Task reading;

        public Run(Process process)
        {
            Process = process;
            // Reading on a background task keeps the stdout pipe drained so the child never blocks
            // on a full pipe, and lets tests inspect output while it runs.
            reading = Task.Run(() =>
            {
                int c;
                while ((c = process.StandardOutput.Read()) >= 0)
                    lock (output) output.Append((char)c);
            });
        }

        public string Output { get { lock (output) return output.ToString(); } }

        /// <summary>
        /// The from offset skips output already present, so only new occurrences count.
        /// </summary>
        public void WaitFor(string text, int from = 0) =>
            Until(() => Output.IndexOf(text, from) >= 0, () => $"'{text}' not seen in:\n{Output}");

        public int Finish()
        {
            Until(() => Process.HasExited, () => "still running:\n" + Output);
            // Waiting for the reader ensures Output holds everything the process wrote before
            // exit.
            reading.Wait();
            return Process.ExitCode;
        }
    }
}
