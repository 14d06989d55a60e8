/*
 * Turns finished probe results into three outputs: a multi-line text report for one node, a CSV
 * file and a JSON file. Both file writers order nodes by Index and show that index as one-based.
 * The CSV has 25 columns: 15 summary columns, then five per protocol for SOCKS5 and then HTTP
 * CONNECT. Those protocol names must match the Protocol strings on the attempts, or the protocol
 * columns stay at the defaults of a blank attempt. Every CSV cell passes through CsvCell for
 * quoting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace NodeProbe
{
    public static class Exporter
    {
        public static string DetailText(ProbeResult r)
        {
            var s = new StringBuilder();
            s.AppendLine("节点：" + r.Node).AppendLine("状态：" + r.Status);
            s.AppendLine("观测时间：" + r.FinishedAt);
            foreach (var a in r.Attempts)
            {
                s.AppendLine().AppendLine("【" + a.Protocol + "】" + a.Status);
                s.AppendLine("连接：" + a.Connection + "　认证：" + a.Authentication + "　隧道：" + a.Tunnel);
                s.AppendLine("出口：" + Show(a.ExitIp) + "　请求延迟：" + Milliseconds(a.LatencyMs));
                s.AppendLine(a.Detail);
            }
            s.AppendLine().AppendLine("【本次出口属性】");
            // Uses the first successful attempt, which is the same one the probe picks for the
            // summary. With no success, a blank attempt is used so no null reference is thrown.
            s.AppendLine("对应出口：" + Show(r.ExitIp) + "　所选协议：" + (r.Attempts.FirstOrDefault(a => a.Success) ?? new ProbeAttempt()).Protocol);
            s.AppendLine("国家：" + Show(r.Country) + "　城市：" + Show(r.City));
            s.AppendLine("ISP：" + Show(r.Isp) + "　ASN：" + Show(r.Asn) + "　组织：" + Show(r.Organization));
            s.AppendLine("住宅 / 机房：" + r.NetworkType);
            s.AppendLine("证据与不确定性：" + r.Evidence);
            s.AppendLine().AppendLine("【数据来源】").AppendLine(r.Sources);
            s.AppendLine().AppendLine("【说明】").AppendLine(r.Notes);
            return s.ToString();
        }
        /// <summary>
        /// Replaces null or empty text with a dash so missing values stay visible in the report.
        /// </summary>
        private static string Show(string value) { return string.IsNullOrEmpty(value) ? "—" : value; }
        /// <summary>
        /// Rounds to whole milliseconds with invariant formatting, e.g. 123.6 gives "124 ms"; null
        /// gives a dash.
        /// </summary>
        private static string Milliseconds(double? value) { return value == null ? "—" : value.Value.ToString("0", CultureInfo.InvariantCulture) + " ms"; }

        /// <summary>
        /// Every cell is quoted and embedded quotes are doubled, so a"b becomes "a""b". Null
        /// becomes an empty quoted cell.
        /// </summary>
        internal static string CsvCell(string value)
        {
            value = value ?? "";
            string trimmed = value.TrimStart();
            // A leading tab, CR or LF is tested on the untrimmed value, because TrimStart would
            // remove it. Values whose first non-blank character is =, +, - or @ get an apostrophe,
            // so "-5" is written as "'-5" and spreadsheets read it as text, not a formula.
            if (value.StartsWith("\t") || value.StartsWith("\r") || value.StartsWith("\n") || (trimmed.Length > 0 && "=+-@".IndexOf(trimmed[0]) >= 0)) value = "'" + value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        public static void SaveCsv(string path, IEnumerable<ProbeResult> results)
        {
            var rows = new StringBuilder();
            var headers = new[] { "序号", "代理地址（不含凭据）", "节点状态", "可用协议", "本行属性对应出口IP", "国家", "城市", "ISP", "ASN", "组织", "住宅/机房判断", "判断证据与不确定性", "数据来源", "说明", "检测时间", "SOCKS5状态", "SOCKS5认证", "SOCKS5出口IP", "SOCKS5请求延迟ms", "SOCKS5说明", "HTTP状态", "HTTP认证", "HTTP出口IP", "HTTP请求延迟ms", "HTTP说明" };
            rows.AppendLine(string.Join(",", headers.Select(CsvCell).ToArray()));
            foreach (var r in results.OrderBy(item => item.Index))
            {
                // The 15 values here must stay in the same order as the first 15 headers.
                var line = new List<string> { (r.Index + 1).ToString(CultureInfo.InvariantCulture), r.Node, r.Status, r.Protocol, r.ExitIp, r.Country, r.City, r.Isp, r.Asn, r.Organization, r.NetworkType, r.Evidence, r.Sources, r.Notes, r.FinishedAt };
                foreach (string protocol in new[] { "SOCKS5", "HTTP CONNECT" })
                {
                    var a = r.Attempts.FirstOrDefault(item => item.Protocol == protocol) ?? new ProbeAttempt();
                    // Latency is written as an empty string when missing, not the dash the text
                    // report uses.
                    line.Add(a.Status); line.Add(a.Authentication); line.Add(a.ExitIp); line.Add(a.LatencyMs.HasValue ? a.LatencyMs.Value.ToString("0", CultureInfo.InvariantCulture) : ""); line.Add(a.Detail);
                }
                rows.AppendLine(string.Join(",", line.Select(CsvCell).ToArray()));
            }
            // The UTF-8 byte-order mark lets spreadsheet programs detect the encoding of the
            // Chinese headers.
            File.WriteAllText(path, rows.ToString(), new UTF8Encoding(true));
        }

        public static void SaveJson(string path, IEnumerable<ProbeResult> results)
        {
            // The anonymous property names become the JSON keys as written, snake_case included,
            // and index is one-based.
            var nodes = results.OrderBy(r => r.Index).Select(r => new {
                index = r.Index + 1, node = r.Node, status = r.Status, protocol = r.Protocol, authentication = r.Authentication,
                latency_ms = r.LatencyMs, exit_ip = r.ExitIp, country = r.Country, city = r.City, isp = r.Isp, asn = r.Asn,
                organization = r.Organization, network_type = r.NetworkType, evidence = r.Evidence, sources = r.Sources, notes = r.Notes, observed_at = r.FinishedAt,
                attempts = r.Attempts.Select(a => new { protocol = a.Protocol, connection = a.Connection, authentication = a.Authentication, tunnel = a.Tunnel, status = a.Status, exit_ip = a.ExitIp, latency_ms = a.LatencyMs, detail = a.Detail }).ToArray()
            }).ToArray();
            var payload = new {
                generator = "本机代理节点检测器", version = "1.0.0", generated_at = DateTimeOffset.Now.ToString("o"),
                secret_policy = "不含代理用户名或密码；查询服务仅接收出口 IP。",
                caution = "延迟为代理 HTTPS 请求全程；住宅/机房来自第三方数据库，可能误判。false 或缺失不证明住宅。每个协议可能观察到不同出口。",
                nodes
            };
            // Serialize throws if the JSON exceeds 16 MiB or nests deeper than 30 levels.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 30 };
            File.WriteAllText(path, serializer.Serialize(payload), new UTF8Encoding(false));
        }
    }
}
