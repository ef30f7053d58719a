using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using JalsaVio;
using Xunit;

namespace TalmeLix.Tests;

public class DnsTests
{
    [AvaloniaFact]
    public async Task DNS_adds_the_resolved_addresses_once()
    {
        var window = await Ui.Start();
        Ui.Click(window.DNS_Button);
        Assert.Equal("Please load a rule first", (await Ui.MessageBox(window)).Text());
        Ui.Answer(await Ui.MessageBox(window), "OK");

        Ui.LoadRule(window, 1);
        Ui.Click(window.DNS_Button);
        Assert.Equal("Added 3 IPs", await Ui.Toast(window));
        await TestApp.WaitUntil(() => window.DNS_Button.IsEnabled);
        // The rule starts with four IPs, so the added ones begin at index 4.
        var added = Ui.Model(window).Items.Skip(4).ToList();
        Assert.Equal(new[] { "127.0.0.5", "127.0.0.6", "127.0.0.7" }, added.Select(i => i.IP));
        Assert.All(added, i => Assert.Equal("Loopback Zone A", i.Location));

        // Loading rule 60005 runs another lookup; it reports 0 added and the count stays 4 + 3 =
        // 7, so known addresses are not added twice.
        Ui.LoadRule(window, 60005);
        await TestApp.WaitUntil(() => Ui.Model(window).ToastManager.Toasts.Any(t => t.Content == "Added 0 IPs"));
        Assert.Equal(7, Ui.Model(window).Items.Count);
    }

    [AvaloniaFact]
    public async Task DNS_with_no_answering_server_says_so_and_changes_nothing()
    {
        var window = await Ui.Start();
        IniParser.ini_profile = IniParser.ini_profile.Replace("DNS=127.0.0.1,https://doh.example", "DNS=127.0.0.29,https://127.0.0.29");
        Ui.LoadRule(window, 2);
        Ui.Click(window.DNS_Button);
        Assert.Equal("The DNS servers gave no answer", (await Ui.MessageBox(window)).Text());
        // The rule's own three IPs are left as they were.
        Assert.Equal(3, Ui.Model(window).Items.Count);
    }

    /// <summary>A UDP DNS server on 127.0.0.41 that answers every query with the given bytes.</summary>
    private static async Task<string[]> AskFakeServer(Func<byte[], byte[]> reply)
    {
        // Binding port 53 on its own loopback address lets the resolver be aimed at this socket by
        // IP alone.
        using var server = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.41"), 53));
        var serve = Task.Run(async () =>
        {
            // Answers up to two queries, each with the reply function applied to the query bytes
            // it received.
            for (int i = 0; i < 2; i++)
            {
                var query = await server.ReceiveAsync();
                await server.SendAsync(reply(query.Buffer), query.RemoteEndPoint);
            }
        });
        var addresses = await DnsResolver.ResolveDomain_53UDP("store.games.example", "127.0.0.41");
        return addresses.Select(a => a.ToString()).ToArray();
    }

    [Fact]
    public async Task Resolver_error_paths_give_no_addresses()
    {
        // A well-formed answer first, so the fake server itself is known to work.
        byte[] Answer(byte[] query, int answerLength) =>
            query.Take(2).Concat(new byte[] { 0x81, 0x80, 0, 1, 0, 1, 0, 0, 0, 0 }).Concat(query.Skip(12))
                .Concat(new byte[] { 0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 127, 0, 0, 9 }.Take(answerLength)).ToArray();
        Assert.Contains("127.0.0.9", await AskFakeServer(q => Answer(q, 16)));
        Assert.Empty(await AskFakeServer(q => Answer(q, 13)));
        // Five bytes are shorter than the 12-byte DNS header.
        Assert.Empty(await AskFakeServer(_ => new byte[] { 1, 2, 3, 4, 5 }));

        // A silent address and a server given as a name must both come back empty, over UDP and
        // over TCP alike, rather than throw.
        Assert.Empty(await DnsResolver.ResolveDomain_53UDP("store.games.example", "127.0.0.29"));
        Assert.Empty(await DnsResolver.ResolveDomain_53TCP("store.games.example", "127.0.0.29"));
        Assert.Empty(await DnsResolver.ResolveDomain_53UDP("store.games.example", "dns.example"));
        Assert.Empty(await DnsResolver.ResolveDomain_53TCP("store.games.example", "dns.example"));
        // Only IPv4 results are compared, so an IPv6 answer does not affect the check.
        Assert.Equal(new[] { IPAddress.Parse("127.0.0.23") }, await DnsResolver.ResolveDomain_53TCP("code.dev.example", "127.0.0.1") is var tcp ? tcp.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray() : null);
    }
}
