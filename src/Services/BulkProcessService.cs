/*
 * Chooses the best IP for a rule in two stages. First it parses the pipe-separated rule and
 * measures TCP latency for every listed IP in parallel. It can then TLS-check the 20 fastest, and
 * either returns the lowest-latency survivor or hands up to 10 candidates on to a speed test. The
 * first stage never runs the speed test itself: it packs the dltest value, port and candidates
 * into a NEED_SPEED_TEST message, which ProcessRuleAsync parses and passes to
 * ExecuteSpeedTestAsync. Errors and cancellation come back as unsuccessful results rather than
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using JalsaVio.Models;

namespace JalsaVio.Services;

public class BulkProcessService
{
    #region 批量处理专用方法（无外层并行）
    /// <summary>
    /// 批量处理规则（阶段1：延迟检测 + SSL校验）
    /// 如果需要测速，会返回 NEED_SPEED_TEST 标记
    /// </summary>
    public async Task<BulkProcessResult> ProcessRuleWithoutSpeedTestAsync(
        BatchTaskItem taskItem,
        string delayTestMode,
        IProgress<ProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        // Any exception thrown in this method becomes a result with Success false, so callers only
        // need to inspect the returned record.
        try
        {
            // 解析规则
            progress?.Report(new ProgressInfo(5, "解析规则..."));
            // Fields absent from the rule keep the RulesConfig defaults, such as port "443" and
            // empty ssl and dltest.
            var rules = ParseRule(taskItem.RuleRawContent);
            progress?.Report(new ProgressInfo(10, "规则解析完成"));

            // These early failures carry no domains, whereas later failures return rules.Domains
            // so the caller still knows which hosts the rule covered.
            if (rules.IPs.Length == 0)
                return new BulkProcessResult(false, null, Array.Empty<string>(), "IP列表为空");
            if (rules.Domains.Length == 0)
                return new BulkProcessResult(false, null, Array.Empty<string>(), "域名列表为空");

            // 创建NetworkData列表
            var networkItems = rules.IPs.Select(ip => new NetworkData { IP = ip }).ToList();
            int totalItems = networkItems.Count;
            int processedItems = 0;

            // 延迟检测（并行执行所有IP的检测）
            progress?.Report(new ProgressInfo(15, $"检测延迟 (0/{totalItems})"));

            // All probes start at once. processedItems is shared across tasks, so Interlocked
            // keeps the count exact as progress moves from 15 to 60. With 4 IPs, the third
            // finished probe reports 15 + 3 * 45 / 4 = 48.75. Cancellation is only checked before
            // a probe starts, so a running probe finishes.
            var latencyTasks = networkItems.Select(async item =>
            {
                if (cancellationToken.IsCancellationRequested)
                    return item;

                var resultItem = await Utils.CheckTcpDelayAsync(item, delayTestMode, rules.port);
                int current = Interlocked.Increment(ref processedItems);
                double progressValue = 15 + (current * 45.0 / totalItems);
                progress?.Report(new ProgressInfo(progressValue, $"检测延迟 ({current}/{totalItems})"));
                return resultItem;
            }).ToList();

            // Task.WhenAll returns results in the order of networkItems, whatever order the probes
            // finish in.
            var processedResults = await Task.WhenAll(latencyTasks);

            if (cancellationToken.IsCancellationRequested)
                return new BulkProcessResult(false, null, Array.Empty<string>(), "已取消");

            // 筛选有效IP：延迟成功，按延迟升序排序
            var validIps = processedResults
                .Where(i => int.TryParse(i.Latency, out _))
                .OrderBy(i => int.Parse(i.Latency))
                .ToList();

            // validIps keeps only entries whose Latency parses as an integer, sorted ascending
            // with ties left in input order, so its first element has the lowest latency.
            if (!validIps.Any())
                return new BulkProcessResult(false, null, rules.Domains, "所有IP检测失败");

            // SSL校验（如果需要）
            List<NetworkData> candidates = validIps;
            // An empty ssl field skips this stage and keeps every latency-valid IP. Otherwise only
            // the 20 lowest-latency IPs are checked, and progress moves from 60 to 90.
            if (!string.IsNullOrEmpty(rules.ssl))
            {
                // 取前20个IP进行SSL验证
                var top20Ips = validIps.Take(20).ToList();

                int sslTotal = top20Ips.Count;
                int sslProcessed = 0;

                // SSL校验（并行执行）
                progress?.Report(new ProgressInfo(60, $"SSL验证 (0/{sslTotal})"));

                var sslCheckTasks = top20Ips.Select(async item =>
                {
                    if (cancellationToken.IsCancellationRequested)
                        return (item, isValid: false);

                    // The check returns a plain bool, so Task.Run moves each call onto the thread
                    // pool to let the checks run concurrently.
                    bool isValid = await Task.Run(() =>
                        Utils.SSL_CHECK_(item.IP, rules.ssl, rules.port));

                    int current = Interlocked.Increment(ref sslProcessed);
                    double progressValue = 60 + (current * 30.0 / sslTotal);
                    progress?.Report(new ProgressInfo(progressValue, $"SSL验证 ({current}/{sslTotal})"));

                    return (item, isValid);
                });

                var sslResults = await Task.WhenAll(sslCheckTasks);

                if (cancellationToken.IsCancellationRequested)
                    return new BulkProcessResult(false, null, Array.Empty<string>(), "已取消");

                // WhenAll preserves input order, so the IPs that pass stay sorted by latency for
                // the First call and Take(10) below.
                candidates = sslResults.Where(r => r.isValid).Select(r => r.item).ToList();
                if (!candidates.Any())
                    return new BulkProcessResult(false, null, rules.Domains, "SSL校验失败");
            }
            else
            {
                progress?.Report(new ProgressInfo(90, "无需SSL验证"));
            }

            progress?.Report(new ProgressInfo(95, "延迟/验证完成"));

            // 如果没有测速规则，直接返回延迟最优IP
            if (string.IsNullOrEmpty(rules.dltest))
            {
                // With no dltest the lowest-latency candidate is the answer, and the Latency field
                // carries text such as "35ms".
                var bestIp = candidates.First(); // 已经按延迟排序，第一个就是延迟最低的
                progress?.Report(new ProgressInfo(100, "检测完成"));
                return new BulkProcessResult(true, bestIp.IP, rules.Domains, "成功", $"{bestIp.Latency}ms");
            }

            // 需要测速，返回特殊标记供外层处理
            string candidateIPs = string.Join(",", candidates.Take(10).Select(c => $"{c.IP}|{c.Latency}"));
            return new BulkProcessResult(
                true,
                null,
                rules.Domains,
                $"NEED_SPEED_TEST|||{rules.dltest}|||{rules.port}|||{candidateIPs}"
            );
        }
        catch (Exception ex)
        {
            return new BulkProcessResult(false, null, Array.Empty<string>(), $"发生错误: {ex.Message}");
        }
    }

    /// <summary>
    /// 执行批量处理的速度测试阶段
    /// </summary>
    public async Task<BulkProcessResult> ExecuteSpeedTestAsync(
        BatchTaskItem taskItem,
        string dltest,
        string port,
        List<(string ip, string latency)> candidates,
        string[] domains,
        IProgress<ProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            // A null or empty list fails immediately, still returning the domains passed in.
            if (candidates == null || !candidates.Any())
                return new BulkProcessResult(false, null, domains, "无候选IP");

            // 速度测试（并行执行所有测速）
            progress?.Report(new ProgressInfo(0, $"测速中 (0/{candidates.Count})"));

            int processed = 0;
            int total = candidates.Count;

            // Each test runs on the thread pool. A thrown exception marks only that candidate as
            // failed with speed 0 and still advances the shared counter, and progress here uses
            // its own 0 to 100 scale.
            var speedTestTasks = candidates.Select(async candidate =>
            {
                try
                {
                    if (cancellationToken.IsCancellationRequested)
                        return (candidate.ip, candidate.latency, speed: 0, success: false);

                    int speed = await Task.Run(() => http_client.Speed_Test(candidate.ip, port, dltest));
                    int current = Interlocked.Increment(ref processed);
                    progress?.Report(new ProgressInfo((double)current * 100 / total, $"测速中 ({current}/{total})"));

                    return (candidate.ip, candidate.latency, speed, success: true);
                }
                catch (Exception)
                {
                    int current = Interlocked.Increment(ref processed);
                    progress?.Report(new ProgressInfo((double)current * 100 / total, $"测速中 ({current}/{total})"));
                    return (candidate.ip, candidate.latency, speed: 0, success: false);
                }
            }).ToList();

            var speedResults = await Task.WhenAll(speedTestTasks);

            if (cancellationToken.IsCancellationRequested)
                return new BulkProcessResult(false, null, domains, "已取消");

            // 筛选成功的结果，按速度降序排序
            var bestResult = speedResults
                .Where(r => r.success && r.speed > 0)
                .OrderByDescending(r => r.speed)
                .FirstOrDefault();

            // Only successful tests with a positive speed qualify, and the highest speed wins. A
            // default tuple means none qualified, since any picked result has success set to true.
            if (bestResult != default)
            {
                progress?.Report(new ProgressInfo(100, "测速完成"));
                // On this path the Latency field carries speed text, such as "120Mbps".
                return new BulkProcessResult(true, bestResult.ip, domains, "成功", $"{bestResult.speed}Mbps");
            }

            // 速度测试全部失败，回退到延迟最低的
            var fallback = candidates.First();
            // The fallback takes the first candidate. That is the lowest-latency IP when the list
            // keeps the order the first stage encoded, and the result still counts as a success.
            progress?.Report(new ProgressInfo(100, "测速失败，使用延迟最低"));
            return new BulkProcessResult(true, fallback.ip, domains, "成功", $"{fallback.latency}ms");
        }
        catch (Exception ex)
        {
            return new BulkProcessResult(false, null, domains, $"测速错误: {ex.Message}");
        }
    }
    #endregion

    // 简化的结果类
    public record BulkProcessResult(
        bool Success,
        string? BestIP,
        string[] Domains,
        string Message,
        string Latency = "");

    /// <summary>
    /// Progress is a percentage from 0 to 100, paired with a status text for display.
    /// </summary>
    public record ProgressInfo(double Progress, string StatusDetails);

    /// <summary>
    /// 简化版处理规则方法（用于主窗口单次处理）
    /// 不使用外层并行，直接调用内部已有的并行逻辑
    /// </summary>
    public async Task<BulkProcessResult> ProcessRuleAsync(
        BatchTaskItem taskItem,
        string delayTestMode,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // 包装进度回调
        var progressWrapper = new Progress<ProgressInfo>(info =>
        {
            // Only the percentage is forwarded and the status text is dropped. Progress<T> runs
            // this callback on the synchronization context captured when the wrapper was created.
            progress?.Report(info.Progress);
        });

        // 第一步：调用 ProcessRuleWithoutSpeedTestAsync 进行延迟检测和 SSL 验证
        var result = await ProcessRuleWithoutSpeedTestAsync(
            taskItem,
            delayTestMode,
            progressWrapper,
            cancellationToken);

        // First-stage failures are passed straight through without a speed test.
        if (!result.Success)
        {
            return result;
        }

        // 第二步：检查是否是需要测速的特殊返回值
        if (result.Message.StartsWith("NEED_SPEED_TEST|||"))
        {
            // 解析候选结果
            var parts = result.Message.Split(new[] { "|||" }, StringSplitOptions.None);
            // The parts are the marker, dltest, port and candidate list. A message with fewer
            // parts, or with no well-formed ip|latency pairs, falls through and returns the marker
            // result itself, with Success true and BestIP null.
            if (parts.Length >= 4)
            {
                string dltest = parts[1];
                string port = parts[2];
                string candidatesStr = parts[3];

                // 解析候选IP列表
                var candidates = candidatesStr.Split(',')
                    .Select(c => c.Split('|'))
                    .Where(p => p.Length == 2)
                    .Select(p => (ip: p[0], latency: p[1]))
                    .ToList();

                if (candidates.Any())
                {
                    // 第三步：调用 ExecuteSpeedTestAsync 进行实际测速
                    return await ExecuteSpeedTestAsync(
                        taskItem,
                        dltest,
                        port,
                        candidates,
                        result.Domains,
                        progressWrapper,
                        cancellationToken);
                }
            }
        }

        // 不需要测速，直接返回结果
        return result;
    }

    /// <summary>
    /// Fields are positional after splitting on '|'. Index 2 holds the IPs, 3 the domains, 6 the
    /// port, 7 the ssl value and 9 the dltest value, and other indexes are ignored. A value in
    /// braces, such as {name}, is replaced by the name entry from the Public section through
    /// IniParser.ini_load.
    /// </summary>
    private RulesConfig ParseRule(string rawContent)
    {
        var config = new RulesConfig();
        var parts = rawContent.Split('|');

        // 解析配置参数
        if (parts.Length > 6 && !string.IsNullOrWhiteSpace(parts[6]))
            config.port = parts[6].Trim();
        if (parts.Length > 7)
            config.ssl = parts[7].Trim();
        if (parts.Length > 9)
        {
            string raw = parts[9].Trim();
            if (raw.StartsWith("{") && raw.EndsWith("}"))
            {
                string key = raw.Trim('{', '}');
                config.dltest = IniParser.ini_load("Public", key);
            }
            else
            {
                config.dltest = raw;
            }
        }

        // 解析IP列表（支持{key}引用）
        if (parts.Length > 2)
        {
            config.IPs = parts[2].Split(',')
                .Select(ip =>
                {
                    ip = ip.Trim();
                    if (ip.StartsWith("{") && ip.EndsWith("}"))
                    {
                        string key = ip.Trim('{', '}');
                        return IniParser.ini_load("Public", key);
                    }
                    return ip;
                })
                .SelectMany(x => x.Split(','))
                .ToArray();
        }

        // 解析域名（保持原始分割方式）
        if (parts.Length > 3)
        {
            // Domains are trimmed and empty entries dropped, so "a.com, ,b.com" yields two
            // domains.
            config.Domains = parts[3].Split(',')
                .Select(d => d.Trim())
                .Where(d => !string.IsNullOrEmpty(d))
                .ToArray();
        }

        return config;
    }

    /// <summary>
    /// Holds the parsed rule fields. A field missing from the rule keeps its default, so port falls
    /// back to "443", and an empty ssl or dltest skips the matching stage.
    /// </summary>
    private class RulesConfig
    {
        public string[] IPs { get; set; } = Array.Empty<string>();
        public string port { get; set; } = "443";
        public string ssl { get; set; } = "";
        public string dltest { get; set; } = "";
        public string[] Domains { get; set; } = Array.Empty<string>();
    }
}
