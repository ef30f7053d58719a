// DNS part of the RuleServer stand-in (which stands in for the program's real rules, download and
// DNS servers, which can't be had here): DNS on 127.0.0.1:53 over UDP and TCP, and the JSON of
// DNS-over-HTTPS, answered from the table file dns.txt (lines "name TYPE value", # comments).
// A name not in the table answers 127.0.0.1 for type A and no records for other types.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace RuleServer;

static class DnsServer
{
    static string tablePath = "";

    public static void Start(string table)
    {
        tablePath = table;
        var ep = new IPEndPoint(IPAddress.Loopback, 53);
        var udp = Program.Bind(ep, SocketType.Dgram, ProtocolType.Udp);
        var tcp = Program.Bind(ep, SocketType.Stream, ProtocolType.Tcp);
        _ = Task.Run(async () =>
        {
            var buf = new byte[4096];
            while (true)
            {
                try
                {
                    var r = await udp.ReceiveFromAsync(buf, new IPEndPoint(IPAddress.Any, 0));
                    var reply = Answer(buf.AsSpan(0, r.ReceivedBytes).ToArray());
                    if (reply != null) await udp.SendToAsync(reply, r.RemoteEndPoint);
                }
                catch (ObjectDisposedException) { return; }
                catch (Exception) { }
            }
        });
        _ = Task.Run(async () =>
        {
            while (true)
            {
                Socket c;
                try { c = await tcp.AcceptAsync(); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { continue; }
                _ = Task.Run(() => ServeTcp(c));
            }
        });
    }

    // TCP: each message has a 2-byte length in front; several queries may come on one connection.
    static async Task ServeTcp(Socket c)
    {
        try
        {
            await using var s = new NetworkStream(c, ownsSocket: true);
            var len = new byte[2];
            while (true)
            {
                await s.ReadExactlyAsync(len);
                var q = new byte[BinaryPrimitives.ReadUInt16BigEndian(len)];
                await s.ReadExactlyAsync(q);
                var reply = Answer(q);
                if (reply == null) return;
                var outb = new byte[2 + reply.Length];
                BinaryPrimitives.WriteUInt16BigEndian(outb, (ushort)reply.Length);
                reply.CopyTo(outb, 2);
                await s.WriteAsync(outb);
            }
        }
        catch (Exception) { /* end of stream or a broken client */ }
    }

    static byte[]? Answer(byte[] q)
    {
        if (q.Length < 17 || BinaryPrimitives.ReadUInt16BigEndian(q.AsSpan(4)) != 1) return null;
        var name = new StringBuilder();
        int p = 12;
        while (q[p] != 0)
        {
            int l = q[p];
            if (l > 63 || p + 1 + l >= q.Length) return null;
            if (name.Length > 0) name.Append('.');
            name.Append(Encoding.ASCII.GetString(q, p + 1, l));
            p += 1 + l;
        }
        p++;
        if (p + 4 > q.Length) return null;
        int type = BinaryPrimitives.ReadUInt16BigEndian(q.AsSpan(p));
        int qEnd = p + 4;
        var answers = Lookup(name.ToString(), type);

        var o = new List<byte>();
        o.AddRange(q.AsSpan(0, 2).ToArray());                       // same ID
        // Flags 0x81 0x80 mark every reply as a successful answer, also when the answer list is
        // empty; a standard DNS server answers a name it does not hold with NXDOMAIN instead.
        o.AddRange(new byte[] { 0x81, 0x80, 0, 1, 0, (byte)answers.Count, 0, 0, 0, 0 });
        o.AddRange(q.AsSpan(12, qEnd - 12).ToArray());              // the question, echoed
        foreach (var a in answers)
        {
            byte[] rdata = type switch
            {
                1 or 28 => IPAddress.Parse(a).GetAddressBytes(),
                _ => Txt(a),
            };
            o.AddRange(new byte[] { 0xC0, 0x0C, (byte)(type >> 8), (byte)type, 0, 1, 0, 0, 0, 60,
                                    (byte)(rdata.Length >> 8), (byte)rdata.Length });
            o.AddRange(rdata);
        }
        return o.ToArray();
    }

    static byte[] Txt(string text)
    {
        var b = Encoding.UTF8.GetBytes(text);
        var o = new List<byte>();
        for (int i = 0; i < b.Length || i == 0; i += 255)
        {
            int n = Math.Min(255, b.Length - i);
            o.Add((byte)n);
            o.AddRange(b.AsSpan(i, n).ToArray());
        }
        return o.ToArray();
    }

    static readonly Dictionary<string, int> Types = new(StringComparer.OrdinalIgnoreCase) { ["A"] = 1, ["AAAA"] = 28, ["TXT"] = 16 };

    // The values for (name, type) from the table; an unknown name answers 127.0.0.1 for type A.
    public static List<string> Lookup(string name, int type)
    {
        name = name.TrimEnd('.');
        var found = new List<string>();
        bool known = false;
        string[] lines;
        try { lines = File.ReadAllLines(tablePath); } catch (IOException) { lines = []; }
        foreach (var raw in lines)
        {
            var line = raw.Split('#')[0].Trim();
            var f = line.Split((char[]?)null, 3, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 3 || !f[0].TrimEnd('.').Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
            known = true;
            if (Types.TryGetValue(f[1], out var t) && t == type) found.Add(f[2].Trim().Trim('"'));
        }
        if (!known && type == 1) found.Add("127.0.0.1");
        return found;
    }

    // DNS-over-HTTPS JSON for "/dns-query?name=...&type=A|AAAA|TXT|1|28|16".
    public static string DohJson(string target, string table)
    {
        tablePath = table;
        string name = "", typeText = "A";
        var q = target.Contains('?') ? target[(target.IndexOf('?') + 1)..] : "";
        foreach (var kv in q.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = kv.IndexOf('=');
            if (i < 0) continue;
            var v = Uri.UnescapeDataString(kv[(i + 1)..].Replace('+', ' '));
            if (kv[..i] == "name") name = v;
            else if (kv[..i] == "type") typeText = v;
        }
        int type = int.TryParse(typeText, out var n) ? n : Types.GetValueOrDefault(typeText, 0);
        if (name == "") return JsonSerializer.Serialize(new { Status = 1, Answer = Array.Empty<object>() });
        var answers = Lookup(name, type).Select(a => new { name = name.TrimEnd('.'), type, TTL = 60, data = a });
        return JsonSerializer.Serialize(new { Status = 0, Question = new[] { new { name = name.TrimEnd('.'), type } }, Answer = answers });
    }
}
