using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace Lornetro
{
    /// <summary>
    /// Lornetro LLM Gateway inside its own window. No address bar, no tabs, no bookmarks: to the person
    /// using it there is no browser underneath. The local gateway keeps serving after the window
    /// closes, so its tray icon is the way back.
    /// </summary>
    static class Program
    {
        public const string Name = "Lornetro LLM Gateway";

        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        [STAThread]
        static void Main(string[] args)
        {
            // Exact match only. This is the argument the Run value passes.
            bool background = Array.IndexOf(args, "--background") >= 0;
            bool owns;
            // owns is false when another process already holds this name. Without a "Global\"
            // prefix the name is per session.
            using (Mutex mutex = new Mutex(true, @"LornetroLLMGateway.App", out owns))
            using (EventWaitHandle show = new EventWaitHandle(false, EventResetMode.AutoReset, @"LornetroLLMGateway.Show"))
            {
                if (!owns)
                {
                    // Already running: the login copy yields to it instead of adding a second window.
                    if (!background) { show.Set(); }
                    return;
                }
                // Must come before any window or DC is created. On a scaled display a process not
                // marked DPI-aware reads DpiX as 96, and the layout would come out unscaled.
                SetProcessDPIAware();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm(background, show));
                GC.KeepAlive(mutex);
            }
        }
    }

    sealed class MainForm : Form
    {
        // The web design is laid out at 760x615 CSS pixels. Mapping that width onto the client size
        // reproduces the design's layout exactly at any display scale; the height falls out of the
        // ratio of the two, so the page scrolls instead of distorting.
        const int PageWidth = 760;
        const int PageHeight = 615;
        const int MinWidth = 438;
        const int MinHeight = 455;

        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunValue = "Lornetro LLM Gateway Tray";

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        readonly string root = AppDomain.CurrentDomain.BaseDirectory;
        readonly string home;

        readonly NotifyIcon tray = new NotifyIcon();
        readonly ToolStripMenuItem stateLine = new ToolStripMenuItem("Starting") { Enabled = false };
        readonly ToolStripMenuItem disconnectItem = new ToolStripMenuItem("Disconnect…") { Visible = false };
        readonly ToolStripMenuItem stopItem = new ToolStripMenuItem("Stop and Quit…");
        readonly System.Windows.Forms.Timer stateTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        readonly StringBuilder output = new StringBuilder();
        readonly EventWaitHandle showSignal;

        WebView2 web;
        /// <summary>
        /// null means not created yet or still creating, true means ready, and false means it
        /// failed for good. PageReady and ShowWindow test for true and false explicitly, so null
        /// counts as neither.
        /// </summary>
        bool? engineReady;
        Process launcher;
        bool pageShown;
        string pageUrl;
        string pendingPress;
        bool allowVisible;
        bool quitting;
        int healthTick;
        Task engineStarting;

        public MainForm(bool background, EventWaitHandle showSignal)
        {
            this.showSignal = showSignal;
            home = Environment.GetEnvironmentVariable("LORNETRO_HOME");
            if (string.IsNullOrEmpty(home))
            {
                home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lornetro Gateway");
            }
            Text = Program.Name;
            Icon = AppIcon(SystemInformation.IconSize);
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(11, 18, 34);

            float factor;
            using (Graphics screen = Graphics.FromHwnd(IntPtr.Zero)) { factor = screen.DpiX / 96f; }
            // Math.Round rounds halves to even. At 144 DPI (factor 1.5) the client area is
            // 1140x922, not 923, and the minimum below is 657x682, to which SizeFromClientSize
            // adds the frame.
            ClientSize = new Size((int)Math.Round(PageWidth * factor), (int)Math.Round(PageHeight * factor));
            MinimumSize = SizeFromClientSize(new Size((int)Math.Round(MinWidth * factor), (int)Math.Round(MinHeight * factor)));

            BuildTray();
            allowVisible = !background;

            // A second launch must find a way to show the window that is already running; otherwise
            // launching again looks like nothing happened and invites a retry.
            ThreadPool.RegisterWaitForSingleObject(showSignal, (state, timedOut) =>
            {
                // This runs on a pool thread. BeginInvoke throws InvalidOperationException while
                // no handle exists or after disposal, and that launch is then ignored.
                try { BeginInvoke((Action)ShowWindow); }
                catch (InvalidOperationException) { }
            }, null, -1, false);

            stateTimer.Tick += (sender, e) => RefreshState();
            stateTimer.Start();

            // The tray icon comes back at every login.
            KeepTrayAtLogin(true);

            if (!background)
            {
                Load += (sender, e) => Start();
            }
        }

        // Start hidden (login) means the window is not returned to the shell at all, so it never takes
        // the foreground and draws a blank window before hiding. The native handle has to be created
        // first: the web view needs a window to attach to.
        protected override void SetVisibleCore(bool value)
        {
            if (!allowVisible)
            {
                value = false;
                // The handle is created even while hidden because the web view and BeginInvoke
                // both need it.
                if (!IsHandleCreated) { CreateHandle(); }
            }
            base.SetVisibleCore(value);
        }

        // The close button hides; only the tray Quit item ends the process.
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Other reasons, such as Windows shutdown or Application.Exit, close normally.
            if (!quitting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        void Quit()
        {
            // Set first so that OnFormClosing lets the close from Application.Exit through instead
            // of hiding the window.
            quitting = true;
            tray.Visible = false;
            try
            {
                if (launcher != null && !launcher.HasExited) { launcher.Kill(); }
            }
            catch (Exception) { }
            Application.Exit();
        }

        // The registry Run value is the whole of the login setting: it starts this program hidden
        // with its tray icon.
        void KeepTrayAtLogin(bool on)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // The path is quoted for spaces. "--background" is the exact argument Main
                    // looks for.
                    if (on) { key.SetValue(RunValue, "\"" + Application.ExecutablePath + "\" --background"); }
                    else { key.DeleteValue(RunValue, false); }
                }
            }
            catch (Exception) { }
        }

        // The embedded icon of this very binary, so the title bar, taskbar, and tray always match.
        static Icon AppIcon(Size size)
        {
            using (Stream stream = typeof(MainForm).Assembly.GetManifestResourceStream("app.ico"))
            {
                // The size picks the nearest image in the icon. A missing resource falls back to
                // the generic application icon.
                return stream != null ? new Icon(stream, size) : SystemIcons.Application;
            }
        }

        // Paints the caption in the same navy as the page instead of the theme's bright blue.
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            int dark = 1;
            // In COLORREF byte order (0x00BBGGRR) this is RGB(11, 18, 34), the form's BackColor.
            // The 0xF6ECE8 below is RGB(232, 236, 246), the #e8ecf6 text colour of the message
            // pages.
            int caption = 0x22120B;
            int text = 0xF6ECE8;
            DwmSetWindowAttribute(Handle, 20, ref dark, 4);
            DwmSetWindowAttribute(Handle, 35, ref caption, 4);
            DwmSetWindowAttribute(Handle, 36, ref text, 4);
        }

        void BuildTray()
        {
            var menu = new ContextMenuStrip();
            var open = new ToolStripMenuItem("Open Lornetro LLM Gateway");
            open.Font = new Font(open.Font, FontStyle.Bold);
            open.Click += (sender, e) => ShowWindow();
            disconnectItem.Click += (sender, e) => Press("forget");
            stopItem.Click += (sender, e) => Press("stop");
            // This hides the icon; it is back at the next login, by design.
            var quit = new ToolStripMenuItem("Remove This Icon (keeps running)");
            quit.Click += (sender, e) => Quit();
            menu.Items.AddRange(new ToolStripItem[]
            {
                stateLine, new ToolStripSeparator(), open, new ToolStripSeparator(),
                disconnectItem, stopItem, new ToolStripSeparator(), quit
            });
            menu.Opening += (sender, e) =>
            {
                // The && guard makes this a no-op on pages without lornetroRefresh. The call is
                // not awaited, so its effect shows up on a later state tick.
                if (PageReady) { web.ExecuteScriptAsync("window.lornetroRefresh && window.lornetroRefresh()"); }
            };

            tray.Icon = AppIcon(SystemInformation.SmallIconSize);
            tray.Text = Program.Name;
            tray.ContextMenuStrip = menu;
            // Right click is left to the context menu.
            tray.MouseClick += (sender, e) => { if (e.Button == MouseButtons.Left) { ShowWindow(); } };
            tray.Visible = true;
        }

        bool PageReady
        {
            get { return engineReady == true && pageShown && web != null && web.CoreWebView2 != null; }
        }

        void ShowWindow()
        {
            // Must be set before Show, or SetVisibleCore would force the window hidden again.
            allowVisible = true;
            if (engineReady == false && pageUrl != null)
            {
                // No WebView2 here: there is nothing inside a window to show, and a fresh launcher
                // would only start a second engine and hand the same address back.
                OpenInBrowser(pageUrl);
                return;
            }
            if (engineReady == false)
            {
                // It never answered: start it again rather than leaving a dead tray icon.
                Start();
                return;
            }
            Show();
            if (WindowState == FormWindowState.Minimized) { WindowState = FormWindowState.Normal; }
            Activate();
            // In a normal launch, Load has already run Start inside Show, so launcher is set and
            // no second launcher starts here. This starts one for a window first opened from the
            // background.
            if (!pageShown && (launcher == null || launcher.HasExited)) { Start(); }
        }

        void Press(string id)
        {
            pendingPress = id;
            ShowWindow();
            TryPendingPress();
        }

        async void TryPendingPress()
        {
            // A press stays pending until its button is found visible and clicked. This is retried
            // on every state tick and every completed navigation, and a later Press replaces an
            // earlier pending one.
            if (pendingPress == null || !PageReady) { return; }
            string id = pendingPress;
            try
            {
                string clicked = await web.ExecuteScriptAsync(
                    "(function(){var b=document.getElementById('" + id + "');"
                    + "if(!b||b.offsetParent===null)return false;b.click();return true;})()");
                // ExecuteScriptAsync returns the script's value JSON-encoded, so a boolean comes
                // back as the text "true".
                if (clicked == "true") { pendingPress = null; }
            }
            catch (Exception) { }
        }

        // Reads the same page state the buttons are built from, so the tray summary, the tooltip and
        // the menu items can never disagree with the window. With no page (no engine, or still
        // starting) it falls back to a direct probe of the gateway's own /health endpoint.
        async void RefreshState()
        {
            if (quitting) { return; }
            if (PageReady)
            {
                TryPendingPress();
                try
                {
                    string raw = await web.ExecuteScriptAsync(
                        "(function(){function shown(id){var e=document.getElementById(id);return !!e&&e.offsetParent!==null;}"
                        + "var p=document.getElementById('state')||document.getElementById('running');"
                        + "return (p&&!p.hidden?p.textContent:'')+'|'+(shown('forget')?1:0)+'|'+(shown('stop')?1:0);})()");
                    // The script result arrives JSON-encoded, e.g. "\"Connected|1|0\"". Trimming
                    // the quotes and unescaping gives Connected|1|0. A state text containing '|'
                    // yields more than three parts, so the whole reading is skipped and the
                    // previous state stays.
                    string[] parts = Regex.Unescape(raw.Trim('"')).Split('|');
                    if (parts.Length == 3)
                    {
                        SetState(parts[0].Length > 0 ? parts[0] : Program.Name);
                        disconnectItem.Visible = parts[1] == "1";
                        stopItem.Enabled = true;
                    }
                }
                catch (Exception) { }
                return;
            }
            // No page and no way to check: don't leave the previous state's menu items offered.
            disconnectItem.Visible = false;
            // The gateway is probed only on every eighth tick. An answer says the gateway is alive in
            // the background and the icon is the way back to the window.
            if (healthTick++ % 8 != 0) { return; }
            // The request can block up to its 1500 ms timeout, so it runs on a pool thread and the
            // window stays responsive.
            bool alive = await Task.Run(() => ServiceAnswers());
            // PageReady is checked again after the await. The page may have loaded during the
            // probe, and its own state wins over the probe's.
            if (!PageReady) { SetState(alive ? "Running in the background" : launcher != null && !launcher.HasExited ? "Starting" : "Not running"); }
        }

        void SetState(string text)
        {
            stateLine.Text = text;
            string tip = Program.Name + ": " + text;
            // NotifyIcon.Text rejects longer text. Program.Name plus ": " is 22 characters, which
            // leaves 41 for the state.
            tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
        }

        // The engine's loopback health endpoint, no authorization needed. The role file decides
        // which port the gateway listens on. IPv4 loopback, the address the engine listens on.
        bool ServiceAnswers()
        {
            string role = "";
            try { role = File.ReadAllText(Path.Combine(home, "data", "role")).Trim(); }
            catch (Exception) { }
            // A missing or unreadable role file reads as "" and selects 8787. Only the exact text
            // "remote", after trimming, selects 8788.
            string port = role == "remote" ? "8788" : "8787";
            try
            {
                var probe = WebRequest.Create("http://127.0.0.1:" + port + "/health");
                probe.Timeout = 1500;
                // No proxy, so a configured system proxy is never asked for a loopback address.
                probe.Proxy = null;
                using (var response = (HttpWebResponse)probe.GetResponse())
                {
                    // GetResponse throws for error statuses, and the catch turns that into false,
                    // the same as a timeout or a refused connection.
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception) { return false; }
        }

        void Start()
        {
            // Cleared so that the next printed address is taken, and so that this launcher exiting
            // before printing one counts as a failure.
            pageShown = false;
            pageUrl = null;
            output.Clear();
            ShowMessage("Starting Lornetro LLM Gateway", "This takes a few seconds.", false);

            var startInfo = new ProcessStartInfo();
            startInfo.FileName = Path.Combine(root, "runtime", "node.exe");
            startInfo.Arguments = "\"" + Path.Combine(root, "app", "dist", "main.js") + "\" open --print";
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.StandardOutputEncoding = Encoding.UTF8;
            startInfo.StandardErrorEncoding = Encoding.UTF8;
            // The launcher gets the same home that ServiceAnswers reads the role file from.
            startInfo.EnvironmentVariables["LORNETRO_HOME"] = home;

            try
            {
                Directory.CreateDirectory(home);
                var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
                process.OutputDataReceived += (sender, e) => Received(e.Data);
                process.ErrorDataReceived += (sender, e) => Received(e.Data);
                // Exited and the data events arrive on pool threads, and each is marshalled to the
                // UI thread.
                process.Exited += (sender, e) => OnUi(() => LauncherExited(process));
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                launcher = process;
            }
            catch (Exception exception) { ShowMessage(Program.Name + " could not start", exception.Message, true); }
        }

        void OnUi(Action action)
        {
            // Actions arriving before the handle exists or after disposal are dropped.
            try { if (IsHandleCreated && !IsDisposed) { BeginInvoke(action); } }
            catch (InvalidOperationException) { }
        }

        void Received(string line)
        {
            // Null marks the end of the stream.
            if (line == null) { return; }
            OnUi(() =>
            {
                // output is touched only on the UI thread (here, in Start and in LauncherExited),
                // so it needs no lock.
                output.AppendLine(line);
                string trimmed = line.Trim();
                // The first localhost address the launcher prints is the page to show. Without a
                // ready web view it opens in the default browser instead.
                if (!pageShown && (trimmed.StartsWith("http://localhost:") || trimmed.StartsWith("https://localhost:")))
                {
                    pageShown = true;
                    pageUrl = trimmed;
                    if (engineReady == false) { OpenInBrowser(trimmed); }
                    else { Navigate(trimmed); }
                }
            });
        }

        // The launcher can fail on its own before printing the address; that has to be an error,
        // otherwise the window would stay on "Starting" forever.
        void LauncherExited(Process process)
        {
            if (pageShown) { return; }
            string[] lines = output.ToString().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // stdout and stderr share output, so the last non-empty line of either becomes the
            // message.
            string detail = lines.Length > 0 ? lines[lines.Length - 1] : "The launcher exited without saying why.";
            ShowMessage(Program.Name + " could not start", detail, true);
        }

        // The fallback when no engine is loaded, and the way out for outside links.
        static void OpenInBrowser(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { }
        }

        // The web view is a separate process that takes a moment to start and is only needed from the
        // window. A window the shell will not show (login with the window off) must not cost that.
        Task EnsureEngine()
        {
            // Cached for the life of the form, so the engine is created at most once. After a
            // failure engineReady stays false and creation is never retried.
            return engineStarting ?? (engineStarting = CreateEngine());
        }

        async Task CreateEngine()
        {
            try
            {
                web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
                Controls.Add(web);
                // Kept under LocalApplicationData regardless of LORNETRO_HOME, so the profile does
                // not follow an overridden home.
                string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lornetro Gateway", "WebView2");
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, data, null);
                await web.EnsureCoreWebView2Async(environment);
                CoreWebView2 core = web.CoreWebView2;

                // The appended token distinguishes this window's requests from an ordinary
                // browser's.
                core.Settings.UserAgent = core.Settings.UserAgent + " LornetroLLMGatewayApp";
                // A window with no browser chrome has no business offering the browser's own debugging,
                // reloading or zoom.
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                // Must be off for ScriptDialogOpening to be raised. The page's dialogs then go
                // through OnScriptDialog.
                core.Settings.AreDefaultScriptDialogsEnabled = false;
                core.Settings.IsPasswordAutosaveEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;

                // Only the page's own addresses load inside the window. Anything else goes to the
                // browser instead of becoming navigation through an address bar nobody can see.
                core.NavigationStarting += OnNavigationStarting;
                core.NavigationCompleted += (sender, e) => { if (pageShown) { TryPendingPress(); } };
                core.NewWindowRequested += (sender, e) =>
                {
                    // Handled without a NewWindow, so no popup ever opens inside the app. Non-web
                    // schemes are dropped.
                    e.Handled = true;
                    if (IsWeb(e.Uri)) { OpenInBrowser(e.Uri); }
                };
                core.ScriptDialogOpening += OnScriptDialog;
                core.ProcessFailed += (sender, e) => OnUi(() =>
                {
                    // Before the page is shown, a failure raises no message here.
                    if (pageShown)
                    {
                        ShowMessage(Program.Name + " stopped responding",
                            "The page inside the window closed unexpectedly.", true);
                    }
                });
                engineReady = true;
            }
            catch (Exception)
            {
                // WebView2 Runtime is missing or its profile could not be created. Pages open in the
                // default browser, the gateway keeps running, and the tray holds the way back.
                // The empty control would otherwise stay in the form and fill it with a blank surface
                // the next time the window is shown.
                engineReady = false;
                if (web != null) { Controls.Remove(web); web = null; }
                Hide();
            }
        }

        async void Navigate(string url)
        {
            await EnsureEngine();
            if (engineReady == true) { web.CoreWebView2.Navigate(url); }
            else { OpenInBrowser(url); }
        }

        static bool IsWeb(string uri)
        {
            return uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || uri.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);
        }

        // The local server pages are the only app.
        static bool IsLocal(Uri uri)
        {
            // Uri lowercases scheme and host, so case does not matter. Any port is allowed, and
            // IPv6 loopback ([::1]) is not in the list.
            return (uri.Scheme == "http" || uri.Scheme == "https")
                && (uri.Host == "localhost" || uri.Host == "127.0.0.1");
        }

        void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Uri target;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out target))
            {
                // An unparseable address is never allowed to reach the control.
                e.Cancel = true;
                return;
            }
            if (target.Scheme == "lornetro")
            {
                e.Cancel = true;
                if (target.Host == "quit")
                {
                    KeepTrayAtLogin(false);
                    // OnUi defers the action until this navigation handler has returned.
                    OnUi(Quit);
                }
                else
                {
                    // Any other app link is the retry: a new launcher starts.
                    OnUi(Start);
                }
                return;
            }
            // Allowed inside the window means the app's own loopback server plus about: and data:
            // pages.
            bool builtIn = target.Scheme == "about" || target.Scheme == "data";
            if (!builtIn && !IsLocal(target))
            {
                e.Cancel = true;
                if (IsWeb(e.Uri)) { OpenInBrowser(e.Uri); }
            }
        }

        // The page's confirm and alert dialogs are shown as native message boxes; the handshake is
        // deferred and resolved on the window's own thread.
        void OnScriptDialog(object sender, CoreWebView2ScriptDialogOpeningEventArgs e)
        {
            // The deferral holds the page's dialog call open until the message box closes. The
            // finally completes it even if showing the box fails.
            CoreWebView2Deferral deferral = e.GetDeferral();
            OnUi(() =>
            {
                try
                {
                    // Other kinds, such as prompt, fall through both branches and are completed
                    // without Accept.
                    if (e.Kind == CoreWebView2ScriptDialogKind.Confirm)
                    {
                        // Cancel leaves the dialog unaccepted, which the page receives as false
                        // from confirm.
                        if (MessageBox.Show(this, e.Message, Program.Name, MessageBoxButtons.OKCancel,
                                MessageBoxIcon.Question) == DialogResult.OK)
                        {
                            e.Accept();
                        }
                    }
                    else if (e.Kind == CoreWebView2ScriptDialogKind.Alert)
                    {
                        MessageBox.Show(this, e.Message, Program.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        e.Accept();
                    }
                }
                finally { deferral.Complete(); }
            });
        }

        // Text-only pages for launcher failures and the moment before the server page is reachable.
        // Without a web view, a failure is shown in a message box instead.
        async void ShowMessage(string title, string detail, bool canRetry)
        {
            // The tray state is updated even when no page can be shown.
            SetState(canRetry ? "Not running" : "Starting");
            // A window started hidden and never opened gets no engine, so the message reaches only
            // the tray line.
            if (!Visible && !allowVisible) { return; }
            await EnsureEngine();
            if (engineReady != true)
            {
                // Without an engine only failures reach the person, and the "Starting" notice is
                // dropped.
                if (canRetry) { MessageBox.Show(detail, title, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                return;
            }
            // The retry link is caught in OnNavigationStarting, which runs Start.
            string action = canRetry ? "<p><a class=\"button\" href=\"lornetro://retry\">Try again</a></p>" : "";
            string html = "<!doctype html><html><head><meta charset=\"utf-8\"><style>"
                + "body{margin:0;height:100vh;display:flex;align-items:center;justify-content:center;text-align:center;"
                + "background:#0b1222;color:#e8ecf6;font:13px/1.5 'Segoe UI',sans-serif}"
                + "div{max-width:380px;padding:24px}h1{font-size:18px;margin:0 0 6px}p{color:#94a3b8;margin:0 0 16px;"
                + "overflow-wrap:anywhere}.button{display:inline-block;background:#3b82f6;color:#fff;text-decoration:none;"
                + "font-weight:600;padding:7px 16px;border-radius:10px}</style></head><body><div><h1>"
                + WebUtility.HtmlEncode(title) + "</h1><p>" + WebUtility.HtmlEncode(detail) + "</p>" + action
                + "</div></body></html>";
            web.CoreWebView2.NavigateToString(html);
        }
    }
}
