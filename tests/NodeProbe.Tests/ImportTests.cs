/*
 * Covers how nodes get in: pasting into the main window, the manual import dialog, the help dialog
 * and ProxyParser itself. Window tests paste through the clipboard via Helpers and read the grid.
 * Modal dialogs are closed by the Helpers timer, which must be set up before the click because the
 * modal call blocks until the dialog closes. Parser tests pin down the accepted forms, error
 * messages carrying 1-based line numbers, and the limits on node count and listed errors.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace NodeProbe.Tests
{
    public class ImportTests
    {
        [Fact]
        public void PasteFillsTheGridWithoutCredentialsAndClearEmptiesIt()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                // CRLF line ends and a trailing newline are accepted. The grid shows host:port
                // only, with a tooltip saying the credentials are hidden.
                Helpers.Paste(form, "1.2.3.4:8080:alice:hunter2\r\n127.0.0.1:21082\r\n");
                DataGridView grid = Helpers.Find<DataGridView>(form);
                Assert.Equal(new[] { "1.2.3.4:8080", "127.0.0.1:21082" }, grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value));
                Assert.Equal("账号 / 密码已隐藏", grid.Rows[0].Cells[0].ToolTipText);
                Assert.True(Helpers.Find<Button>(form, "开始检测").Enabled);

                // Clearing empties the grid and disables start again, since nothing is left to
                // check.
                Helpers.Find<Button>(form, "清空").PerformClick();
                Assert.Equal(0, grid.Rows.Count);
                Assert.False(Helpers.Find<Button>(form, "开始检测").Enabled);
            }
        }

        [Fact]
        public void PastingABadLineShowsAMessageAndKeepsTheList()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                Helpers.Paste(form, "1.2.3.4:8080");
                Func<bool> shown = Helpers.CloseDialogWhenShown("请检查节点格式");
                // The missing password makes this paste fail, and the list from the first paste
                // survives unchanged.
                Helpers.Paste(form, "1.2.3.4:8080:user");
                Assert.True(shown());
                Assert.Equal("1.2.3.4:8080", Helpers.Find<DataGridView>(form).Rows[0].Cells[0].Value);
            }
        }

        [Fact]
        public void ManualDialogImportsTypedLines()
        {
            using (ImportForm dialog = new ImportForm())
            {
                dialog.Show();
                TextBox input = Helpers.Find<TextBox>(dialog);
                // The IPv6 node keeps its brackets in the label. After import the text box is
                // emptied and the dialog result is OK.
                input.Text = "[2001:db8::1]:1080:u:p\r\nproxy.example.com:3128";
                Helpers.Find<Button>(dialog, "导入节点").PerformClick();
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                Assert.Equal(new[] { "[2001:db8::1]:1080", "proxy.example.com:3128" }, dialog.ImportedNodes.Select(n => n.Label));
                Assert.Equal("", input.Text);
            }
        }

        [Fact]
        public void HelpShowsTheBuiltInGuide()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                Func<bool> shown = Helpers.CloseDialogWhenShown("使用说明");
                Helpers.Find<Button>(form, "使用说明").PerformClick();
                Assert.True(shown());
            }
        }

        [Fact]
        public void ParserReadsEveryAcceptedForm()
        {
            // Comment lines, blank lines and leading spaces are skipped, and the IPv6 host is
            // stored without brackets. Everything after the username, colons included, is the
            // password, so pa:ss:word stays whole.
            var nodes = ProxyParser.Parse("# comment\r\n\r\n1.2.3.4:8080:user:pass\r\n  proxy.example.com:3128:u:p\n[2001:db8::1]:1080:u:p\n5.6.7.8:1080:user:pa:ss:word\n9.9.9.9:80\n");
            Assert.Equal(new[] { "1.2.3.4:8080", "proxy.example.com:3128", "[2001:db8::1]:1080", "5.6.7.8:1080", "9.9.9.9:80" }, nodes.Select(n => n.Label));
            Assert.Equal("2001:db8::1", nodes[2].Host);
            Assert.Equal("user", nodes[3].Username);
            Assert.Equal("pa:ss:word", nodes[3].Password);
            Assert.False(nodes[4].HasCredentials);
            Assert.Equal("无账号密码", nodes[4].CredentialHint);
        }

        [Theory]
        [InlineData("1.2.3.4:80\n1.2.3.4:8080:user", "第 2 行：用户名后还需冒号和密码")]
        [InlineData("1.2.3.4:70000:u:p", "第 1 行：端口必须为 1–65535")]
        [InlineData("[fe80::1%eth0]:1080:u:p", "第 1 行：IPv6 地址无效或含区域标识")]
        [InlineData("[2001:db8::1]1080", "第 1 行：IPv6 请写成")]
        [InlineData("bad_host!:80:u:p", "第 1 行：主机地址无效")]
        [InlineData("1.2.3.4", "第 1 行：需要 IP:端口:用户名:密码")]
        [InlineData("# only a comment\n\n", "请粘贴至少一个节点。")]
        public void ParserRejectsBadInputWithTheLineNumber(string input, string message)
        {
            // StartsWith is used because the message may continue after the stated reason. Each
            // reason is prefixed with its 1-based line, so the first case names the second line.
            Assert.StartsWith(message, Assert.Throws<FormatException>(() => ProxyParser.Parse(input)).Message);
        }

        [Fact]
        public void ParserLimitsNodesAndShownErrors()
        {
            // Ports 1 to 501 give 501 lines. That many is refused as a whole, while exactly 500
            // parse.
            string many = string.Join("\n", Enumerable.Range(1, 501).Select(i => "10.0.0.1:" + i));
            Assert.Equal("一次最多导入 500 个节点，请分批检测。", Assert.Throws<FormatException>(() => ProxyParser.Parse(many)).Message);
            Assert.Equal(500, ProxyParser.Parse(string.Join("\n", Enumerable.Range(1, 500).Select(i => "10.0.0.1:" + i))).Count);

            string bad = string.Join("\n", Enumerable.Repeat("1.2.3.4:0", 20));
            string[] shown = Assert.Throws<FormatException>(() => ProxyParser.Parse(bad)).Message.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal(12, shown.Length);
            Assert.StartsWith("第 12 行", shown[11]);
        }
    }
}
