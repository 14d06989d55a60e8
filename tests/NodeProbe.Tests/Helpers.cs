using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Forms share one X display and the clipboard, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NodeProbe.Tests
{
    internal static class Helpers
    {
        // The proxies that stubs/services starts; each has its own exit address.
        internal const string SocksWithLogin = "127.0.0.1:21080:probe:pa:ss";
        internal const string HttpWithLogin = "127.0.0.1:28888:probe:secret";
        internal const string SocksFallbackExit = "127.0.0.1:21081";
        internal const string SocksUnknownExit = "127.0.0.1:21082";

        internal static T Find<T>(Control root, string text = null) where T : Control
        {
            return Find<T>(root, control => text == null || control.Text == text);
        }

        internal static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                T found = child as T;
                if (found != null && match(found)) return found;
                found = Find<T>(child, match);
                if (found != null) return found;
            }
            return null;
        }

        // Puts the lines on the clipboard and clicks 粘贴节点, as a user pastes nodes.
        internal static void Paste(Form form, string lines)
        {
            Clipboard.SetText(lines);
            Find<Button>(form, "粘贴节点").PerformClick();
        }

        internal static void PumpUntil(Func<bool> done, int seconds = 60)
        {
            Stopwatch timer = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(timer.Elapsed.TotalSeconds < seconds, "timed out waiting for the form");
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        // Closes the next modal form with this caption once it shows, and tells whether it did.
        internal static Func<bool> CloseDialogWhenShown(string caption)
        {
            bool seen = false;
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == caption && f.Modal);
                if (dialog == null) return;
                seen = true; timer.Dispose(); dialog.Close();
            };
            timer.Start();
            return () => seen;
        }
    }
}
