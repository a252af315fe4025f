// Stand-in for runtime/IrisRuntime.exe, the AutoHotkey runtime that runs Iris.ahk. It is not
// rebuilt here: it shows a small window titled "Iris" that names the script, holds the mutex
// Local\Iris.Parser.Application while it is open, and closes when the launcher sets the event
// named in IRIS_UPDATER_EVENT. Under Mono, named mutexes and events are seen only inside one
// process, so the launcher can't see this mutex and this program can't open the launcher's event.
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

static class IrisRuntime {
    [STAThread]
    static void Main(string[] args) {
        using (var running = new Mutex(true, "Local\\Iris.Parser.Application")) {
            var window = new Form { Text = "Iris", ClientSize = new Size(360, 120) };
            window.Controls.Add(new Label { Text = "Running " + (args.Length > 0 ? args[0] : "no script"), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            EventWaitHandle exit;
            string name = Environment.GetEnvironmentVariable("IRIS_UPDATER_EVENT");
            if (!string.IsNullOrEmpty(name) && EventWaitHandle.TryOpenExisting(name, out exit))
                ThreadPool.RegisterWaitForSingleObject(exit, (state, timedOut) => window.BeginInvoke(new Action(window.Close)), null, -1, true);
            Application.Run(window);
            running.ReleaseMutex();
        }
    }
}
