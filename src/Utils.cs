/*
 * Provides network and hosts-file helpers: a delay probe by TCP connect or ICMP ping, a TLS
 * handshake check against a host name, and a hosts rewrite that touches only lines ending in #UHE.
 * Each public method catches its own exceptions and reports failure through its return value or
 * the Latency text instead of throwing. Write_Hosts takes its paths and backup settings from
 * AppSettings and keeps timestamped copies through BackupHosts before rewriting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace JalsaVio
{
    public static class Utils
    {
        /// <summary>
        /// Shared limit: the ping timeout and the TCP cancellation both use these 2000 ms.
        /// </summary>
        private const int DelayTimeoutMs = 2000;

        /// <summary>
        /// 检测延迟：mode "TCP" 计时 TCP 连接 item.IP:port，"ICMP" 计时一次 Ping。
        /// Latency gets the milliseconds, or the timeout / failure text the grid shows.
        /// </summary>
        public static async Task<NetworkData> CheckTcpDelayAsync(NetworkData item, string mode, string port)
        {
            try
            {
                if (mode == "ICMP")
                {
                    using var ping = new Ping();
                    PingReply reply = await ping.SendPingAsync(item.IP, DelayTimeoutMs);
                    item.Latency = reply.Status switch
                    {
                        IPStatus.Success => reply.RoundtripTime.ToString(),
                        IPStatus.TimedOut => LanguageStrings.Get(language_.language, "Delay_Timeout"),
                        _ => LanguageStrings.Get(language_.language, "Delay_Failed")
                    };
                    return item;
                }

                using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                // The token cancels the connect after 2000 ms, and the resulting
                // OperationCanceledException turns a slow host into the timeout text.
                using var cts = new CancellationTokenSource(DelayTimeoutMs);
                var stopwatch = Stopwatch.StartNew();
                // A port that does not parse falls back to 443; an IP that does not parse throws
                // here and is reported as failed.
                await socket.ConnectAsync(IPAddress.Parse(item.IP), int.TryParse(port, out int p) ? p : 443, cts.Token);
                item.Latency = stopwatch.ElapsedMilliseconds.ToString();
            }
            catch (OperationCanceledException)
            {
                item.Latency = LanguageStrings.Get(language_.language, "Delay_Timeout");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"延迟检测失败 {item.IP}: {ex.Message}");
                item.Latency = LanguageStrings.Get(language_.language, "Delay_Failed");
            }
            return item;
        }

        /// <summary>
        /// SSL 证书检测：以 SNI host 与 ip:port 握手，证书对 host 有效且链可信时为 true
        /// </summary>
        public static bool SSL_CHECK_(string ip, string host, string port)
        {
            try
            {
                // An IPv6 socket in dual mode can also connect to IPv4 addresses, so one client
                // serves both families.
                using var client = new TcpClient(AddressFamily.InterNetworkV6) { Client = { DualMode = true } };
                if (!client.ConnectAsync(IPAddress.Parse(ip), int.TryParse(port, out int p) ? p : 443).Wait(3000))
                    return false;
                // The callback accepts only a certificate with no policy errors, so a name
                // mismatch or an untrusted chain makes AuthenticateAsClient throw and the method
                // return false.
                using var ssl = new SslStream(client.GetStream(), false, (_, _, _, errors) => errors == SslPolicyErrors.None);
                ssl.ReadTimeout = 3000;
                ssl.WriteTimeout = 3000;
                ssl.AuthenticateAsClient(host);
                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"SSL检测失败 {ip} {host}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 写 hosts：add 时先删除这些域名旧的 #UHE 行再追加 "ip domain #UHE"；add=false 删除这些域名的
        /// #UHE 行；mode "Clear_all" 删除全部 #UHE 行。先按设置备份。失败返回 false。
        /// </summary>
        public static async Task<bool> Write_Hosts(string ip, string[] domains, bool add, string mode)
        {
            try
            {
                string backupDir = AppSettings.GetHostsBackupDirectory();
                string hostsPath = Path.Combine(Path.GetDirectoryName(backupDir)!, "hosts");
                if (OperatingSystem.IsWindows())
                {
                    // On Windows the hosts file goes through FilePermissionManager.SetPermission
                    // for the current user with Modify rights before it is read.
                    FilePermissionManager.SetPermission(hostsPath, WindowsIdentity.GetCurrent().Name, FileSystemRights.Modify, 1);
                }

                string[] lines = await File.ReadAllLinesAsync(hostsPath);
                // The backup runs after reading but before writing, so it keeps the content as it
                // was before this change.
                if (AppSettings.LoadAutoBackupHosts())
                {
                    BackupHosts(hostsPath, backupDir, AppSettings.LoadBackupRetentionCount());
                }

                // Example: domains " a.com", "A.COM" and "" give the single target "a.com", so no
                // domain is written twice.
                var targets = new HashSet<string>(domains.Select(d => d.Trim()).Where(d => d != ""), StringComparer.OrdinalIgnoreCase);
                var kept = lines.Where(line =>
                {
                    if (!line.TrimEnd().EndsWith("#UHE")) return true;
                    if (mode == "Clear_all") return false;
                    string[] fields = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    // The second whitespace-separated field is the domain; marked lines with fewer
                    // than two fields are kept.
                    return fields.Length < 2 || !targets.Contains(fields[1]);
                }).ToList();

                if (add)
                {
                    kept.AddRange(targets.Select(domain => $"{ip} {domain} #UHE"));
                }

                await File.WriteAllTextAsync(hostsPath, string.Join(Environment.NewLine, kept) + Environment.NewLine);
                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"写入hosts失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Copies the hosts file into backupDir and keeps only the newest retention copies.
        /// </summary>
        private static void BackupHosts(string hostsPath, string backupDir, int retention)
        {
            Directory.CreateDirectory(backupDir);
            File.Copy(hostsPath, Path.Combine(backupDir, $"hosts_{DateTime.Now:yyyyMMdd_HHmmss_fff}.bak"), true);
            // Names carry a timestamp from year down to millisecond, so sorting by name descending
            // puts the newest first; with retention 3 and five copies the two oldest are deleted.
            foreach (var old in new DirectoryInfo(backupDir).GetFiles("hosts_*.bak")
                         .OrderByDescending(f => f.Name).Skip(retention))
            {
                old.Delete();
            }
        }
    }
}
