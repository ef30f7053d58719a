/*
 * Shows the About dialog, opens the advertisement link, and provides Open_Urls, which launches an
 * http or https URL in the default browser on Windows, macOS or Linux. Both handlers check the
 * bool that Open_Urls returns and, on false, show a dialog with the link so the user can copy it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia;
using Avalonia.Controls.Chrome;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using System;
using System.Diagnostics;
using System.Runtime;
using SukiUI.Theme;

namespace JalsaVio
{
    public partial class MainWindow : SukiUI.Controls.SukiWindow
    {
        /// <summary>
        /// 关于按钮点击事件 - 显示关于信息
        /// </summary>
        private async void About_(object? sender, RoutedEventArgs e)
        {
            // 获取当前语言的关于信息
            string about_cn = "TalmeLix Hosts Editor\r\nCopyright © 2013-2026 cytevel|Rennodex\r\n\r\n鸣谢\r\nAvaloniaUI: https://avaloniaui.net/\r\nSukiUI: https://kikipoulet.github.io/SukiUI/\r\nIP2Region: https://github.com/lionsoul2014/ip2region\r\n\r\n点击YES跳转到更新页 / 点击NO返回";
            // Any language value other than "ZH" gets the English text.
            string about_en = "TalmeLix Hosts Editor\r\nCopyright © 2013-2026 Rennodex\r\n\r\nAcknowledgments\r\nAvaloniaUI: https://avaloniaui.net/\r\nSukiUI: https://kikipoulet.github.io/SukiUI/\r\nIP2Region: https://github.com/lionsoul2014/ip2region\r\n\r\nClick YES to go to the update page / NO to return";
            string about_info = language_.language == "ZH" ? about_cn : about_en;
           
            // The question box gives true for YES, and only YES goes on to open the update page.
            var result = await Dispatcher.UIThread.InvokeAsync(
                async () => await ShowMessageBoxAsync(about_info, MessageBoxType.Question));

            if (!result)
            {
                Debug.WriteLine("NO");
                return;
            }
            Debug.WriteLine("YES");

            // 跳转到更新页面，失败时显示可复制的对话框
            string updateUrl = "https://www.rennodex.example/Talmelix/Patch.php";
            // Open_Urls reports failure with false instead of throwing, and false triggers the
            // copyable-link dialog.
            bool success = Open_Urls(updateUrl);
            if (!success)
            {
                bool isZH = language_.language == "ZH";
                string title = isZH ? "无法打开链接" : "Failed to Open Link";
                string message = isZH
                    ? "无法自动打开更新页面，请手动复制以下链接到浏览器中打开："
                    : "Failed to open update page automatically. Please copy and open this link manually:";
                await ShowCopyableTextDialogAsync(title, message, updateUrl);
            }
        }

        /// <summary>
        /// 点击广告打开 rules_.ad_url 链接
        /// </summary>
        private async void Open_AD(object? sender, PointerPressedEventArgs e)
        {
            // An empty rules_.ad_url does nothing, but the event is still marked handled.
            if (rules_.ad_url != "")
            {
                bool success = Open_Urls(rules_.ad_url);
                if (!success)
                {
                    bool isZH = language_.language == "ZH";
                    string title = isZH ? "无法打开链接" : "Failed to Open Link";
                    string message = isZH
                        ? "无法自动打开以下链接，请手动复制到浏览器中打开："
                        : "Failed to open the following link automatically. Please copy and open it manually:";
                    await ShowCopyableTextDialogAsync(title, message, rules_.ad_url);
                }
            }
            // Marking the press handled stops it from bubbling to parent controls.
            e.Handled = true;
        }
        public static bool Open_Urls(string url)
        {
            try
            {
                // Only absolute http or https URIs pass. A bare host name with no scheme, or any
                // other scheme, returns false before a process is started.
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ||
                    (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    Debug.WriteLine($"无法打开URL: {url}");
                    return false;
                }
                // The normalized absolute form of the URI is what gets launched.
                url = uri.AbsoluteUri;

                if (OperatingSystem.IsWindows())
                {
                    using Process process = new();
                    // With shell execute, Windows opens the URL in its default handler.
                    process.StartInfo.FileName = url;
                    process.StartInfo.UseShellExecute = true;
                    process.Start();
                }
                else if (OperatingSystem.IsMacOS())
                {
                    using Process process = new();
                    process.StartInfo.FileName = "open";
                    // ArgumentList passes the URL as a single argument, so no shell quoting is
                    // needed.
                    process.StartInfo.ArgumentList.Add(url);
                    process.Start();
                }
                else if (OperatingSystem.IsLinux())
                {
                    using Process process = new();
                    process.StartInfo.FileName = "xdg-open";
                    process.StartInfo.ArgumentList.Add(url);
                    process.Start();
                }
                else
                {
                    Debug.WriteLine("不支持的操作系统");
                    return false;
                }
                // True means only that the process started, not that a page loaded.
                return true;
            }
            catch (Exception ex)
            {
                // Any launch exception becomes a false result.
                Debug.WriteLine($"无法打开URL: {ex.Message}");
                return false;
            }
        }
    }
}
