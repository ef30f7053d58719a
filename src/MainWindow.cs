/*
 * Builds hosts-file lines that map the given IP to each non-blank domain and puts them on the
 * clipboard, with a toast on success. When the rules carry an SSL value, it first runs checks: it
 * reads the selected network, tests it on port 443, and reads the checked domains. It stops early
 * if no network is selected or no domains are checked. If the SSL test fails, the user is asked
 * whether to go on. UI reads, dialogs and the clipboard write all go through Dispatcher.UIThread,
 * and any exception ends in a localized error box.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using SukiUI.Controls;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using static JalsaVio.Utils;

namespace JalsaVio
{
    using static Global_Definition;

    public partial class MainWindow : SukiWindow
    {
        /// <summary>
        ///  复制应用hosts 内容
        /// </summary>
        /// <returns></returns>
        private async Task CopyHostsContentToClipboardAsync(string IP, string[] Domain_List)
        {
            try
            {
                // 特殊处理SSL如果SSL检测不通过弹出MessageBox提示用户
                if (rules_.ssl != "")
                {
                    // 使用 Dispatcher 获取网络数据
                    NetworkData selected_network = await Dispatcher.UIThread.InvokeAsync(GetSelectedNetworkSafe);
                    // A null result means no network is selected, so nothing is copied.
                    if (selected_network == null)
                    {
                        await Dispatcher.UIThread.InvokeAsync(async () => { await ShowMessageBoxAsync(Load_language_text("NoSelectIP"), MessageBoxType.Error); });
                        Debug.WriteLine("未选择有效的网络数据。");
                        return; // 如果没有 IP，直接返回
                    }
                    else if (!SSL_CHECK_(selected_network.IP, rules_.ssl, "443"))
                    {

                        Debug.WriteLine("SSL证书检测失败，无法应用。");
                        string SSL_Check_Faield = Load_language_text("SSL_Check_Faield");
                        // The question box resolves to false when the user declines, which stops
                        // the method before anything is copied.
                        bool ret_ = await Dispatcher.UIThread.InvokeAsync(async () => await ShowMessageBoxAsync(SSL_Check_Faield, MessageBoxType.Question));
                        if(!ret_)
                        {
                            Debug.WriteLine("SSL检测失败,继续?NO");
                            return;
                        }
                        Debug.WriteLine("SSL检测失败,继续?YES");
                    }

                    // 使用 Dispatcher 获取选中的域名
                    string[] checked_domains = await Dispatcher.UIThread.InvokeAsync(GetSelectedDomainsSafe);

                    // An empty selection also stops the method, after an error box.
                    if (checked_domains.Length == 0)
                    {
                        Debug.WriteLine("域名列表为空，无法写入。");
                        // 确保在UI线程显示消息框
                        await Dispatcher.UIThread.InvokeAsync(async () => { await ShowMessageBoxAsync(Load_language_text("NoSelectIP"), MessageBoxType.Error); });
                        return;
                    }
                }

                StringBuilder hostsContent = new(); // 永远从头开始生成 hosts 文件内容
                foreach (string domain in Domain_List)
                {
                    // Null, empty or whitespace entries are skipped, so a list with only such
                    // entries copies an empty string.
                    if (!string.IsNullOrWhiteSpace(domain))
                    {
                        hostsContent.AppendLine($"{IP} {domain} #UHE");
                    }
                }
                string hostcontent = hostsContent.ToString();

                // 确保到的文本内容以最新的 生成的 hosts 内容为准
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    // The window's TopLevel supplies the clipboard. A false result shows no toast
                    // and no error.
                    bool ret = await ClipboardHelper.SetTextAsync(TopLevel.GetTopLevel(this), hostcontent);
                    if (ret)
                    {
                        // Only the exact value "ZH" selects Chinese text; any other language value
                        // falls back to English.
                        string Text = language_.language == "ZH" ? $"hosts已复制到剪贴板" : $"hosts have been copied to the clipboard";
                        string Title = language_.language == "ZH" ? "成功" : "Success";
                        this.ShowToast(Title, Text, false, 3); // 显示剪贴板复制成功的消息
                    }
                });
            }
            catch (Exception)
            {
                // This catch covers every await above, including the SSL check and the dispatcher
                // calls.
                string copyerror = Load_language_text("Copy_Failed");
                await Dispatcher.UIThread.InvokeAsync(async () => { await ShowMessageBoxAsync(copyerror, MessageBoxType.Error); });
            }
        }
    }
}
