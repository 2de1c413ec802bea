/*
 * Stand-in for the WebView2 control and runtime outside Windows, where the browser engine cannot
 * run; it is no browser. It GETs pages with a shared cookie jar, follows redirects itself and shows
 * each page as its address, title and links. Only the members the widget uses are here.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    /// <summary>
    /// In this stub the exception is declared but no member throws it, while the real runtime
    /// lookup raises it when no WebView2 runtime is installed.
    /// </summary>
    public class WebView2RuntimeNotFoundException : Exception { }

    // One environment, and so one cookie jar, serves every start while the process runs.
    public class CoreWebView2Environment {
        static readonly CoreWebView2Environment Shared = new CoreWebView2Environment();
        internal readonly CookieContainer Cookies = new CookieContainer();

        /// <summary>
        /// The real method builds a new environment from a runtime found through
        /// browserExecutableFolder; this stub ignores that folder, only creates the user data
        /// folder and always returns the one shared instance.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(Shared);
        }
    }

    public class CoreWebView2Settings {
        /// <summary>
        /// These are plain fields with no effect here, whereas in the real control they switch dev
        /// tools, web messages and host objects on or off.
        /// </summary>
        public bool AreDevToolsEnabled, IsWebMessageEnabled, AreHostObjectsAllowed;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri;
        public bool Cancel;
    }

    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        public bool IsSuccess;
        public CoreWebView2WebErrorStatus WebErrorStatus;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public string Uri;
        public bool IsUserInitiated, Handled;
    }

    public class CoreWebView2 {
        private readonly WinForms.WebView2 view;
        private readonly CookieContainer cookies;
        private int navigations;

        internal CoreWebView2(WinForms.WebView2 view, CoreWebView2Environment environment) {
            this.view = view;
            cookies = environment.Cookies;
        }

        public readonly CoreWebView2Settings Settings = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public void Reload() {
            if (view.Source != null) Navigate(view.Source.AbsoluteUri);
        }

        // A newer navigation supersedes one still waiting for the server.
        public async void Navigate(string uri) {
            int navigation = ++navigations;
            HttpWebResponse response;
            while (true) {
                var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
                if (NavigationStarting != null) NavigationStarting(this, starting);
                if (starting.Cancel) {
                    if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled });
                    return;
                }
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.AllowAutoRedirect = false;
                request.CookieContainer = cookies;
                try {
                    response = (HttpWebResponse)await request.GetResponseAsync();
                } catch (WebException ex) {
                    response = ex.Response as HttpWebResponse;
                }
                if (navigation != navigations) return;
                if (response == null || response.Headers["Location"] == null) break;
                uri = new Uri(new Uri(uri), response.Headers["Location"]).AbsoluteUri;
                response.Close();
            }
            string body = null;
            using (response) if (response != null && (int)response.StatusCode < 400) body = new StreamReader(response.GetResponseStream()).ReadToEnd();
            view.Show(new Uri(uri), body);
            // A failed load leaves WebErrorStatus at Unknown here; the real control reports the
            // specific network error.
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = body != null });
        }

        internal void RequestNewWindow(string uri) {
            if (NewWindowRequested != null) NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri, IsUserInitiated = true });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control {
        private readonly Label heading = new Label { Dock = DockStyle.Top, AutoSize = true };
        private readonly ListBox links = new ListBox { Dock = DockStyle.Fill };

        public WebView2() {
            Controls.Add(links);
            Controls.Add(heading);
            links.DoubleClick += delegate { Follow(); };
            links.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) Follow(); };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }
        /// <summary>
        /// The real control has a public Source setter that starts a navigation; here only Show
        /// sets it.
        /// </summary>
        public Uri Source { get; private set; }

        public Color DefaultBackgroundColor {
            get { return links.BackColor; }
            set { BackColor = links.BackColor = value; }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            CoreWebView2 = new CoreWebView2(this, environment);
            return Task.FromResult(0);
        }

        // A page that did not load has a null body.
        internal void Show(Uri source, string body) {
            Source = source;
            links.Items.Clear();
            body = body ?? "<title>This page could not be loaded.</title>";
            heading.Text = source.AbsoluteUri + Environment.NewLine + WebUtility.HtmlDecode(Regex.Match(body, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value);
            foreach (Match a in Regex.Matches(body, "<a\\s[^>]*href=\"([^\"]*)\"[^>]*>", RegexOptions.IgnoreCase)) {
                Uri target;
                if (Uri.TryCreate(source, WebUtility.HtmlDecode(a.Groups[1].Value), out target)) {
                    links.Items.Add(a.Value.Contains("target=\"_blank\"") ? "New window: " + target.AbsoluteUri : target.AbsoluteUri);
                }
            }
        }

        private void Follow() {
            string link = (string)links.SelectedItem;
            if (link == null) return;
            if (link.StartsWith("New window: ")) CoreWebView2.RequestNewWindow(link.Substring(12));
            else CoreWebView2.Navigate(link);
        }
    }
}
