/*
 * Tests how rules are found, loaded and shown in the main window. Search matches rule names
 * regardless of case and also matches domains, typing outside a text box starts a search, and
 * picking a hit fills the IP and domain grids, the title and the tips. Further tests load a
 * hand-written profile to check which section wins and how {K} expands from Public. Others check
 * the context menu of groups and rules, the guide link shown without a browser, and switching
 * every page between English and Chinese.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using JalsaVio;
using Xunit;

namespace TalmeLix.Tests;

public class RuleTests
{
    /// <summary>
    /// Gives the texts of the current hits in their listed order.
    /// </summary>
    private static string[] Listed(MainWindow window) => window.SourceList.ItemsSource!.Cast<SearchItem>().Select(s => s.Text).ToArray();

    [AvaloniaFact]
    public async Task Search_and_pick_a_rule_fills_the_grids()
    {
        var window = await Ui.Start();

        // COMM in upper case still finds Game Community; RunJobs then lets the filter run before
        // the list is read.
        window.search_list.Text = "COMM";
        Dispatcher.RunJobs();
        Assert.Equal(new[] { "Game Community" }, Listed(window));
        window.SourceList.SelectedItem = window.SourceList.ItemsSource!.Cast<SearchItem>().First();

        // Picking a hit hides the rule library and loads that rule straight away.
        Assert.False(window.RuleLibraryContainer.IsVisible);
        Assert.Equal(new[] { "127.0.0.10", "127.0.0.11", "127.0.0.12" }, Ui.Model(window).Items.Select(i => i.IP));
        Assert.All(Ui.Model(window).Items, i => Assert.Equal("Loopback Zone A", i.Location));
        Assert.Equal(new[] { "community.games.example" }, Ui.Model(window).Domains.Select(d => d.Domain));
        Assert.Equal("Games - Game Community", window.CurrentRuleTitle.Text);
        // This rule shows its tips in red and offers the guide and speed test buttons; rule 3
        // below shows neither, and its tips are not red.
        Assert.Equal(Colors.Red, ((ISolidColorBrush)window.Tips_Text.Foreground!).Color);
        Assert.True(window.Guide_Button.IsVisible && window.SpeedTest_Button.IsVisible);

        // Typing outside a text box starts the search; a domain matches too.
        window.Listbox_1.RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Text = "dev.exa" });
        Dispatcher.RunJobs();
        // dev.exa matches by domain, giving three rules in this order, and the library opens
        // again.
        Assert.Equal(new[] { "Code Host", "Package Mirror", "Offline Service" }, Listed(window));
        Assert.True(window.RuleLibraryContainer.IsVisible);

        window.search_list.Text = "no such rule";
        Dispatcher.RunJobs();
        // A search with no hits empties the list but leaves the loaded rule's three IPs.
        Assert.Empty(Listed(window));
        Assert.Equal(3, Ui.Model(window).Items.Count);

        Ui.LoadRule(window, 3);
        Assert.Equal(new[] { "127.0.0.20", "127.0.0.21", "127.0.0.22", "127.0.0.30" }, Ui.Model(window).Items.Select(i => i.IP));
        Assert.Equal("Loopback Zone B", Ui.Model(window).Items[0].Location);
        Assert.False(window.Guide_Button.IsVisible || window.SpeedTest_Button.IsVisible);
        Assert.NotEqual(Colors.Red, (window.Tips_Text.Foreground as ISolidColorBrush)?.Color);
        Ui.LoadRule(window, 1);
        // The address ::1 gets IPV6 as its location rather than a zone name.
        Assert.Equal("IPV6", Ui.Model(window).Items.Single(i => i.IP == "::1").Location);
    }

    [AvaloniaFact]
    public async Task Rule_lookup_first_section_wins_empty_name_skips_key_lists_expand()
    {
        var window = await Ui.Start();
        // Rule 7 has an empty name in A, so the lookup moves on to B, and {K} expands from Public.
        // Rule 8 is found in A first, so B's Second is never read. The - and the spaces in the
        // group list do not stop A and B from being found.
        IniParser.ini_profile = "[talmelix]\nGroup=A, - ,B\n[A]\n7.name=\n8.name=First\n8.ip=127.0.0.2\n8.domain=a.example\n"
            + "[B]\n7.name=Seven\n7.ip={K},127.0.0.9\n7.domain=b.example,c.example\n8.name=Second\n8.ip=127.0.0.3\n[Public]\nK=127.0.0.2,127.0.0.3\n";

        Ui.LoadRule(window, 7);
        Assert.Equal("B - Seven", window.CurrentRuleTitle.Text);
        Assert.Equal(new[] { "127.0.0.2", "127.0.0.3", "127.0.0.9" }, Ui.Model(window).Items.Select(i => i.IP));
        Ui.LoadRule(window, 8);
        Assert.Equal("A - First", window.CurrentRuleTitle.Text);
        Assert.Equal(new[] { "127.0.0.2" }, Ui.Model(window).Items.Select(i => i.IP));
    }

    [AvaloniaFact]
    public async Task Context_menu_offers_groups_rules_and_actions_and_follows_the_language()
    {
        var window = await Ui.Start();
        // The first menu entry is the Games group, with an image icon and one item for each rule.
        var games = window.ContextMenu!.Items.OfType<MenuItem>().First();
        Assert.IsType<Image>(games.Icon);
        Assert.Equal(new[] { "Game Store", "Game Community" }, games.Items.OfType<MenuItem>().Select(m => (string)m.Header!));
        Assert.Contains(window.ContextMenu.Items.OfType<MenuItem>(), m => (string?)m.Header == "Switch TCP/ICMP");

        // Clicking a rule item loads that rule and sets the side menu back to standard mode.
        games.Items.OfType<MenuItem>().Last().RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.RunJobs();
        Assert.Equal("Games - Game Community", window.CurrentRuleTitle.Text);
        Assert.Equal(window.SideMenu_StandardMode, window.MainSideMenu.SelectedItem);

        window.SwitchLanguage("ZH");
        // The menu is read again from ContextMenu rather than through games, because after the
        // switch the entry must show the Chinese name.
        await TestApp.WaitUntil(() => (string?)window.ContextMenu!.Items.OfType<MenuItem>().First().Items.OfType<MenuItem>().Last().Header == "游戏社区");
    }

    [AvaloniaFact]
    public async Task Guide_without_a_browser_offers_the_link_to_copy()
    {
        var window = await Ui.Start();
        Ui.LoadRule(window, 2);
        // With no browser to open, the guide link is shown in a dialog instead.
        Ui.Call(window, "Guide_Clicked", null, Ui.Press(window));
        Assert.Equal("https://guide.example/community", await Ui.DialogText(window));
    }

    [AvaloniaFact]
    public async Task Language_switch_reaches_every_page_and_the_loaded_rule()
    {
        var window = await Ui.Start();
        Ui.LoadRule(window, 1);

        window.SwitchLanguage("ZH");
        // The chosen language is saved in settings.
        Assert.Equal("ZH", AppSettings.LoadLanguage());
        Assert.Equal("经典模式", window.SideMenu_StandardMode.Header);
        Assert.Equal("检测延迟", window.Check_Delay_Text.Text);
        // The group name stays as written; only the rule name is translated.
        Assert.Equal("Games - 游戏商店", window.CurrentRuleTitle.Text);
        Assert.Equal("商店与CDN，选择最快的IP", window.Tips_Text.Text);
        Assert.Equal("界面设置", window.SettingsPageInstance.CategoryUIText.Text);
        Assert.Equal("待处理任务", window.BulkModePageInstance.FindControl<TextBlock>("PendingTasksTitle")!.Text);
        Assert.Equal("关于", window.AboutPageInstance.AboutButton.Content);

        window.SwitchLanguage("EN");
        Assert.Equal("Standard Mode", window.SideMenu_StandardMode.Header);
        Assert.Equal("Games - Game Store", window.CurrentRuleTitle.Text);
    }

    /// <summary>
    /// Short form for the UI thread dispatcher whose RunJobs the tests above call.
    /// </summary>
    private static Avalonia.Threading.Dispatcher Dispatcher => Avalonia.Threading.Dispatcher.UIThread;
}
