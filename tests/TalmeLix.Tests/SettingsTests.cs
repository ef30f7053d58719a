/*
 * The tests set every control on the settings page of a started main window and check that
 * AppSettings reads each value back from the file. They then check that a newly built SettingsPage
 * restores those selections, and that a confirmed reset deletes the file and puts the controls
 * back to their defaults. A second test, with no window, checks what loads when the file is
 * missing or holds unusable values, how a saved thread count is limited, and which rule group
 * names are accepted.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using JalsaVio;
using JalsaVio.Views;
using Xunit;

namespace TalmeLix.Tests;

public class SettingsTests
{
    [AvaloniaFact]
    public async Task Every_setting_is_saved_used_and_reset()
    {
        var window = await Ui.Start();
        var page = window.SettingsPageInstance;
        window.MainSideMenu.SelectedItem = window.SideMenu_Settings;
        // Runs the pending UI jobs so the switch to the Settings page takes effect before its
        // controls are changed.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        // Each selection is saved as soon as it is made, since the asserts read the file right
        // after. The asserts give the index mapping: Phase1 index 4 reads back as 5 threads,
        // retention index 2 as 30 copies, and theme index 2 as Dark.
        page.DelayModeComboBox.SelectedIndex = 1;
        page.Phase1ThreadComboBox.SelectedIndex = 4;
        page.Phase2ThreadComboBox.SelectedIndex = 1;
        page.AutoBackupToggle.IsChecked = false;
        page.BackupRetentionComboBox.SelectedIndex = 2;
        page.ThemeComboBox.SelectedIndex = 2;
        page.MenuIconSizeComboBox.SelectedIndex = 1;
        page.LanguageComboBox.SelectedIndex = 0;

        Assert.Equal("ICMP", AppSettings.LoadDelayMode());
        Assert.Equal(5, AppSettings.LoadBulkPhase1ThreadCount());
        Assert.Equal(2, AppSettings.LoadBulkPhase2ThreadCount());
        Assert.False(AppSettings.LoadAutoBackupHosts());
        Assert.Equal(30, AppSettings.LoadBackupRetentionCount());
        Assert.Equal(AppTheme.Dark, AppSettings.LoadTheme());
        Assert.Equal("ZH", AppSettings.LoadLanguage());
        // The icon size reaches the window through queued UI work, so the test waits for width 16,
        // which is index 1, before checking the first context-menu icon.
        await TestApp.WaitUntil(() => window.CurrentRuleIcon.Width == 16);
        Assert.Equal(16, ((Image)window.ContextMenu!.Items.OfType<MenuItem>().First().Icon!).Width);

        // A second page reads only the saved file, the way a restart would.
        var restarted = new SettingsPage();
        restarted.InitializeSelections();
        Assert.Equal(new[] { 1, 4, 1, 2, 2, 1 }, new[] { restarted.DelayModeComboBox, restarted.Phase1ThreadComboBox, restarted.Phase2ThreadComboBox,
            restarted.BackupRetentionComboBox, restarted.ThemeComboBox, restarted.MenuIconSizeComboBox }.Select(c => c.SelectedIndex));

        Ui.Click(page.OpenBackupDirButton);
        Assert.Equal(AppSettings.GetHostsBackupDirectory(), await Ui.DialogText(window));

        Ui.Click(page.ResetSettingsButton);
        Ui.Answer(await Ui.MessageBox(window), "YES");
        var done = await TestApp.WaitFor(() => Ui.OpenBox(b => b.Text().StartsWith("配置文件已删除")));
        Ui.Answer(done, "OK");
        await TestApp.WaitUntil(() => page.DelayModeComboBox.SelectedIndex == 0);
        Assert.False(File.Exists(AppSettings.ConfigFilePath));
        // The default indices match the values read with no file: Phase1 index 2 is 3 threads,
        // Phase2 index 0 is 1 thread, retention index 9 is 100 copies and icon index 0 is 32.
        Assert.Equal(new[] { 2, 0, 9, 0 }, new[] { page.Phase1ThreadComboBox, page.Phase2ThreadComboBox, page.BackupRetentionComboBox, page.MenuIconSizeComboBox }.Select(c => c.SelectedIndex));
        Assert.True(page.AutoBackupToggle.IsChecked);
        // Puts the shared application back on Light, because this test left it on Dark.
        App.SetAndSaveTheme(AppTheme.Light);
    }

    [Fact]
    public void Missing_file_or_bad_values_read_as_the_defaults()
    {
        AppSettings.DeleteConfigFile();
        Assert.Equal(("TCP", 3, 1, true, 100, 32, false), (AppSettings.LoadDelayMode(), AppSettings.LoadBulkPhase1ThreadCount(), AppSettings.LoadBulkPhase2ThreadCount(),
            AppSettings.LoadAutoBackupHosts(), AppSettings.LoadBackupRetentionCount(), AppSettings.LoadMenuIconSize(), AppSettings.IsMenuIconSizeSet()));

        // Each bad value falls back to its default. Purple gives System, 50 gives 3, x gives 1,
        // maybe gives true, and 5 gives 100. MenuIconSize=24 still loads as 32, yet
        // IsMenuIconSizeSet turns true because the key is present.
        File.WriteAllText(AppSettings.ConfigFilePath, "[Settings]\nTheme=Purple\nBulkPhase1ThreadCount=50\nBulkPhase2ThreadCount=x\nAutoBackupHosts=maybe\nBackupRetentionCount=5\nMenuIconSize=24\n");
        Assert.Equal((AppTheme.System, 3, 1, true, 100, 32, true), (AppSettings.LoadTheme(), AppSettings.LoadBulkPhase1ThreadCount(), AppSettings.LoadBulkPhase2ThreadCount(),
            AppSettings.LoadAutoBackupHosts(), AppSettings.LoadBackupRetentionCount(), AppSettings.LoadMenuIconSize(), AppSettings.IsMenuIconSizeSet()));

        // A 50 saved through the API reads back as 10, while the same 50 written by hand read as
        // the default 3.
        AppSettings.SaveBulkPhase1ThreadCount(50);
        Assert.Equal(10, AppSettings.LoadBulkPhase1ThreadCount());
        // A blank name is refused, and names that differ only in case are both accepted. Adding a
        // group leaves the current group on Default.
        Assert.False(AppSettings.AddRuleGroup(" "));
        Assert.True(AppSettings.AddRuleGroup("work"));
        Assert.True(AppSettings.AddRuleGroup("Work"));
        Assert.Equal("Default", AppSettings.GetCurrentRuleGroup());
        AppSettings.DeleteConfigFile();
    }
}
