/*
 * Checks the three export forms (detail text, CSV and JSON), using one result from a real failed
 * probe and one built by hand. Results lists them with Index 1 first and gives the failing node a
 * username and password. The tests can then confirm that exports sort by Index and leave
 * credentials out. Each test gets a fresh temp folder that Dispose removes, and ParseCsv reads the
 * saved file back for cell-level assertions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace NodeProbe.Tests
{
    public class ExportTests : IDisposable
    {
        /// <summary>
        /// xUnit constructs the class anew for each test, so every test writes into its own empty
        /// folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public ExportTests() { Directory.CreateDirectory(folder); }
        /// <summary>
        /// The recursive delete removes the exported files along with the folder.
        /// </summary>
        public void Dispose() { Directory.Delete(folder, true); }

        // Two results as the engine returns them, out of order: one refused proxy given a login,
        // and one available node whose notes look like a spreadsheet formula.
        private static List<ProbeResult> Results()
        {
            ProxySpec refused = ProxyParser.Parse("127.0.0.1:1:alice:hunter2")[0];
            // A real probe against port 1 yields a failed result with Index 1, while the
            // credentials stay on its spec.
            ProbeResult failed = ProbeEngine.TestNode(refused, 1, new ProbeOptions { TimeoutSeconds = 1 }, CancellationToken.None);
            ProbeResult ok = new ProbeResult { Index = 0, Node = "5.6.7.8:1080", Status = "可用", Protocol = "HTTP CONNECT", ExitIp = "5.6.7.9", Notes = "=1+1", Country = "Japan" };
            ok.Attempts.Add(new ProbeAttempt { Protocol = "SOCKS5", Status = "检测未通过", Detail = "SOCKS5 返回认证失败。" });
            ok.Attempts.Add(new ProbeAttempt { Protocol = "HTTP CONNECT", Success = true, Status = "可用（HTTPS 出口已验证）", ExitIp = "5.6.7.9", LatencyMs = 123.4 });
            return new List<ProbeResult> { failed, ok };
        }

        [Fact]
        public void DetailsShowBothAttemptsAndTheChosenProtocol()
        {
            string text = Exporter.DetailText(Results()[1]);
            Assert.Contains("【SOCKS5】检测未通过", text);
            Assert.Contains("【HTTP CONNECT】可用（HTTPS 出口已验证）", text);
            // LatencyMs 123.4 appears in whole milliseconds as 123.
            Assert.Contains("出口：5.6.7.9　请求延迟：123 ms", text);
            // The SOCKS5 attempt has no exit or latency, so both show a dash.
            Assert.Contains("出口：—　请求延迟：—", text);
            Assert.Contains("所选协议：HTTP CONNECT", text);
            Assert.Contains("国家：Japan　城市：—", text);
        }

        [Fact]
        public void CsvHasABomFullRowsInIndexOrderAndNoCredentials()
        {
            string path = Path.Combine(folder, "r.csv");
            Exporter.SaveCsv(path, Results());
            byte[] bytes = File.ReadAllBytes(path);
            // The UTF-8 byte order mark EF BB BF must lead the file, and the text is decoded after
            // skipping those three bytes.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            string text = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
            Assert.DoesNotContain("alice", text);
            Assert.DoesNotContain("hunter2", text);

            List<List<string>> rows = ParseCsv(text);
            // A header plus two nodes. ParseCsv only closes a row at a newline, so this count also
            // requires the last row to end with one.
            Assert.Equal(3, rows.Count);
            Assert.All(rows, row => Assert.Equal(25, row.Count));
            // The first column numbers rows from 1: Index 0 gives 1 and Index 1 gives 2, so file
            // order follows Index, not list order.
            Assert.Equal(new[] { "1", "2" }, rows.Skip(1).Select(r => r[0]));
            // Notes =1+1 gets a leading apostrophe so that spreadsheets read it as text.
            Assert.Equal("'=1+1", rows[1][13]);
            Assert.Equal("123", rows[1][23]);
            // The node column carries host:port only, without alice:hunter2.
            Assert.Equal("127.0.0.1:1", rows[2][1]);
            Assert.Equal("未通过", rows[2][2]);
        }

        [Fact]
        public void CsvCellsThatLookLikeFormulasAreQuotedAsText()
        {
            // A leading space before the minus still counts as formula-like, as does a leading
            // tab. Every cell is wrapped in quotes, inner quotes are doubled, and null becomes an
            // empty quoted cell.
            Assert.Equal("\"' -1\"", Exporter.CsvCell(" -1"));
            Assert.Equal("\"'\tx\"", Exporter.CsvCell("\tx"));
            Assert.Equal("\"a \"\"b\"\"\"", Exporter.CsvCell("a \"b\""));
            Assert.Equal("\"\"", Exporter.CsvCell(null));
        }

        [Fact]
        public void JsonReadsBackInIndexOrderWithoutBomOrCredentials()
        {
            string path = Path.Combine(folder, "r.json");
            Exporter.SaveJson(path, Results());
            byte[] bytes = File.ReadAllBytes(path);
            // Unlike the CSV, there is no BOM here: the first byte is the opening brace.
            Assert.Equal((byte)'{', bytes[0]);
            string text = Encoding.UTF8.GetString(bytes);
            Assert.DoesNotContain("alice", text);
            Assert.DoesNotContain("hunter2", text);

            var nodes = (object[])((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text))["nodes"];
            var first = (Dictionary<string, object>)nodes[0];
            // JavaScriptSerializer returns small numbers as int, and the index is written 1-based,
            // so the hand-built Index 0 node comes first with 1.
            Assert.Equal(1, first["index"]);
            Assert.Equal("5.6.7.9", first["exit_ip"]);
            Assert.Equal(2, ((object[])first["attempts"]).Length);
            Assert.Equal("127.0.0.1:1", ((Dictionary<string, object>)nodes[1])["node"]);
        }

        /// <summary>
        /// A minimal CSV reader. Inside quotes a doubled quote is a literal quote, and commas or
        /// newlines are data. Outside quotes, commas split cells, carriage returns are dropped and
        /// a newline ends the row. The line "a ""b""",x followed by CRLF yields the cells a "b" and
        /// x.
        /// </summary>
        private static List<List<string>> ParseCsv(string text)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // This is checked before the quote toggle, so a doubled quote inside a quoted cell
                // is not read as the cell's end.
                if (quoted && c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (c == '"') quoted = !quoted;
                else if (quoted || (c != ',' && c != '\r' && c != '\n')) cell.Append(c);
                else if (c == ',') { row.Add(cell.ToString()); cell.Clear(); }
                else if (c == '\n') { row.Add(cell.ToString()); cell.Clear(); rows.Add(row); row = new List<string>(); }
            }
            return rows;
        }
    }
}
