// RuleServer: a stand-in for the program's real rules, download and DNS servers, which can't be
// had here. It serves on this machine only (loopback addresses):
//   127.0.0.1:443 (TLS, any SNI)          - rules.ini for any path; /dns-query is DNS-over-HTTPS JSON
//   127.0.0.2..28 and ::1 :443 and :8443 (TLS) - 8 MiB download for any GET (speed tests, TCP/TLS checks)
//   127.0.0.20    - always presents a certificate for "wrong.example" (TLS name check fails)
//   127.0.0.29    - nothing (connection refused); 127.0.0.30 :443/:8443 - connects time out
//   127.0.0.1:53  - DNS over UDP and TCP from dns.txt (see DnsServer.cs)
// Options (argument or environment variable):
//   --ca PATH        / RULESERVER_CA         where the test CA is written as PEM
//   --rules PATH     / RULESERVER_RULES      rules file (default: rules.ini next to RuleServer.csproj)
//   --dns-table PATH / RULESERVER_DNS_TABLE  DNS table (default: dns.txt next to RuleServer.csproj)
//   --no-dns         / RULESERVER_NO_DNS=1   no DNS on port 53 (DoH still answers)
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace RuleServer;

static class Program
{
    const int DownloadSize = 8 * 1024 * 1024;
    static readonly byte[] Chunk = new byte[64 * 1024];
    static string rulesPath = "", dnsTablePath = "";
    static readonly List<Socket> keep = new(); // listeners and the sockets that fill 127.0.0.30's queue

    static async Task<int> Main(string[] args)
    {
        string? Opt(string name, string env)
        {
            int i = Array.IndexOf(args, name);
            if (i >= 0 && i + 1 < args.Length) return args[i + 1];
            var v = Environment.GetEnvironmentVariable(env);
            return string.IsNullOrEmpty(v) ? null : v;
        }
        string projectDir = FindProjectDir();
        rulesPath = Path.GetFullPath(Opt("--rules", "RULESERVER_RULES") ?? Path.Combine(projectDir, "rules.ini"));
        dnsTablePath = Path.GetFullPath(Opt("--dns-table", "RULESERVER_DNS_TABLE") ?? Path.Combine(projectDir, "dns.txt"));
        bool noDns = args.Contains("--no-dns") || Environment.GetEnvironmentVariable("RULESERVER_NO_DNS") is "1" or "true";
        var caPath = Opt("--ca", "RULESERVER_CA");

        Certs.Init();
        if (caPath != null) File.WriteAllText(caPath, Certs.CaPem);

        try
        {
            Listen(IPAddress.Loopback, 443, download: false);
            for (int n = 2; n <= 28; n++)
            {
                var ip = IPAddress.Parse($"127.0.0.{n}");
                Listen(ip, 443, true);
                Listen(ip, 8443, true);
            }
            // ::1 is a rule IP in rules.ini: downloads there too, if this machine has IPv6 loopback.
            foreach (var port in new[] { 443, 8443 })
                try { Listen(IPAddress.IPv6Loopback, port, true); }
                catch (SocketException e) { Console.Error.WriteLine($"RuleServer: no [::1]:{port}: {e.Message}"); }
            // 127.0.0.29: nothing. 127.0.0.30: a listener with a full accept queue drops SYNs.
            foreach (var port in new[] { 443, 8443 }) await Blackhole(new IPEndPoint(IPAddress.Parse("127.0.0.30"), port));
            if (!noDns) DnsServer.Start(dnsTablePath);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"RuleServer: cannot start: {e.Message}");
            return 1;
        }

