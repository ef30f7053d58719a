/*
 * Downloads the rule library text and hands it to the INI parser. Up to four requests are tried in
 * a fixed order: the first source through HttpGet, then through HttpGet_clienthello, then a second
 * source through both. A response counts as complete only when it contains "#end_talmelix". If
 * every attempt fails, the user is told and the process exits. HexToString turns the stored hex
 * strings into request addresses.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;
using System.Text;


namespace JalsaVio
{
    public partial class MainWindow : SukiUI.Controls.SukiWindow
    {
        /// <summary>
        /// Reads two hex digits per byte and decodes the bytes as UTF-8. For example, "4142" gives
        /// the bytes 0x41 and 0x42, which is "AB". Empty input returns an empty string, an odd
        /// length throws ArgumentException, and a non-hex pair makes Convert.ToByte throw.
        /// </summary>
        private static string HexToString(string hex)
        {
            if (string.IsNullOrEmpty(hex))
                return string.Empty;

            if (hex.Length % 2 != 0)
                throw new ArgumentException("Invalid HEX string length.");

            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < hex.Length; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }

            return Encoding.UTF8.GetString(bytes);
        }
        /// <summary>
        /// UHE 主机列表 规则库 初始化
        /// </summary>
        private async Task UHE_init()
        {
            // Only the first request reports progress to the About page. The later attempts pass
            // null.
            var progress = new Progress<double>(percent =>
            {
                AboutPageInstance?.UpdateProgress(percent);
            });

            byte[] response = await http_client.HttpGet(HexToString("68747470733A2F2F7777772E646F6766696768743336302E636F6D2F55736265616D2F75736265616D5F6E65775F34302E786D6C"), null, progress);
            string responseBody = System.Text.Encoding.UTF8.GetString(response);
            Debug.WriteLine(responseBody);

            // A missing end marker is treated as a failed or cut-off download and moves on to the
            // next attempt.
            if (!responseBody.Contains("#end_talmelix"))
            {
                response = await http_client.HttpGet_clienthello(HexToString("68747470733A2F2F7777772E646F6766696768743336302E636F6D2F55736265616D2F75736265616D5F6E65775F34302E786D6C"), null, null);
                responseBody = System.Text.Encoding.UTF8.GetString(response);
                Debug.WriteLine(responseBody);
            }

            if (!responseBody.Contains("#end_talmelix"))
            {
                response = await http_client.HttpGet(HexToString("68747470733A2F2F75736265616D2E737465616D3330322E78797A2F55736265616D2F75736265616D5F6E65775F34302E786D6C"), null, null);

                responseBody = System.Text.Encoding.UTF8.GetString(response);
                Debug.WriteLine(responseBody);
                // Set as soon as the second source is tried, whether or not that attempt succeeds.
                rules_.backup_source = true;

                if (!responseBody.Contains("#end_talmelix"))
                {
                    response = await http_client.HttpGet_clienthello(HexToString("68747470733A2F2F75736265616D2E737465616D3330322E78797A2F55736265616D2F75736265616D5F6E65775F34302E786D6C"), null, null);
                    responseBody = System.Text.Encoding.UTF8.GetString(response);
                    Debug.WriteLine(responseBody);
                }

                if (!responseBody.Contains("#end_talmelix"))
                {
                    Debug.WriteLine("error");

                    string loading_error = "读取数据失败,请检查本机网络 / DNS是否正常 / 再次重试!\nData loading fails, Please Check Internet or DNS / retry";
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        await ShowMessageBoxAsync(loading_error, MessageBoxType.Error);
                    });
                    // Exits the process with code 0 after the user closes the error box.
                    Environment.Exit(0);
                }
            }
            // Receives whichever response first passed the end-marker check.
            Load_ini(responseBody);
        }

        /// <summary>
        /// 读取解析数据
        /// </summary>
        private void Load_ini(string ini)
        {
            // Stores the whole text in the static IniParser.ini_profile, then logs the value that
            // ini_load returns for "talmelix" and "Group".
            IniParser.ini_profile = ini;
            Debug.WriteLine(IniParser.ini_load("talmelix", "Group"));
        }
    }
}
