/*
 * The tests start the real main window against the rules server and check what the loaded rules
 * produce: the rule library list, the context-menu groups and the ad overlay. They also drive the
 * title-bar handlers and the logo theme toggle by reflection. Other checks cover how the theme is
 * applied and saved, and look up regions in the bundled ip2region database.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using IP2Region.Net.XDB;
using JalsaVio;
using Xunit;

namespace TalmeLix.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task Start_loads_the_rule_groups_from_the_rules_server()
    {
        var window = await Ui.Start();

        Assert.True(window.SideMenu_BulkMode.IsEnabled && window.SideMenu_Settings.IsEnabled);
        Assert.True(window.RuleLibraryContainer.IsVisible);
        var rules = window.SourceList.ItemsSource!.Cast<SearchItem>().ToList();
        Assert.Equal(new[] { "Game Store", "Game Community", "Code Host", "Package Mirror", "Offline Service" }, rules.Select(r => r.Text));
        // Only group items have child items, so this keeps the group submenus in their menu order.
        var groups = window.ContextMenu!.Items.OfType<MenuItem>().Where(m => m.Items.Count > 0).Select(m => (string)m.Header!);
        Assert.Equal(new[] { "Games", "Dev" }, groups);
    }

    [AvaloniaFact]
    public async Task Window_chrome_and_the_logo_theme_switch()
    {
        var window = await Ui.Start();

        // The handler is called by reflection with a null sender and a synthetic left press. A
        // second call brings the window back to Normal.
        Ui.Call(window, "Title_Max", null, Ui.Press(window));
        Assert.Equal(WindowState.Maximized, window.WindowState);
        Ui.Call(window, "Title_Max", null, Ui.Press(window));
        Assert.Equal(WindowState.Normal, window.WindowState);
        Ui.Call(window, "Title_Min", null, Ui.Press(window));
        Assert.Equal(WindowState.Minimized, window.WindowState);

        // Starting from Light makes the toggle land on Dark, which is theme combo index 2.
        App.SetAndSaveTheme(AppTheme.Light);
        Ui.Call(window, "ToggleTheme", null, Ui.Press(window));
        Assert.Equal(ThemeVariant.Dark, Application.Current!.ActualThemeVariant);
        Assert.Equal(AppTheme.Dark, AppSettings.LoadTheme());
        Assert.Equal(2, window.SettingsPageInstance.ThemeComboBox.SelectedIndex);
    }

    [AvaloniaFact]
    public void Theme_rules_what_is_applied_and_saved()
    {
        AppSettings.DeleteConfigFile();
        Assert.Equal(AppTheme.System, AppSettings.LoadTheme());

        App.SetAndSaveTheme(AppTheme.System);
        // System requests ThemeVariant.Default, which leaves the choice to the platform.
        Assert.Equal(ThemeVariant.Default, Application.Current!.RequestedThemeVariant);
        // From System the toggle takes the opposite of what shows now.
        var shown = Application.Current.ActualThemeVariant;
        App.ToggleLightDarkTheme();
        Assert.Equal(shown == ThemeVariant.Dark ? AppTheme.Light : AppTheme.Dark, App.CurrentTheme);

        App.SetAndSaveTheme(AppTheme.Dark);
        // From Dark the toggle gives Light. It is both requested on the application and saved to
        // the file.
        App.ToggleLightDarkTheme();
        Assert.Equal(AppTheme.Light, App.CurrentTheme);
        Assert.Equal(ThemeVariant.Light, Application.Current.RequestedThemeVariant);
        Assert.Equal(AppTheme.Light, AppSettings.LoadTheme());
    }

    [AvaloniaFact]
    public async Task The_ad_from_the_rules_counts_down_and_the_close_button_hides_it()
    {
        var window = await Ui.Start();
        Assert.Equal("https://ad.example/landing", Global_Definition.rules_.ad_url);
        Assert.True(window.AdOverlay.IsVisible);
        // Falling below 90 shows the countdown is moving. The overlay then hides by itself within
        // 15 seconds.
        await TestApp.WaitUntil(() => window.AdCountdownProgress.Value < 90);
        await TestApp.WaitUntil(() => !window.AdOverlay.IsVisible, 15000);

        // A second start brings the overlay back, so the close button can be tested on its own.
        window = await Ui.Start();
        Ui.Click(window.AdCloseButton);
        Assert.False(window.AdOverlay.IsVisible);
    }

    [Fact]
    public void Region_lookup_hits_a_range_or_the_catch_all_line()
    {
        var service = new IpLocationService(Path.Combine(AppContext.BaseDirectory, "ip2region.xdb"), CachePolicy.Content);

        Assert.Equal("本地回环 A区|Loopback Zone A", service.GetLocationByIp("127.0.0.5"));
        Assert.Equal("本地回环 B区|Loopback Zone B", service.GetLocationByIp("127.0.0.20"));
        Assert.Equal("未知|Unknown", service.GetLocationByIp("203.0.113.7"));
    }
}
