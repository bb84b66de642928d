using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Velrato.Shared.UI;
using Velrato.Shared.WindowState;

namespace SharedUIExample
{
    // Runs the public calls of Velrato.Shared.UI on a small form: IqProgressDialog
    // (Show, Stage, Report, Metric, Complete, Close), an IqTheme status colour,
    // IqSettings.SaveBounds/RestoreBounds and WindowStateManager. Exits by itself.
    // Window state goes to %AppData%/IQ/Example/windowstate.json.
    public static class Program
    {
        [STAThread]
        public static int Main()
        {
            Application.EnableVisualStyles();
            int failures = 0;

            using (var host = new Form { Text = "Example host", StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 80, 640, 420) })
            {
                // The colour of a status, from the shared theme.
                Color ok = IqTheme.StatusColor(IqStatus.Complete);
                host.Controls.Add(new Label { Text = "Complete", ForeColor = ok, BackColor = IqTheme.StatusTint(IqStatus.Complete), Left = 12, Top = 12, Width = 200 });
                Console.WriteLine("IqTheme.StatusColor(Complete) = #" + (ok.ToArgb() & 0xFFFFFF).ToString("X6"));
                host.Show();
                Application.DoEvents();

                // The progress dialog, owned by the host form.
                IqProgressDialog dlg = IqProgressDialog.Show(new IqHostContext(host, "Example"), "Counting", true);
                Console.WriteLine("dialog title: " + dlg.Text + ", owner set: " + (dlg.Owner == host));
                dlg.Stage("Counting runs");
                for (int i = 1; i <= 5; i++)
                {
                    dlg.Report(i, 5, "Run " + i + " of 5");
                    Thread.Sleep(100);
                }
                dlg.Metric("Runs", "5");
                dlg.Metric("Elbows", "12");
                dlg.Complete("Done");
                Console.WriteLine("dialog stage: Done, cancel requested: " + dlg.CancelRequested);
                Thread.Sleep(300);
                dlg.Close();
                dlg.Dispose();

                // IqSettings: save the host's bounds under a scope, then restore them into a new form.
                IqSettings.SaveBounds("Example", "Host", host);
                using (var again = new Form { Text = "Restored" })
                {
                    bool restored = IqSettings.RestoreBounds("Example", "Host", again);
                    Console.WriteLine("IqSettings.RestoreBounds -> " + restored + ", bounds " + again.Bounds);
                    if (!restored || again.Bounds != host.Bounds) failures++;
                }
            }

            // WindowStateManager: a tracked form saves on closing and restores on Shown.
            var first = new Form { Text = "Tracked", StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(200, 150, 500, 300) };
            WindowStateManager.Track(first, "Example.Tracked");
            first.Show();
            Application.DoEvents();
            first.Bounds = new Rectangle(240, 170, 520, 320);
            Application.DoEvents();
            first.Close();                                  // FormClosing -> Save
            WindowStateRecord saved = new WindowStateStore("Example").Get("Example.Tracked");
            Console.WriteLine("WindowStateManager saved -> " + (saved == null ? "nothing"
                : saved.X + "," + saved.Y + " " + saved.W + "x" + saved.H + " dpi=" + saved.Dpi));
            if (saved == null) failures++;

            var second = new Form { Text = "Tracked again", Size = new Size(300, 200) };
            WindowStateManager.Track(second, "Example.Tracked");
            second.Show();                                  // Shown -> Restore
            Application.DoEvents();
            Console.WriteLine("WindowStateManager restored -> " + second.Bounds);
            if (saved != null && second.Bounds != new Rectangle(saved.X, saved.Y, saved.W, saved.H)) failures++;

            // Close the last form from a timer so the example ends by itself.
            var timer = new System.Windows.Forms.Timer { Interval = 1000 };
            timer.Tick += (s, e) => { timer.Stop(); second.Close(); };
            timer.Start();
            Application.Run(second);

            Console.WriteLine(failures == 0 ? "OK" : "FAILURES: " + failures);
            return failures == 0 ? 0 : 1;
        }
    }
}
