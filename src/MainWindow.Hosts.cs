/*
 * Writes the chosen IP and domain list into the system hosts file, runs the in-app hosts editor,
 * and opens the hosts file in an outside editor. Apply_Hosts disables the window, does its work on
 * a thread-pool task, reads the list boxes back through the UI dispatcher, and hands the result to
 * Utils.Write_Hosts. SaveHosts overwrites the file at the path from GetHostsFilePath with the
 * editor's text. Open_Hosts_ext picks a path and an editor command for each OS, and on Linux asks
 * GetLinuxEditor for the editor. The language_ and rules_ state is shared with the other
 * MainWindow parts.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SukiUI.Theme;

namespace JalsaVio
{
    public partial class MainWindow : SukiUI.Controls.SukiWindow
    {
        // ==================== Apply hosts ====================
        private async void Apply_Hosts(object? sender, RoutedEventArgs e)
        {
            // A null or empty IP list ends the method here, before the try, so the window is never
            // disabled and the finally block never runs.
            if (Listbox_1.ItemsSource == null || !(Listbox_1.ItemsSource.Cast<NetworkData>().Any()))
            {
                string warnTitle = (language_.language == "ZH") ? "警告" : "Warning";
                ShowToast(warnTitle, Load_language_text("NoSelectHosts"), true, 3);
                return;
            }

            try
            {
                // Showing progress and disabling the controls come before the background task, and
                // the finally block undoes both. This holds for every early return and exception
                // inside Task.Run.
                Apply_hosts_Button.ShowProgress();
                Disable_Window(true);

                // Everything below runs off the UI thread, so each read of Listbox_1 and Listbox_2
                // goes through Dispatcher.UIThread.InvokeAsync.
                await Task.Run(async () =>
                {
                    // A non-empty rules_.ssl turns on the certificate check first. An empty value
                    // skips straight to the path below, which writes the same way without the
                    // check.
                    if (rules_.ssl != "")
                    {
                        // Only the first selected IP is used, and FirstOrDefault gives null when
                        // nothing is selected.
                        var selectedNetworkData = await Dispatcher.UIThread.InvokeAsync(() =>
                            Listbox_1.SelectedItems.Cast<NetworkData>().FirstOrDefault());

                        if (selectedNetworkData == null)
                        {
                            await Dispatcher.UIThread.InvokeAsync(async () =>
                            {
                                await ShowMessageBoxAsync(Load_language_text("NoSelectIP"), MessageBoxType.Error);
                            });
                            Debug.WriteLine("未选择有效的网络数据。");
                            return;
                        }

                        // The check gets the chosen IP, the rules_.ssl value and port "443". A
                        // false result asks the user whether to write anyway.
                        bool sslcheck = Utils.SSL_CHECK_(selectedNetworkData.IP, rules_.ssl, "443");
                        if (!sslcheck)
                        {
                            Debug.WriteLine("SSL证书检测失败，无法应用。");
                            string SSL_Check_Faield = Load_language_text("SSL_Check_Faield");
                            bool result = await ShowMessageBoxAsync(SSL_Check_Faield, MessageBoxType.Question);
                            // YES carries on to the write, and NO returns with the hosts file
                            // untouched.
                            if (result)
                                Debug.WriteLine("SSL检测失败,继续?YES");
                            else
                            {
                                Debug.WriteLine("SSL检测失败,继续?NO");
                                return;
                            }
                        }

                        // The domains come from every item in Listbox_2's ItemsSource, not from
                        // its selection.
                        string[] domainList = await Dispatcher.UIThread.InvokeAsync(() =>
                            Listbox_2.ItemsSource.Cast<Domain_>().Select(d => d.Domain).ToArray());

                        // An empty domain list ends the task with only a debug message and no
                        // dialog.
                        if (domainList.Length == 0) { Debug.WriteLine("域名列表为空，无法写入。"); return; }

                        // The bool that Write_Hosts returns decides between the success toast and
                        // the failure dialog.
                        bool sslwriteOk = await Utils.Write_Hosts(selectedNetworkData.IP, domainList, true, "");
                        if (sslwriteOk)
                        {
                            string Write_Complete = Load_language_text("Write_Complete");
                            string successTitle = (language_.language == "ZH") ? "成功" : "Success";
                            ShowToast(successTitle, Write_Complete, false, 3);
                        }
                        else
                        {
                            string Write_Failed = Load_language_text("Write_Failed");
                            await Dispatcher.UIThread.InvokeAsync(async () =>
                            {
                                // The failure dialog gets the IP and the domain list along with
                                // the localized message.
                                await ShowWriteFailedDialogAsync(
                                    (language_.language == "ZH") ? "错误" : "Error",
                                    Write_Failed,
                                    selectedNetworkData.IP,
                                    domainList);
                            });
                        }
                        // This return keeps the branch below from writing the same entries a
                        // second time.
                        return;
                    }

                    // This path repeats the SSL branch step for step, but without the certificate
                    // check.
                    var fallbackNetworkData = await Dispatcher.UIThread.InvokeAsync(() =>
                        Listbox_1.SelectedItems.Cast<NetworkData>().FirstOrDefault());

                    if (fallbackNetworkData == null)
                    {
                        await Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            await ShowMessageBoxAsync(Load_language_text("NoSelectIP"), MessageBoxType.Error);
                        });
                        Debug.WriteLine("未选择有效的网络数据。");
                        return;
                    }

                    string[] fallbackDomainList = await Dispatcher.UIThread.InvokeAsync(() =>
                        Listbox_2.ItemsSource.Cast<Domain_>().Select(d => d.Domain).ToArray());

                    if (fallbackDomainList.Length == 0) { Debug.WriteLine("域名列表为空，无法写入。"); return; }

                    bool writeOk = await Utils.Write_Hosts(fallbackNetworkData.IP, fallbackDomainList, true, "");
                    if (writeOk)
                    {
                        string Write_Complete = Load_language_text("Write_Complete");
                        string successTitle = (language_.language == "ZH") ? "成功" : "Success";
                        ShowToast(successTitle, Write_Complete, false, 3);
                    }
                    else
                    {
                        string Write_Failed = Load_language_text("Write_Failed");
                        await Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            await ShowWriteFailedDialogAsync(
                                (language_.language == "ZH") ? "错误" : "Error",
                                Write_Failed,
                                fallbackNetworkData.IP,
                                fallbackDomainList);
                        });
                    }
                });
            }
            finally
            {
                // Runs once the task has finished or thrown, so the controls are always enabled
                // again.
                Disable_Window(false);
                Apply_hosts_Button.HideProgress();
            }
        }

        // ==================== Hosts 编辑器 ====================
        private void Hosts_editor_window_KeyDown(object sender, Avalonia.Input.KeyEventArgs e)
        {
            // F3 repeats the forward search, like the next-match button. Handled stops the key
            // from routing any further.
            if (e.Key == Avalonia.Input.Key.F3)
            {
                SearchNext(sender, e);
                e.Handled = true;
            }
        }
        /// <summary>
        /// Overwrites the whole hosts file with the editor's text. The editor is hidden and cleared
        /// only after the write succeeds, so a failed save keeps the user's edits on screen.
        /// </summary>
        private async void SaveHosts(object sender, RoutedEventArgs e)
        {
            // The path is found before the try, so the PlatformNotSupportedException from
            // GetHostsFilePath is not caught by this handler.
            string hostsFilePath = GetHostsFilePath();

            try
            {
                // 将 Hosts 编辑器的内容写入 hosts 文件
                await File.WriteAllTextAsync(hostsFilePath, Hosts_editor_window.Text);
                // Reached only after WriteAllTextAsync completes without throwing.
                Hosts_editor_window.IsVisible = false;
            }
            catch (Exception ex)
            {
                // On failure the layout and the editor text stay as they are, and the error text
                // is added to the message box.
                Debug.WriteLine("保存hosts文件失败: " + ex.Message);
                string Save_Failed = (language_.language == "ZH") ? "保存hosts文件时发生错误" : "An error occurred when saving the hosts file";
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await ShowMessageBoxAsync(Save_Failed + "\n\n" + ex.Message, MessageBoxType.Error);
                });
                Debug.WriteLine("保存hosts文件时发生错误: " + ex.Message);
                return;
            }

            // Leaving editor mode comes before clearing the text. Both are skipped by the return
            // in the catch block.
            Hosts_editor_mode(false);
            Hosts_editor_window.Text = "";

            // 成功静默完成，只用 Toast
            string successTitle = (language_.language == "ZH") ? "成功" : "Success";
            string saveSuccess = (language_.language == "ZH") ? "Hosts文件已保存" : "Hosts file saved";
            ShowToast(successTitle, saveSuccess, false, 3);
        }
        /// <summary>
        /// Only switches the layout back to the main view. The editor text is kept.
        /// </summary>
        private void CloseHostsEditor(object sender, RoutedEventArgs e)
        {
            Hosts_editor_mode(false);
        }
        // ==================== 辅助方法 ====================
        private string GetHostsFilePath()
        {
            // On Windows the path is built from the windir variable. If the variable is missing,
            // an empty string is used and Path.Combine returns the relative path
            // System32\drivers\etc\hosts.
            if (OperatingSystem.IsWindows())
            {
                string windir = Environment.GetEnvironmentVariable("windir") ?? string.Empty;
                return Path.Combine(windir, @"System32\drivers\etc\hosts");
            }
            else if (OperatingSystem.IsMacOS())
            {
                return "/private/etc/hosts";
            }
            else if (OperatingSystem.IsLinux())
            {
                return "/etc/hosts";
            }
            else
            {
                throw new PlatformNotSupportedException("不支持的操作系统");
            }
        }
        /// <summary>
        /// Closes the in-app editor first, then launches an outside editor on the hosts file
        /// without waiting for it. Disposing the Process object after Start does not stop the
        /// program it started.
        /// </summary>
        public async void Open_Hosts_ext(object sender, RoutedEventArgs e)
        {
            CloseHostsEditor(sender, e);

            string hostsFilePath;
            string editorCommand;

            if (OperatingSystem.IsWindows())
            {
                string windir = Environment.GetEnvironmentVariable("windir") ?? string.Empty;
                hostsFilePath = Path.Combine(windir, @"System32\drivers\etc\hosts");
                editorCommand = "notepad.exe";
            }
            else if (OperatingSystem.IsMacOS())
            {
                hostsFilePath = "/private/etc/hosts";
                editorCommand = "nano";
            }
            else if (OperatingSystem.IsLinux())
            {
                hostsFilePath = "/etc/hosts";
                // Can be null when no editor is found. That case is checked in the Linux branch
                // below before anything is launched.
                editorCommand = GetLinuxEditor(); // 动态获取支持的编辑器
            }
            else
            {
                Debug.WriteLine("不支持的操作系统");
                return;
            }

            // A missing hosts file only writes a debug message.
            if (File.Exists(hostsFilePath))
            {
                try
                {
                    using Process process = new();
                    process.StartInfo = new ProcessStartInfo();

                    if (OperatingSystem.IsWindows())
                    {
                        process.StartInfo.FileName = editorCommand;
                        process.StartInfo.Arguments = hostsFilePath;
                    }
                    else if (OperatingSystem.IsMacOS())
                    {
                        process.StartInfo.FileName = "osascript";
                        // osascript tells Terminal to run sudo with the editor, so the password
                        // prompt and nano get a console. For example, this builds -e "tell
                        // application \"Terminal\" to do script \"sudo nano /private/etc/hosts\"".
                        string script = $"-e \"tell application \\\"Terminal\\\" to do script \\\"sudo {editorCommand} {hostsFilePath}\\\"\"";
                        Console.WriteLine(script);
                        process.StartInfo.Arguments = script;
                    }
                    else if (OperatingSystem.IsLinux())
                    {
                        // Returning here still disposes the unstarted Process through the using
                        // declaration.
                        if (string.IsNullOrEmpty(editorCommand))
                        {
                            Debug.WriteLine("未找到可用的文本编辑器");
                            return;
                        }
                        // The editor runs in a new terminal window, so sudo can prompt for a
                        // password and a terminal editor has a console.
                        process.StartInfo.FileName = "x-terminal-emulator";
                        // For example, with gedit this runs x-terminal-emulator -e sudo gedit
                        // /etc/hosts.
                        process.StartInfo.Arguments = $"-e sudo {editorCommand} {hostsFilePath}";
                    }

                    // Shell execute is set for all three platforms. On Windows this lets
                    // notepad.exe be resolved by the shell.
                    process.StartInfo.UseShellExecute = true;
                    process.Start();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("无法打开 hosts 文件: " + ex.Message);
                }
            }
            else
            {
                Debug.WriteLine("无法找到 hosts 文件，请检查系统路径。");
            }
        }
        /// <summary>
        /// Tries gedit, kate, nano, vim and vi in that order and returns the first one that `which`
        /// finds. A launch error for one entry is swallowed and the loop moves to the next. If none
        /// is found, it returns null.
        /// </summary>
        private string? GetLinuxEditor()
        {
            string[] editors = new[] { "gedit", "kate", "nano", "vim", "vi" };
            foreach (var editor in editors)
            {
                try
                {
                    using Process process = new()
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "which",
                            Arguments = editor,
                            RedirectStandardOutput = true,
                            UseShellExecute = false
                        }
                    };
                    process.Start();
                    // Standard output is read to the end before WaitForExit, so a full output pipe
                    // cannot block the child process.
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    // Both a zero exit code and some printed path are needed to accept the editor.
                    if (process.ExitCode == 0 && !string.IsNullOrEmpty(output))
                    {
                        return editor;
                    }
                }
                catch { }
            }
            return null;
        }
    }
}
