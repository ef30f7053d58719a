/*
 * Runs the window's startup sequence and handles its context-menu commands and the hosts-editor
 * button. OnLoaded locks the working side-menu pages and awaits the data-loading steps one after
 * another. It then unlocks those pages, applies the language, builds the context menu and lands on
 * the standard mode page. Menu_Execute_Click dispatches on an integer index: numbers from 60000 up
 * are fixed actions, and lower numbers are looked up as rules in the INI groups. A rule found that
 * way is either queued to the bulk mode page or expanded into the IP and domain lists of the
 * shared view model. Hosts_Editor_Open_clk loads the system hosts file into the editor text box.
 */
using SukiUI.Controls;
using Avalonia.Controls;
using Avalonia.Input;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Interactivity;
using Avalonia.Controls.Shapes;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.ComponentModel;
using Avalonia.Controls.Primitives;
using System.Security.Principal;
using Avalonia.Platform.Storage;
using System.Security.Cryptography;
using System.Text.Json;
using IP2Region.Net.Abstractions;
using IP2Region.Net.XDB;
using Avalonia.Threading;
using JalsaVio.Views;

namespace JalsaVio
{
    public partial class MainWindow : SukiWindow
    {
        /// <summary>
        /// Each await completes before the next step starts, so the order below is the real startup
        /// order: ip2region check, UHE_init, ad loading, language, context menu, then the page
        /// switch.
        /// </summary>
        private async void OnLoaded()
        {
            SidebarTitle.Text = "TalmeLix Hosts Editor";
            // Yielding returns control to the dispatcher first, so the window can finish its
            // current work before the loading steps below run as a continuation.
            await Task.Yield();
            // On macOS the Min_ control is hidden; other platforms keep it.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            {
                Min_.IsVisible = false;
            }
            // When AllSearchItems is null, SourceList keeps whatever ItemsSource it already had.
            if (AllSearchItems != null)
            {
                    SourceList.ItemsSource = AllSearchItems;
            }
            //设置界面样式
            IsTitleBarVisible = false;
            // 设置默认选中项为"关于"
            MainSideMenu.SelectedItem = SideMenu_About;
            // The four working pages stay disabled while data loads, so none can be opened before
            // its data exists; they are re-enabled only after Load_AD returns.
            SideMenu_StandardMode.IsEnabled = false;
            SideMenu_BulkMode.IsEnabled = false;
            SideMenu_HostsEditor.IsEnabled = false;
            SideMenu_Settings.IsEnabled = false;
            // The current tip is kept so it can be restored once loading ends, replacing the
            // temporary loading message.
            string _Tips_Text = Tips_Text.Text;
            Tips_Text.Text = "正在加载数据,请稍候...Loading data, please wait...";
            await check_ip2region();

            await UHE_init();

            await Load_AD();
            // If the About page instance was never created, this call is skipped by the
            // null-conditional.
            AboutPageInstance?.HideLoading();

            SideMenu_StandardMode.IsEnabled = true;
            SideMenu_BulkMode.IsEnabled = true;
            SideMenu_HostsEditor.IsEnabled = true;
            SideMenu_Settings.IsEnabled = true;
            // 等待语言加载完成
            await WaitForLanguageAsync();
            // Runs only after WaitForLanguageAsync completes, so the texts refresh with the loaded
            // language.
            RefreshLanguageUI();

            // 默认隐藏按钮
            Guide_Button.IsVisible = false;
            // Both buttons stay hidden until a loaded rule supplies a guide or a download-test
            // value.
            SpeedTest_Button.IsVisible = false;

            // 判断是否是4K分辨高分屏，如果是第一次运行程序，需要判断菜单栏图标是否要大，
            // 如果设置文件中已经设置，则以应用配置文件为主
            if (!AppSettings.IsMenuIconSizeSet())
            {
            #pragma warning disable CS0618
                // A missing screen list or primary screen leaves the icon size unsaved.
                var screen = Screens?.Primary;
           #pragma warning restore CS0618
                if (screen is not null)
                {
                    // Only a primary screen at most 1600 pixels high saves size 16; for example
                    // 1080 saves 16, while 2160 saves nothing here.
                    if (screen.Bounds.Height <= 1600)
                    {
                        AppSettings.SaveMenuIconSize(16); // 保存16为小图标
                    }
                }
            }

