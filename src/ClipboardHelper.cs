using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace JalsaVio;

/// <summary>
/// 跨平台剪贴板辅助类
/// 
/// macOS：始终通过 launchctl asuser 以真实用户身份运行 pbcopy
///    - 优先使用启动时记录的原始用户 UID（sudo 场景）
///    - 否则通过 GetConsoleUserUid() 获取当前控制台用户（真正 root 场景）
/// 其他平台：使用 Avalonia 剪贴板 API
/// </summary>
public static class ClipboardHelper
{
    /// <summary>
    /// 记录启动时的原始用户 UID（用于 sudo/root 场景下向正确会话写剪贴板）
    /// </summary>
    public static int? OriginalUserUid { get; set; }
    
    /// <summary>
    /// 设置文本到剪贴板（主入口方法）
    /// </summary>
    /// <param name="topLevel">顶层窗口（用于 Avalonia 剪贴板访问）</param>
    /// <param name="text">要设置的文本</param>
    /// <returns>是否成功</returns>
    public static async Task<bool> SetTextAsync(TopLevel? topLevel, string text)
    {
        if (string.IsNullOrEmpty(text)) return false;

        try
        {
            // macOS: 始终使用 pbcopy（launchctl asuser 向用户会话写入）
            // 不依赖 Avalonia 剪贴板是否可用，因为 sudo/root 场景下
            // Avalonia 是为 root 用户实例化的，而 UI 跑在用户会话里
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return await SetTextMacOSAsync(text);
            }
            
            // 非 macOS 平台：使用 Avalonia（Windows/Linux 支持良好）
            var clipboard = topLevel?.Clipboard;
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(text);
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[ClipboardHelper] SetTextAsync failed: {ex.Message}");
            return false;
        }
    }
    
    /// <summary>
    /// macOS 剪贴板设置主流程：
    /// sudo 运行：使用启动时记录的原始用户 UID
    /// 真正 root：通过 GetConsoleUserUid() 获取 GUI session 用户 UID
    /// 然后通过 launchctl asuser + pbcopy 写入该用户的剪贴板
    /// </summary>
    private static async Task<bool> SetTextMacOSAsync(string text)
    {
        // 优先使用启动时捕获的原始用户 UID
        int? targetUid = OriginalUserUid;
        
        // 若 OriginalUserUid 无效，尝试获取当前 GUI session 的真实用户
        // （真正 root 无 sudo 时，OriginalUserUid 为 null）
        if (targetUid == null || targetUid <= 0)
        {
            // 通过 stat /dev/console 获取当前控制台拥有者的 UID
            targetUid = GetConsoleUserUid();
        }
        
        // 如果仍然无法确定目标 UID，直接返回失败
        if (targetUid == null || targetUid <= 0)
        {
            Debug.WriteLine("[ClipboardHelper] Cannot determine user UID for clipboard operation");
            return false;
        }
        
        return await SetClipboardViaLaunchctlAsync(text, targetUid.Value);
    }
    
    /// <summary>
    /// 通过 launchctl asuser 向指定用户会话写入剪贴板
    /// launchctl asuser UID /usr/bin/pbcopy 会以该用户身份执行 pbcopy，
    /// pbcopy 再连接该用户的 pasteboard。
    /// </summary>
    private static async Task<bool> SetClipboardViaLaunchctlAsync(string text, int uid)
    {
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "/bin/launchctl",
                    Arguments = $"asuser {uid} /usr/bin/pbcopy",
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            process.Start();
            await process.StandardInput.WriteAsync(text);
            // Closing stdin sends end of input; pbcopy only finishes after that, so the wait below
            // would otherwise run out.
            process.StandardInput.Close();
            // WaitForExit blocks, so it runs on a worker thread; after 3000 ms the process is
            // killed and the copy reported as failed.
            var exited = await Task.Run(() => process.WaitForExit(3000));

            if (!exited)
            {
                try { process.Kill(); } catch { }
                return false;
            }

            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[ClipboardHelper] SetClipboardViaLaunchctlAsync failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 获取当前控制台用户的 UID（真正 root 场景使用）
    /// </summary>
    private static int? GetConsoleUserUid()
    {
        try
        {
            using var statProcess = new Process();
            statProcess.StartInfo = new ProcessStartInfo
            {
                FileName = "/usr/bin/stat",
                Arguments = "-f%u /dev/console",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            statProcess.Start();
            // Output is read fully before waiting, so a full pipe cannot stall the child; the 1000
            // ms wait result is not checked, and ExitCode throws if the process is still running,
            // which the catch turns into null.
            var output = statProcess.StandardOutput.ReadToEnd().Trim();
            statProcess.WaitForExit(1000);

            // A UID of 0 is rejected, so a root-owned console gives null instead of root.
            if (statProcess.ExitCode == 0 && int.TryParse(output, out var uid) && uid > 0)
            {
                return uid;
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// 从系统获取当前用户的 UID（仅 macOS）
    /// </summary>
    public static int? GetCurrentUserUid()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return null;
        
        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = "/usr/bin/id",
                Arguments = "-u",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            
            process.Start();
            var output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit(1000);
            
            if (process.ExitCode == 0 && int.TryParse(output, out var uid) && uid > 0)
            {
                return uid;
            }
        }
        catch
        {
        }
        
        return null;
    }
    
    /// <summary>
    /// 解析命令行参数以获取原始用户信息
    /// </summary>
    public static void ParseOriginalUserFromArgs(string[] args)
    {
        // 支持 --original-uid=xxx 格式
        foreach (var arg in args)
        {
            if (arg.StartsWith("--original-uid="))
            {
                if (int.TryParse(arg.Substring("--original-uid=".Length), out var uid))
                {
                    OriginalUserUid = uid;
                }
                // Only the first "--original-uid=" argument is used; an unparsable value leaves
                // the UID unchanged, which can also be zero or negative.
                break;
            }
        }
    }
}
