/*
 * Wraps HttpClient for downloads with progress, single GET requests that can ask for DoH JSON, and
 * a timed download speed test. Each public method builds and disposes its own client through
 * CreateClient, so no connection or setting is shared between calls. Failures are written only to
 * Debug output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace JalsaVio
{
    /// <summary>
    /// HTTPS 请求：规则下载、DoH 查询和下载测速。Every method gives an empty result instead of
    /// throwing.
    /// </summary>
    public static class http_client
    {
        /// <summary>
        /// With a remoteIp the connection goes to that address (and remotePort, when given)
        /// instead of the resolved one, while SNI and Host stay the URL's host.
        /// </summary>
        private static HttpClient CreateClient(string? remoteIp, int? remotePort, TimeSpan timeout)
        {
            var handler = new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All };
            if (!string.IsNullOrEmpty(remoteIp))
            {
                // ConnectCallback replaces the handler's own DNS lookup and connect;
                // context.DnsEndPoint still holds the URL's host and port, which is where the
                // default port comes from.
                handler.ConnectCallback = async (context, cancellationToken) =>
                {
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    try
                    {
                        // IPAddress.Parse throws on text that is not an IP address; that error
                        // comes out of the request and lands in the calling method's catch.
                        await socket.ConnectAsync(IPAddress.Parse(remoteIp), remotePort ?? context.DnsEndPoint.Port, cancellationToken);
                        // Owning the socket means disposing the stream also closes the socket.
                        return new NetworkStream(socket, true);
                    }
                    catch
                    {
                        // No stream owns the socket yet, so a failed connect must close it here.
                        socket.Dispose();
                        throw;
                    }
                };
            }
            return new HttpClient(handler) { Timeout = timeout };
        }

        /// <summary>
        /// GET 下载，progress 报告 0-100 的百分比（服务器给出长度时）
        /// </summary>
        public static async Task<byte[]> HttpGet(string url, string? remoteIp, IProgress<double>? progress)
        {
            try
            {
                using var client = CreateClient(remoteIp, null, TimeSpan.FromSeconds(30));
                // ResponseHeadersRead returns once the headers arrive, so the body can be streamed
                // below and progress reported as it comes.
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                // A status outside 2xx throws here, which gives the caller an empty array.
                response.EnsureSuccessStatusCode();
                long? total = response.Content.Headers.ContentLength;
                await using var stream = await response.Content.ReadAsStreamAsync();
                var body = new MemoryStream();
                var buffer = new byte[16384];
                int read;
                while ((read = await stream.ReadAsync(buffer)) > 0)
                {
                    body.Write(buffer, 0, read);
                    // A missing Content-Length makes total null and the test false, so only the
                    // final 100 is reported. Example: with total 8,388,608 the first 16,384 bytes
                    // report 16,384 × 100 / 8,388,608 = 0.1953125.
                    if (total > 0) progress?.Report(body.Length * 100.0 / total.Value);
                }
                progress?.Report(100);
                return body.ToArray();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"HttpGet 失败: {url} {ex.Message}");
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// GET 请求；mode 为 "isjson" 时请求 JSON（DoH）
        /// </summary>
        public static async Task<byte[]> HttpGet_clienthello(string url, string? remoteIp, string? mode)
        {
            try
            {
                using var client = CreateClient(remoteIp, null, TimeSpan.FromSeconds(15));
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (mode == "isjson")
                {
                    // With this Accept header a DoH server answers in its JSON form; any other
                    // mode, null included, sends no Accept header.
                    request.Headers.Accept.ParseAdd("application/dns-json");
                }
                using var response = await client.SendAsync(request);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsByteArrayAsync();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"HttpGet_clienthello 失败: {url} {ex.Message}");
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// 测速：从 ip:port 下载 dltest，最多 5 秒，返回整数 Mbit/s，失败返回 0
        /// </summary>
        public static async Task<int> Speed_Test(string ip, string port, string dltest)
        {
            const int seconds = 5;
            long bytes = 0;
            // The stopwatch starts before the connect, so the connect and TLS handshake time
            // counts into elapsed and lowers the result.
            var stopwatch = Stopwatch.StartNew();
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
                // An infinite client timeout leaves the token source as the only limit, so the 5
                // seconds cover connect, headers and body together; a port that does not parse as
                // an int leaves the port from the URL.
                using var client = CreateClient(ip, int.TryParse(port, out int p) ? p : null, Timeout.InfiniteTimeSpan);
                using var response = await client.GetAsync(dltest, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                response.EnsureSuccessStatusCode();
                await using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
                var buffer = new byte[65536];
                int read;
                while ((read = await stream.ReadAsync(buffer, cts.Token)) > 0)
                {
                    bytes += read;
                }
            }
            catch (OperationCanceledException) when (bytes > 0)
            {
                // The time is up: what arrived so far is the measure.
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"测速失败: {ip} {ex.Message}");
                return 0;
            }
            // A cancel before any byte arrived skips the empty catch and returns 0 from the
            // general one; a body that ends before 5 seconds also gets here, with a shorter
            // elapsed. Max keeps the division away from zero.
            double elapsed = Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001);
            // Example: 31,250,000 bytes in 5 seconds gives 31,250,000 × 8 / 1,000,000 / 5 = 50
            // Mbit/s.
            return (int)Math.Round(bytes * 8 / 1_000_000.0 / elapsed);
        }
    }
}
