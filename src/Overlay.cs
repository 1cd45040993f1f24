using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvreBex
{
    // The window over the running game: a borderless, topmost strip without a taskbar button,
    // with its own page (ui/overlay.html). Shift+F1 opens and closes its panel; between times it
    // only comes up for a notification, unless there is no hotkey: then it stays up, and its
    // page opens the panel.
    internal class Overlay : Form
    {
        private const int WM_HOTKEY = 0x312, MOD_SHIFT = 4, VK_F1 = 0x70;

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, int modifiers, int key);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private static string theme = "red";
        // Held as a Control, as ShellForm holds its page.
        private readonly Control page;
        private Microsoft.Web.WebView2.WinForms.WebView2 web => (Microsoft.Web.WebView2.WinForms.WebView2)page;
        private readonly Func<Dictionary<string, object>> state;
        private readonly Func<Dictionary<string, object>, Task> command;
        private string lastSent;
        private DateTime notifyUntil;
        private bool hotkey;

        public bool IsOpen { get; private set; }

        // When the running game started; null while no game runs.
        public DateTime? GameStart { get; private set; }

        public Overlay(Func<Dictionary<string, object>> state, Func<Dictionary<string, object>, Task> command)
        {
            this.state = state;
            this.command = command;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            page = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
            Controls.Add(page);
            CreateHandle();
            // Without the hotkey the overlay stays up over the game, and its panel opens from its page.
            try { hotkey = RegisterHotKey(Handle, 1, MOD_SHIFT, VK_F1); } catch (Exception e) { Log.Write("overlay hotkey: " + e.Message); }
            LoadPage();
        }

        private async void LoadPage()
        {
            try { await ShellForm.ShowPage(web, "EvreBex.ui.overlay.html", command); }
            catch (Exception e) { Log.Write("overlay page: " + e.Message); }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_HOTKEY) { IsOpen = !IsOpen; Push(true); if (IsOpen) Activate(); }
            base.WndProc(ref m);
        }

        // Kept for the overlay's page, whether or not the overlay exists yet.
        public static void SetTheme(string name) { theme = name; }

        private void Send(Dictionary<string, object> message)
        {
            if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(Json.Write(message));
        }

        // The state to the page (when it changed, or always with force), and the window shown
        // over a running game while its panel is open or a notification is on.
        public void Push(bool force)
        {
            if (InvokeRequired) { BeginInvoke((Action)(() => Push(force))); return; }
            var game = Process.GetProcessesByName("Propnight");
            try { GameStart = game.Length == 0 ? (DateTime?)null : GameStart ?? game[0].StartTime.ToUniversalTime(); }
            catch (Exception) { GameStart = GameStart ?? DateTime.UtcNow; }
            foreach (var p in game) p.Dispose();
            if (GameStart == null) IsOpen = false;
            var up = GameStart != null && (IsOpen || !hotkey || DateTime.UtcNow < notifyUntil);
            if (up && !Visible)
            {
                var screen = Screen.PrimaryScreen.WorkingArea;
                Bounds = new System.Drawing.Rectangle(Json.Bool(Json.Obj(state(), "prefs"), "right") ? screen.Right - 420 : screen.Left, screen.Top, 420, screen.Height);
                Show();
            }
            else if (!up && Visible) Hide();
            var message = new Dictionary<string, object> { ["state"] = state(), ["open"] = IsOpen, ["theme"] = theme };
            var json = Json.Write(message);
            if (!force && json == lastSent) return;
            lastSent = json;
            Send(message);
        }

        // A notification with up to two buttons, each a command the page sends back.
        public void Notify(string title, string text, string detail, bool sound, double seconds,
                           Dictionary<string, object> button, Dictionary<string, object> second)
        {
            if (InvokeRequired) { BeginInvoke((Action)(() => Notify(title, text, detail, sound, seconds, button, second))); return; }
            notifyUntil = DateTime.UtcNow.AddSeconds(seconds);
            Send(new Dictionary<string, object> { ["type"] = "notify", ["title"] = title, ["text"] = text, ["detail"] = detail,
                ["sound"] = sound, ["seconds"] = seconds, ["buttons"] = new[] { button, second }.Where(b => b != null).ToArray() });
            Push(false);
        }

        public void Open()
        {
            IsOpen = true;
            Push(true);
            Activate();
        }

        // Closes the panel; the overlay stays for the next notification.
        public void Close(bool remember)
        {
            IsOpen = false;
            Push(true);
        }

        protected override void Dispose(bool disposing)
        {
            try { if (IsHandleCreated) UnregisterHotKey(Handle, 1); } catch (Exception) { }
            base.Dispose(disposing);
        }
    }
}