            // 菜单右键初始化
            await CreateContextMenuAsync();
            // AfterMenuInitAsync is queued on the UI thread after the context menu has been built,
            // so it can rely on that menu.
            await Dispatcher.UIThread.InvokeAsync(AfterMenuInitAsync);
            // The window is re-enabled only after the menu and its follow-up step have finished.
            Disable_Window(false);
            Tips_Text.Text = _Tips_Text;
            // Switching to standard mode comes last, after the tip text is restored.
            MainSideMenu.SelectedItem = SideMenu_StandardMode;

            // 广告倒计时，可以跳过
            StartAdCountdownAsync();
            // The ad countdown above is started without being awaited, so AfterLoadedAsync is
            // dispatched while the countdown is still running.
            await Dispatcher.UIThread.InvokeAsync(AfterLoadedAsync);
        }

        /// <summary>
        /// The method is async void and takes only an index, so every outcome is a side effect on
        /// the UI, the rules_ fields or the view model.
        /// </summary>
        private async void Menu_Execute_Click(int index)
        {
            // Indices below 60000 are rule entries from the config; 60000 and up are fixed menu
            // actions. Outside bulk mode a rule entry loads in the standard page, so the view
            // switches there. The flag is set before the context menu closes, and the switch is
            // posted so it runs after the close finishes.
            if (MainSideMenu.SelectedItem != SideMenu_BulkMode && index < 60000)
            {
                _isReturningFromContextMenu = true;
                contextMenu?.Close();
                // 使用Post延迟执行切换
                Dispatcher.UIThread.Post(() =>
                {
                    // Posting defers the page switch until the dispatcher has processed the
                    // context menu close.
                    MainSideMenu.SelectedItem = SideMenu_StandardMode;
                });
            }
            // While Automate_Button is disabled, rule entries do nothing at all, but fixed actions
            // from 60000 up still run.
            if (!Automate_Button.IsEnabled && index < 60000) //如果此时正忙就退出
            {
            } 
            else
            {
                switch (index) {
                    case 60002: //清除所有
                        Debug.WriteLine("清除所有");
                        string _Clear_tips = Load_language_text("Clear_tips");                        
                        bool result = await ShowMessageBoxAsync(_Clear_tips, MessageBoxType.Question);
                        if (result)
                        {
                         // An empty hosts entry list with the "Clear_all" mode is passed to
                         // Write_Hosts, and its boolean result picks a success toast or an error
                         // box.
                         bool isSuccess = await Utils.Write_Hosts("", Array.Empty<string>(), false, "Clear_all");
                         Debug.WriteLine($"清除所有:YES");
                         if (isSuccess)
                             {
                                string _Clean_Complete = Load_language_text("Clean_Complete");
                                // Only the "ZH" language gets the Chinese toast title; every other
                                // language gets "Success".
                                var _succ = language_.language == "ZH" ? "成功" : "Success";
                                ShowToast(_succ, _Clean_Complete);
                             }
                             else
                             {
                                string _Write_Failed = Load_language_text("Write_Failed");
                                // The failure message is shown through the UI dispatcher and
                                // awaited, so the method continues only after the box closes.
                                await Dispatcher.UIThread.InvokeAsync(async () =>
                                {
                                    await ShowMessageBoxAsync(_Write_Failed,MessageBoxType.Error);
                                });
                             }
                        }
                        else
                        {
                            Debug.WriteLine($"清除所有:NO");
                        }
                        break;
                    case 60003: //搜索框显示隐藏
                        // The click handler is reused directly; passing null for sender and args
                        // means it must not depend on either.
                        Search_Show_Clicked(null, null);
                        break;
                    case 60004: //关闭广告
                        // Swaps the ad image for a bundled asset and changes rules_.ad_url at the
                        // same time, so later clicks on the ad use the new target.
                        MyImage.Source = new Avalonia.Media.Imaging.Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri("avares://TalmeLix Hosts Editor/Assets/ad_demo_keylol_source.png")));
                        rules_.ad_url = "https://keylol.com/?Rennodex";
                        Debug.WriteLine("关闭广告");
                        break;
                    case 60001: //复制
                    {
                        Debug.WriteLine("复制");
                        // Copying needs both a bound IP list and at least one selected IP;
                        // otherwise it quietly returns.
                        if (Listbox_1.ItemsSource == null || Listbox_1.SelectedItems.Count == 0)
                        {
                            Debug.WriteLine("IP列表为空或未选择IP，无法写入。");
                            return;
                        }
                        // Domains are read on the UI thread; concatenating with "" turns a null
                        // Domain into an empty string rather than a null entry.
                        string[] _domain_text = await Dispatcher.UIThread.InvokeAsync(() =>
                            (Listbox_2.ItemsSource as ObservableCollection<Domain_>)!
                            .Select(d => d.Domain + "")
                            .ToArray());

                        // An empty domain list stops the copy before anything reaches the
                        // clipboard.
                        if (_domain_text.Length == 0)
                        {
                            Debug.WriteLine("域名列表为空，无法写入。");
                            return;
                        }

                        Debug.WriteLine(_domain_text);
                        // Only the first selected IP is used; with three IPs selected, the
                        // clipboard text is built from the first item in SelectedItems and all
                        // domains.
                        await CopyHostsContentToClipboardAsync(Listbox_1.SelectedItems.Cast<NetworkData>().FirstOrDefault().IP, _domain_text);
                        break;
                    }
                    case 60005: //DNS解析
                        Debug.WriteLine("从DNS解析");
                        DNS_Clicked(null, null);
                        break;
                    case 60006: //TCP/ICMP切换
                        Debug.WriteLine("测速模式切换TCP_ICMP");
                        TCP_ICMP_Switch_Clicked(null, null);
                        break;
                    case 61536:
                        // Index 61536 closes the window.
                        Close();
                        break;
                    default:
                    {
                        Debug.WriteLine(index);
                        // The group name is remembered so the title and icon can be read from that
                        // section later.
                        string _task_group = "";  // 初始化空字符串

                        // 检查各分组中是否存在当前编号的任务
                        string _group_list_text = IniParser.ini_load("talmelix", "Group");
                        // The Group key holds a comma-separated list of section names that are
                        // searched in order.
                        string[] _group_sections = _group_list_text.Split(',');
                        string _task_load_text = null;
                        string _index_str = index.ToString();
                        foreach (string section_task in _group_sections)
                        {
                            // Entries that are "-" or blank are skipped; names are compared
                            // trimmed but are passed to ini_load exactly as written.
                            if (section_task.Trim() == "-" || section_task.Trim() == "")
                            {
                                continue;
                            }

                            // 构造要读取的 section 和 key
                            // Keys carry the menu index as a prefix, e.g. index 12 reads
                            // "12.name", "12.ip" and so on.
                            string key_name = $"{_index_str}.name";
                            // Keys carry the index as a prefix, e.g. index 12 reads "12.ip" and
                            // "12.domain" from the same section.
                            string key_name_zh = $"{_index_str}.name_zh";
                            string key_ip = $"{_index_str}.ip";
                            string key_domain = $"{_index_str}.domain";
                            string key_desc = $"{_index_str}.desc";
                            string key_desc_zh = $"{_index_str}.desc_zh";
                            string key_port = $"{_index_str}.port";
                            string key_cert = $"{_index_str}.cert";
                            string key_guide = $"{_index_str}.guide";
                            string key_dltest = $"{_index_str}.dltest";

                            // Only the name key decides whether a section holds this rule; the
                            // first section with a non-empty name wins, and the loop stops there.
                            string task_name = IniParser.ini_load(section_task, key_name);
                            if (!string.IsNullOrEmpty(task_name))
                            {
                                // Missing keys become empty strings, so every field keeps its
                                // fixed position in the "|"-joined text that parts[0] to parts[9]
                                // index below.
                                string task_name_zh = IniParser.ini_load(section_task, key_name_zh) ?? "";
                                string task_ip = IniParser.ini_load(section_task, key_ip) ?? "";
                                string task_domain = IniParser.ini_load(section_task, key_domain) ?? "";
                                string task_desc = IniParser.ini_load(section_task, key_desc) ?? "";
                                string task_desc_zh = IniParser.ini_load(section_task, key_desc_zh) ?? "";
                                string task_port = IniParser.ini_load(section_task, key_port) ?? "";
                                string task_cert = IniParser.ini_load(section_task, key_cert) ?? "";
                                string task_guide = IniParser.ini_load(section_task, key_guide) ?? "";
                                string task_dltest = IniParser.ini_load(section_task, key_dltest) ?? "";

                                // 拼接成字符串
                                _task_load_text = string.Join("|", new string[]
                                {
                                    task_name,
                                    task_name_zh,
                                    task_ip,
                                    task_domain,
                                    task_desc,
                                    task_desc_zh,
                                    task_port,
                                    task_cert,
                                    task_guide,
                                    task_dltest
                                });

                                _task_group = section_task;
                                break;
                            }
                        }

                        // Both helper buttons are reset before each rule load, so a previous
                        // rule's buttons never carry over.
                        Guide_Button.IsVisible = false;
                        SpeedTest_Button.IsVisible = false;
                        // If no group held the index, nothing is loaded, but the view model is
                        // still reassigned below with the current Items and Domains.
                        if (_task_load_text != null)
                        {
                            if (MainSideMenu.SelectedItem == SideMenu_BulkMode)
                            {
                                // In bulk mode an existing SearchItem with the same ID is reused;
                                // otherwise one is built from the raw rule text.
                                SearchItem? _task_SearchItem = AllSearchItems?.FirstOrDefault(item => item.ID == index.ToString());
                                if (_task_SearchItem != null) {
                                    BulkModePageInstance.AddTask(_task_SearchItem, true);
                                }
                                else
                                {
                                    string[] parts = _task_load_text.Split('|');
                                    string task_name = parts[0];
                                    // In the "ZH" language the second field, name_zh, becomes the
                                    // task text instead of name.
                                    if (language_.language == "ZH" && parts.Length > 1) task_name = parts[1];
                                    SearchItem _task_SearchItem_new = new SearchItem
                                    {
                                        Text = task_name,
                                        ID = _index_str,
                                        RawContent = _task_load_text
                                    };
                                    BulkModePageInstance.AddTask(_task_SearchItem_new, true);
                                }
                                // Returning here skips the view model update at the end, so bulk
                                // mode leaves the standard lists unchanged.
                                return;
                            }
                            else
                            {
                                // The ip2region.xdb file is expected next to the executable, and a
                                // new lookup service is created for each rule load.
                                string xdb_path = System.IO.Path.Combine(AppContext.BaseDirectory, "ip2region.xdb");
                                IpLocationService ip2regionService = new IpLocationService(xdb_path, CachePolicy.Content);
                                // All four rule fields are cleared first so values from the
                                // previous rule don't survive when this rule's text has fewer
                                // fields.
                                rules_.port = "";
                                rules_.ssl = "";
                                rules_.guide = "";
                                rules_.dltest = "";

                                string[] parts = _task_load_text.Split('|');
                                (_currentRuleGroup, _currentRuleRaw) = (_task_group, _task_load_text);
                                Debug.WriteLine(parts.Length);
                                // Field 7, port, is read without a length check; the later fields
                                // are read only when present.
                                rules_.port = parts[6];
                                if (parts.Length > 7)
                                {
                                    rules_.ssl = parts[7];
                                }
                                if (parts.Length > 8)
                                {
                                    rules_.guide = parts[8];
                                    if(rules_.guide != "")
                                    {
                                        Guide_Button.IsVisible = true;
                                    }
                                }

                                // 第10项：dltest - 支持 {KEY} 引用格式
                                if (parts.Length > 9)
                                {
                                    // The download-test field is either a literal value or a {KEY}
                                    // reference into the Public section; for example "{DL1}" reads
                                    // key DL1 there.
                                    string dltest_raw = parts[9].Trim();

                                    // 检查是否是 {KEY} 格式
                                    if (dltest_raw.StartsWith("{") && dltest_raw.EndsWith("}"))
                                    {
                                        // Trim strips every leading and trailing brace, so
                                        // "{{DL1}}" also resolves to DL1.
                                        string key_name = dltest_raw.Trim('{', '}');
                                        // 从 Public 节读取实际的 dltest
                                        rules_.dltest = IniParser.ini_load("Public", key_name);
                                    }
                                    else
                                    {
                                        rules_.dltest = dltest_raw;
                                    }

                                    if(rules_.dltest != "")
                                    {
                                        // The speed test button appears only when the resolved
                                        // value is not the empty string.
                                        SpeedTest_Button.IsVisible = true;
                                    }
                                }


                                string[] _ips = parts[2].Split(',')
                                .Select(ip =>
                                {
                                    ip = ip.Trim();
                                    // 检查是否是特殊格式 {xxx}
                                    if (ip.StartsWith("{") && ip.EndsWith("}"))
                                    {
                                        string key = ip.Trim('{', '}');
                                        return IniParser.ini_load("Public", key);
                                    }
                                    return ip;
                                })
                                .SelectMany(x => x.Split(','))
                                .ToArray();
                                // A fresh collection replaces the old one, so IPs from a previous
                                // rule never mix with these.
                                Items = new ObservableCollection<NetworkData>();
                                foreach (var ip in _ips)
                                {
                                    // Any colon marks the address as IPv6; it gets a fixed label
                                    // and skips the region lookup.
                                    if (ip.Contains(":"))
                                    {
                                        Items.Add(new NetworkData
                                        {
                                            IP = ip,
                                            Location = "IPV6",
                                            Latency = ""
                                        });
                                    } else {
                                        // The lookup result is split on '|', and the language
                                        // chooses the part: index 0 for "ZH", index 1 for
                                        // everything else.
                                        Items.Add(new NetworkData
                                        {
                                            IP = ip,
                                            Location = ip2regionService.GetLocationByIp(ip).Split('|')[language_.language == "ZH" ? 0 : 1],
                                            Latency = ""
                                        });   
                                    }
                                   
                                }
                                // Domain entries are split on commas and kept untrimmed.
                                string[] _domains = parts[3].Split(',');
                                // 创建一个新的 ObservableCollection
                                Domains = new ObservableCollection<Domain_>();
                                foreach (var _domain_i in _domains)
                                {
                                    Domains.Add(new Domain_ { Domain = _domain_i });
                                }
                                // 左边图标
                                string icon_str = IniParser.ini_load(_task_group, "ICO_B");
                                // The icon is read as a hex string from the group's ICO_B key and
                                // converted to an image.
                                CurrentRuleIcon.Source = CreateImageFromHex(icon_str);
                                // "ZH" uses name_zh and desc_zh, while other languages use name
                                // and desc; the title is always "group - name".
                                if (language_.language == "ZH")
                                {
                                    CurrentRuleTitle.Text = _task_group + " - " + parts[1];
                                    CurrentRulePanel.IsVisible = true;
                                        Tips_Text.Text = parts[5];
                                        // A "!" anywhere in the description turns the tip red;
                                        // otherwise the foreground is cleared back to its styled
                                        // value.
                                        if (parts[5].Contains("!"))
                                        {
                                            Tips_Text.Foreground = new SolidColorBrush(Colors.Red, 1);
                                        } else {
                                            Tips_Text.ClearValue(TextBlock.ForegroundProperty);
                                        }
                                    } else {
                                        CurrentRuleTitle.Text = _task_group + " - " + parts[0];
                                        CurrentRulePanel.IsVisible = true;
                                        Tips_Text.Text = parts[4];
                                        if (parts[4].Contains("!"))
                                        {
                                            Tips_Text.Foreground = new SolidColorBrush(Colors.Red, 1);
                                        } else {
                                            Tips_Text.ClearValue(TextBlock.ForegroundProperty);
                                        }
                                }
                            }
                        } 
                        // The view model receives the collections so the bound lists refresh.
                        _viewModel.Items = Items;
                        _viewModel.Domains = Domains;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Nothing happens when the hosts file is missing, and no message is shown in that case.
        /// </summary>
        private async void Hosts_Editor_Open_clk(object? sender, RoutedEventArgs? e)
        {
            string filePath = GetHostsFilePath();
            if (File.Exists(filePath))
            {
                // Editor mode is switched on before reading, and it is switched back off if the
                // read fails.
                Hosts_editor_mode(true);
                try
                {
                    Hosts_editor_window.Text = await File.ReadAllTextAsync(filePath);
                    Hosts_editor_window.IsVisible = true;
                    // Removing the handler before adding it keeps exactly one subscription, even
                    // when the editor is opened many times.
                    Hosts_editor_window.KeyDown -= Hosts_editor_window_KeyDown;
                    Hosts_editor_window.KeyDown += Hosts_editor_window_KeyDown;
                    Hosts_editor_window.Focus(); // 让用户输入框获取焦点
                }
                catch (Exception ex)
                {
                    // 切换到UI线程并显示错误信息
                    string _Load_Failed = language_.language == "ZH" ? "读取hosts文件时发生错误" : "An error occurred when loading the hosts file";
                    // Only the "ZH" language gets the Chinese error prefix; the exception message
                    // is appended on a new line.
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        await ShowMessageBoxAsync($"{_Load_Failed}\n{ex.Message}", MessageBoxType.Error);
                    });
                    Debug.WriteLine($"读取hosts文件失败: {ex.Message}");
                    Hosts_editor_mode(false);
                }
            }
        }
    }
}
