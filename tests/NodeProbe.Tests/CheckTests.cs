/*
 * Drives the probe engine and the main window against the local proxies named in Helpers and
 * checks what each node reports. Run parses text with ProxyParser and feeds the nodes to
 * ProbeEngine.Run with a two-second timeout. It collects results through a callback and sorts them
 * by Index, so assertions can address nodes by input position. The engine tests cover per-node
 * exit and lookup fields, metadata switched off, refusals per protocol and cancellation. The
 * window tests paste nodes, start a check, pump messages until it ends, and close the form
 * mid-run.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NodeProbe.Tests
{
    // These run through stubs/services: Debian's proxies on loopback and the lookup stand-in.
    public class CheckTests
    {
        private static List<ProbeResult> Run(string lines, bool metadata = true)
        {
            // A concurrent bag, because the callback may be invoked from engine threads; its order
            // carries no meaning, hence the sort on Index below.
            var results = new ConcurrentBag<ProbeResult>();
            ProbeEngine.Run(ProxyParser.Parse(lines), new ProbeOptions { TimeoutSeconds = 2, IncludeMetadata = metadata }, CancellationToken.None, results.Add);
            return results.OrderBy(r => r.Index).ToList();
        }

        [Fact]
        public void EachNodeGetsItsOwnExitAndLookupFields()
        {
            // Four distinct proxies in this order, so after the Index sort r[0] to r[3] map to
            // them one to one.
            var r = Run(string.Join("\n", Helpers.SocksWithLogin, Helpers.HttpWithLogin, Helpers.SocksFallbackExit, Helpers.SocksUnknownExit));
            Assert.All(r, x => Assert.Equal("可用", x.Status));
            // Each proxy has its own exit address, so results swapped between nodes would fail
            // here.
            Assert.Equal(new[] { "127.0.0.2", "127.0.0.3", "127.0.0.4", "127.0.0.5" }, r.Select(x => x.ExitIp));
            Assert.Equal(new[] { "SOCKS5", "HTTP CONNECT", "SOCKS5", "SOCKS5" }, r.Select(x => x.Protocol));

            Assert.Equal("用户名密码协商通过", r[0].Authentication);
            Assert.Equal(new[] { "Germany", "Frankfurt", "Example Hosting GmbH", "AS64501", "来源标记：机房 / 托管" }, new[] { r[0].Country, r[0].City, r[0].Isp, r[0].Asn, r[0].NetworkType });
            Assert.Contains("api.ipquery.io/127.0.0.2", r[0].Sources);
            Assert.Equal("隧道允许；未证明强制认证", r[1].Authentication);
            Assert.Equal("来源标记：移动网络", r[1].NetworkType);

            // For the third node the lookup answer came from ipwho.is, and the network type is
            // reported as undetermined rather than guessed.
            Assert.Equal(new[] { "Canada", "AS64503", "无法确定住宅 / 机房" }, new[] { r[2].Country, r[2].Asn, r[2].NetworkType });
            Assert.Contains("ipwho.is/127.0.0.4", r[2].Sources);

            // When every lookup fails, the location fields stay empty, yet Status above is still
            // available: a lookup failure does not fail the node.
            Assert.Equal("", r[3].Country);
            Assert.Equal("外部属性查询失败，住宅 / 机房属性未知；出口连通结果仍有效。", r[3].Evidence);
            Assert.Contains("备用位置查询：ipwho.is 查询失败", r[3].Notes);
        }

        [Fact]
        public void MetadataOffLeavesTheNetworkTypeUnqueried()
        {
            var r = Run(Helpers.SocksWithLogin, metadata: false).Single();
            Assert.Equal("127.0.0.2", r.ExitIp);
            Assert.Equal("未查询", r.NetworkType);
            Assert.Equal("", r.Country);
        }

        [Fact]
        public void RefusedLoginsAndDeadPortsAreReportedPerProtocol()
        {
            // In order: a wrong login on the SOCKS port, a wrong login on the HTTP port, port 1,
            // and no login on the SOCKS port that requires one.
            var r = Run(string.Join("\n", "127.0.0.1:21080:probe:wrong", "127.0.0.1:28888:probe:wrong", "127.0.0.1:1:u:p", "127.0.0.1:21080"));
            Assert.All(r, x => Assert.Equal("未通过", x.Status));
            Assert.All(r, x => Assert.Equal("", x.ExitIp));
            // Attempts[0] is the SOCKS5 try and Attempts[1] the HTTP CONNECT try, the same order
            // the export tests build by hand.
            Assert.Equal("用户名密码被拒绝", r[0].Attempts[0].Authentication);
            // tinyproxy refuses a CONNECT with a wrong login as 401, which the code reports as a refused tunnel.
            Assert.Equal("HTTP 401", r[1].Attempts[1].Tunnel);
            // Nothing answered on port 1, so every protocol attempt stops at the connection step.
            Assert.All(r[2].Attempts, a => Assert.Equal("未连接", a.Connection));
            Assert.Equal("无可用认证方法", r[3].Attempts[0].Authentication);
        }

        [Fact]
        public void CancellingStopsTheRunWithoutThrowing()
        {
            using (var cancel = new CancellationTokenSource())
            {
                var results = new ConcurrentBag<ProbeResult>();
                var nodes = ProxyParser.Parse(string.Join("\n", Enumerable.Repeat(Helpers.SocksUnknownExit, 8)));
                // Concurrency 1 runs the nodes one after another, and the callback cancels after
                // the first result. A single collected result and a normal return show that the
                // run stops between nodes without throwing.
                ProbeEngine.Run(nodes, new ProbeOptions { TimeoutSeconds = 2, Concurrency = 1 }, cancel.Token, r => { results.Add(r); cancel.Cancel(); });
                Assert.Single(results);
            }
        }

        [Fact]
        public void TheWindowChecksPastedNodes()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                Helpers.Paste(form, Helpers.SocksWithLogin + "\n" + Helpers.SocksFallbackExit);
                Button start = Helpers.Find<Button>(form, "开始检测");
                start.PerformClick();
                // The button caption returns to its start text only when the run has finished, so
                // this loop waits for the end of the check.
                Helpers.PumpUntil(() => start.Text == "开始检测");

                DataGridView grid = Helpers.Find<DataGridView>(form);
                // Column 1 holds the status and column 5 the exit address.
                Assert.Equal(new[] { "可用", "可用" }, grid.Rows.Cast<DataGridViewRow>().Select(row => row.Cells[1].Value));
                Assert.Equal(new[] { "127.0.0.2", "127.0.0.4" }, grid.Rows.Cast<DataGridViewRow>().Select(row => row.Cells[5].Value));
                Assert.True(Helpers.Find<Button>(form, "导出 CSV").Enabled);
                Assert.True(Helpers.Find<Button>(form, "导出 JSON").Enabled);

                // Selecting a row fills the multiline details box with that node's fields, here
                // the Canada lookup of the second node.
                grid.Rows[1].Selected = true;
                Assert.Contains("国家：Canada", Helpers.Find<TextBox>(form, box => box.Multiline).Text);
            }
        }

        [Fact]
        public void ClosingDuringACheckStopsItFirst()
        {
            MainForm form = new MainForm();
            form.Show();
            // Twenty nodes keep the check running when Close is called right after Start.
            Helpers.Paste(form, string.Join("\n", Enumerable.Repeat(Helpers.SocksUnknownExit, 20)));
            Helpers.Find<Button>(form, "开始检测").PerformClick();
            form.Close();
            // Close is held back while the run stops: the form stays alive and shows the stopping
            // label, then disposes itself once the current connections end.
            Assert.False(form.IsDisposed);
            Assert.NotNull(Helpers.Find<Label>(form, "正在停止，等待当前连接结束…"));
            Helpers.PumpUntil(() => form.IsDisposed);
        }
    }
}
