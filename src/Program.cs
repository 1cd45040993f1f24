using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace EvreBex
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);

        [STAThread]
        private static int Main(string[] args)
        {
            // Any exception from this call, for instance when user32 does not export it, is
            // ignored, and the process keeps its default DPI mode.
            try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }

            // Assemblies live inside this exe.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                // Embedded copies are named "EvreBex.deps.<assembly name>.dll"; null for
                // any other lets the runtime report its usual load failure.
                var name = new System.Reflection.AssemblyName(e.Name).Name;
                using (var stream = typeof(Program).Assembly
                    .GetManifestResourceStream("EvreBex.deps." + name + ".dll"))
                {
                    if (stream == null) return null;
                    var data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);
                    // Assembly.Load reads the assembly from the byte array, so the using block can
                    // close the stream as the handler returns.
                    return System.Reflection.Assembly.Load(data);
                }
            };

            // The check runs before the update wait, the link and the UI, so it never takes the
            // single-instance lock or opens a window.
            if (args.Length > 0 && args[0] == "--check") return Check();

            // After an update the new copy waits for the old one to exit, so the old exe can be
            // deleted right away.
            if (args.Length > 1 && args[0] == "--after-update" &&
                int.TryParse(args[1], out var oldId))
            {
                // GetProcessById throws ArgumentException when no process has that id, meaning the
                // old copy has already exited; otherwise the wait ends after 15 seconds even if it
                // is still running.
                try { using (var old = Process.GetProcessById(oldId)) old.WaitForExit(15000); }
                catch (ArgumentException) { }
            }
            // Runs on every start, not only after an update; a copy that is still locked fails
            // silently and is tried again on the next start.
            DeleteOldExes();

            var link = Array.Find(args, a => a.StartsWith("evrebex://", StringComparison.OrdinalIgnoreCase));
            if (link != null)
            {
                // The link is written before the single-instance check, so it is on disk even when
                // this process only signals a launcher that is already running, and then exits.
                try { Directory.CreateDirectory(Config.DataDir); File.WriteAllText(ShellForm.LinkFile, link); }
                catch (IOException) { }
            }

            RunUi();
            return 0;
        }

        private static void DeleteOldExes()
        {
            try
            {
                var me = Application.ExecutablePath;
                // Matches files in the exe's folder whose name is the exe's file name, then
                // anything, then .old, such as "<exe name>.old".
                foreach (var old in Directory.GetFiles(Path.GetDirectoryName(me),
                                                       Path.GetFileName(me) + "*.old"))
                    try { File.Delete(old); } catch (Exception) { }
            }
            catch (Exception) { }
        }

        private static int Check()
        {
            var report = new System.Text.StringBuilder();
            var code = 0;
            try
            {
                var settings = Settings.Load();
                // A saved game root that no longer passes IsGameRoot falls back to detection; when
                // detection also finds nothing, root stays null and the file list is skipped.
                var root = GameInstall.IsGameRoot(settings.GameRoot) ? settings.GameRoot : GameInstall.Detect();
                report.AppendLine("game: " + (root ?? "not found"));
                var updater = new Updater(settings, (t, f) => { });
                // Check runs synchronously from Main, so the async load is waited on here;
                // reaching the next line means LoadManifest did not throw.
                updater.LoadManifest().GetAwaiter().GetResult();
                report.AppendLine("manifest " + updater.Manifest.Str("version") + ": signature OK");
                report.AppendLine("launcher update: " + (updater.LauncherUpdate() ?? "none"));
                if (root != null)
                {
                    foreach (var f in updater.Manifest.Objs("files"))
                    {
                        var path = Path.Combine(root, f.Str("path").Replace('/', '\\'));
                        // A file is up to date only when it exists, its size matches and its hash
                        // matches; && stops at the first miss, so a missing or wrong-size file is
                        // never hashed.
                        var ok = File.Exists(path) && new FileInfo(path).Length == f.Long("size") &&
                                 settings.CachedSha256(path) == f.Str("sha256");
                        report.AppendLine((ok ? "up to date  " : "to download ") + f.Str("path"));
                    }
                }
                settings.Save();
            }
            catch (Exception e)
            {
                // Any failure ends the check: lines already added stay in the report, and the exit
                // code becomes 1.
                report.AppendLine("ERROR: " + e.Message);
                code = 1;
            }
            Directory.CreateDirectory(Config.DataDir);
            // The report is written on success and on failure alike, and it replaces the previous
            // check.txt.
            File.WriteAllText(Path.Combine(Config.DataDir, "check.txt"), report.ToString());
            return code;
        }

        private static void RunUi()
        {
            // The copy that creates the mutex runs the window, and a later copy only sets this
            // event and returns; AutoReset makes each Set wake the waiter once.
            using (var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "EvreBexLauncher.Show"))
            {
                bool created;
                using (var mutex = new Mutex(true, "EvreBexLauncher", out created))
                {
                    if (!created)
                    { AllowSetForegroundWindow(-1); showEvent.Set(); return; }

                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.ThreadException += (s, e) =>
                    { Log.Write("crash: " + e.Exception); MessageBox.Show(e.Exception.Message, "EvreBex"); };

                    PrepareWebView2Loader();
                    var form = new ShellForm();
                    // With no timeout and executeOnlyOnce false, the wait repeats, so every later
                    // start raises the window. BeginInvoke moves the call onto the UI thread. The
                    // handle check and the catch cover a form whose handle is not created yet or
                    // is already gone.
                    var watcher = ThreadPool.RegisterWaitForSingleObject(showEvent, (_, __) =>
                    { try { if (form.IsHandleCreated) form.BeginInvoke((Action)form.ShowFromOtherInstance); } catch (InvalidOperationException) { } }, null, -1, false);
                    Application.Run(form);
                    // Stops the pool wait once the form has closed, before the event and the mutex
                    // are disposed.
                    watcher.Unregister(null);
                }
            }
        }

        // The WebView2 loader shipped inside this exe is unpacked once per version and used.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PrepareWebView2Loader()
        {
            // NoInlining keeps this method's use of WebView2 types out of its caller, so that
            // assembly is needed only when this method runs, after Main has added the resolver.
            using (var stream = typeof(Program).Assembly
                .GetManifestResourceStream("EvreBex.deps.WebView2Loader.dll"))
            {
                var data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                // The folder is named by the first 12 characters of the loader's hash. A different
                // loader therefore goes to a new folder, and a file already there is reused
                // without being rewritten.
                var folder = Path.Combine(Config.DataDir, "webview2-loader", Hash.Sha256(data).Substring(0, 12));
                var path = Path.Combine(folder, "WebView2Loader.dll");
                if (!File.Exists(path)) { Directory.CreateDirectory(folder); File.WriteAllBytes(path, data); }
                // This applies only to WebView2 environments created afterwards, which is why
                // RunUi calls it before constructing ShellForm.
                Microsoft.Web.WebView2.Core.CoreWebView2Environment.SetLoaderDllFolderPath(folder);
            }
        }
    }
}
