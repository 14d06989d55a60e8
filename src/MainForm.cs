/*
 * Windows Forms window that takes proxy node lines from the clipboard or a dialog, checks them on
 * a background task and shows one grid row per node, with a details pane and CSV/JSON export.
 * Importing goes through ResetNodes, which replaces the node list, sizes the results array to
 * match and adds one placeholder row per node. StartAsync reads the option controls, runs
 * ProbeEngine.Run off the UI thread and marshals each result back with BeginInvoke to
 * ReceiveResult, which fills the row at the result's index. The nodes list, results array and grid
 * rows share one index space, so row i, nodes[i] and results[i] describe the same node. SetRunning
 * locks import and option controls during a run, and closing mid-run is deferred until the engine
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NodeProbe
{
    /// <summary>
    /// Main window. Apart from the button handlers, only the form's own event handlers and the
    /// background probe's callbacks reach its state, and those callbacks do so only through
    /// BeginInvoke.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Shared palette: ink for primary text, muted for secondary text, blue for primary buttons
        /// and the badge, line for the borders of secondary buttons.
        /// </summary>
        private readonly Color ink = Color.FromArgb(25, 42, 62);
        private readonly Color muted = Color.FromArgb(91, 109, 130);
        private readonly Color blue = Color.FromArgb(35, 102, 217);
        private readonly Color line = Color.FromArgb(222, 230, 240);

        private readonly Button paste = new Button();
        private readonly Button manual = new Button();
        private readonly Button clear = new Button();
        private readonly Button start = new Button();
        private readonly Button stop = new Button();
        private readonly Button exportCsv = new Button();
        private readonly Button exportJson = new Button();
        private readonly NumericUpDown concurrency = new NumericUpDown();
        private readonly NumericUpDown timeout = new NumericUpDown();
        private readonly CheckBox metadata = new CheckBox();
        private readonly Label count = new Label();
        private readonly Label summary = new Label();
        private readonly Label detailsTitle = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly DataGridView grid = new DataGridView();
        private readonly TextBox details = new TextBox();

        /// <summary>
        /// Current node list. ResetNodes replaces it as a whole and never edits it in place, so its
        /// indexes stay stable for a whole run.
        /// </summary>
        private List<ProxySpec> nodes = new List<ProxySpec>();
        /// <summary>
        /// One slot per node, parallel to nodes and grid rows; a null slot means no result has
        /// arrived for that node yet.
        /// </summary>
        private ProbeResult[] results = new ProbeResult[0];
        /// <summary>
        /// Non-null only between the start of a run and its cleanup in StartAsync. StopProbe uses
        /// this to tell whether a run is active.
        /// </summary>
        private CancellationTokenSource cancellation;
        private bool running;
        /// <summary>
        /// Set when the user tries to close during a run, so StartAsync closes the form itself once
        /// the engine has returned.
        /// </summary>
        private bool closeWhenStopped;
        /// <summary>
        /// Number of distinct node indexes that have a result. It drives the progress bar and the
        /// "x / n" text.
        /// </summary>
        private int completed;

        internal MainForm()
        {
            Text = "代理节点检测 · 本机工具";
            // Taking the icon from the executable can fail, and a missing icon is harmless, so any
            // exception is ignored.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = Color.FromArgb(245, 248, 252);
            ForeColor = ink;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1240, 820);
            MinimumSize = new Size(1100, 720);
            AutoScaleMode = AutoScaleMode.Dpi;
            BuildLayout();
            // With no nodes loaded yet, this leaves Start, Stop and both export buttons disabled.
            SetRunning(false);
            FormClosing += OnClosing;
        }

        /// <summary>
        /// Builds the single-column, seven-row layout: header, notice, import toolbar, options,
        /// grid, details pane and action bar. Only the grid row is sized by percent, so it takes
        /// all the vertical space left over when the window is resized.
        /// </summary>
        private void BuildLayout()
        {
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Padding = new Padding(24, 17, 24, 15);
            root.ColumnCount = 1;
            root.RowCount = 7;
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 77));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 49));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 47));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 164));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 51));
            Controls.Add(root);

            Panel header = new Panel();
            header.Dock = DockStyle.Fill;
            header.Margin = Padding.Empty;
            Label title = new Label();
            title.Text = "代理节点检测";
            title.Font = new Font(Font.FontFamily, 21F, FontStyle.Bold);
            title.AutoSize = true;
            title.Location = new Point(0, 0);
            Label subtitle = new Label();
            subtitle.Text = "批量检查 SOCKS5 / HTTP，查看出口与网络信息";
            subtitle.AutoSize = true;
            subtitle.ForeColor = muted;
            subtitle.Location = new Point(2, 42);
            Label badge = new Label();
            badge.Text = "本机运行  ·  凭据不导出";
            badge.AutoSize = true;
            badge.ForeColor = blue;
            badge.BackColor = Color.FromArgb(231, 239, 254);
            badge.Padding = new Padding(12, 7, 12, 7);
            badge.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            header.Controls.AddRange(new Control[] { title, subtitle, badge });
            // The badge is placed by hand against the header's right edge each time the header
            // resizes, 9 pixels from the top.
            header.Resize += delegate { badge.Location = new Point(header.ClientSize.Width - badge.Width, 9); };
            root.Controls.Add(header, 0, 0);

            Panel notice = new Panel();
            notice.Dock = DockStyle.Fill;
            notice.BackColor = Color.FromArgb(235, 242, 254);
            notice.Margin = new Padding(0, 4, 0, 9);
            notice.Padding = new Padding(13, 8, 13, 8);
            Label noticeText = new Label();
            noticeText.Dock = DockStyle.Fill;
            noticeText.Text = "隐私提示  账号密码仅发送给所填代理；工具不主动保存、不导出凭据。出口查询：ipify；位置/属性：IPQuery（备用 ipwho.is）。\r\n查询均经代理。普通 SOCKS5/HTTP 代理认证本身不加密。网络类型仅为有来源的推测，请在详情中核对。";
            noticeText.ForeColor = Color.FromArgb(56, 83, 128);
            noticeText.TextAlign = ContentAlignment.MiddleLeft;
            notice.Controls.Add(noticeText);
            root.Controls.Add(notice, 0, 1);

            TableLayoutPanel toolbar = new TableLayoutPanel();
            toolbar.Dock = DockStyle.Fill;
            toolbar.ColumnCount = 4;
            toolbar.Margin = Padding.Empty;
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 97));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            StyleButton(paste, "粘贴节点", true);
            StyleButton(manual, "手动输入…", false);
            StyleButton(clear, "清空", false);
            paste.Click += delegate { ImportClipboard(); };
            manual.Click += delegate { ImportManual(); };
            // Clearing is an import of an empty list, so it goes through the same reset path as a
            // real import.
            clear.Click += delegate { ResetNodes(new List<ProxySpec>()); };
            toolbar.Controls.Add(paste, 0, 0);
            toolbar.Controls.Add(manual, 1, 0);
            toolbar.Controls.Add(clear, 2, 0);
            count.Text = "尚未导入  ·  支持多行 IP:端口:用户名:密码";
            count.ForeColor = muted;
            count.Dock = DockStyle.Fill;
            count.TextAlign = ContentAlignment.MiddleRight;
            toolbar.Controls.Add(count, 3, 0);
            root.Controls.Add(toolbar, 0, 2);

            FlowLayoutPanel options = new FlowLayoutPanel();
            options.Dock = DockStyle.Fill;
            options.FlowDirection = FlowDirection.LeftToRight;
            options.WrapContents = false;
            options.Margin = Padding.Empty;
            options.Padding = new Padding(0, 6, 0, 0);
            metadata.Text = "查询位置、ISP / ASN 和网络属性";
            metadata.AutoSize = true;
            metadata.Checked = true;
            metadata.Margin = new Padding(0, 4, 25, 0);
            options.Controls.Add(metadata);
            options.Controls.Add(SmallLabel("并发"));
            // Concurrency ranges from 1 to 8 with a default of 4. The timeout below ranges from 5
            // to 30 seconds with a default of 10, and is applied per step.
            ConfigureNumber(concurrency, 1, 8, 4);
            options.Controls.Add(concurrency);
            options.Controls.Add(SmallLabel("单步超时"));
            ConfigureNumber(timeout, 5, 30, 10);
            options.Controls.Add(timeout);
            options.Controls.Add(SmallLabel("秒"));
            Label mode = SmallLabel("自动依次尝试 SOCKS5 / HTTP；耗时为出口 HTTPS 请求");
            mode.Margin = new Padding(19, 4, 0, 0);
            mode.ForeColor = muted;
            options.Controls.Add(mode);
            root.Controls.Add(options, 0, 3);

            BuildGrid();
            root.Controls.Add(grid, 0, 4);

            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Fill;
            bottom.Margin = new Padding(0, 10, 0, 0);
            detailsTitle.Text = "节点详情与判断依据";
            detailsTitle.Dock = DockStyle.Top;
            detailsTitle.Height = 26;
            detailsTitle.Font = new Font(Font, FontStyle.Bold);
            details.Dock = DockStyle.Fill;
            details.Multiline = true;
            details.ReadOnly = true;
            details.WordWrap = false;
            details.ScrollBars = ScrollBars.Both;
            details.BackColor = Color.White;
            details.ForeColor = ink;
            details.BorderStyle = BorderStyle.FixedSingle;
            details.Font = new Font("Microsoft YaHei UI", 9F);
            details.Text = "导入节点后点击“开始检测”。选中一行，可查看各协议尝试、认证结果、来源与不确定性说明。\r\n工具不主动保存凭据；清空后不再保留节点引用，系统剪贴板不会自动清空。";
            // The Fill text box is added before the Top title, so the title keeps its 26-pixel
            // strip and the text box fills the rest of the panel.
            bottom.Controls.Add(details);
            bottom.Controls.Add(detailsTitle);
            root.Controls.Add(bottom, 0, 5);

            TableLayoutPanel actions = new TableLayoutPanel();
            actions.Dock = DockStyle.Fill;
            actions.Margin = new Padding(0, 10, 0, 0);
            actions.ColumnCount = 7;
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 97));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 147));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 98));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 91));
            StyleButton(start, "开始检测", true);
            StyleButton(stop, "停止", false);
            StyleButton(exportCsv, "导出 CSV", false);
            StyleButton(exportJson, "导出 JSON", false);
            Button help = new Button();
            StyleButton(help, "使用说明", false);
            // Async void handler. StartAsync catches the engine's exceptions, so a failed run ends
            // in the summary text and a message box and is not rethrown here.
            start.Click += async delegate { await StartAsync(); };
            stop.Click += delegate { StopProbe(); };
            exportCsv.Click += delegate { Export(false); };
            exportJson.Click += delegate { Export(true); };
            help.Click += delegate { OpenHelp(); };
            summary.Text = "准备就绪";
            summary.ForeColor = muted;
            summary.Dock = DockStyle.Fill;
            summary.TextAlign = ContentAlignment.MiddleLeft;
            summary.Padding = new Padding(10, 0, 0, 0);
            progress.Dock = DockStyle.Fill;
            progress.Margin = new Padding(8, 11, 15, 11);
            progress.Style = ProgressBarStyle.Continuous;
            actions.Controls.Add(start, 0, 0);
            actions.Controls.Add(stop, 1, 0);
            actions.Controls.Add(summary, 2, 0);
            actions.Controls.Add(progress, 3, 0);
            actions.Controls.Add(exportCsv, 4, 0);
            actions.Controls.Add(exportJson, 5, 0);
            actions.Controls.Add(help, 6, 0);
            root.Controls.Add(actions, 0, 6);
        }

        /// <summary>
        /// A primary button gets a blue fill, white text and no border. A secondary button gets a
        /// white fill, ink text and a 1-pixel border in the line colour.
        /// </summary>
        private void StyleButton(Button button, string text, bool primary)
        {
            button.Text = text;
            button.Dock = DockStyle.Fill;
            button.Margin = new Padding(0, 3, 9, 5);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = primary ? 0 : 1;
            button.FlatAppearance.BorderColor = line;
            button.BackColor = primary ? blue : Color.White;
            button.ForeColor = primary ? Color.White : ink;
            button.Cursor = Cursors.Hand;
            button.UseVisualStyleBackColor = false;
        }

        private Label SmallLabel(string text)
        {
            return new Label { Text = text, AutoSize = true, Margin = new Padding(0, 4, 7, 0) };
        }

        /// <summary>
        /// Minimum and Maximum are set before Value because NumericUpDown throws when Value falls
        /// outside the current range.
        /// </summary>
        private void ConfigureNumber(NumericUpDown number, int min, int max, int value)
        {
            number.Minimum = min;
            number.Maximum = max;
            number.Value = value;
            number.Width = 54;
            number.Margin = new Padding(0, 0, 17, 0);
        }

        /// <summary>
        /// Read-only grid with single full-row selection, so SelectedRows[0] is always the one
        /// chosen row. Columns are added by hand in a fixed order of 11, and every SetValues call
        /// in this class passes values in that same order.
        /// </summary>
        private void BuildGrid()
        {
            grid.Dock = DockStyle.Fill;
            grid.Margin = Padding.Empty;
            grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.FixedSingle;
            grid.GridColor = Color.FromArgb(235, 239, 245);
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.ReadOnly = true;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.RowHeadersVisible = false;
            grid.AutoGenerateColumns = false;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersHeight = 39;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(239, 244, 250);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(74, 94, 116);
            grid.ColumnHeadersDefaultCellStyle.Font = new Font(Font, FontStyle.Bold);
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(239, 244, 250);
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            grid.DefaultCellStyle.Padding = new Padding(5, 0, 3, 0);
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(224, 235, 254);
            grid.DefaultCellStyle.SelectionForeColor = ink;
            grid.DefaultCellStyle.ForeColor = ink;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(249, 251, 254);
            grid.RowTemplate.Height = 37;
            AddColumn("node", "节点 · 凭据隐藏", 151);
            AddColumn("status", "状态", 90);
            AddColumn("protocol", "协议", 66);
            AddColumn("auth", "认证", 90);
            AddColumn("latency", "延迟 ms", 78);
            AddColumn("exit", "出口 IP", 114);
            AddColumn("country", "国家", 70);
            AddColumn("city", "城市", 86);
            AddColumn("isp", "ISP / 组织", 126);
            AddColumn("asn", "ASN", 75);
            AddColumn("type", "网络属性（推测）", 134);
            // Every selection change, including the ones caused by clearing and refilling rows,
            // rebuilds the details pane.
            grid.SelectionChanged += delegate { UpdateDetails(); };
        }

        private void AddColumn(string name, string header, int width)
        {
            // Sorting is turned off so that row positions keep matching node indexes, which
            // ReceiveResult and UpdateDetails rely on.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width, SortMode = DataGridViewColumnSortMode.NotSortable });
        }

        /// <summary>
        /// Reads clipboard text, or an empty string if there is none, and parses it. A
        /// FormatException from the parser shows its message and leaves the current list untouched,
        /// because ResetNodes is never reached. Any other failure is reported as a clipboard read
        /// problem.
        /// </summary>
        private void ImportClipboard()
        {
            try
            {
                string input = Clipboard.ContainsText() ? Clipboard.GetText() : "";
                List<ProxySpec> imported = ProxyParser.Parse(input);
                // Drops this method's reference to the raw pasted text, which may hold
                // credentials, once it has been parsed.
                input = null;
                ResetNodes(imported);
            }
            catch (FormatException error)
            {
                ShowInputError(error.Message);
            }
            catch
            {
                MessageBox.Show(this, "无法读取剪贴板。请复制节点后重试，或使用“手动输入”。", "粘贴节点", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void ImportManual()
        {
            using (ImportForm form = new ImportForm())
            {
                // Nodes are replaced only when the dialog returns OK; cancelling keeps the
                // existing list.
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    ResetNodes(form.ImportedNodes);
                }
            }
        }

        private void ShowInputError(string message)
        {
            MessageBox.Show(this, message + "\r\n\r\n节点没有导入；原列表保持不变。", "请检查节点格式", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Replaces the node list and resets all per-run state. The results array is resized, so
        /// stale results from an earlier list cannot line up with new rows. Because every result
        /// slot is empty afterwards, the final SetRunning call disables both exports.
        /// </summary>
        private void ResetNodes(List<ProxySpec> imported)
        {
            // Empties the old list object before dropping it, so anything else still holding that
            // list sees no nodes.
            nodes.Clear();
            nodes = imported;
            results = new ProbeResult[nodes.Count];
            completed = 0;
            progress.Value = 0;
            grid.Rows.Clear();
            for (int i = 0; i < nodes.Count; i++)
            {
                int row = grid.Rows.Add(nodes[i].Label, "等待检测", "—", "未检测", "—", "—", "—", "—", "—", "—", "无法确定");
                // The node cell's tooltip shows the credential hint and not the credentials;
                // ReceiveResult leaves column 0's tooltip alone.
                grid.Rows[row].Cells[0].ToolTipText = nodes[i].CredentialHint;
            }
            count.Text = nodes.Count == 0 ? "尚未导入  ·  支持多行 IP:端口:用户名:密码" : "已导入 " + nodes.Count + " 个节点  ·  账号密码已隐藏";
            summary.Text = nodes.Count == 0 ? "准备就绪" : "等待开始";
            SetRunning(false);
            UpdateDetails();
        }

        /// <summary>
        /// Runs one probe over the current nodes. It returns at once if a run is active or nothing
        /// is loaded. Otherwise it resets counters and rows, snapshots the options, runs the engine
        /// on a pool thread and, after it returns on the UI thread, writes the final summary and
        /// marks nodes that never got a result.
        /// </summary>
        private async Task StartAsync()
        {
            if (running || nodes.Count == 0) return;
            completed = 0;
            results = new ProbeResult[nodes.Count];
            progress.Value = 0;
            progress.Maximum = nodes.Count;
            // Grid rows and nodes have the same count here because ResetNodes built the rows from
            // this list and imports are blocked while running.
            for (int i = 0; i < grid.Rows.Count; i++)
            {
                grid.Rows[i].SetValues(nodes[i].Label, "检测中 / 排队", "—", "未检测", "—", "—", "—", "—", "—", "—", "无法确定");
                grid.Rows[i].Cells[1].Style.ForeColor = muted;
            }

            ProbeOptions options = new ProbeOptions();
            // Options are copied into a ProbeOptions object so the worker never reads UI controls.
            // NumericUpDown values are decimals and are truncated to int.
            options.TimeoutSeconds = (int)timeout.Value;
            options.Concurrency = (int)concurrency.Value;
            options.IncludeMetadata = metadata.Checked;
            cancellation = new CancellationTokenSource();
            CancellationToken token = cancellation.Token;
            SetRunning(true);
            summary.Text = "检测中  0 / " + nodes.Count;
            UpdateDetails();
            bool failed = false;
            try
            {
                await Task.Run(delegate
                {
                    // The result callback runs on the engine's threads. It only checks the form's
                    // state and posts the result to the UI thread, so all shared state is changed
                    // in ReceiveResult.
                    ProbeEngine.Run(nodes, options, token, delegate(ProbeResult result)
                    {
                        if (IsDisposed || !IsHandleCreated) return;
                        // The handle can be destroyed between the check above and this call;
                        // BeginInvoke then throws InvalidOperationException, and that result is
                        // dropped.
                        try { BeginInvoke((Action)delegate { ReceiveResult(result); }); } catch (InvalidOperationException) { }
                    });
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                failed = true;
            }
            // Read before the source is disposed. It tells a user stop (or a stop from closing)
            // apart from a normal finish.
            bool stopped = token.IsCancellationRequested;
            cancellation.Dispose(); cancellation = null; SetRunning(false);
            // A node counts as available when its result carries an exit IP. For example, with 10
            // nodes stopped after 6 results, 4 of which have exit IPs, the summary reads "已停止  6 /
            // 10 · 出口可用 4".
            int available = results.Count(delegate(ProbeResult r) { return r != null && !string.IsNullOrEmpty(r.ExitIp); });
            summary.Text = (failed ? "检测中断" : stopped ? "已停止" : "检测完成") + "  " + completed + " / " + nodes.Count + " · 出口可用 " + available;
            for (int i = 0; i < results.Length; i++)
            {
                // Rows with no result get a final status: stopped if cancellation was requested,
                // else unfinished after a failure, else no result returned.
                if (results[i] == null) grid.Rows[i].Cells[1].Value = stopped ? "已停止" : failed ? "未完成" : "未返回结果";
            }
            UpdateDetails();
            if (failed && !closeWhenStopped) MessageBox.Show(this, "本次检测未能全部完成，已返回的结果可以导出。请检查网络后重试。", "检测中断", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The close that OnClosing cancelled is repeated here. running is already false, so
            // this time the form closes.
            if (closeWhenStopped) Close();
        }

        /// <summary>
        /// Runs on the UI thread for each posted result. It ignores results for a disposed form or
        /// with an index outside the current results array. A second result for the same index
        /// replaces the row without counting it twice.
        /// </summary>
        private void ReceiveResult(ProbeResult result)
        {
            if (IsDisposed || result == null || result.Index < 0 || result.Index >= results.Length) return;
            if (results[result.Index] == null) completed++;
            results[result.Index] = result;
            DataGridViewRow row = grid.Rows[result.Index];
            row.SetValues(
                result.Node,
                result.Status,
                Dash(result.Protocol),
                Dash(result.Authentication),
                result.LatencyMs.HasValue ? result.LatencyMs.Value.ToString("0", CultureInfo.InvariantCulture) : "—",
                Dash(result.ExitIp),
                Dash(result.Country),
                Dash(result.City),
                Dash(string.IsNullOrEmpty(result.Isp) ? result.Organization : result.Isp),
                Dash(result.Asn),
                result.NetworkType);
            row.Cells[1].Style.ForeColor = !string.IsNullOrEmpty(result.ExitIp) ? Color.FromArgb(21, 124, 93) : Color.FromArgb(173, 81, 44);
            // Tooltips repeat each cell's value so that truncated text can be read. Column 0 is
            // skipped so it keeps the credential hint.
            for (int c = 1; c < row.Cells.Count; c++) row.Cells[c].ToolTipText = Convert.ToString(row.Cells[c].Value);
            // Clamped because the bar throws if Value goes above Maximum.
            progress.Value = Math.Min(progress.Maximum, completed);
            // While a stop is pending, the summary says the run is stopping and not running, and
            // it still counts up as results arrive.
            if (running) summary.Text = ((cancellation != null && cancellation.IsCancellationRequested) ? "正在停止" : "检测中") + "  " + completed + " / " + nodes.Count;
            // The details pane is refreshed only when the updated row is the one selected.
            if (grid.SelectedRows.Count > 0 && grid.SelectedRows[0].Index == result.Index) UpdateDetails();
        }

        private static string Dash(string value)
        {
            return string.IsNullOrEmpty(value) ? "—" : value;
        }

        private void SetRunning(bool value)
        {
            running = value;
            // All import and option controls are locked during a run, so the node list and options
            // cannot change under the worker.
            paste.Enabled = manual.Enabled = clear.Enabled = concurrency.Enabled = timeout.Enabled = metadata.Enabled = !value;
            start.Enabled = !value && nodes.Count > 0;
            stop.Enabled = value;
            // Exports are enabled only when idle and at least one result exists.
            exportCsv.Enabled = exportJson.Enabled = !value && results.Any(delegate(ProbeResult r) { return r != null; });
            start.Text = value ? "正在检测…" : "开始检测";
        }

        /// <summary>
        /// Only signals the token and disables Stop. The engine has to notice the cancellation, so
        /// connections already open may run until their timeout.
        /// </summary>
        private void StopProbe()
        {
            if (cancellation == null) return;
            cancellation.Cancel();
            stop.Enabled = false;
            summary.Text = "正在停止，等待当前连接结束…";
        }

        /// <summary>
        /// Fills the details pane for the selected row. With no selection it shows input help, with
        /// no result yet it shows the node label, credential hint and current status, and with a
        /// result it shows Exporter's detail text. The caret is moved to the top afterwards.
        /// </summary>
        private void UpdateDetails()
        {
            if (grid.SelectedRows.Count == 0)
            {
                detailsTitle.Text = "节点详情与判断依据";
                details.Text = "粘贴节点后点击“开始检测”。每行一个：IP:端口:用户名:密码；无认证可写 IP:端口。\r\nIPv6 请加方括号：[IPv6地址]:端口:用户名:密码；密码允许含冒号，用户名不允许含冒号。\r\n工具不主动保存凭据；清空后不再保留节点引用，系统剪贴板不会自动清空。选中结果行可查看来源与判断依据。";
                return;
            }
            int index = grid.SelectedRows[0].Index;
            // Guards against a selection that no longer maps to a node.
            if (index < 0 || index >= nodes.Count) return;
            detailsTitle.Text = "节点详情与判断依据  ·  " + nodes[index].Label;
            ProbeResult result = index < results.Length ? results[index] : null;
            details.Text = result == null
                ? "节点：" + nodes[index].Label + "\r\n认证信息：" + nodes[index].CredentialHint + "\r\n状态：" + Convert.ToString(grid.Rows[index].Cells[1].Value) + "\r\n\r\n检测完成后，这里将展示每种协议的连接、认证、隧道状态及网络属性判断的来源。"
                : Exporter.DetailText(result);
            details.SelectionStart = 0;
            details.SelectionLength = 0;
        }

        private void Export(bool json)
        {
            // Only nodes that have a result are exported, so a partial or stopped run exports just
            // the finished rows.
            List<ProbeResult> exportRows = results.Where(delegate(ProbeResult r) { return r != null; }).ToList();
            if (exportRows.Count == 0) return;
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "保存检测结果（不含账号密码）";
                dialog.Filter = json ? "JSON 文件 (*.json)|*.json" : "CSV 文件 (*.csv)|*.csv";
                // The default file name carries a local timestamp so that repeated exports do not
                // collide.
                dialog.FileName = "代理检测结果_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + (json ? ".json" : ".csv");
                dialog.AddExtension = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Any write failure is shown as one generic message and the summary stays
                // unchanged.
                try
                {
                    if (json) Exporter.SaveJson(dialog.FileName, exportRows);
                    else Exporter.SaveCsv(dialog.FileName, exportRows);
                    summary.Text = "已导出 " + exportRows.Count + " 条结果（不含凭据）";
                }
                catch
                {
                    MessageBox.Show(this, "未能保存文件。请检查目标文件夹是否可写，或换一个文件名重试。", "导出失败", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Opens the HTML guide next to the executable with the shell. If the file is missing or
        /// fails to open, the same steps are shown in a message box.
        /// </summary>
        private void OpenHelp()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "使用说明.html");
            try
            {
                if (File.Exists(path))
                {
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                    return;
                }
            }
            catch
            {
            }
            MessageBox.Show(this,
                "1. 复制多行 IP:端口:用户名:密码，点击“粘贴节点”。\r\n   IPv6 写成 [地址]:端口:用户名:密码；密码允许含冒号。\r\n2. 选择并发、超时与位置查询，点击“开始检测”。\r\n3. 点击结果行查看认证、连接、出口与来源详情。\r\n4. 导出 CSV / JSON 不包含账号密码。\r\n\r\n工具不主动保存凭据；内存、系统分页及剪贴板仍可能保留数据。清空节点不会自动清空系统剪贴板。\r\n\r\n出口 IP 需通过代理请求外部 ipify 服务；位置和网络属性来自 IPQuery，备用 ipwho.is。这些服务仅接收 HTTPS 查询，看见代理出口 IP，不接收代理账号密码。\r\n\r\n网络属性是第三方数据推测；住宅标签不证明真实家庭宽带，城市也不代表精确位置。普通 SOCKS5/HTTP 认证可能明文发送给代理。\r\n\r\n停止会取消后续任务；当前连接可能需要等待超时。",
                "使用说明", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// When idle, the node list is emptied and the window closes. During a run the close is
        /// cancelled, the run is stopped, and StartAsync closes the window once the engine has
        /// returned.
        /// </summary>
        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (!running)
            {
                nodes.Clear();
                return;
            }
            e.Cancel = true;
            closeWhenStopped = true;
            StopProbe();
        }
    }
}
