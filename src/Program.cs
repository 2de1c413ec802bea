/*
 * Reads a server address from a text file beside the executable, checks it is a root HTTPS origin
 * (or plain HTTP on loopback), and opens a topmost form that hosts WebView2 pointed at that
 * server. Main can also read a sign-in link from standard input and passes it, with the origin,
 * into Widget. Widget builds its controls in the constructor, then on Shown creates a per-server
 * WebView2 profile and wires navigation handlers that all use IsEos to decide what stays in the
 * view. A valid startup link waits in pendingLink until the first successful load reaches a
 * sign-in or desktop page.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class Program {
    [STAThread]
    private static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try {
            string configured = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EOS server.txt")).Trim();
            Uri origin;
            if (!Uri.TryCreate(configured, UriKind.Absolute, out origin) ||
                (origin.Scheme != Uri.UriSchemeHttps && (origin.Scheme != Uri.UriSchemeHttp || !origin.IsLoopback)) ||
                origin.AbsolutePath != "/" || origin.Query.Length != 0 || origin.UserInfo.Length != 0 || origin.Fragment.Length != 0) {
                throw new InvalidDataException("Enter the EOS HTTPS address in EOS server.txt.");
            }
            // The link is read only when the single argument is exactly the flag; a closed stdin
            // gives null, which TrySignInLink treats as no link.
            string startupLink = args.Length == 1 && args[0] == "--email-link-stdin" ? Console.ReadLine() : null;
            Application.Run(new Widget(origin, startupLink));
        } catch (IOException) {
            MessageBox.Show("Extract all the files from the widget download before opening it. Check EOS server.txt if the problem continues.", "BrideNia EOS Widget", MessageBoxButtons.OK, MessageBoxIcon.Information);
        } catch (InvalidDataException ex) {
            MessageBox.Show(ex.Message, "BrideNia EOS Widget", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}

internal sealed class Widget : Form {
    private readonly Uri origin;
    private readonly string startupLink;
    private readonly WebView2 view = new WebView2();
    private readonly Label status = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8), Text = "Connecting to EOS…" };
    private Uri pendingLink;

    public Widget(Uri origin, string startupLink) {
        this.origin = origin;
        this.startupLink = startupLink;
        Text = "BrideNia EOS Widget";
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        AutoScaleMode = AutoScaleMode.Dpi;
        MinimumSize = new System.Drawing.Size(360, 350);
        // Height is capped by the screen, e.g. a 600-pixel working area gives min(660, 574) = 574.
        Size = new System.Drawing.Size(420, Math.Min(660, Screen.PrimaryScreen.WorkingArea.Height - 26));
        StartPosition = FormStartPosition.Manual;
        var area = Screen.PrimaryScreen.WorkingArea;
        // Places the window 12 pixels in from the top-right corner of the primary working area.
        Location = new System.Drawing.Point(area.Right - Width - 12, area.Top + 12);
        TopMost = true;
        BackColor = System.Drawing.Color.FromArgb(16, 23, 35);
        ForeColor = System.Drawing.Color.White;

        var toolbar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden, AccessibleName = "Widget controls" };
        var pin = new ToolStripButton("Stay on top") { CheckOnClick = true, Checked = true };
        pin.CheckedChanged += delegate { TopMost = pin.Checked; };
        toolbar.Items.Add(pin);
        toolbar.Items.Add("Home", null, delegate { Navigate("/desktop/window"); });
        toolbar.Items.Add("Refresh", null, delegate { if (view.CoreWebView2 != null) view.CoreWebView2.Reload(); });
        toolbar.Items.Add("Use email link", null, delegate { UseEmailLink(); });
        toolbar.Items.Add("Open in browser", null, delegate { OpenBrowser(origin.AbsoluteUri); });

        view.Dock = DockStyle.Fill;
        view.DefaultBackgroundColor = BackColor;
        // The add order sets docking: the toolbar, added last, takes the top edge first, the
        // status label sits beneath it, and the fill view gets the rest.
        Controls.Add(view);
        Controls.Add(status);
        Controls.Add(toolbar);
        // Initialization waits until the form is visible; InitializeWidget catches its own
        // exceptions, so none escape this async handler.
        Shown += async delegate { await InitializeWidget(); };
    }

    private async Task InitializeWidget() {
        try {
            string profileKey;
            using (var sha = SHA256.Create()) {
                // The profile folder name is the first 20 of the 64 hex digits of the origin's
                // SHA-256, so each configured server keeps separate cookies and storage.
                profileKey = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(origin.AbsoluteUri))).Replace("-", "").Substring(0, 20);
            }
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrideNia EOS", "Widget", profileKey);
            var environment = await CoreWebView2Environment.CreateAsync(null, folder);
            // The user can close the form during either await; returning stops the code from
            // touching a disposed control.
            if (IsDisposed) {
                return;
            }
            await view.EnsureCoreWebView2Async(environment);
            if (IsDisposed) {
                return;
            }
            var web = view.CoreWebView2;
            // These settings turn off developer tools and stop pages from posting messages to, or
            // calling objects in, this host.
            web.Settings.AreDevToolsEnabled = false;
            web.Settings.IsWebMessageEnabled = false;
            web.Settings.AreHostObjectsAllowed = false;
            web.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
                Uri destination;
                // Only scheme, host, port and absence of user info are compared, so any path on
                // the server loads; everything else, including unparsable addresses, is cancelled.
                if (!(Uri.TryCreate(e.Uri, UriKind.Absolute, out destination) && IsEos(destination))) {
                    e.Cancel = true;
                }
            };
            web.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
                // Marking it handled always suppresses the popup; only user-initiated links to
                // this server or to any HTTPS address are sent to the default browser, and all
                // others are dropped.
                e.Handled = true;
                Uri destination;
                if (e.IsUserInitiated && Uri.TryCreate(e.Uri, UriKind.Absolute, out destination) && (IsEos(destination) || destination.Scheme == Uri.UriSchemeHttps)) {
                    OpenBrowser(destination.AbsoluteUri);
                }
            };
            web.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) {
                // A navigation the guard cancels changes nothing.
                if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                status.Visible = !e.IsSuccess;
                status.Text = e.IsSuccess ? "" : "EOS is offline or unreachable. Choose Refresh to reconnect.";
                if (!e.IsSuccess) {
                    // Dropping the link on failure keeps a later Refresh from replaying it.
                    pendingLink = null;
                    return;
                }
                Uri link = pendingLink;
                // The link is followed once, and only after a successful load lands on "/login",
                // "/desktop" or "/desktop/window".
                if (link != null && (view.Source.AbsolutePath == "/login" || view.Source.AbsolutePath == "/desktop" || view.Source.AbsolutePath == "/desktop/window")) {
                    pendingLink = null;
                    web.Navigate(link.AbsoluteUri);
                }
            };
            Uri startupAccess;
            if (TrySignInLink(startupLink, out startupAccess)) {
                pendingLink = startupAccess;
            }
            Navigate("/desktop/window");
        } catch (WebView2RuntimeNotFoundException) {
            status.Text = "The Microsoft Edge WebView2 Runtime is required to open this widget.";
        } catch (Exception) {
            if (!IsDisposed) status.Text = "The widget could not start. Close it and try again.";
        }
    }

    private bool IsEos(Uri uri) {
        return uri.Scheme == origin.Scheme && uri.Host.Equals(origin.Host, StringComparison.OrdinalIgnoreCase) && uri.Port == origin.Port && uri.UserInfo.Length == 0;
    }

    private bool TrySignInLink(string text, out Uri link) {
        // Requires the "/access" path with the query exactly "?t=" plus 43 characters from
        // letters, digits, "_" and "-"; \z also rejects a trailing newline.
        return Uri.TryCreate((text ?? "").Trim(), UriKind.Absolute, out link) &&
            IsEos(link) && link.AbsolutePath == "/access" && link.Fragment.Length == 0 &&
            Regex.IsMatch(link.Query, @"\A\?t=[a-zA-Z0-9_-]{43}\z");
    }

    private void UseEmailLink() {
        Uri link;
        // Does nothing but show the notice until WebView2 is ready, since CoreWebView2 is null
        // before then.
        if (view.CoreWebView2 != null && TrySignInLink(Clipboard.GetText(), out link)) {
            view.CoreWebView2.Navigate(link.AbsoluteUri);
        } else {
            MessageBox.Show(this, "Copy the full EOS sign-in link from your email, then select Use email link again.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private void Navigate(string path) {
        if (view.CoreWebView2 != null) view.CoreWebView2.Navigate(new Uri(origin, path).AbsoluteUri);
    }

    private static void OpenBrowser(string address) {
        // Shell execution hands the address to the user's default browser instead of starting it
        // as a program.
        Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
    }
}
