/*
 * Builds the rule menu from the rule library text and handles the search list that offers the same
 * rules. LoadMenuEntries reads the group names from [talmelix] Group and collects every numbered
 * rule of each group section. CreateContextMenuAsync turns those entries into submenus and refills
 * AllSearchItems in the same pass. Choosing a rule in the menu, in the search list or with Enter
 * passes its numeric id to Menu_Execute_Click, as the fixed menu commands do.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using SukiUI.Controls;

namespace JalsaVio
{
    public partial class MainWindow : SukiWindow
    {
        /// <summary>
        /// The keys of one rule, in the order of its '|' joined text.
        /// </summary>
        private static readonly string[] RuleFields = { "name", "name_zh", "ip", "domain", "desc", "desc_zh", "port", "cert", "guide", "dltest" };

        /// <summary>
        /// 读取规则库：[talmelix] Group 中每个分组节的每条规则（键 "N.name"）
        /// </summary>
        private static List<MenuEntry> LoadMenuEntries()
        {
            var entries = new List<MenuEntry>();
            // For example, "A, -, B," gives the groups A and B; blank names and "-" are dropped.
            var groups = IniParser.ini_load("talmelix", "Group").Split(',').Select(g => g.Trim()).Where(g => g != "" && g != "-");
            foreach (string group in groups)
            {
                // Read once per group; a missing or invalid ICO_B gives null, and the group's
                // entries then have no icon.
                Bitmap? icon = CreateImageFromHex(IniParser.ini_load(group, "ICO_B"));
                bool inGroup = false;
                foreach (string rawLine in IniParser.ini_profile.Split('\n'))
                {
                    string line = rawLine.Trim();
                    // This scan tracks every section header itself, so only rule lines inside a
                    // section named like the group are taken. The name comparison ignores case, as
                    // in ini_load.
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        inGroup = string.Equals(line[1..^1].Trim(), group, StringComparison.OrdinalIgnoreCase);
                        continue;
                    }
                    // Only keys of the form N.name start a rule: "12.name = X" gives id 12, while
                    // "12.name_zh=" or a comment line does not match.
                    Match key = Regex.Match(line, @"^(\d+)\.name\s*=");
                    if (!inGroup || !key.Success) continue;

                    int id = int.Parse(key.Groups[1].Value);
                    // Each field comes from its own ini_load call, and a missing key gives "", so
                    // absent fields still keep their position in the joined text.
                    string rawContent = string.Join("|", RuleFields.Select(field => IniParser.ini_load(group, $"{id}.{field}")));
                    string[] parts = rawContent.Split('|');
                    // The title is fixed by the language at build time, which is why a language
                    // switch rebuilds the menu.
                    string title = language_.language == "ZH" ? parts[1] : parts[0];
                    entries.Add(new MenuEntry(group, icon, group, title, id, rawContent, group));
                }
            }
            return entries;
        }

        /// <summary>
        /// 右键菜单：每个分组一个子菜单（分组图标和规则名），再加固定功能；同时填充规则库搜索列表
        /// </summary>
        private Task CreateContextMenuAsync()
        {
            int iconSize = AppSettings.LoadMenuIconSize();
            CurrentRuleIcon.Width = iconSize;
            CurrentRuleIcon.Height = iconSize;
            bool isZH = language_.language == "ZH";

            var menu = new ContextMenu();
            // Cleared first so that rebuilding after a language switch doesn't add every rule a
            // second time.
            AllSearchItems.Clear();
            // GroupBy keeps the order in which groups first appear; a group without any rule has
            // no entries and therefore no submenu.
            foreach (var group in LoadMenuEntries().GroupBy(entry => entry.GroupSection))
            {
                var groupItem = new MenuItem { Header = group.First().GroupTitle, Icon = CreateMenuImage(group.First().GroupIcon, iconSize) };
                foreach (var entry in group)
                {
                    // A new Image is made for each item, because one Avalonia control can't sit in
                    // two places of the visual tree.
                    groupItem.Items.Add(CreateMenuAction(entry.DisplayTitle, entry.Id, CreateMenuImage(entry.GroupIcon, iconSize)));
                    // The id is stored as text and parsed back with int.Parse when a search result
                    // is chosen.
                    AllSearchItems.Add(new SearchItem { Text = entry.DisplayTitle, ID = entry.Id.ToString(), RawContent = entry.RawContent, Icon = entry.GroupIcon });
                }
                menu.Items.Add(groupItem);
            }

            menu.Items.Add(new Separator());
            // Fixed commands go through Menu_Execute_Click the same way as rules, only with these
            // ids.
            menu.Items.Add(CreateMenuAction(isZH ? "复制hosts" : "Copy hosts", 60001, null));
            menu.Items.Add(CreateMenuAction(isZH ? "清除所有" : "Clear all", 60002, null));
            menu.Items.Add(CreateMenuAction(isZH ? "搜索" : "Search", 60003, null));
            menu.Items.Add(CreateMenuAction(isZH ? "关闭广告" : "Close ad", 60004, null));
            menu.Items.Add(CreateMenuAction(isZH ? "DNS解析" : "Resolve by DNS", 60005, null));
            menu.Items.Add(CreateMenuAction(isZH ? "TCP/ICMP 切换" : "Switch TCP/ICMP", 60006, null));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateMenuAction(isZH ? "退出" : "Exit", 61536, null));

            // Kept in the field for the menu button's left click and set as the window's
            // ContextMenu for right clicks.
            contextMenu = menu;
            ContextMenu = menu;
            return Task.CompletedTask;
        }

        public Task RefreshContextMenuAsync()
        {
            return CreateContextMenuAsync();
        }

        private MenuItem CreateMenuAction(string header, int id, Image? icon)
        {
            var item = new MenuItem { Header = header, Icon = icon };
            // The lambda captures this item's id, so each item reports its own.
            item.Click += (_, _) => Menu_Execute_Click(id);
            return item;
        }

        private static Image? CreateMenuImage(Bitmap? bitmap, int size)
        {
            return bitmap == null ? null : new Image { Source = bitmap, Width = size, Height = size };
        }

        private void Control_Menu_Clicked(object? sender, PointerPressedEventArgs e)
        {
            contextMenu?.Open(this);
        }

        private void SideMenu_HostsEditor_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            Hosts_Editor_Open_clk(sender, e);
        }

        private void MainSideMenu_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (e.RemovedItems.Contains(SideMenu_HostsEditor))
            {
                Hosts_editor_mode(false);
            }
            // A rule chosen in the context menu loads in the standard page: its search list closes.
            if (_isReturningFromContextMenu)
            {
                _isReturningFromContextMenu = false;
                RuleLibraryContainer.IsVisible = false;
            }
        }

        // ==================== 规则库搜索 ====================
        private void Search_Show_Clicked(object? sender, PointerPressedEventArgs? e)
        {
            RuleLibraryContainer.IsVisible = !RuleLibraryContainer.IsVisible;
            // Focus set by code arrives with NavigationMethod Unspecified, so SearchBox_GotFocus
            // ignores it and the list isn't filtered again here.
            if (RuleLibraryContainer.IsVisible) search_list.Focus();
        }

        private void SearchBox_GotFocus(object? sender, GotFocusEventArgs e)
        {
            // Focus given back by the program (a closing menu or dialog) leaves the list as it is.
            if (e.NavigationMethod == NavigationMethod.Unspecified) return;
            ShowRuleLibrary();
        }

        private void SearchBox_TextChanged(object? sender, TextChangedEventArgs e)
        {
            ShowRuleLibrary();
        }

        private void ShowRuleLibrary()
        {
            // A new list is built on every call; SearchBox_KeyDown relies on ItemsSource being
            // such a List.
            SourceList.ItemsSource = AllSearchItems.Where(item => item.Matches(search_list.Text)).ToList();
            RuleLibraryContainer.IsVisible = true;
        }

        private void SearchBox_KeyDown(object? sender, KeyEventArgs e)
        {
            // Enter runs the first filtered result. While ItemsSource is still the full
            // ObservableCollection set at startup, the cast gives null and Enter does nothing.
            if (e.Key == Key.Enter && (SourceList.ItemsSource as List<SearchItem>)?.FirstOrDefault() is SearchItem first)
            {
                RuleLibraryContainer.IsVisible = false;
                Menu_Execute_Click(int.Parse(first.ID));
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                RuleLibraryContainer.IsVisible = false;
                e.Handled = true;
            }
        }

        private void CloseSearchButton_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            search_list.Text = "";
            RuleLibraryContainer.IsVisible = false;
        }

        private void SourceList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (SourceList.SelectedItem is not SearchItem item) return;
            RuleLibraryContainer.IsVisible = false;
            // Clearing the selection lets the same rule be picked again; the selection change this
            // causes returns at the first check.
            SourceList.SelectedItem = null;
            Menu_Execute_Click(int.Parse(item.ID));
        }

        private void Listbox_1_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine($"选中IP: {GetSelectedNetworkSafe()?.IP}");
        }

        /// <summary>
        /// A press on a grid cell closes the rule library list.
        /// </summary>
        private void MainWindow_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            RuleLibraryContainer.IsVisible = false;
        }

        private async void Guide_Clicked(object? sender, PointerPressedEventArgs e)
        {
            if (!Open_Urls(rules_.guide))
            {
                bool isZH = language_.language == "ZH";
                string title = isZH ? "无法打开链接" : "Failed to Open Link";
                string message = isZH
                    ? "无法自动打开教程页面，请手动复制以下链接到浏览器中打开："
                    : "Failed to open the guide automatically. Please copy and open this link manually:";
                await ShowCopyableTextDialogAsync(title, message, rules_.guide);
            }
        }
    }
}
