/*
 * A modal dialog where the user pastes or types proxy node lines. The OK button hands the whole
 * text to ProxyParser.Parse and exposes the result through ImportedNodes. The text box is emptied
 * after a successful import and again whenever the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
namespace NodeProbe
{
    internal sealed class ImportForm : Form
    {
        private readonly TextBox input;
        /// <summary>
        /// Assigned only when Parse returns without a FormatException. It stays null after Cancel,
        /// so callers should check for DialogResult.OK first.
        /// </summary>
        internal List<ProxySpec> ImportedNodes { get; private set; }
        internal ImportForm()
        {
            input = new TextBox();
            Text = "手动输入节点"; ClientSize = new Size(700, 460); MinimumSize = new Size(600, 380); StartPosition = FormStartPosition.CenterParent; Font = new Font("Microsoft YaHei UI", 9F); BackColor = Color.FromArgb(245, 248, 252); ShowInTaskbar = false; MinimizeBox = false; MaximizeBox = false;
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), RowCount = 4, ColumnCount = 1 };
            // The rows hold, in order, the title, the two-line note, the editor taking all
            // remaining height, and the button bar.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 35)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 49));
            Controls.Add(layout);
            Label title = new Label { Text = "粘贴或编辑节点，每行一个（最多 500 个）", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = Padding.Empty };
            Label note = new Label { Text = "此窗口明文显示，导入后关闭；工具不主动保存凭据。每次打开均为空白。\r\n格式：IP:端口:用户名:密码；密码允许含冒号。IPv6 地址请加方括号。", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(134, 85, 33), Margin = Padding.Empty };
            // MaxLength is far above the 32767 default so large pastes are not cut off. WordWrap
            // is off so each node stays visually on one line.
            input.Multiline = true; input.AcceptsReturn = true; input.AcceptsTab = false; input.WordWrap = false; input.ScrollBars = ScrollBars.Both; input.Dock = DockStyle.Fill; input.Font = new Font("Consolas", 10F); input.MaxLength = 4200000; input.Margin = new Padding(0, 8, 0, 0);
            // With RightToLeft flow, the first control added (ok) ends up rightmost and cancel
            // sits to its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Margin = Padding.Empty, Padding = new Padding(0, 10, 0, 0) };
            Button ok = new Button { Text = "导入节点", Width = 106, Height = 32, BackColor = Color.FromArgb(35, 102, 217), ForeColor = Color.White, FlatStyle = FlatStyle.Flat }; ok.FlatAppearance.BorderSize = 0;
            Button cancel = new Button { Text = "取消", Width = 88, Height = 32, DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat, BackColor = Color.White, Margin = new Padding(0, 3, 9, 3) }; cancel.FlatAppearance.BorderColor = Color.FromArgb(222, 230, 240);
            ok.Click += delegate {
                // On a FormatException the dialog stays open with the text intact and shows the
                // parser's message. Other exception types are not caught here.
                try { ImportedNodes = ProxyParser.Parse(input.Text); input.Clear(); DialogResult = DialogResult.OK; Close(); }
                catch (FormatException ex) { MessageBox.Show(this, ex.Message, "请检查节点格式", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            };
            buttons.Controls.Add(ok); buttons.Controls.Add(cancel); CancelButton = cancel; layout.Controls.Add(title, 0, 0); layout.Controls.Add(note, 0, 1); layout.Controls.Add(input, 0, 2); layout.Controls.Add(buttons, 0, 3);
            Shown += delegate { input.Focus(); };
            // Clearing on every close, including Cancel, keeps pasted credentials from lingering
            // in the control.
            FormClosed += delegate { input.Clear(); };
        }
    }
}
