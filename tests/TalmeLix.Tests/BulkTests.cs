/*
 * Tests the bulk mode page and the rule group store behind it. The UI test builds a task list by
 * searching and picking rules, trims it with invert and remove, and saves it as a group. It then
 * switches groups and runs the batch, checking each task's status, its measured value and the
 * hosts lines written, followed by a stopped run and a run with nothing ticked. The other two
 * tests call AppSettings and BulkProcessService directly: group persistence with case-sensitive
 * names, and a first phase that defers rules carrying a download URL to a speed test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using JalsaVio;
using JalsaVio.Models;
using JalsaVio.Services;
using JalsaVio.Views;
using Xunit;

namespace TalmeLix.Tests;

public class BulkTests
{
    /// <summary>
    /// The null-forgiving operator means that a renamed control shows up as a
    /// NullReferenceException in the caller, not here.
    /// </summary>
    private static T Named<T>(BulkModePage page, string name) where T : Control => page.FindControl<T>(name)!;

    /// <summary>
    /// The result is a copy taken from the grid's ItemsSource at the moment of the call, so tests
    /// call this again after every change instead of keeping the list.
    /// </summary>
    private static List<BatchTaskItem> Tasks(BulkModePage page) => Named<DataGrid>(page, "TaskListGrid").ItemsSource!.Cast<BatchTaskItem>().ToList();

    /// <summary>
    /// RunJobs flushes the queued filter work so SourceList holds the hits before the first one is
    /// selected, and selecting it adds that rule as a task.
    /// </summary>
    private static void Search(BulkModePage page, string text)
    {
        Named<TextBox>(page, "SearchBox").Text = text;
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        var list = Named<ListBox>(page, "SourceList");
        list.SelectedItem = list.ItemsSource!.Cast<SearchItem>().First();
    }

    [AvaloniaFact]
    public async Task Bulk_tasks_groups_and_a_two_phase_run()
    {
        var window = await Ui.Start();
        // Resets hosts to one unrelated line so that entries left by earlier tests cannot satisfy
        // or spoil the checks below.
        File.WriteAllText("/etc/hosts", "10.1.1.1 other.example\n");
        var page = window.BulkModePageInstance;
        window.MainSideMenu.SelectedItem = window.SideMenu_BulkMode;
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        Search(page, "store");
        // Loading rule 3 in the main window also puts it in the bulk list, as the Code Host entry
        // in the expected order shows.
        Ui.LoadRule(window, 3);
        Search(page, "offline");
        // The same search twice still leaves a single Offline Service task, so a rule already
        // listed is not added again.
        Search(page, "offline");
        Assert.Equal(new[] { "Game Store", "Code Host", "Offline Service" }, Tasks(page).Select(t => t.RuleName));

        // Unticking Offline Service and then inverting leaves only it ticked, so Remove selected
        // drops just that task.
        Tasks(page)[2].IsSelected = false;
        Ui.Click(Named<Button>(page, "InvertSelectButton"));
        Ui.Click(Named<Button>(page, "RemoveSelectedButton"));
        Assert.Equal(new[] { "Game Store", "Code Host" }, Tasks(page).Select(t => t.RuleName));
        // Offline Service is added back, so the group created next starts with three tasks.
        Search(page, "offline");

        // The dialog's first text box takes the name and its first button confirms it, after which
        // the new group is the selected one.
        Ui.Click(Named<Button>(page, "NewGroupButton"));
        var dialog = Ui.Model(window).DialogManager.CurrentContent!;
        dialog.GetLogicalDescendants().OfType<TextBox>().First().Text = "Work";
        Ui.Click(dialog.GetLogicalDescendants().OfType<Button>().First());
        var groups = Named<ComboBox>(page, "GroupComboBox");
        Assert.Equal("Work", groups.SelectedItem);
        // Switching groups reloads the grid: Default shows no tasks, while Work shows the three
        // that were listed when it was created.
        groups.SelectedItem = "Default";
        Assert.Empty(Tasks(page));
        groups.SelectedItem = "Work";
        Assert.Equal(3, Tasks(page).Count);

        var start = Named<Button>(page, "StartBulkButton");
        // The start button stays disabled for the whole run and comes back only when both phases
        // are over, hence the longer wait.
        Ui.Click(start);
        Assert.False(start.IsEnabled);
        await TestApp.WaitUntil(() => start.IsEnabled, 60000);
        var byName = Tasks(page).ToDictionary(t => t.RuleName);
        // Game Store went through the download speed test, so its value is in Mbps and its
        // StatusDetails is the IP written to hosts; Code Host has no download test and keeps a
        // latency in ms.
        Assert.Equal("完成", byName["Game Store"].Status);
        Assert.EndsWith("Mbps", byName["Game Store"].LatencyV);
        Assert.Equal("完成", byName["Code Host"].Status);
        Assert.EndsWith("ms", byName["Code Host"].LatencyV);
        // The failed task writes nothing for its domain.
        Assert.Equal("失败", byName["Offline Service"].Status);
        string hosts = File.ReadAllText("/etc/hosts");
        Assert.Contains($"{byName["Game Store"].StatusDetails} cdn.games.example #UHE", hosts);
        Assert.Contains("127.0.0.21 code.dev.example #UHE", hosts);
        Assert.DoesNotContain("offline.dev.example", hosts);

        // Stop is pressed right after start, so every task ends in the cancelled status instead of
        // the done one.
        Ui.Click(start);
        Ui.Click(Named<Button>(page, "StopBulkButton"));
        await TestApp.WaitUntil(() => start.IsEnabled);
        Assert.All(Tasks(page), t => Assert.Equal("已取消", t.Status));
        Assert.Equal("Stopped", Named<TextBlock>(page, "StatusText").Text);

        // With no task ticked, start only sets the status text.
        foreach (var task in Tasks(page)) task.IsSelected = false;
        Ui.Click(start);
        Assert.Equal("Please select tasks first", Named<TextBlock>(page, "StatusText").Text);
    }

    [Fact]
    public void Groups_are_saved_loaded_and_deleted()
    {
        // Without a config file only the Default group exists.
        AppSettings.DeleteConfigFile();
        Assert.Equal(new[] { "Default" }, AppSettings.GetAllRuleGroups());
        AppSettings.SaveRulesToGroup("Work", new List<string> { "3", "1" });
        // SaveRulesToGroup created Work as a side effect, so adding it again returns false.
        Assert.False(AppSettings.AddRuleGroup("Work"));
        Assert.Equal(new[] { "Default", "Work" }, AppSettings.GetAllRuleGroups());
        Assert.Equal(new[] { "3", "1" }, AppSettings.LoadRulesFromGroup("Work"));
        // Default cannot be deleted, while Work can; after that, loading Work gives an empty list
        // rather than an error.
        Assert.False(AppSettings.DeleteRuleGroup("Default"));
        Assert.True(AppSettings.DeleteRuleGroup("Work"));
        Assert.Empty(AppSettings.LoadRulesFromGroup("Work"));
        Assert.Equal(new[] { "Default" }, AppSettings.GetAllRuleGroups());

        // Names that differ by case alone keep their own rules.
        AppSettings.SaveRulesToGroup("work", new List<string> { "2" });
        AppSettings.SaveRulesToGroup("Work", new List<string> { "3" });
        Assert.Equal(new[] { "2" }, AppSettings.LoadRulesFromGroup("work"));
        Assert.True(AppSettings.DeleteRuleGroup("Work"));
        Assert.Equal(new[] { "2" }, AppSettings.LoadRulesFromGroup("work"));
    }

    [Fact]
    public async Task Phase_two_only_for_rules_with_a_download_test()
    {
        // In the pipe-separated raw rule the third field lists candidate IPs and the seventh the
        // port; the first rule adds a download URL as its tenth field, while the second leaves
        // that field empty.
        var service = new BulkProcessService();
        var withDownload = await service.ProcessRuleWithoutSpeedTestAsync(
            new BatchTaskItem { RuleRawContent = "a|a|127.0.0.3,127.0.0.29|store.games.example|d|d|443||" + "|https://dl.games.example/f" }, "TCP", null, CancellationToken.None);
        Assert.True(withDownload.Success);
        Assert.Null(withDownload.BestIP);
        // With a download URL there is no BestIP yet; Message is NEED_SPEED_TEST, the URL, the
        // port and a probe list joined by |||, and the slice leaves out that last part, which only
        // has to start with the reachable 127.0.0.3.
        Assert.Equal("NEED_SPEED_TEST|||https://dl.games.example/f|||443|||", withDownload.Message[..^withDownload.Message.Split("|||")[3].Length]);
        Assert.StartsWith("127.0.0.3|", withDownload.Message.Split("|||")[3]);

        var without = await service.ProcessRuleWithoutSpeedTestAsync(
            new BatchTaskItem { RuleRawContent = "b|b|127.0.0.24|pkg.dev.example|d|d|8443|||" }, "TCP", null, CancellationToken.None);
        // Without a download URL the first phase picks the IP itself.
        Assert.Equal("127.0.0.24", without.BestIP);
    }
}
