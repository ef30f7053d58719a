/*
 * Tests writing the hosts file, first through the main window's buttons and then through
 * Utils.Write_Hosts directly. Each test sets the file's lines and afterwards compares its
 * non-empty lines, so lines that are added are checked in place and in order. Lines that are
 * written end in #UHE. Apply, automate, clear current, clear all, copy and the certificate prompt
 * are each covered, as well as a read-only file. The last test also checks how old backups are
 * pruned.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using JalsaVio;
using Xunit;

namespace TalmeLix.Tests;

/// <summary>
/// The writes land in the private /etc/hosts that stubs/with-stubs.sh gives the test run.
/// </summary>
public class HostsTests
{
    /// <summary>
    /// An unmarked line that every write below is expected to leave alone.
    /// </summary>
    private const string Other = "10.1.1.1 other.example";

    /// <summary>
    /// Each line, the last one included, ends in a newline.
    /// </summary>
    private static void SetHosts(params string[] lines) => File.WriteAllText("/etc/hosts", string.Join("\n", lines) + "\n");

    /// <summary>
    /// Blank lines are dropped so that a trailing newline does not affect the comparisons.
    /// </summary>
    private static string[] HostsLines() => File.ReadAllLines("/etc/hosts").Where(l => l != "").ToArray();

    [AvaloniaFact]
    public async Task Apply_writes_the_selected_IP_for_each_domain()
    {
        var window = await Ui.Start();
        SetHosts(Other, "127.0.0.9 store.games.example #UHE");
        Ui.LoadRule(window, 1);

        Ui.Click(window.Apply_hosts_Button);
        var box = await Ui.MessageBox(window);
        Assert.Equal("Please select an IP first", Ui.Text(box));
        Ui.Answer(box, "OK");
        // The next click waits until the button is enabled again.
        await TestApp.WaitUntil(() => window.Apply_hosts_Button.IsEnabled);

        Ui.SelectIp(window, "127.0.0.3");
        Ui.Click(window.Apply_hosts_Button);
        Assert.Equal("Hosts written", await Ui.Toast(window));
        // Rule 1 has two domains, so one selected IP gives two lines, placed after the kept line
        // in domain order.
        Assert.Equal(new[] { Other, "127.0.0.3 store.games.example #UHE", "127.0.0.3 cdn.games.example #UHE" }, HostsLines());
    }

    [AvaloniaFact]
    public async Task Apply_asks_first_when_the_certificate_check_fails()
    {
        var window = await Ui.Start();
        SetHosts(Other);
        Ui.LoadRule(window, 3);
        Ui.SelectIp(window, "127.0.0.20");

        Ui.Click(window.Apply_hosts_Button);
        var box = await Ui.MessageBox(window);
        Assert.Contains("certificate check", Ui.Text(box));
        // NO leaves the file as it was; YES then writes the line.
        Ui.Answer(box, "NO");
        await TestApp.WaitUntil(() => window.Apply_hosts_Button.IsEnabled);
        Assert.Equal(new[] { Other }, HostsLines());

        Ui.Click(window.Apply_hosts_Button);
        Ui.Answer(await Ui.MessageBox(window), "YES");
        await Ui.Toast(window);
        Assert.Equal(new[] { Other, "127.0.0.20 code.dev.example #UHE" }, HostsLines());
    }

    [AvaloniaFact]
    public async Task Automate_writes_the_fastest_answering_IP()
    {
        var window = await Ui.Start();
        SetHosts(Other);
        Ui.LoadRule(window, 5);
        // Rule 5 has no usable IP, so automate shows a box and writes nothing.
        Ui.Click(window.Automate_Button);
        Assert.StartsWith("No usable IP", (await Ui.MessageBox(window)).Text());
        Ui.Answer(await Ui.MessageBox(window), "OK");
        await TestApp.WaitUntil(() => window.Automate_Button.IsEnabled);
        Assert.Equal(new[] { Other }, HostsLines());

        Ui.LoadRule(window, 4);
        Ui.Click(window.Automate_Button);
        string toast = await Ui.Toast(window);
        // Either of rule 4's two IPs may win, so the chosen one is read back and must match the
        // toast and both domain lines.
        string ip = HostsLines()[1].Split(' ')[0];
        Assert.Contains(ip, new[] { "127.0.0.24", "127.0.0.25" });
        Assert.Contains(ip, toast);
        Assert.Equal(new[] { Other, $"{ip} pkg.dev.example #UHE", $"{ip} files.dev.example #UHE" }, HostsLines());
    }

    [AvaloniaFact]
    public async Task Clear_current_removes_only_that_rules_lines()
    {
        var window = await Ui.Start();
        // Two lines belong to rule 1's domains and one, code.dev.example, to another rule; only
        // rule 1's lines go, even though they are not next to each other.
        SetHosts(Other, "127.0.0.3 store.games.example #UHE", "127.0.0.21 code.dev.example #UHE", "127.0.0.4 cdn.games.example #UHE");
        Ui.LoadRule(window, 1);
        Ui.Click(window.Clear_Current_Button);
        await Ui.Toast(window);
        Assert.Equal(new[] { Other, "127.0.0.21 code.dev.example #UHE" }, HostsLines());
    }

    [AvaloniaFact]
    public async Task Copy_puts_the_hosts_lines_on_the_clipboard()
    {
        var window = await Ui.Start();
        Ui.LoadRule(window, 1);
        Ui.SelectIp(window, "127.0.0.4");
        Ui.Click(window.Copy_Hosts_Button);
        Assert.Equal("hosts have been copied to the clipboard", await Ui.Toast(window));
        Assert.Equal("127.0.0.4 store.games.example #UHE\n127.0.0.4 cdn.games.example #UHE\n",
            (await window.Clipboard!.GetTextAsync())!.Replace("\r\n", "\n"));
    }

    [AvaloniaFact]
    public async Task Clear_all_from_the_menu_and_the_settings_page_and_a_read_only_hosts_file()
    {
        var window = await Ui.Start();
        SetHosts(Other, "127.0.0.3 store.games.example #UHE", "127.0.0.21 code.dev.example #UHE");
        // Rule 60002 asks for a clear-all, and YES removes every #UHE line while keeping Other.
        Ui.LoadRule(window, 60002);
        Ui.Answer(await Ui.MessageBox(window), "YES");
        await Ui.Toast(window);
        Assert.Equal(new[] { Other }, HostsLines());

        SetHosts(Other, "127.0.0.21 code.dev.example #UHE");
        window.MainSideMenu.SelectedItem = window.SideMenu_Settings;
        Ui.Click(window.SettingsPageInstance.ClearHostsButton);
        Ui.Answer(await Ui.MessageBox(window), "YES");
        // The same clear-all from the settings page; the wait ends once only Other is left.
        await TestApp.WaitUntil(() => HostsLines().Length == 1);

        SetHosts(Other, "127.0.0.21 code.dev.example #UHE");
        using (new ReadOnlyHosts())
        {
            Ui.LoadRule(window, 60002);
            Ui.Answer(await Ui.MessageBox(window), "YES");
            // The failure box is picked out by its text, because a confirmation box comes before
            // it.
            var box = await TestApp.WaitFor(() => Ui.OpenBox(b => b.Text().StartsWith("Failed to write")));
            Ui.Answer(box, "OK");
        }
        // The failed clear left both lines in place.
        Assert.Equal(2, HostsLines().Length);
    }

    [Fact]
    public async Task Write_rules_replace_remove_clear_all_and_keep_the_newest_backups()
    {
        Ui.RequireStubs();
        string backups = AppSettings.GetHostsBackupDirectory();
        Directory.CreateDirectory(backups);
        foreach (var old in Directory.GetFiles(backups)) File.Delete(old);
        // There are twelve old backups with ordered names and a limit of 10. The write below adds
        // one more, so ten remain and the oldest, _000, is among those removed.
        for (int i = 0; i < 12; i++) File.WriteAllText(Path.Combine(backups, $"hosts_20000101_000000_{i:000}.bak"), "");
        AppSettings.SaveBackupRetentionCount(10);
        // The a.example and b.example lines carry #UHE; A.EXAMPLE does not.
        SetHosts(Other, "127.0.0.9 a.example #UHE", "127.0.0.9 b.example #UHE", "127.0.0.8 A.EXAMPLE");

        // With true and an IP, the old a.example #UHE line is replaced, the blank entry is skipped
        // and c.example is added; unmarked A.EXAMPLE stays, so only #UHE lines are touched.
        Assert.True(await Utils.Write_Hosts("127.0.0.2", new[] { "a.example", " ", "c.example" }, true, ""));
        Assert.Equal(new[] { Other, "127.0.0.9 b.example #UHE", "127.0.0.8 A.EXAMPLE", "127.0.0.2 a.example #UHE", "127.0.0.2 c.example #UHE" }, HostsLines());
        var kept = Directory.GetFiles(backups).Select(Path.GetFileName).ToArray();
        Assert.Equal(10, kept.Length);
        Assert.DoesNotContain("hosts_20000101_000000_000.bak", kept);

        // False with an empty IP removes just the named domain's #UHE line.
        Assert.True(await Utils.Write_Hosts("", new[] { "b.example" }, false, ""));
        Assert.Equal(new[] { Other, "127.0.0.8 A.EXAMPLE", "127.0.0.2 a.example #UHE", "127.0.0.2 c.example #UHE" }, HostsLines());
        // Clear_all removes every #UHE line, whatever the domain list holds.
        Assert.True(await Utils.Write_Hosts("", Array.Empty<string>(), false, "Clear_all"));
        Assert.Equal(new[] { Other, "127.0.0.8 A.EXAMPLE" }, HostsLines());

        // With auto backup off and the file read-only, the write returns false and the backup
        // count stays at 10.
        AppSettings.SaveAutoBackupHosts(false);
        using (new ReadOnlyHosts())
        {
            Assert.False(await Utils.Write_Hosts("127.0.0.2", new[] { "a.example" }, true, ""));
        }
        Assert.Equal(10, Directory.GetFiles(backups).Length);
        // Deleting the config file resets the retention and backup settings changed here.
        AppSettings.DeleteConfigFile();
    }
}