        var stop = new TaskCompletionSource();
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
        using var intr = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
        Console.WriteLine($"RuleServer ready (rules: {rulesPath}, DNS: {(noDns ? "off" : dnsTablePath)})");
        await stop.Task;
        foreach (var s in keep) s.Dispose();
        return 0;
    }

    // The project folder: the first folder above the binary that holds RuleServer.csproj.
    static string FindProjectDir()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "RuleServer.csproj"))) return d.FullName;
        return AppContext.BaseDirectory;
    }

    internal static Socket Bind(IPEndPoint ep, SocketType type, ProtocolType proto, int backlog = 512)
    {
        var s = new Socket(ep.AddressFamily, type, proto);
        // SO_REUSEADDR alone (SOL_SOCKET=1, SO_REUSEADDR=2): a restart may bind past TIME_WAIT, but a
        // second server can't share the ports (.NET's ReuseAddress also sets SO_REUSEPORT on Linux).
        s.SetRawSocketOption(1, 2, BitConverter.GetBytes(1));
        s.Bind(ep);
        if (type == SocketType.Stream) s.Listen(backlog);
        lock (keep) keep.Add(s);
        return s;
    }

    static void Listen(IPAddress ip, int port, bool download)
    {
        var l = Bind(new IPEndPoint(ip, port), SocketType.Stream, ProtocolType.Tcp);
        // 127.0.0.20 always shows a certificate for another name, so a TLS name check fails there.
        string? fixedName = ip.ToString() == "127.0.0.20" ? "wrong.example" : null;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                Socket c;
                try { c = await l.AcceptAsync(); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { continue; }
                _ = Task.Run(() => Serve(c, ip, download, fixedName));
            }
        });
    }

    static async Task Blackhole(IPEndPoint ep)
    {
        Bind(ep, SocketType.Stream, ProtocolType.Tcp, backlog: 0); // never accepted
        for (int i = 0; i < 4; i++)
        {
            var c = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            using var cts = new CancellationTokenSource(500);
            try { await c.ConnectAsync(ep, cts.Token); lock (keep) keep.Add(c); }
            catch (OperationCanceledException) { c.Dispose(); return; } // queue is full: SYNs are dropped now
        }
        throw new IOException($"{ep}: the accept queue does not fill, connects would not time out");
    }

    static async Task Serve(Socket sock, IPAddress local, bool download, string? fixedName)
    {
        Stream? stream = null;
        try
        {
            stream = new NetworkStream(sock, ownsSocket: true);
            var ssl = new SslStream(stream, false);
            stream = ssl;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await ssl.AuthenticateAsServerAsync((s, hello, st, ct) => ValueTask.FromResult(new SslServerAuthenticationOptions
            {
                ServerCertificateContext = Certs.For(fixedName ?? (string.IsNullOrEmpty(hello.ServerName) ? local.ToString() : hello.ServerName)),
                ClientCertificateRequired = false,
            }), null, cts.Token);
            var (method, target) = await ReadRequest(stream);
            if (method == null) return;
            if (download) await SendDownload(stream);
            else if (target.Split('?')[0] == "/dns-query") await Send(stream, 200, "application/dns-json", DnsServer.DohJson(target, dnsTablePath));
            else
            {
                string text;
                try { text = await File.ReadAllTextAsync(rulesPath); }
                catch (IOException e) { await Send(stream, 404, "text/plain; charset=utf-8", $"no rules file: {e.Message}\n"); return; }
                await Send(stream, 200, "text/plain; charset=utf-8", text);
            }
            if (stream is SslStream ss) await ss.ShutdownAsync();
        }
        catch (Exception) { /* a client that hangs up, sends garbage or only checks the port */ }
        finally
        {
            if (stream != null) await stream.DisposeAsync(); else sock.Dispose();
        }
    }

    // Reads the request line and headers; returns (method, target), or (null, "") if nothing came.
    static async Task<(string?, string)> ReadRequest(Stream s)
    {
        var buf = new byte[16384];
        int n = 0;
        while (n < buf.Length)
        {
            int r = await s.ReadAsync(buf.AsMemory(n));
            if (r == 0) break;
            n += r;
            if (Encoding.Latin1.GetString(buf, 0, n).Contains("\r\n\r\n")) break;
        }
        var head = Encoding.Latin1.GetString(buf, 0, n);
        var parts = head.Split("\r\n")[0].Split(' ');
        return parts.Length >= 2 ? (parts[0], parts[1]) : (null, "");
    }

    static async Task Send(Stream s, int code, string type, string body)
    {
        var b = Encoding.UTF8.GetBytes(body);
        var reason = code == 200 ? "OK" : "Not Found";
        var head = $"HTTP/1.1 {code} {reason}\r\nContent-Type: {type}\r\nContent-Length: {b.Length}\r\nConnection: close\r\n\r\n";
        await s.WriteAsync(Encoding.ASCII.GetBytes(head));
        await s.WriteAsync(b);
        await s.FlushAsync();
    }

    // The speed-test download: 8 MiB of pseudo-random bytes, in 64 KiB chunks.
    static async Task SendDownload(Stream s)
    {
        long size = DownloadSize;
        lock (Chunk) if (Chunk[0] == 0 && Chunk[1] == 0) new Random(42).NextBytes(Chunk);
        var head = $"HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: {size}\r\nConnection: close\r\n\r\n";
        await s.WriteAsync(Encoding.ASCII.GetBytes(head));
        for (long left = size; left > 0; left -= Chunk.Length)
                await s.WriteAsync(Chunk.AsMemory(0, (int)Math.Min(left, Chunk.Length)));
        await s.FlushAsync();
    }
}
