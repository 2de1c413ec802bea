/*
 * Tests the Widget form end to end against a local python3 server.py process started in the output
 * folder; the first line that process prints is a sign-in link, and its root serves as the server
 * origin. The tests read the form's private fields through reflection, press its toolbar items by
 * their text, and wait by pumping the Windows Forms message loop for up to ten seconds. Run and
 * Start wrap any action that may show message boxes: a timer closes those boxes, keeps their text
 * and closes each widget once a test's condition holds. Start also writes or deletes the settings
 * file and then calls the program's entry point.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// Each test starts its own server stand-in on a free port.
public class WidgetTests : IDisposable {
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// server.py and EOS server.txt are both looked up in this output folder.
    /// </summary>
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    Process server;
    readonly string link;
    readonly Uri origin;

    public WidgetTests() {
        link = Serve(0);
        origin = new Uri(new Uri(link), "/");
    }

    public void Dispose() => Stop();
    /// <summary>
    /// Kill is skipped when a test has already stopped the server, so calling Dispose after Stop
    /// does no harm; WaitForExit makes sure the old process is gone before a test starts a new
    /// server on the same port.
    /// </summary>
    void Stop() { if (!server.HasExited) server.Kill(); server.WaitForExit(); }

    string Serve(int port) {
        server = Process.Start(new ProcessStartInfo("python3", "server.py " + port) { WorkingDirectory = Bin, UseShellExecute = false, RedirectStandardOutput = true });
        // Blocks until the server prints its first line; port 0 asks server.py for a free port.
        return server.StandardOutput.ReadLine();
    }

    /// <summary>
    /// An unknown field name makes GetField return null, so the call throws and the test fails.
    /// </summary>
    static object Get(object o, string field) => o.GetType().GetField(field, Private).GetValue(o);
    static WebView2 View(Form w) => (WebView2)Get(w, "view");
    static Label Status(Form w) => (Label)Get(w, "status");
    static string Page(Form w) => View(w).Source?.AbsolutePath;
    /// <summary>
    /// Single throws unless there is exactly one tool strip holding exactly one item with that
    /// text.
    /// </summary>
    static void Click(Form w, string item) => w.Controls.OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>().Single(i => i.Text == item).PerformClick();

    static bool Pump(Func<bool> until) {
        // DoEvents handles queued window messages between checks; the final until() result lets
        // the caller assert on it after a timeout.
        for (var end = DateTime.Now.AddSeconds(10); !until() && DateTime.Now < end; Thread.Sleep(10)) Application.DoEvents();
        return until();
    }

    Widget Open(string startupLink = null) {
        var w = new Widget(origin, startupLink);
        w.Show();
        Pump(() => Page(w) != null);
        return w;
    }

    // Runs act while a timer closes every message box, and each widget once done says so; returns the last message.
    static string Run(Action act, Func<Form, bool> done) {
        string text = null;
        var end = DateTime.Now.AddSeconds(10);
        // A Windows Forms timer ticks only while a message loop runs, so it fires during a modal
        // message box or the entry point's own loop inside act.
        using (var timer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true }) {
            timer.Tick += delegate {
                // The array is a copy, because closing a form changes OpenForms during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) {
                    if (!(f is Widget)) text = (string)Get(f, "msgbox_text");
                    // Any form that is not a Widget counts as a message box; a widget closes once
                    // done accepts it or when the ten-second deadline has passed, which lets act
                    // return.
                    if (!(f is Widget) || done(f) || DateTime.Now > end) f.Close();
                }
            };
            act();
        }
        return text;
    }

    static string Start(string config, string stdin = null, Func<Form, bool> done = null) {
        string file = Path.Combine(Bin, "EOS server.txt");
        if (config == null) File.Delete(file); else File.WriteAllText(file, config);
        Console.SetIn(new StringReader(stdin ?? ""));
        var args = stdin == null ? new string[0] : new[] { "--email-link-stdin" };
        // With no done, the first tick closes the widget, which suits tests that only read the
        // error message.
        return Run(() => typeof(Widget).Assembly.EntryPoint.Invoke(null, new object[] { args }), done ?? (f => true));
    }

    [Fact]
    public void OpensTheConfiguredServer() {
        Form w = null;
        Start(origin.AbsoluteUri, null, f => (w = f) != null && Page(f) != null);
        var area = Screen.PrimaryScreen.WorkingArea;
        Assert.Equal("BrideNia EOS Widget", w.Text);
        // For a 1920 by 1040 working area at 0,0 this expects x 1488, y 12, width 420 and height
        // Math.Min(660, 1014) = 660.
        Assert.Equal(new System.Drawing.Rectangle(area.Right - 432, area.Top + 12, 420, Math.Min(660, area.Height - 26)), w.Bounds);
        Assert.True(w.TopMost);
        Assert.Equal("/login", Page(w));
        // The expected profile folder name is the first 20 uppercase hex digits of the SHA-256 of
        // the origin address.
        string key = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(origin.AbsoluteUri))).Replace("-", "").Substring(0, 20);
        Assert.True(Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrideNia EOS", "Widget", key)));
    }

    [Theory]
    [InlineData("http://example.com/")]
    [InlineData("https://example.com/eos")]
    [InlineData("https://example.com/?a=1")]
    [InlineData("https://user@example.com/")]
    [InlineData("https://example.com/#top")]
    [InlineData("")]
    public void RefusesABadAddress(string address) {
        Assert.Equal("Enter the EOS HTTPS address in EOS server.txt.", Start(address));
    }

    [Fact]
    public void RefusesAMissingSettingsFile() {
        Assert.StartsWith("Extract all the files from the widget download", Start(null));
    }

    [Fact]
    public void SignsInFromStandardInput() {
        string path = null;
        // The link arrives on standard input, and the --email-link-stdin flag is passed because
        // stdin is not null.
        Start(origin.AbsoluteUri, link + "\n", f => (path = Page(f)) == "/desktop/window");
        Assert.Equal("/desktop/window", path);
        // Signed in, it still opens the link; the used token lands on /login.
        Start(origin.AbsoluteUri, link + "\n", f => (path = Page(f)) == "/login");
        Assert.Equal("/login", path);
    }

    [Fact]
    public void UsesTheEmailLinkOnTheClipboard() {
        using (var w = Open()) {
            Clipboard.SetText("not a link");
            // Because done always returns false, the open widget stays open and only the message
            // box is closed, and its text is returned.
            Assert.StartsWith("Copy the full EOS sign-in link", Run(() => Click(w, "Use email link"), f => false));
            Clipboard.SetText(link);
            Run(() => Click(w, "Use email link"), f => false);
            Assert.True(Pump(() => Page(w) == "/desktop/window"));
        }
    }

    [Fact]
    public void HomeRefreshAndTheOfflineNotice() {
        using (var w = Open(link)) {
            Assert.True(Pump(() => Page(w) == "/desktop/window"));
            // Calls the stub's Navigate directly, with no toolbar involved.
            View(w).CoreWebView2.Navigate(origin + "desktop");
            Assert.True(Pump(() => Page(w) == "/desktop"));
            Click(w, "Home");
            Assert.True(Pump(() => Page(w) == "/desktop/window"));
            Stop();
            Click(w, "Refresh");
            // Once the server is stopped, a Refresh has to show the status label.
            Assert.True(Pump(() => Status(w).Visible));
            Assert.Equal("EOS is offline or unreachable. Choose Refresh to reconnect.", Status(w).Text);
            // The new server has no session, so reloading the desktop page lands on the sign-in page.
            Serve(origin.Port);
            Click(w, "Refresh");
            Assert.True(Pump(() => Page(w) == "/login" && !Status(w).Visible));
        }
    }

    [Fact]
    public void OfflineDropsTheWaitingLink() {
        // The server is stopped first, so the startup link cannot load.
        Stop();
        using (var w = Open(link)) {
            Assert.True(Status(w).Visible);
            Assert.Null(Get(w, "pendingLink"));
        }
    }

    [Fact]
    public void StayOnTopFollowsTheCheck() {
        using (var w = Open()) {
            Click(w, "Stay on top");
            Assert.False(w.TopMost);
            Click(w, "Stay on top");
            Assert.True(w.TopMost);
        }
    }

    // Mono cannot shell-execute an address, so the exception shows it was handed to the shell.
    [Fact]
    public void OpensTheServerInTheBrowser() {
        using (var w = Open()) Assert.Throws<Win32Exception>(() => Click(w, "Open in browser"));
    }

    [Fact]
    public void KeepsTheViewOnTheServer() {
        using (var w = Open()) {
            var web = View(w).CoreWebView2;
            var cancelled = new StringBuilder();
            // Records 1 for each cancelled start and 0 otherwise; the stub raises
            // NavigationStarting before its first await, so all seven entries exist once the loop
            // ends.
            web.NavigationStarting += (s, e) => cancelled.Append(e.Cancel ? 1 : 0);
            int p = origin.Port;
            foreach (var a in new[] { "https://127.0.0.1:" + p, "http://localhost:" + p, "http://127.0.0.1:" + (p + 1), "http://u@127.0.0.1:" + p, "mailto:eos", "no address", origin + "any/path?q" }) web.Navigate(a);
            // Only the last address, on the origin itself with a path and query, goes ahead; the
            // others use the wrong scheme, host name, port, user info or scheme type, or are not
            // addresses.
            Assert.Equal("1111110", cancelled.ToString());
            // Navigations that were cancelled must not show the offline notice.
            Assert.False(Status(w).Visible);
        }
    }

    [Fact]
    public void NewWindowsGoToTheBrowserOnlyForTheServerOrHttps() {
        using (var w = Open(link)) {
            Assert.True(Pump(() => Page(w) == "/desktop/window"));
            var links = View(w).Controls.OfType<ListBox>().Single();
            Action<string> follow = item => {
                links.SelectedItem = item;
                // The stub's double-click handler calls Follow; anything it throws comes back
                // wrapped in TargetInvocationException.
                typeof(Control).GetMethod("OnDoubleClick", Private).Invoke(links, new object[] { EventArgs.Empty });
            };
            // The HTTPS new window goes to the shell and fails there as in
            // OpensTheServerInTheBrowser, while the plain HTTP one must raise nothing.
            Assert.IsType<Win32Exception>(Assert.Throws<TargetInvocationException>(() => follow("New window: https://example.com/")).InnerException);
            follow("New window: http://example.com/");
        }
    }

    [Fact]
    public void SignInLinkRule() {
        using (var w = new Widget(origin, null)) {
            string link42 = origin + "access?t=" + new string('a', 42);
            // Calls the private TrySignInLink with null as its second argument and returns its
            // boolean result.
            Predicate<string> accepts = text => (bool)typeof(Widget).GetMethod("TrySignInLink", Private).Invoke(w, new object[] { text, null });
            // After the space and newline are trimmed, the token here is 43 characters long; each
            // rejected case breaks one thing: 42 characters, a trailing dot, a fragment, the
            // /login path, the localhost host, or null.
            Assert.True(accepts(" " + link42 + "_\n"));
            Assert.DoesNotContain(new[] { link42, link42 + "_.", link42 + "-#x", link42.Replace("access", "login") + "-", link42.Replace("127.0.0.1", "localhost") + "-", null }, accepts);
        }
    }
}
