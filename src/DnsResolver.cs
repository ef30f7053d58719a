/*
 * Resolves host names to IP addresses in three ways: plain DNS over UDP, plain DNS over TCP, and
 * an HTTP-based lookup whose text reply is scanned for addresses. It can also fetch TXT records
 * over UDP. The UDP and TCP paths build the same wire-format query with CreateDnsQuery and read
 * answers with ParseDnsResponse, which keeps only A and AAAA records. The TCP path adds a two-byte
 * length prefix to each message. Every public method catches its own errors and returns an empty
 * array rather than throwing.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
namespace JalsaVio {
    public class DnsResolver {
        /// <summary>
        /// Sends an A query and an AAAA query on one socket and merges the addresses from both
        /// replies; waits at most about five seconds for the pair.
        /// </summary>
        public static async Task<IPAddress[]> ResolveDomain_53UDP(string domain, string dnsServer, int dnsPort = 53) {
            try {
                // Only a literal IPv4 or IPv6 address is accepted here, not a host name; the
                // exception thrown is caught by the outer handler and becomes an empty result.
                if (!IPAddress.TryParse(dnsServer, out var dnsServerAddress)) {
                    throw new ArgumentException("Invalid DNS server address.");
                }
                using (var udpClient = new UdpClient()) {
                    udpClient.Client.ReceiveTimeout = 5000;
                    udpClient.Client.SendTimeout = 5000;
                    // Connecting the UDP client fixes the remote endpoint, so the sends need no
                    // address and only datagrams from that server are received.
                    udpClient.Connect(dnsServerAddress, dnsPort);
                    byte[] queryA = CreateDnsQuery(domain, 1);
                    byte[] queryAAAA = CreateDnsQuery(domain, 28);
                    await udpClient.SendAsync(queryA, queryA.Length);
                    await udpClient.SendAsync(queryAAAA, queryAAAA.Length);
                    // Each receive takes whichever datagram arrives next, so receiveTaskA may hold
                    // the AAAA reply. ParseDnsResponse accepts both record types, so the merged
                    // set is the same in either order.
                    var receiveTaskA = udpClient.ReceiveAsync();
                    var receiveTaskAAAA = udpClient.ReceiveAsync();
                    var timeoutTask = Task.Delay(5000);
                    // 等待所有响应或超时
                    var allReceiveTask = Task.WhenAll(receiveTaskA, receiveTaskAAAA);
                    // WhenAll finishes only when both replies are in; the delay bounds the wait
                    // when one reply never arrives.
                    var completedTask = await Task.WhenAny(allReceiveTask, timeoutTask);
                    if (completedTask == timeoutTask) {
                        // 超时，返回已收到的部分结果
                        List<IPAddress> partialAddresses = new List<IPAddress>();
                        // On timeout, a reply that did arrive is still used, so one family of
                        // addresses can be returned without the other.
                        if (receiveTaskA.IsCompletedSuccessfully) {
                            partialAddresses.AddRange(ParseDnsResponse((await receiveTaskA).Buffer));
                        }
                        if (receiveTaskAAAA.IsCompletedSuccessfully) {
                            partialAddresses.AddRange(ParseDnsResponse((await receiveTaskAAAA).Buffer));
                        }
                        return partialAddresses.ToArray();
                    }
                    // 所有响应都收到
                    List<IPAddress> addresses = new List<IPAddress>();
                    if (receiveTaskA.IsCompletedSuccessfully) {
                        addresses.AddRange(ParseDnsResponse((await receiveTaskA).Buffer));
                    }
                    if (receiveTaskAAAA.IsCompletedSuccessfully) {
                        addresses.AddRange(ParseDnsResponse((await receiveTaskAAAA).Buffer));
                    }
                    return addresses.ToArray();
                }
            }
            catch {
                // 任何异常都返回空结果
                return Array.Empty<IPAddress>();
            }
        }
        /// <summary>
        /// Builds a standard DNS query message: a 12-byte header followed by one question for the
        /// given record type (1 = A, 28 = AAAA, 16 = TXT) in class IN.
        /// </summary>
        private static byte[] CreateDnsQuery(string domain, int type) {
            // Random transaction id in 0..65534; replies are not matched against it anywhere in
            // this class.
            ushort transactionId = (ushort)RandomNumberGenerator.GetInt32(0, 65535);
            // Header fields in network byte order: id, flags 0x0100 (only recursion desired set),
            // QDCOUNT = 1, and zero answer, authority and additional counts.
            byte[] header = { (byte)(transactionId >> 8), (byte)transactionId, 0x01, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            List<byte> question = new List<byte>();
            // Each label length is written as a single byte. A trailing dot (a fully qualified
            // name) adds no empty label.
            foreach (var label in domain.TrimEnd('.').Split('.')) {
                question.Add((byte)label.Length);
                question.AddRange(Encoding.ASCII.GetBytes(label));
            }
            question.Add(0x00); // Terminate the domain
            question.Add((byte)(type >> 8)); // High byte of QTYPE (A or AAAA)
            question.Add((byte)type); // Low byte of QTYPE
            question.Add(0x00); // High byte of QCLASS (IN)
            question.Add(0x01); // Low byte of QCLASS (IN)
            // For "example.com" with type 1 this is 12 header bytes plus 17 question bytes, 29 in
            // all.
            return header.Concat(question).ToArray();
        }
        /// <summary>
        /// Reads ANCOUNT from bytes 6-7, skips the echoed question, then walks the answer records
        /// and collects every A (4-byte) and AAAA (16-byte) address.
        /// </summary>
        private static IPAddress[] ParseDnsResponse(byte[] response) {
            if (response.Length < 12) return Array.Empty<IPAddress>();
            int answerCount = (response[6] << 8) | response[7];
            if (answerCount == 0) return Array.Empty<IPAddress>();
            int offset = 12;
            while (offset < response.Length && response[offset] != 0) offset++;
            // The loop above stops on the zero byte ending the question name; the 5 bytes skipped
            // are that zero plus 2-byte QTYPE and 2-byte QCLASS. For a question name "a.b"
            // starting at 12, the zero sits at 16 and the answer starts at 21.
            offset += 5; // Skip to the answer section
            List<IPAddress> addresses = new List<IPAddress>();
            for (int i = 0; i < answerCount; i++) {
                // A record needs at least 12 bytes before its data: a 2-byte name, type, class,
                // 4-byte TTL and RDLENGTH.
                if (offset + 12 > response.Length) {
                    // 数据不足以解析下一个记录，中断解析并返回已解析的结果
                    break;
                }
                // Each answer name is taken to be a 2-byte compression pointer.
                offset += 2; // Skip name pointer
                int type = (response[offset] << 8) | response[offset + 1];
                // The 8 bytes passed here are the 2-byte type, 2-byte class and 4-byte TTL,
                // leaving offset on RDLENGTH.
                offset += 8; // Skip type and class
                int rdLength = (response[offset] << 8) | response[offset + 1];
                offset += 2;
                // Both the declared length and the bytes actually left in the buffer are checked
                // before building an address.
                if ((type == 1 && rdLength == 4 && offset + 4 <= response.Length) || // IPv4 记录
                    (type == 28 && rdLength == 16 && offset + 16 <= response.Length)) // IPv6 记录
                {
                    addresses.Add(new IPAddress(response.Skip(offset).Take(rdLength).ToArray()));
                }
                // Records of other types, such as a CNAME in front of the address, are stepped
                // over by their RDLENGTH.
                offset += rdLength;
            }
            return addresses.ToArray();
        }
        /// <summary>
        /// Sends one TXT query and returns each TXT record as a string, with a two-second limit;
        /// any failure yields an empty array.
        /// </summary>
        public static async Task<string[]> ResolveTxtRecord_53UDP(string domain, string dnsServer, int dnsPort = 53) {
            try {
                if (!IPAddress.TryParse(dnsServer, out var dnsServerAddress)) {
                    return Array.Empty<string>();
                }
                using (var udpClient = new UdpClient()) {
                    udpClient.Client.ReceiveTimeout = 2000;
                    udpClient.Client.SendTimeout = 2000;
                    udpClient.Connect(dnsServerAddress, dnsPort);
                    byte[] queryTXT = CreateDnsQuery(domain, 16);
                    await udpClient.SendAsync(queryTXT, queryTXT.Length);
                    var receiveTask = udpClient.ReceiveAsync();
                    var completedTask = await Task.WhenAny(receiveTask, Task.Delay(2000));
                    // A receive that faulted also counts as no answer here.
                    if (completedTask != receiveTask || !receiveTask.IsCompletedSuccessfully) {
                        return Array.Empty<string>();
                    }
                    var result = await receiveTask;
                    return ParseTxtDnsResponse(result.Buffer);
                }
            }
            catch {
                return Array.Empty<string>();
            }
        }
        /// <summary>
        /// Walks the answer section like ParseDnsResponse, but accepts both compressed and
        /// uncompressed owner names and collects only type 16 records.
        /// </summary>
        private static string[] ParseTxtDnsResponse(byte[] response) {
            try {
                if (response.Length < 12) return Array.Empty<string>();
                int answerCount = (response[6] << 8) | response[7];
                if (answerCount == 0) return Array.Empty<string>();
                int offset = 12;
                while (offset < response.Length && response[offset] != 0) offset++;
                offset += 5; // Skip to the answer section
                List<string> txtRecords = new List<string>();
                for (int i = 0; i < answerCount; i++) {
                    if (offset + 12 > response.Length) {
                        break;
                    }
                    // 跳过域名指针
                    if ((response[offset] & 0xC0) == 0xC0) {
                        // The top two bits 11 mark a 2-byte pointer to a name elsewhere in the
                        // message.
                        offset += 2;
                    }
                    else {
                        // An uncompressed name is walked to its zero terminator, and the increment
                        // after the loop steps past that zero.
                        while (offset < response.Length && response[offset] != 0) {
                            offset++;
                        }
                        offset++;
                    }
                    // Ten more bytes are needed for type, class, TTL and RDLENGTH.
                    if (offset + 10 > response.Length) break;
                    int type = (response[offset] << 8) | response[offset + 1];
                    offset += 2;
                    offset += 2; // Skip class
                    offset += 4; // Skip TTL
                    int rdLength = (response[offset] << 8) | response[offset + 1];
                    offset += 2;
                    // TXT data is a run of length-prefixed strings that are joined with no
                    // separator: data 05 'hello' 05 'world' gives "helloworld".
                    if (type == 16 && rdLength > 0 && offset + rdLength <= response.Length) // TXT record
                    {
                        int txtOffset = offset;
                        StringBuilder txtBuilder = new StringBuilder();
                        while (txtOffset < offset + rdLength) {
                            int length = response[txtOffset];
                            txtOffset++;
                            // A string whose length runs past the record data is dropped, but
                            // txtOffset still advances and ends the loop.
                            if (txtOffset + length <= offset + rdLength) {
                                txtBuilder.Append(Encoding.UTF8.GetString(response, txtOffset, length));
                            }
                            txtOffset += length;
                        }
                        // A record whose strings are all empty or dropped adds nothing.
                        if (txtBuilder.Length > 0) {
                            txtRecords.Add(txtBuilder.ToString());
                        }
                    }
                    offset += rdLength;
                }
                return txtRecords.ToArray();
            }
            catch {
                return Array.Empty<string>();
            }
        }
        /// <summary>
        /// URL is a template in which {IP_Type} and {Domain} are replaced; Get_Type picks which
        /// http_client call fetches it, and remoteIp is passed only to the HTTP_HELLO call.
        /// </summary>
        public static async Task<IPAddress[]> ResolveDomain_DOH(string domain, string URL, string IP_Type, string Get_Type, string remoteIp) {
            try {
                string requestUrl = URL.Replace("{IP_Type}", IP_Type).Replace("{Domain}", domain);
                byte[] jsonResponse;
                if (Get_Type == "HTTP") {
                    jsonResponse = await http_client.HttpGet(requestUrl, null, null);
                }
                else if (Get_Type == "HTTP_HELLO") {
                    jsonResponse = await http_client.HttpGet_clienthello(requestUrl, remoteIp, "isjson");
                }
                else {
                    // Any other Get_Type value ends in the catch below and returns an empty array.
                    throw new ArgumentException("Unsupported Get_Type", nameof(Get_Type));
                }
                // Debug.WriteLine is compiled only into builds with DEBUG defined.
                System.Diagnostics.Debug.WriteLine(System.Text.Encoding.UTF8.GetString(jsonResponse));
                return ParseDoHResponse(System.Text.Encoding.UTF8.GetString(jsonResponse));
            }
            catch {
                return Array.Empty<IPAddress>();
            }
        }
        /// <summary>
        /// Does not parse JSON: it pulls out every substring shaped like an IPv4 or IPv6 address
        /// anywhere in the text, so an address in any field is returned and duplicates are kept.
        /// </summary>
        private static IPAddress[] ParseDoHResponse(string response) {
            try {
                List<IPAddress> addresses = new List<IPAddress>();
                var ipv4Matches = Regex.Matches(response, @"\b(?:[0-9]{1,3}\.){3}[0-9]{1,3}\b");
                foreach (Match match in ipv4Matches) {
                    if (IPAddress.TryParse(match.Value, out var address)) {
                        addresses.Add(address);
                    }
                }
                // Candidates must contain at least one colon followed by hex digits; IPv4 results
                // are listed before IPv6.
                var ipv6Matches = Regex.Matches(response, @"\b([a-fA-F0-9:]+:+)+[a-fA-F0-9]+\b");
                foreach (Match match in ipv6Matches) {
                    if (IPAddress.TryParse(match.Value, out var address)) {
                        addresses.Add(address);
                    }
                }
                return addresses.ToArray();
            }
            catch {
                return Array.Empty<IPAddress>();
            }
        }
        /// <summary>
        /// Sends A and AAAA queries over one TCP connection and reads the two length-prefixed
        /// replies in order; the socket is IPv4 only, so dnsServer must be an IPv4 address to
        /// connect.
        /// </summary>
        public static async Task<IPAddress[]> ResolveDomain_53TCP(string domain, string dnsServer, int dnsPort = 53) {
            Socket? socket = null;
            try {
                if (!IPAddress.TryParse(dnsServer, out var dnsServerAddress)) {
                    throw new ArgumentException("Invalid DNS server address.");
                }
                // One five-second token covers the connect, both writes and all reads together,
                // not each step separately.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5))) {
                    // 创建 TCP socket
                    socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    socket.SendTimeout = 5000;
                    socket.ReceiveTimeout = 5000;
                    try {
                        socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.AddSourceMembership, 1);
                    }
                    catch {
                        // 某些平台不支持此选项，可以忽略
                    }
                    // 使用超时连接
                    var connectTask = socket.ConnectAsync(new IPEndPoint(dnsServerAddress, dnsPort));
                    // If the token fires first, the delay ends as canceled, WhenAny still returns
                    // it, and the timeout branch runs.
                    var timeoutTask = Task.Delay(5000, cts.Token);
                    var completedTask = await Task.WhenAny(connectTask, timeoutTask);
                    if (completedTask == timeoutTask) {
                        socket.Close();
                        return Array.Empty<IPAddress>();
                    }
                    // 确保连接成功
                    await connectTask;
                    // The stream is given ownership of the socket, so disposing it also closes the
                    // socket.
                    using (var networkStream = new NetworkStream(socket, true))
                    {
                        networkStream.ReadTimeout = 5000;
                        networkStream.WriteTimeout = 5000;
                        // TCP DNS 需要在消息前添加2字节的长度
                        byte[] queryA = CreateDnsQueryTCP(domain, 1);
                        byte[] queryAAAA = CreateDnsQueryTCP(domain, 28);
                        // 发送 A 和 AAAA 记录查询
                        await networkStream.WriteAsync(queryA, 0, queryA.Length, cts.Token);
                        await networkStream.WriteAsync(queryAAAA, 0, queryAAAA.Length, cts.Token);
                        List<IPAddress> addresses = new List<IPAddress>();
                        // 读取 A 记录响应
                        byte[] lengthBuffer = new byte[2];
                        // Each reply is a 2-byte big-endian length followed by that many bytes; if
                        // the first read fails, the next read still starts at whatever bytes come
                        // next on the stream.
                        if (await ReadExactWithTimeoutAsync(networkStream, lengthBuffer, 0, 2, cts.Token)) {
                            // Example: length bytes 0x00 0x2D mean a 45-byte message follows.
                            int length = (lengthBuffer[0] << 8) | lengthBuffer[1];
                            byte[] responseA = new byte[length];
                            if (await ReadExactWithTimeoutAsync(networkStream, responseA, 0, length, cts.Token)) {
                                addresses.AddRange(ParseDnsResponse(responseA));
                            }
                        }
                        // 读取 AAAA 记录响应
                        if (await ReadExactWithTimeoutAsync(networkStream, lengthBuffer, 0, 2, cts.Token)) {
                            int length = (lengthBuffer[0] << 8) | lengthBuffer[1];
                            byte[] responseAAAA = new byte[length];
                            if (await ReadExactWithTimeoutAsync(networkStream, responseAAAA, 0, length, cts.Token)) {
                                addresses.AddRange(ParseDnsResponse(responseAAAA));
                            }
                        }
                        return addresses.ToArray();
                    }
                }
            }
            catch (OperationCanceledException) {
                return Array.Empty<IPAddress>();
            }
            catch {
                // 任何异常都返回空结果
                return Array.Empty<IPAddress>();
            }
            finally {
                // Runs on every path, including the early timeout return.
                socket?.Dispose();
            }
        }
        // 帮助方法：安全地读取指定长度的数据，带超时
        private static async Task<bool> ReadExactWithTimeoutAsync(NetworkStream stream, byte[] buffer, int offset, int count, CancellationToken cancellationToken) {
            // Loops because ReadAsync may return fewer bytes than asked; false means the peer
            // closed the connection first or the read threw, including on cancellation.
            try {
                int totalRead = 0;
                while (totalRead < count) {
                    int read = await stream.ReadAsync(buffer, offset + totalRead, count - totalRead, cancellationToken);
                    if (read == 0) return false; // 连接关闭
                    totalRead += read;
                }
                return true;
            }
            catch {
                return false;
            }
        }
        private static byte[] CreateDnsQueryTCP(string domain, int type) {
            byte[] udpQuery = CreateDnsQuery(domain, type); // 复用现有方法
            // Prepends the big-endian length of the UDP-format query; a 29-byte query gets the
            // prefix 0x00 0x1D.
            byte[] tcpQuery = new byte[2];
            // 添加长度前缀
            tcpQuery[0] = (byte)(udpQuery.Length >> 8);
            tcpQuery[1] = (byte)(udpQuery.Length);
            // 复制 DNS 查询数据
            return tcpQuery.Concat(udpQuery).ToArray();
        }
        /// <summary>
        /// Same loop as ReadExactWithTimeoutAsync, without a cancellation token.
        /// </summary>
        private static async Task<bool> ReadExactAsync(NetworkStream stream, byte[] buffer, int offset, int count) {
            try {
                int totalRead = 0;
                while (totalRead < count) {
                    int read = await stream.ReadAsync(buffer, offset + totalRead, count - totalRead);
                    if (read == 0) return false; // 连接关闭
                    totalRead += read;
                }
                return true;
            }
            catch {
                return false;
            }
        }
    }
}
