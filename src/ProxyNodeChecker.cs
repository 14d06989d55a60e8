/*
 * Parses pasted proxy node lines into specs, opens a TCP tunnel through a node by SOCKS5 or HTTP
 * CONNECT, sends one HTTPS GET over that tunnel, and maps the JSON reply onto a per-node result.
 * ProxyParser.Parse produces ProxySpec values. ProxyTransport.Open takes one spec and a protocol,
 * records progress on a ProbeAttempt, and returns a TunnelConnection whose timer and cancellation
 * registration can close the socket mid-call. HttpOverProxy.GetJson wraps that stream in TLS,
 * reads headers and body with bounded readers, and returns a dictionary that Metadata checks
 * against the queried IP before filling ProbeResult fields. Messages meant for display travel as
 * ProbeFailure, and Open and GetJson turn other exceptions into ProbeFailure unless cancellation
 * was requested.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace NodeProbe
{
    /// <summary>
    /// Node description built by the internal constructor, which ProxyParser.Parse calls.
    /// Credentials are internal, while Label and CredentialHint, the public text members, contain
    /// no username or password.
    /// </summary>
    public sealed class ProxySpec
    {
        public string Host { get; private set; }
        public int Port { get; private set; }
        internal string Username { get; private set; }
        internal string Password { get; private set; }
        /// <summary>
        /// True when either field is non-empty, so username "" with password "x" still counts as
        /// having credentials. Both fields must be non-null; Parse passes "" when a line has no
        /// credentials.
        /// </summary>
        internal bool HasCredentials { get { return Username.Length > 0 || Password.Length > 0; } }

        public string Label
        {
            get { return (Host.Contains(":") ? "[" + Host + "]" : Host) + ":" + Port; }
        }

        public string CredentialHint
        {
            // Returns one of two fixed strings chosen by HasCredentials; neither contains the
            // credential values.
            get { return HasCredentials ? "账号 / 密码已隐藏" : "无账号密码"; }
        }

        internal ProxySpec(string host, int port, string username, string password)
        {
            Host = host; Port = port; Username = username; Password = password;
        }

        public override string ToString() { return Label; }
    }

    public static class ProxyParser
    {
        /// <summary>
        /// Accepts one node per line as host:port or host:port:user:pass, with IPv6 hosts in
        /// brackets. Errors are collected per line rather than stopping at the first bad line, and
        /// a single FormatException carries up to 12 of them; a list is returned only when every
        /// non-skipped line parsed and the count is between 1 and 500.
        /// </summary>
        public static List<ProxySpec> Parse(string input)
        {
            // The cap counts characters, not bytes, and is checked before splitting. Null input is
            // treated as empty and ends in the "at least one node" error below.
            if (input != null && input.Length > 4200000) throw new FormatException("粘贴内容过大；一次最多 500 个节点，请分批检测。");
            List<ProxySpec> specs = new List<ProxySpec>();
            List<string> errors = new List<string>();
            string[] lines = (input ?? "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // Splitting on LF and trimming one trailing CR handles both LF and CRLF input.
                // Skipped blank and comment lines still advance i, so reported line numbers match
                // the pasted text.
                string line = lines[i].TrimEnd('\r');
                if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#")) continue;
                try
                {
                    if (line.Length > 8192) throw new FormatException("行过长");
                    string host; string rest;
                    // Bracketed form: end < 2 rejects "[]" and a missing close bracket, and the
                    // character after ']' must be ':'. For "[::1]:1080:u:p", end is 4, host is
                    // "::1" and rest is "1080:u:p". A scope suffix after '%' is rejected even
                    // though IPAddress.TryParse can accept one.
                    if (line.TrimStart().StartsWith("["))
                    {
                        line = line.TrimStart();
                        int end = line.IndexOf(']');
                        if (end < 2 || end + 1 >= line.Length || line[end + 1] != ':') throw new FormatException("IPv6 请写成 [地址]:端口:用户名:密码");
                        host = line.Substring(1, end - 1);
                        rest = line.Substring(end + 2);
                        IPAddress ip;
                        if (!IPAddress.TryParse(host, out ip) || ip.AddressFamily != AddressFamily.InterNetworkV6 || host.Contains("%")) throw new FormatException("IPv6 地址无效或含区域标识");
                    }
                    else
                    {
                        // The host ends at the first colon, so an IPv6 literal has to use the
                        // bracketed branch above.
                        int firstColon = line.IndexOf(':');
                        if (firstColon <= 0) throw new FormatException("需要 IP:端口:用户名:密码");
                        host = line.Substring(0, firstColon).Trim();
                        rest = line.Substring(firstColon + 1);
                        IPAddress ip;
                        // A host passes as an IP literal or as a name of 1–253 letters, digits,
                        // dots and hyphens that starts and ends with a letter or digit.
                        if (!IPAddress.TryParse(host, out ip) && !Regex.IsMatch(host, "^(?=.{1,253}$)[A-Za-z0-9](?:[A-Za-z0-9.-]*[A-Za-z0-9])?$")) throw new FormatException("主机地址无效");
                    }
                    // Splitting into at most three parts lets the password contain colons:
                    // "1080:user:pa:ss" gives port "1080", username "user" and password "pa:ss".
                    string[] parts = rest.Split(new char[] { ':' }, 3);
                    int port;
                    // NumberStyles.None rejects signs, thousands separators and inner spaces, so
                    // "+80" and "1,080" fail; the value must then fall in 1–65535.
                    if (!int.TryParse(parts[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535) throw new FormatException("端口必须为 1–65535");
                    // One part means no credentials and three parts means username plus password;
                    // two parts would be a username without a password. With three parts the
                    // username may be empty, as in "1080::secret".
                    if (parts.Length == 2) throw new FormatException("用户名后还需冒号和密码；无认证可写 IP:端口");
                    string username = parts.Length == 3 ? parts[1] : "";
                    string password = parts.Length == 3 ? parts[2] : "";
                    // Only a trailing CR is trimmed per line and NUL is never split out, so these
                    // characters can still appear inside a field and are caught here.
                    if (username.IndexOfAny(new char[] { '\r', '\n', '\0' }) >= 0 || password.IndexOfAny(new char[] { '\r', '\n', '\0' }) >= 0 || host.IndexOfAny(new char[] { '\r', '\n', '\0' }) >= 0) throw new FormatException("含不支持的控制字符");
                    specs.Add(new ProxySpec(host, port, username, password));
                }
                catch (FormatException error) { errors.Add("第 " + (i + 1) + " 行：" + error.Message); }
            }
            // This message is appended after all per-line errors, so with more than 12 line errors
            // the 12-entry cut below drops it.
            if (specs.Count > 500) errors.Add("一次最多导入 500 个节点，请分批检测。");
            if (errors.Count > 0) throw new FormatException(string.Join(Environment.NewLine, errors.GetRange(0, Math.Min(12, errors.Count)).ToArray()));
            if (specs.Count == 0) throw new FormatException("请粘贴至少一个节点。");
            return specs;
        }
    }

    /// <summary>
    /// Settings holder with defaults of 10 seconds, 4 and true.
    /// </summary>
    public sealed class ProbeOptions
    {
        public int TimeoutSeconds = 10; public int Concurrency = 4; public bool IncludeMetadata = true;
    }

    /// <summary>
    /// Progress record for one protocol attempt. Open and the handshakes overwrite Connection,
    /// Authentication and Tunnel as each step passes or fails, so after a failure the fields show
    /// how far the attempt got; the initial strings are the not-connected, not-checked and
    /// not-established states.
    /// </summary>
    public sealed class ProbeAttempt
    {
        public string Protocol = "";
        public string Connection = "未连接";
        public string Authentication = "未检测";
        public string Tunnel = "未建立";
        internal bool Success;
        public double? LatencyMs;
        public string Status = "未完成";
        public string ExitIp = "";
        public string Detail = "";
    }

    /// <summary>
    /// Per-node summary. NetworkType starts as undetermined and Evidence as having no third-party
    /// data until Metadata replaces them, and the Apply methods append to Notes instead of
    /// overwriting it.
    /// </summary>
    public sealed class ProbeResult
    {
        public int Index;
        public string Node = "";
        public string Status = "等待检测";
        public string Protocol = "";
        public string Authentication = "";
        public double? LatencyMs;
        public string ExitIp = ""; public string Country = ""; public string City = "";
        public string Isp = ""; public string Asn = ""; public string Organization = "";
        public string NetworkType = "无法确定";
        public string Evidence = "尚无第三方数据。";
        public string Sources = "";
        public string Notes = "";
        public string FinishedAt = "";
        public List<ProbeAttempt> Attempts = new List<ProbeAttempt>();
    }

    /// <summary>
    /// Exception whose message is written for display. The catch blocks in Open and GetJson rethrow
    /// it unchanged and replace other exceptions with generic ProbeFailure text, so raw exception
    /// messages are not passed on.
    /// </summary>
    internal sealed class ProbeFailure : Exception
    {
        internal ProbeFailure(string safeMessage) : base(safeMessage) { }
    }

    /// <summary>
    /// Owns the socket, a one-shot watchdog timer and a cancellation registration. Abort closes the
    /// client from either callback, which makes a blocked read or write on the probing thread fail;
    /// TimedOut lets the catch blocks tell that case apart from other errors. GetJson replaces
    /// Stream with its TLS wrapper, so Dispose closes the outermost stream.
    /// </summary>
    internal sealed class TunnelConnection : IDisposable
    {
        internal readonly TcpClient Client;
        internal Timer Timer;
        internal CancellationTokenRegistration Registration;
        /// <summary>
        /// Written on the timer thread and read on the probing thread, hence volatile.
        /// </summary>
        internal volatile bool TimedOut;
        public Stream Stream { get; internal set; }
        internal TunnelConnection(TcpClient client) { Client = client; }
        internal void Abort() { try { Client.Close(); } catch { } }
        public void Dispose()
        {
            // Stream disposal errors are swallowed because Abort from the timer or cancel callback
            // may already have closed the socket; Abort then closes the client in every case.
            if (Timer != null) Timer.Dispose(); Registration.Dispose();
            try { if (Stream != null) Stream.Dispose(); } catch { }
            Abort();
        }
    }

    internal static class ProxyTransport
    {
        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked for; a return of 0 means the
        /// peer closed, which becomes a ProbeFailure instead of a short array. A count of 0 returns
        /// an empty array without reading.
        /// </summary>
        internal static byte[] ReadExact(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int n = stream.Read(buffer, offset, count - offset);
                if (n == 0) throw new ProbeFailure("对端在协议完成前关闭连接。");
                offset += n;
            }
            return buffer;
        }

        /// <summary>
        /// Reads one byte at a time so that no byte past the line is taken from the stream; the
        /// body or tunnel data that follows a header block must stay unread. Bytes are decoded as
        /// ASCII, so non-ASCII bytes become '?'.
        /// </summary>
        internal static string ReadLine(Stream stream, int maxBytes)
        {
            List<byte> bytes = new List<byte>();
            // The limit counts the trailing CR, so a line may hold up to maxBytes - 1 bytes before
            // the CRLF. A bare LF without a preceding CR is rejected as malformed.
            while (bytes.Count <= maxBytes)
            {
                int value = stream.ReadByte();
                if (value < 0) throw new ProbeFailure("响应不完整。");
                if (value == 10)
                {
                    if (bytes.Count == 0 || bytes[bytes.Count - 1] != 13) throw new ProbeFailure("响应行格式异常。");
                    return Encoding.ASCII.GetString(bytes.ToArray(), 0, bytes.Count - 1);
                }
                bytes.Add((byte)value);
            }
            throw new ProbeFailure("响应头过长。");
        }

        /// <summary>
        /// The status line "HTTP/1.1 200 OK" splits into "HTTP/1.1", "200" and "OK", giving status
        /// 200. After it come at most 100 header lines with at most 32768 characters in total,
        /// ended by a blank line. Names are matched case-insensitively, and a repeated name has its
        /// values joined with commas.
        /// </summary>
        internal static Dictionary<string, string> ReadHeaders(Stream stream, out int status)
        {
            string line = ReadLine(stream, 8192);
            string[] parts = line.Split(' ');
            if (parts.Length < 2 || !parts[0].StartsWith("HTTP/1.") || !int.TryParse(parts[1], out status)) throw new ProbeFailure("不是有效的 HTTP 响应。");
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The running total counts decoded characters without the CRLF, starting with the
            // status line.
            int total = line.Length;
            for (int count = 0; count < 100; count++)
            {
                line = ReadLine(stream, 8192);
                total += line.Length;
                if (total > 32768) throw new ProbeFailure("响应头过长。");
                if (line.Length == 0) return headers;
                int colon = line.IndexOf(':');
                if (colon <= 0) throw new ProbeFailure("响应头格式异常。");
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                if (headers.ContainsKey(name)) headers[name] += "," + value; else headers[name] = value;
            }
            throw new ProbeFailure("响应头数量过多。");
        }

        /// <summary>
        /// Arms one deadline before connecting that covers the TCP connect and the proxy handshake,
        /// and registers cancellation to close the socket. An IPv6 literal needs a TcpClient
        /// created for that family; hostnames and IPv4 use the default constructor. The returned
        /// tunnel keeps its timer running, so GetJson's TLS exchange runs under the same deadline.
        /// </summary>
        internal static TunnelConnection Open(ProxySpec node, string protocol, string targetHost, int targetPort, int timeoutSeconds, CancellationToken cancel, ProbeAttempt attempt)
        {
            cancel.ThrowIfCancellationRequested();
            IPAddress literal;
            TcpClient client = IPAddress.TryParse(node.Host, out literal) && literal.AddressFamily == AddressFamily.InterNetworkV6
                ? new TcpClient(AddressFamily.InterNetworkV6) : new TcpClient();
            TunnelConnection tunnel = new TunnelConnection(client);
            // Values below 1 second are raised to 1, and 10 becomes 10000 ms; the same value
            // drives the timer, the connect wait and the socket and stream timeouts.
            int timeout = Math.Max(1, timeoutSeconds) * 1000;
            tunnel.Timer = new Timer(_ => { tunnel.TimedOut = true; tunnel.Abort(); }, null, timeout, Timeout.Infinite);
            tunnel.Registration = cancel.Register(tunnel.Abort);
            try
            {
                Task connect = client.ConnectAsync(node.Host, node.Port);
                // Wait returns false on timeout and throws OperationCanceledException when cancel
                // is signalled; the socket is then closed by Dispose in the catch block.
                if (!connect.Wait(timeout, cancel)) throw new ProbeFailure("连接代理超时。");
                attempt.Connection = "TCP 已连接";
                client.NoDelay = true; client.ReceiveTimeout = timeout; client.SendTimeout = timeout;
                tunnel.Stream = client.GetStream();
                tunnel.Stream.ReadTimeout = timeout; tunnel.Stream.WriteTimeout = timeout;
                if (protocol == "SOCKS5") SocksHandshake(tunnel.Stream, node, targetHost, targetPort, attempt);
                else if (protocol == "HTTP CONNECT") HttpHandshake(tunnel.Stream, node, targetHost, targetPort, attempt);
                else throw new ProbeFailure("不支持的代理协议。");
                return tunnel;
            }
            catch (Exception error)
            {
                // TimedOut is read before Dispose, and cancellation is checked first so a
                // cancelled probe surfaces as OperationCanceledException. When the timer closes
                // the socket, the blocked call throws an I/O exception, so the flag rather than
                // the exception type identifies a timeout; ProbeFailure passes through and
                // anything else gets generic text.
                bool timedOut = tunnel.TimedOut; tunnel.Dispose(); cancel.ThrowIfCancellationRequested();
                if (timedOut) throw new ProbeFailure("请求超时（TCP / 代理协商）。");
                if (error is ProbeFailure) throw;
                throw new ProbeFailure("无法完成代理连接或协商；请核对地址、端口、协议和网络。");
            }
        }

        /// <summary>
        /// The greeting is version 5, a method count and the methods: no-auth (0) and
        /// username/password (2) when credentials exist, else no-auth only. The reply is version
        /// and chosen method, where 0xFF means none is acceptable.
        /// </summary>
        private static void SocksHandshake(Stream stream, ProxySpec node, string host, int port, ProbeAttempt attempt)
        {
            byte[] greeting = node.HasCredentials ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 };
            stream.Write(greeting, 0, greeting.Length);
            byte[] response = ReadExact(stream, 2);
            if (response[0] != 5) throw new ProbeFailure("未识别为 SOCKS5 服务。");
            if (response[1] == 0xFF) { attempt.Authentication = "无可用认证方法"; throw new ProbeFailure("SOCKS5 拒绝所提供的认证方式。"); }
            // Method 2 is accepted only when credentials were given; chosen without credentials it
            // falls to the unsupported branch. The subnegotiation is version 1, username length,
            // username, password length, password: "ab" and "xyz" give 3 + 2 + 3 = 8 bytes. The
            // buffers are cleared after writing, and the reply must be exactly 1, 0.
            if (response[1] == 2 && node.HasCredentials)
            {
                byte[] user = Encoding.UTF8.GetBytes(node.Username), pass = Encoding.UTF8.GetBytes(node.Password);
                // Each length is sent in one byte and must be at least 1, so a line with an empty
                // username and a non-empty password fails here.
                if (user.Length < 1 || user.Length > 255 || pass.Length < 1 || pass.Length > 255) { attempt.Authentication = "凭据长度不受 SOCKS5 支持"; throw new ProbeFailure("SOCKS5 用户名和密码各需 1–255 个 UTF-8 字节；仍会尝试 HTTP。"); }
                byte[] auth = new byte[3 + user.Length + pass.Length];
                auth[0] = 1; auth[1] = (byte)user.Length; Buffer.BlockCopy(user, 0, auth, 2, user.Length);
                auth[2 + user.Length] = (byte)pass.Length; Buffer.BlockCopy(pass, 0, auth, 3 + user.Length, pass.Length);
                stream.Write(auth, 0, auth.Length); Array.Clear(auth, 0, auth.Length); Array.Clear(user, 0, user.Length); Array.Clear(pass, 0, pass.Length);
                response = ReadExact(stream, 2); if (response[0] != 1 || response[1] != 0) { attempt.Authentication = "用户名密码被拒绝"; throw new ProbeFailure("SOCKS5 返回认证失败。"); }
                attempt.Authentication = "用户名密码协商通过";
            }
            else if (response[1] == 0) attempt.Authentication = node.HasCredentials ? "未要求认证；所填凭据未验证" : "未要求认证";
            else { attempt.Authentication = "认证方式不支持"; throw new ProbeFailure("代理选择了未提供或不支持的 SOCKS5 认证方式。"); }
            // CONNECT with address type 3 (domain name): 5, 1, 0, 3, length, name bytes, then the
            // port big-endian, so 443 becomes 1, 187 and the request is 7 + length bytes.
            // Non-ASCII host characters encode as '?'.
            byte[] targetName = Encoding.ASCII.GetBytes(host);
            if (targetName.Length == 0 || targetName.Length > 255) throw new ProbeFailure("目标域名无效。");
            byte[] request = new byte[7 + targetName.Length]; request[0] = 5; request[1] = 1; request[2] = 0; request[3] = 3; request[4] = (byte)targetName.Length;
            Buffer.BlockCopy(targetName, 0, request, 5, targetName.Length); request[request.Length - 2] = (byte)(port >> 8); request[request.Length - 1] = (byte)(port & 255);
            stream.Write(request, 0, request.Length);
            // The reply's first four bytes are version, reply code, reserved and address type. The
            // bound address that follows (4 bytes for type 1, 16 for type 4, a length byte plus
            // name for type 3) and its 2 port bytes are read and discarded, so the next byte read
            // is the first byte from the target.
            response = ReadExact(stream, 4);
            if (response[0] != 5 || response[2] != 0) throw new ProbeFailure("SOCKS5 CONNECT 响应异常。");
            if (response[1] != 0) { attempt.Tunnel = "建立失败（代码 " + response[1] + "）"; throw new ProbeFailure("SOCKS5 已响应，但目标 HTTPS 隧道被拒绝或不可达（代码 " + response[1] + "）。"); }
            int bind;
            if (response[3] == 1) bind = 4; else if (response[3] == 4) bind = 16; else if (response[3] == 3) bind = ReadExact(stream, 1)[0]; else throw new ProbeFailure("SOCKS5 绑定地址类型无效。");
            ReadExact(stream, bind + 2); attempt.Tunnel = "已建立";
        }

        /// <summary>
        /// With credentials, Basic auth is Base64 of UTF-8 "user:pass", so "a:b" becomes "YTpi".
        /// Only the header block of the proxy's reply is read. 407 means authentication was refused
        /// or not supported, and any other non-2xx status means the tunnel was refused. A 2xx reply
        /// does not show that the proxy checked the credentials, which is why that case is worded
        /// as unproven.
        /// </summary>
        private static void HttpHandshake(Stream stream, ProxySpec node, string host, int port, ProbeAttempt attempt)
        {
            string authority = host + ":" + port.ToString(CultureInfo.InvariantCulture);
            StringBuilder builder = new StringBuilder("CONNECT " + authority + " HTTP/1.1\r\nHost: " + authority + "\r\nProxy-Connection: keep-alive\r\n");
            if (node.HasCredentials)
            {
                byte[] credential = Encoding.UTF8.GetBytes(node.Username + ":" + node.Password);
                builder.Append("Proxy-Authorization: Basic ").Append(Convert.ToBase64String(credential)).Append("\r\n");
                Array.Clear(credential, 0, credential.Length);
            }
            builder.Append("\r\n");
            byte[] request = Encoding.ASCII.GetBytes(builder.ToString());
            stream.Write(request, 0, request.Length);
            Array.Clear(request, 0, request.Length);
            int status;
            // Headers are discarded; after a 2xx reply, bytes after the blank line belong to the
            // tunnel.
            ReadHeaders(stream, out status);
            if (status == 407) { attempt.Authentication = "HTTP 407：凭据未获接受或认证方式不支持"; throw new ProbeFailure("HTTP 代理要求认证或拒绝凭据；本工具仅支持 Basic 认证。"); }
            if (status < 200 || status >= 300) { attempt.Tunnel = "HTTP " + status; throw new ProbeFailure("HTTP CONNECT 未获允许（状态 " + status + "）。"); }
            attempt.Authentication = node.HasCredentials ? "隧道允许；未证明强制认证" : "未要求认证";
            attempt.Tunnel = "已建立";
        }
    }

    internal static class HttpOverProxy
    {
        /// <summary>
        /// Caps the body in bytes (256 KiB) and is also the serializer's JSON length limit in
        /// characters.
        /// </summary>
        internal const int BodyLimit = 262144;
        /// <summary>
        /// Opens a tunnel to port 443, completes TLS 1.2 with the default certificate validation
        /// and no revocation check, sends one GET with Connection: close, and returns the reply
        /// only if it is a JSON object. Compression other than identity, redirects, 429 and every
        /// status other than 200 become ProbeFailure. A JSON array or scalar fails the dictionary
        /// cast and is also rejected.
        /// </summary>
        internal static Dictionary<string, object> GetJson(ProxySpec node, string protocol, string host, string path, int timeoutSeconds, CancellationToken cancel, ProbeAttempt attempt)
        {
            using (TunnelConnection opened = ProxyTransport.Open(node, protocol, host, 443, timeoutSeconds, cancel, attempt))
            {
                try
                {
                    using (SslStream tls = new SslStream(opened.Stream, false))
                    {
                        // Assigning the TLS stream to the tunnel makes TunnelConnection.Dispose
                        // close the TLS layer as well as the socket; the watchdog timer from Open
                        // is still armed during this exchange.
                        opened.Stream = tls; tls.ReadTimeout = timeoutSeconds * 1000; tls.WriteTimeout = timeoutSeconds * 1000;
                        tls.AuthenticateAsClient(host, null, SslProtocols.Tls12, false);
                        byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: " + host + "\r\nAccept: application/json\r\nAccept-Encoding: identity\r\nUser-Agent: LocalNodeChecker/1.0\r\nConnection: close\r\n\r\n");
                        tls.Write(request, 0, request.Length);
                        int status;
                        Dictionary<string, string> headers = ProxyTransport.ReadHeaders(tls, out status);
                        if (status == 429) throw new ProbeFailure("查询服务限流（HTTP 429）；请降低并发并稍后重试。");
                        if (status >= 300 && status < 400) throw new ProbeFailure("查询服务返回重定向；为保护请求边界，工具不自动跟随。");
                        if (status != 200) throw new ProbeFailure("查询服务返回 HTTP " + status + "。");
                        string encoding;
                        if (headers.TryGetValue("Content-Encoding", out encoding) && !encoding.Equals("identity", StringComparison.OrdinalIgnoreCase)) throw new ProbeFailure("查询服务返回不支持的压缩格式。");
                        byte[] body = ReadBody(tls, headers);
                        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = BodyLimit, RecursionLimit = 20 };
                        Dictionary<string, object> data = serializer.DeserializeObject(Encoding.UTF8.GetString(body)) as Dictionary<string, object>;
                        if (data == null) throw new ProbeFailure("查询服务未返回预期 JSON 对象。");
                        cancel.ThrowIfCancellationRequested();
                        return data;
                    }
                }
                catch (Exception error)
                {
                    // Checks run in the same order as in Open. The InnerException chain is walked
                    // because the relevant cause can sit under wrapper exceptions: an
                    // AuthenticationException maps to a certificate or TLS message, one specific
                    // native Win32 error code maps to a local-environment message, and everything
                    // else gets generic text.
                    cancel.ThrowIfCancellationRequested();
                    if (opened.TimedOut) throw new ProbeFailure("HTTPS 请求超时。");
                    if (error is ProbeFailure) throw;
                    for (Exception probe = error; probe != null; probe = probe.InnerException)
                    {
                        if (probe is AuthenticationException) throw new ProbeFailure("HTTPS 证书或 TLS 验证失败；未关闭证书验证。");
                        Win32Exception native = probe as Win32Exception;
                        if (native != null && native.NativeErrorCode == unchecked((int)0x8009030E))
                            throw new ProbeFailure("Windows TLS 安全组件无法初始化（无可用安全凭据）；这是运行环境问题，不是代理密码错误。");
                    }
                    throw new ProbeFailure("HTTPS 请求失败或返回数据无效；这不一定表示代理认证失败。");
                }
            }
        }

        /// <summary>
        /// Chooses body framing in order: chunked Transfer-Encoding, then Content-Length, then
        /// reading until the peer closes, which the Connection: close request makes an end marker.
        /// Every path enforces BodyLimit. The Transfer-Encoding value, including comma-joined
        /// repeats, must equal "chunked" as a whole.
        /// </summary>
        internal static byte[] ReadBody(Stream stream, Dictionary<string, string> headers)
        {
            string value;
            using (MemoryStream body = new MemoryStream())
            {
            if (headers.TryGetValue("Transfer-Encoding", out value))
            {
                if (!value.Equals("chunked", StringComparison.OrdinalIgnoreCase)) throw new ProbeFailure("不支持的 HTTP 传输编码。");
                while (true)
                {
                    // Chunk extensions after ';' are dropped and the size is hex, so "1a;x=y"
                    // gives 26. The size must fit the remaining budget: after 262000 bytes, a
                    // chunk larger than 144 is rejected.
                    string line = ProxyTransport.ReadLine(stream, 128);
                    int ext = line.IndexOf(';');
                    if (ext >= 0) line = line.Substring(0, ext);
                    int chunk;
                    if (!int.TryParse(line, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out chunk) || chunk < 0 || chunk > BodyLimit - body.Length) throw new ProbeFailure("响应块长度无效或超出大小限制。");
                    if (chunk == 0)
                    {
                        // The zero-size chunk is followed by trailer lines up to a blank line; at
                        // most 20 are allowed, and their contents are ignored.
                        int trailers = 0;
                        while ((line = ProxyTransport.ReadLine(stream, 8192)).Length > 0)
                            if (++trailers > 20) throw new ProbeFailure("响应尾部过长。");
                        break;
                    }
                    byte[] data = ProxyTransport.ReadExact(stream, chunk); body.Write(data, 0, data.Length);
                    // Every chunk's data must be followed by CRLF before the next size line.
                    byte[] terminator = ProxyTransport.ReadExact(stream, 2);
                    if (terminator[0] != 13 || terminator[1] != 10) throw new ProbeFailure("响应块分隔符无效。");
                }
            }
            else if (headers.TryGetValue("Content-Length", out value))
            {
                int declared;
                // A declared length over the limit is rejected before any body byte is read.
                if (!int.TryParse(value, out declared) || declared < 0 || declared > BodyLimit) throw new ProbeFailure("响应大小无效或超出限制。");
                byte[] data = ProxyTransport.ReadExact(stream, declared); body.Write(data, 0, data.Length);
            }
            else
            {
                byte[] buffer = new byte[4096]; int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The limit is checked before each write, so the buffer never holds more than
                    // BodyLimit bytes.
                    if (body.Length + n > BodyLimit) throw new ProbeFailure("响应超出大小限制。");
                    body.Write(buffer, 0, n);
                }
            }
            return body.ToArray();
            }
        }
    }

    internal static class Metadata
    {
        /// <summary>
        /// A missing key or a non-object value gives an empty dictionary, so callers can chain
        /// lookups and test Count without null checks.
        /// </summary>
        internal static Dictionary<string, object> Obj(Dictionary<string, object> data, string key)
        {
            object value; return data.TryGetValue(key, out value) ? value as Dictionary<string, object> ?? new Dictionary<string, object>() : new Dictionary<string, object>();
        }

        /// <summary>
        /// Missing, null, nested-object and array values give "" (the serializer returns arrays as
        /// object[]). Numbers and booleans convert with the invariant culture, so 64512 gives
        /// "64512" and true gives "True". Control characters are removed and at most 256 characters
        /// are kept.
        /// </summary>
        internal static string Str(Dictionary<string, object> data, string key)
        {
            object value; if (!data.TryGetValue(key, out value) || value == null || value is Dictionary<string, object> || value is Array) return "";
            string result = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            return new string(result.Where(c => !char.IsControl(c)).Take(256).ToArray());
        }
        internal static bool? Bool(Dictionary<string, object> data, string key)
        {
            // Only real JSON booleans count; the string "true" gives null.
            object value; return data.TryGetValue(key, out value) && value is bool ? (bool?)value : null;
        }
        internal static string ValidIp(Dictionary<string, object> data, string key)
        {
            // Round-tripping through IPAddress normalizes the text, so "::0001" and "::1" both
            // become "::1" and compare equal in VerifyIp.
            IPAddress ip; string value = Str(data, key); if (!IPAddress.TryParse(value, out ip)) throw new ProbeFailure("查询服务未返回有效 IP 地址。");
            return ip.ToString();
        }
        private static void VerifyIp(Dictionary<string, object> data, string queriedIp)
        {
            if (ValidIp(data, "ip") != IPAddress.Parse(queriedIp).ToString()) throw new ProbeFailure("查询服务返回的 IP 与本次查询不一致，已忽略数据。");
        }
        /// <summary>
        /// Requires the echoed IP to match the query and at least one of the location and isp
        /// objects to be non-empty before it fills anything. Classification checks is_datacenter
        /// true first, then is_mobile true, then is_datacenter false; a missing or non-boolean
        /// is_datacenter is never read as false. For example, is_datacenter absent with is_mobile
        /// true takes the mobile branch and reports is_datacenter as missing.
        /// </summary>
        internal static void ApplyIpQuery(ProbeResult result, Dictionary<string, object> data, string queriedIp)
        {
            VerifyIp(data, queriedIp);
            Dictionary<string, object> location = Obj(data, "location"), isp = Obj(data, "isp"), risk = Obj(data, "risk");
            if (location.Count == 0 && isp.Count == 0) throw new ProbeFailure("IPQuery 未返回位置或网络信息。");
            result.Country = Str(location, "country"); result.City = Str(location, "city");
            result.Isp = Str(isp, "isp"); result.Asn = Str(isp, "asn"); result.Organization = Str(isp, "org");
            result.Sources = "出口：https://www.ipify.org/\r\n位置 / ASN / 属性：https://api.ipquery.io/" + Uri.EscapeDataString(queriedIp) + "?format=json\r\n文档：https://ipquery.io/";
            bool? dc = Bool(risk, "is_datacenter"), mobile = Bool(risk, "is_mobile");
            if (dc == true)
            {
                result.NetworkType = "来源标记：机房 / 托管";
                result.Evidence = "IPQuery risk.is_datacenter=true。第三方数据库标记，单一来源，可能过时或误判；不能保证实际物理线路属性。";
            }
            else if (mobile == true)
            {
                result.NetworkType = "来源标记：移动网络";
                result.Evidence = "IPQuery risk.is_mobile=true；is_datacenter=" + (dc.HasValue ? dc.Value.ToString().ToLowerInvariant() : "缺失") + "。移动网络不等同于住宅，住宅属性未确认；单一数据库来源可能误判。";
            }
            else if (dc == false)
            {
                result.NetworkType = "未标记机房；住宅未确认";
                result.Evidence = "IPQuery risk.is_datacenter=false。仅表示该数据库未标记为机房，不能反推为住宅、家宽、独享、干净或真实用户线路。";
            }
            else
            {
                result.NetworkType = "无法确定住宅 / 机房";
                result.Evidence = "IPQuery 未提供布尔值 risk.is_datacenter。无法据此分类；缺失字段不按 false 处理。";
            }
            result.Notes += "位置为数据库估计，并非 GPS 或门牌定位。属性仅代表所选协议本次出口。";
            List<string> flags = new List<string>();
            // Only flags present as booleans are listed: is_proxy=false, is_vpn absent,
            // is_tor=false and is_mobile=true give "is_proxy=false；is_tor=false；is_mobile=true".
            foreach (string key in new string[] { "is_proxy", "is_vpn", "is_tor", "is_mobile" })
            {
                bool? value = Bool(risk, key); if (value.HasValue) flags.Add(key + "=" + value.Value.ToString().ToLowerInvariant());
            }
            if (flags.Count > 0) result.Evidence += "\r\n其他来源标记：" + string.Join("；", flags.ToArray()) + "。未标记也不代表不存在。";
        }

        /// <summary>
        /// success must be the boolean true before anything else is read, then the echoed IP is
        /// verified. Unlike ApplyIpQuery, empty location fields are accepted. A non-empty ASN gets
        /// an "AS" prefix, so "64512" becomes "AS64512", and NetworkType is always set to
        /// undetermined because this reply is not used for classification.
        /// </summary>
        internal static void ApplyIpWho(ProbeResult result, Dictionary<string, object> data, string queriedIp)
        {
            bool? success = Bool(data, "success"); if (success != true) throw new ProbeFailure("ipwho.is 查询失败或配额不足。");
            VerifyIp(data, queriedIp);
            Dictionary<string, object> connection = Obj(data, "connection");
            result.Country = Str(data, "country"); result.City = Str(data, "city");
            result.Isp = Str(connection, "isp"); string asn = Str(connection, "asn"); result.Asn = asn.Length > 0 ? "AS" + asn : "";
            result.Organization = Str(connection, "org");
            result.NetworkType = "无法确定住宅 / 机房";
            result.Evidence = "备用服务 ipwho.is 免费接口不提供住宅 / 机房判断；不能只凭 ISP 或 ASN 名称推断。";
            result.Sources = "出口：https://www.ipify.org/\r\n位置 / ASN：https://ipwho.is/" + Uri.EscapeDataString(queriedIp) + "\r\n文档：https://ipwhois.io/documentation";
            result.Notes += "已使用备用服务；位置为数据库估计，可能与其他来源不同。";
        }
    }
}
