/*
 * Runs the standard page's actions on the loaded rule. These are latency checks, switching the
 * check mode, a speed test, automatic choice and writing of the best IP, clearing and copying
 * hosts lines, and adding IPs found through DNS. The IP rows come from _viewModel.Items and the
 * domains from _viewModel.Domains, while port and dltest come from rules_. The latency check,
 * automation and DNS lookup disable the window and show button progress inside try/finally, so
 * both are restored even when a step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using IP2Region.Net.XDB;
using JalsaVio.Models;
using JalsaVio.Services;
using SukiUI.Controls;
using SukiUI.Theme;

namespace JalsaVio
{
    public partial class MainWindow : SukiWindow
    {
        // The section and '|' joined text of the rule loaded in the standard page.
        private string _currentRuleGroup = "";
        /// <summary>
        /// Empty means no rule is loaded, and Automate_Clicked and RefreshLanguageUI test for that.
        /// RefreshLanguageUI reads fields up to index 5, so a loaded value needs at least six '|'
        /// separated parts.
        /// </summary>
        private string _currentRuleRaw = "";

        /// <summary>
        /// 检测延迟：按设置的模式（TCP/ICMP）并行检测列表中每个 IP，结果逐个显示
        /// </summary>
        private async void Check_delay(object? sender, RoutedEventArgs e)
        {
            // Returns before the window is disabled, so an empty list only shows a warning.
            if (_viewModel.Items.Count == 0)
            {
                ShowToast(language_.language == "ZH" ? "警告" : "Warning", Load_language_text("NoSelectHosts"), true, 3);
                return;
            }
            Check_Delay_Button.ShowProgress();
            Disable_Window(true);
            try
            {
                string mode = AppSettings.LoadDelayMode();
                // Old values are blanked first so rows don't keep results from the previous run
                // while the new checks finish.
                foreach (var item in _viewModel.Items) item.Latency = "";
                // ToList fixes the set of rows before the calls start. Every row is checked at the
                // same time with the same mode and the rule's port, and the await ends when the
                // slowest check finishes.
                await Task.WhenAll(_viewModel.Items.ToList().Select(item => Utils.CheckTcpDelayAsync(item, mode, rules_.port)));
            }
            finally
            {
                Disable_Window(false);
                Check_Delay_Button.HideProgress();
            }
        }

        private void TCP_ICMP_Switch_Clicked(object? sender, RoutedEventArgs? e)
        {
            // Only a saved "ICMP" becomes "TCP"; any other value, including an empty one, becomes
            // "ICMP".
            string mode = AppSettings.LoadDelayMode() == "ICMP" ? "TCP" : "ICMP";
            AppSettings.SaveDelayMode(mode);
            SettingsPageInstance?.InitializeSelections();
            bool isZH = language_.language == "ZH";
            ShowToast(isZH ? "延迟检测模式" : "Latency test mode", isZH ? $"已切换为 {mode}" : $"Switched to {mode}");
        }

        /// <summary>
        /// 测速：选中的 IP 下载当前规则的 dltest
        /// </summary>
        private async Task DoSpeedTestAsync()
        {
            // A rule with an empty dltest ends here without any message.
            if (rules_.dltest == "") return;
            NetworkData? selected = GetSelectedNetworkSafe();
            if (selected == null)
            {
                await ShowMessageBoxAsync(Load_language_text("NoSelectIP"), MessageBoxType.Error);
                return;
            }
            int speed = await http_client.Speed_Test(selected.IP, rules_.port, rules_.dltest);
            bool isZH = language_.language == "ZH";
            // Only a positive result counts as a measurement; zero or a negative value is shown as
            // a failure.
            if (speed > 0)
                ShowToast(isZH ? "测速结果" : "Speed test", $"{selected.IP}: {speed} Mbps", false, 5);
            else
                ShowToast(isZH ? "测速结果" : "Speed test", $"{selected.IP}: {Load_language_text("SpeedTest_Failed")}", true, 5);
        }

        private NetworkData? GetSelectedNetworkSafe()
        {
            try
            {
                // Only the first selected row is used. If a selected item isn't a NetworkData, the
                // cast throws and null is returned, the same as no selection.
                return Listbox_1.SelectedItems.Cast<NetworkData>().FirstOrDefault();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The domains of the loaded rule, as the domain grid lists them.
        /// </summary>
        private string[] GetSelectedDomainsSafe()
        {
            try
            {
                // Blank names are dropped. Callers treat an empty array, whether from no rule or
                // from an exception, as nothing loaded.
                return _viewModel.Domains.Select(d => d.Domain).Where(d => !string.IsNullOrWhiteSpace(d)).ToArray();
            }
            catch (Exception)
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// 自动优化：检测规则的 IP（有证书要求的先校验，有 dltest 的再测速），写入最优 IP
        /// </summary>
        private async void Automate_Clicked(object? sender, RoutedEventArgs e)
        {
            bool isZH = language_.language == "ZH";
            if (_currentRuleRaw == "")
            {
                ShowToast(isZH ? "警告" : "Warning", Load_language_text("NoSelectHosts"), true, 3);
                return;
            }
            Automate_Button.ShowProgress();
            Disable_Window(true);
            try
            {
                // Runs the bulk mode service on this single rule with the saved latency mode, no
                // progress callback and no cancellation.
                var result = await new BulkProcessService().ProcessRuleAsync(
                    new BatchTaskItem { RuleRawContent = _currentRuleRaw }, AppSettings.LoadDelayMode(), null, CancellationToken.None);
                // A failed run and a run without a best IP both end in the error box with the
                // service's message; the finally block still re-enables the window.
                if (!result.Success || result.BestIP == null)
                {
                    await ShowMessageBoxAsync($"{Load_language_text("Automate_Failed")}\n{result.Message}", MessageBoxType.Error);
                    return;
                }
                // The third argument is true here; Clear_Current_Hosts calls the same method with
                // an empty IP and false.
                if (await Utils.Write_Hosts(result.BestIP, result.Domains, true, ""))
                    ShowToast(isZH ? "成功" : "Success", string.Format(Load_language_text("Automate_Complete"), result.BestIP, result.Latency), false, 5);
                else
                    await ShowWriteFailedDialogAsync(isZH ? "错误" : "Error", Load_language_text("Write_Failed"), result.BestIP, result.Domains);
            }
            finally
            {
                Disable_Window(false);
                Automate_Button.HideProgress();
            }
        }

        /// <summary>
        /// 清除当前：删除当前规则域名的 #UHE 行
        /// </summary>
        private async void Clear_Current_Hosts(object? sender, RoutedEventArgs e)
        {
            bool isZH = language_.language == "ZH";
            string[] domains = GetSelectedDomainsSafe();
            if (domains.Length == 0)
            {
                ShowToast(isZH ? "警告" : "Warning", Load_language_text("NoSelectHosts"), true, 3);
                return;
            }
            // Uses the domains of the loaded rule with an empty IP and false, and asks for no
            // confirmation before writing.
            if (await Utils.Write_Hosts("", domains, false, ""))
                ShowToast(isZH ? "成功" : "Success", Load_language_text("Clean_Complete"));
            else
                await ShowMessageBoxAsync(Load_language_text("Write_Failed"), MessageBoxType.Error);
        }

        private async void Copy_Hosts_Button_Clicked(object? sender, RoutedEventArgs e)
        {
            NetworkData? selected = GetSelectedNetworkSafe();
            if (selected == null)
            {
                await ShowMessageBoxAsync(Load_language_text("NoSelectIP"), MessageBoxType.Error);
                return;
            }
            // Unlike the clear action, this does not check that any domains exist.
            await CopyHostsContentToClipboardAsync(selected.IP, GetSelectedDomainsSafe());
        }

        /// <summary>
        /// DNS 解析：向 [Public] DNS 列出的服务器查询当前规则的域名，把新地址加入 IP 列表
        /// </summary>
        private async void DNS_Clicked(object? sender, RoutedEventArgs? e)
        {
            string[] domains = GetSelectedDomainsSafe();
            if (domains.Length == 0)
            {
                await ShowMessageBoxAsync(Load_language_text("NoSelectHosts"), MessageBoxType.Error);
                return;
            }
            DNS_Button.ShowProgress();
            Disable_Window(true);
            try
            {
                // The [Public] DNS value is a comma list: " s1 , , s2 " gives the two servers s1
                // and s2. With no servers nothing is found, and the DNS_Failed message appears.
                string[] servers = IniParser.ini_load("Public", "DNS").Split(',').Select(s => s.Trim()).Where(s => s != "").ToArray();
                var found = new List<IPAddress>();
                foreach (string domain in domains)
                {
                    foreach (string server in servers)
                    {
                        IPAddress[] addresses;
                        if (server.StartsWith("https://"))
                        {
                            addresses = await DnsResolver.ResolveDomain_DOH(domain, server, "A", "HTTP", null);
                        }
                        else
                        {
                            addresses = await DnsResolver.ResolveDomain_53UDP(domain, server);
                            if (addresses.Length == 0) addresses = await DnsResolver.ResolveDomain_53TCP(domain, server);
                        }
                        // Results from every domain and server pair are gathered with duplicates
                        // included; they are removed below.
                        found.AddRange(addresses);
                    }
                }
                if (found.Count == 0)
                {
                    await ShowMessageBoxAsync(Load_language_text("DNS_Failed"), MessageBoxType.Error);
                    return;
                }

                var ip2regionService = new IpLocationService(System.IO.Path.Combine(AppContext.BaseDirectory, "ip2region.xdb"), CachePolicy.Content);
                int added = 0;
                // Distinct compares the text form, and IPs already in the list are skipped, so
                // existing rows and their latency stay as they are.
                foreach (string ip in found.Select(a => a.ToString()).Distinct())
                {
                    if (_viewModel.Items.Any(item => item.IP == ip)) continue;
                    // Addresses containing ':' are labeled IPV6 without a lookup. For others, the
                    // "Chinese|English" result is split and index 0 or 1 is chosen by language, so
                    // "未知|Unknown" shows Unknown in English.
                    _viewModel.Items.Add(new NetworkData
                    {
                        IP = ip,
                        Location = ip.Contains(":") ? "IPV6" : ip2regionService.GetLocationByIp(ip).Split('|')[language_.language == "ZH" ? 0 : 1],
                        Latency = ""
                    });
                    added++;
                }
                // The count can be 0 when every found address was already listed; the toast still
                // appears.
                ShowToast("DNS", string.Format(Load_language_text("DNS_Added"), added));
            }
            finally
            {
                Disable_Window(false);
                DNS_Button.HideProgress();
            }
        }
    }
}
