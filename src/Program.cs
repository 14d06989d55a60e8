/*
 * Starts the Windows Forms app with visual styles and a handler for UI-thread exceptions, then
 * runs the main form. With the --smoke-test argument it builds the form without showing it and
 * returns a pass or fail exit code.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace NodeProbe
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Routes UI-thread exceptions to ThreadException instead of ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (sender, e) => MessageBox.Show("界面遇到问题，请关闭工具后重试。错误详情不会记录，以保护代理凭据。", "代理节点检测", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Exits with 1 if startup fails, 2 if the smoke check fails, and 0 otherwise.
            try
            {
                using (var form = new MainForm())
                {
                    if (args.Any(s => s == "--smoke-test"))
                    {
                        form.CreateControl();
                        form.PerformLayout();
                        // Passes only if the laid-out client area is at least 1000 pixels wide and
                        // holds at least one control.
                        return form.ClientSize.Width >= 1000 && form.Controls.Count > 0 ? 0 : 2;
                    }
                    Application.Run(form);
                }
                return 0;
            }
            catch
            {
                MessageBox.Show("工具未能正常启动。请确认已安装 .NET Framework 4.8，并重新解压后运行。", "代理节点检测", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
