/*
 * Tests the built-in hosts editor and the external one. The editor opens from the side menu or
 * from the edit button and loads the hosts file. A save shows a toast and brings back the IP list,
 * and a failed save keeps the text open. Search is checked step by step on a three-line text,
 * forward and back with wrap-around, and it stays put when nothing matches. The last test puts a
 * fake terminal first on PATH to record the arguments the external editor is started with.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using JalsaVio;
using Xunit;

namespace TalmeLix.Tests;

public class EditorTests
{
    private const string Text = "127.0.0.1 foo\n10.1.1.1 bar\n10.2.2.2 foo\n";

    private static int SelectedLine(MainWindow window) =>
        window.Hosts_editor_window.Text!.Substring(0, window.Hosts_editor_window.SelectionStart).Split('\n').Length;

    [AvaloniaFact]
    public async Task Open_edit_and_save_the_hosts_file()
    {
        var window = await Ui.Start();
        File.WriteAllText("/etc/hosts", Text);

        Ui.Call(window, "SideMenu_HostsEditor_PointerPressed", null, Ui.Press(window));
        await TestApp.WaitUntil(() => window.Hosts_editor_window.Text == Text);
        Assert.True(window.Hosts_editor_window.IsVisible && window.SaveButton.IsVisible);

        window.Hosts_editor_window.Text += "127.0.0.9 edited.example\n";
        Ui.Click(window.SaveButton);
        Assert.Equal("Hosts file saved", await Ui.Toast(window));
        Assert.Equal(Text + "127.0.0.9 edited.example\n", File.ReadAllText("/etc/hosts"));
        // After a save the editor hides and the IP list comes back with its buttons.
        Assert.False(window.Hosts_editor_window.IsVisible);
        Assert.True(window.Listbox_1.IsVisible && window.Check_Delay_Button.IsVisible && window.Edit_Hosts_Button.IsVisible);
    }

    [AvaloniaFact]
    public async Task Search_wraps_around_at_both_ends()
    {
        var window = await Ui.Start();
        File.WriteAllText("/etc/hosts", Text);
        Ui.Click(window.Edit_Hosts_Button);
        await TestApp.WaitUntil(() => window.Hosts_editor_window.Text == Text);
        // Upper-case FOO still finds foo, so the search ignores case.
        window.SearchTextBox.Text = "FOO";

        Ui.Click(window.SearchNextButton);
        Assert.Equal(1, SelectedLine(window));
        window.Hosts_editor_window.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.F3 });
        Assert.Equal(3, SelectedLine(window));
        Ui.Click(window.SearchNextButton);
        Assert.Equal(3, SelectedLine(window));
        Ui.Click(window.SearchNextButton);
        Assert.Equal(1, SelectedLine(window));

        // Back from the first match: the top has no more, so the next press starts from the end.
        Ui.Click(window.SearchPreviousButton);
        Assert.Equal(1, SelectedLine(window));
        Ui.Click(window.SearchPreviousButton);
        Assert.Equal(1, SelectedLine(window));
        Ui.Click(window.SearchPreviousButton);
        Assert.Equal(3, SelectedLine(window));

        // With no match the selection does not move.
        window.SearchTextBox.Text = "absent";
        int before = window.Hosts_editor_window.SelectionStart;
        Ui.Click(window.SearchNextButton);
        Assert.Equal(before, window.Hosts_editor_window.SelectionStart);
    }

    [AvaloniaFact, System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public async Task The_external_editor_runs_with_sudo_in_a_terminal_window()
    {
        var window = await Ui.Start();
        // A temp directory holds a fake x-terminal-emulator script that writes its arguments to
        // the args file.
        string bin = Directory.CreateTempSubdirectory().FullName, args = Path.Combine(bin, "args");
        File.WriteAllText(Path.Combine(bin, "x-terminal-emulator"), $"#!/bin/sh\necho \"$@\" > {args}\n");
        File.SetUnixFileMode(Path.Combine(bin, "x-terminal-emulator"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string path = Environment.GetEnvironmentVariable("PATH")!;
        // Prepending the directory makes this script the terminal that is found first; finally
        // puts PATH back even if the wait throws.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            Ui.Click(window.Open_Hosts_Button);
            await TestApp.WaitUntil(() => File.Exists(args));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
        // The terminal is expected to get -e, then sudo, then one editor word and the hosts path.
        Assert.Matches(@"^-e sudo \S+ /etc/hosts$", File.ReadAllText(args).Trim());
    }

    [AvaloniaFact]
    public async Task A_failed_save_keeps_the_editor_open()
    {
        var window = await Ui.Start();
        File.WriteAllText("/etc/hosts", Text);
        Ui.Click(window.Edit_Hosts_Button);
        await TestApp.WaitUntil(() => window.Hosts_editor_window.Text == Text);
        window.Hosts_editor_window.Text = "changed\n";
        // Inside this scope the save fails with an error box; the scope ends before the file is
        // read back.
        using (new ReadOnlyHosts())
        {
            Ui.Click(window.SaveButton);
            Assert.StartsWith("An error occurred when saving the hosts file", (await Ui.MessageBox(window)).Text());
        }
        // After the failure the editor stays open with the edit kept, and the file keeps its old
        // text.
        Assert.True(window.Hosts_editor_window.IsVisible);
        Assert.Equal("changed\n", window.Hosts_editor_window.Text);
        Assert.Equal(Text, File.ReadAllText("/etc/hosts"));
    }
}
