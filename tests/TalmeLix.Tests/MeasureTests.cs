/*
 * Tests the latency check, the download speed test and the certificate check. The UI tests run the
 * delay check in TCP mode and then in ICMP mode, after rule 60006 switches it. They also start a
 * speed test by double-tapping a selected IP. The direct tests call Utils and http_client on fixed
 * loopback addresses: refused versus silent connects, certificate checks for a good server, a
 * wrong one, no server and a self-signed one, and speed tests that fall back to 0.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using JalsaVio;
using Xunit;

namespace TalmeLix.Tests;

public class MeasureTests
{
    /// <summary>
    /// Both parts are needed: the empty latencies of a freshly loaded rule keep the wait from
    /// passing before the run fills them in.
    /// </summary>
    private static bool Measured(MainWindow window) =>
        window.Check_Delay_Button.IsEnabled && Ui.Model(window).Items.All(i => i.Latency != "");

    [AvaloniaFact]
    public async Task Check_delay_in_TCP_then_ICMP_mode()
    {
        var window = await Ui.Start();
        Ui.LoadRule(window, 3);

        Ui.Click(window.Check_Delay_Button);
        // The IP list is locked while the check runs.
        Assert.False(window.Listbox_1.IsEnabled);
        await TestApp.WaitUntil(() => Measured(window));
        var latency = Ui.Model(window).Items.ToDictionary(i => i.IP, i => i.Latency);
        Assert.True(int.TryParse(latency["127.0.0.21"], out _));
        Assert.Equal("Timeout", latency["127.0.0.30"]);

        // Reloading rule 3 gives fresh empty latencies for Measured to wait on; rule 60006 then
        // sets ICMP mode, which is saved in settings and announced in a toast.
        Ui.LoadRule(window, 3);
        Ui.LoadRule(window, 60006);
        Assert.Equal("ICMP", AppSettings.LoadDelayMode());
        Assert.Contains("ICMP", await Ui.Toast(window));
        Ui.Click(window.Check_Delay_Button);
        await TestApp.WaitUntil(() => Measured(window));
        Assert.All(Ui.Model(window).Items, i => Assert.True(int.TryParse(i.Latency, out _)));
    }

    [AvaloniaFact]
    public async Task Speed_test_of_the_selected_IP()
    {
        var window = await Ui.Start();
        Ui.LoadRule(window, 1);

        Ui.Click(window.SpeedTest_Button);
        var box = await Ui.MessageBox(window);
        Assert.Equal("Please select an IP first", Ui.Text(box));
        Ui.Answer(box, "OK");

        Ui.SelectIp(window, "127.0.0.3");
        // A double tap on the list starts the speed test of the selected IP; the toast must read
        // IP: n Mbps with n at least 1.
        window.Listbox_1.RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, Ui.Press(window)));
        string result = await Ui.Toast(window);
        Assert.Matches(@"^127\.0\.0\.3: [1-9]\d* Mbps$", result);
    }

    [Fact]
    public async Task Delay_check_tells_refused_from_timeout()
    {
        // The latency texts follow the language, so English is set before they are compared.
        Global_Definition.language_.language = "EN";
        // A refused connect reads Failed, while a silent address reads Timeout.
        Assert.Equal("Failed", (await Utils.CheckTcpDelayAsync(new NetworkData { IP = "127.0.0.29" }, "TCP", "443")).Latency);
        Assert.Equal("Timeout", (await Utils.CheckTcpDelayAsync(new NetworkData { IP = "127.0.0.30" }, "TCP", "443")).Latency);
        Assert.True(int.TryParse((await Utils.CheckTcpDelayAsync(new NetworkData { IP = "127.0.0.25" }, "TCP", "8443")).Latency, out _));
    }

    [Fact]
    public async Task Certificate_check_needs_the_right_name_and_a_trusted_chain()
    {
        Assert.True(Utils.SSL_CHECK_("127.0.0.21", "code.dev.example", "443"));
        Assert.False(Utils.SSL_CHECK_("127.0.0.20", "code.dev.example", "443"));
        Assert.False(Utils.SSL_CHECK_("127.0.0.29", "code.dev.example", "443"));

        // A server whose self-signed certificate names the host but chains to no trusted root.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=code.dev.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("code.dev.example");
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // The round trip through PFX gives a certificate whose private key SslStream can use on
        // the server side.
        using var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
        var listener = new TcpListener(IPAddress.Parse("127.0.0.40"), 9443);
        listener.Start();
        var serve = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var ssl = new SslStream(client.GetStream());
            // The handshake error caused by the client rejecting the certificate is swallowed, so
            // the server task ends quietly.
            try { await ssl.AuthenticateAsServerAsync(certificate); } catch (Exception) { }
        });
        Assert.False(Utils.SSL_CHECK_("127.0.0.40", "code.dev.example", "9443"));
        // Awaiting the server task and stopping the listener free port 9443 on 127.0.0.40.
        await serve;
        listener.Stop();
    }

    [Fact]
    public async Task Speed_test_fails_to_zero()
    {
        Assert.Equal(0, await http_client.Speed_Test("127.0.0.20", "443", "https://dl.games.example/file.bin"));
        Assert.Equal(0, await http_client.Speed_Test("127.0.0.29", "443", "https://dl.games.example/file.bin"));
        Assert.True(await http_client.Speed_Test("127.0.0.24", "8443", "https://dl.games.example/file.bin") > 0);
    }
}
