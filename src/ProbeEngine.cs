/*
 * Checks each proxy node by fetching its exit IP through it, first over SOCKS5 and then over HTTP
 * CONNECT. It can then look up location and network data through the same proxy, falling back to a
 * second lookup service on failure. Run checks the settings and starts up to Concurrency worker
 * tasks that share one interlocked cursor, so each node index is taken exactly once. Each result
 * goes to the callback in completion order, not list order. Cancellation stops workers between
 * nodes and aborts a node in progress through OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NodeProbe
{
    public static class ProbeEngine
    {
        public static void Run(List<ProxySpec> nodes, ProbeOptions options, CancellationToken cancel, Action<ProbeResult> callback)
        {
            if (options.TimeoutSeconds < 1 || options.TimeoutSeconds > 60 || options.Concurrency < 1 || options.Concurrency > 8)
                throw new ArgumentException("检测设置超出范围。");

            // Starts at -1 so the first Increment returns 0. With 3 workers and 5 nodes, the
            // increments return 0 to 4 for the nodes, then 5, 6 and 7, each ending one worker.
            int cursor = -1;
            var workers = new List<Task>();
            // Never starts more workers than nodes; with no nodes, WaitAll returns at once.
            for (int w = 0; w < Math.Min(options.Concurrency, nodes.Count); w++)
                workers.Add(Task.Run(() =>
                {
                    while (!cancel.IsCancellationRequested)
                    {
                        int i = Interlocked.Increment(ref cursor);
                        if (i >= nodes.Count) break;
                        // Only cancellation quietly ends a worker. Any other exception from
                        // TestNode or the callback faults its task, and WaitAll rethrows it as an
                        // AggregateException once all workers finish.
                        try
                        {
                            var result = TestNode(nodes[i], i, options, cancel);
                            // Runs on a pool thread and can be called by several workers at the
                            // same time.
                            callback(result);
                        }
                        catch (OperationCanceledException) { break; }
                    }
                }));
            Task.WaitAll(workers.ToArray());
        }

        internal static ProbeResult TestNode(ProxySpec node, int index, ProbeOptions options, CancellationToken cancel)
        {
            var report = new ProbeResult { Index = index, Node = node.Label };
            foreach (var protocol in new[] { "SOCKS5", "HTTP CONNECT" })
            {
                // Checked before each protocol, so a cancel takes effect between the SOCKS5 and
                // HTTP CONNECT attempts.
                cancel.ThrowIfCancellationRequested();
                var attempt = new ProbeAttempt { Protocol = protocol };
                // The attempt is added before the request, so failed attempts still appear in the
                // details and the exports.
                report.Attempts.Add(attempt);
                // Timing starts before the request, so latency covers the whole proxied HTTPS
                // exchange.
                var timer = Stopwatch.StartNew();
                // Only ProbeFailure is recorded as a failed attempt; other exceptions leave
                // TestNode.
                try
                {
                    var exit = HttpOverProxy.GetJson(node, protocol, "api64.ipify.org", "/?format=json", options.TimeoutSeconds, cancel, attempt);
                    attempt.ExitIp = Metadata.ValidIp(exit, "ip");
                    // Math.Round uses banker's rounding, e.g. 245.7 gives 246 and 244.5 gives 244.
                    attempt.LatencyMs = Math.Round(timer.Elapsed.TotalMilliseconds, 0);
                    attempt.Success = true;
                    attempt.Status = "可用（HTTPS 出口已验证）";
                    attempt.Detail = "延迟包含 TCP、代理协商、TLS 和出口查询，不是 ICMP ping。出口仅为本次连接快照。";
                }
                catch (ProbeFailure failure) { attempt.Status = "检测未通过"; attempt.Detail = failure.Message; }
            }

            // SOCKS5 is tried first, so it is chosen when both protocols succeed.
            var best = report.Attempts.FirstOrDefault(a => a.Success);
            if (best == null)
            {
                // Tells apart a node whose tunnel was set up but returned no valid exit IP from
                // one that failed outright.
                report.Status = report.Attempts.Any(a => a.Tunnel == "已建立") ? "隧道已建；出口未验证" : "未通过";
                report.Authentication = string.Join("；", report.Attempts.Select(a => a.Protocol + "：" + a.Authentication).ToArray());
                report.Notes = "单一测试目标失败可能由目标封锁、服务限流、TLS 或网络造成；不等同于密码错误，也不证明节点对所有网站不可用。";
                report.FinishedAt = DateTimeOffset.Now.ToString("o");
                // Returns early with no exit IP, sources or metadata, so those fields keep their
                // defaults.
                return report;
            }

            report.Status = "可用";
            // Lists every successful protocol, e.g. "SOCKS5 + HTTP CONNECT" when both work.
            report.Protocol = string.Join(" + ", report.Attempts.Where(a => a.Success).Select(a => a.Protocol).ToArray());
            report.Authentication = best.Authentication;
            report.LatencyMs = best.LatencyMs;
            report.ExitIp = best.ExitIp;
            report.Sources = "出口：https://www.ipify.org/ （api64.ipify.org）";
            report.Notes = "主行和地理信息取 " + best.Protocol + " 的本次出口；每个协议的出口和认证状态见明细。";
            // More than one distinct IP is possible only when both protocols succeeded with
            // different exits.
            if (report.Attempts.Where(a => a.Success).Select(a => a.ExitIp).Distinct().Count() > 1)
                report.Notes += " 两种协议观察到不同出口，可能存在轮换或分流。";

            if (options.IncludeMetadata)
            {
                cancel.ThrowIfCancellationRequested();
                try
                {
                    var meta = new ProbeAttempt();
                    // The lookup goes through the same node and protocol as the chosen attempt,
                    // with the exit IP escaped into the path. The meta attempt only collects the
                    // connection status GetJson writes.
                    var json = HttpOverProxy.GetJson(node, best.Protocol, "api.ipquery.io", "/" + Uri.EscapeDataString(report.ExitIp) + "?format=json", options.TimeoutSeconds, cancel, meta);
                    Metadata.ApplyIpQuery(report, json, report.ExitIp);
                }
                catch (ProbeFailure ex)
                {
                    report.Notes += " IPQuery：" + ex.Message;
                    // Cancellation is checked again so a cancelled run does not start the fallback
                    // lookup.
                    cancel.ThrowIfCancellationRequested();
                    try
                    {
                        var fallback = new ProbeAttempt();
                        var json = HttpOverProxy.GetJson(node, best.Protocol, "ipwho.is", "/" + Uri.EscapeDataString(report.ExitIp), options.TimeoutSeconds, cancel, fallback);
                        Metadata.ApplyIpWho(report, json, report.ExitIp);
                    }
                    catch (ProbeFailure ex2)
                    {
                        report.Notes += " 备用位置查询：" + ex2.Message;
                        // Evidence is only set here when both lookups fail, which leaves the
                        // connectivity result in place.
                        report.Evidence = "外部属性查询失败，住宅 / 机房属性未知；出口连通结果仍有效。";
                    }
                }
            }
            else
            {
                report.NetworkType = "未查询";
                report.Evidence = "已关闭位置与网络属性查询。出口 IP 仍由 ipify 经代理查询。";
            }
            // Round-trip ISO 8601 timestamp with the local UTC offset.
            report.FinishedAt = DateTimeOffset.Now.ToString("o");
            return report;
        }
    }
}
