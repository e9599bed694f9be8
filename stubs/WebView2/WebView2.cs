// A plain stand-in for the WebView2 browser, which runs only on Windows: it shows each page's links.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Unlike WebView2, this stub ignores the browser folder and the options and only creates
        /// the user data folder, so a null user data folder throws here, where WebView2 would
        /// choose a default folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserFolder, string userDataFolder, object options)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        readonly Control view;
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        internal CoreWebView2(Control view) { this.view = view; }

        public async void Navigate(string uri)
        {
            CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, starting);
            // A cancelled navigation keeps the page.
            CoreWebView2NavigationCompletedEventArgs completed = new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled };
            if (!starting.Cancel)
                try
                {
                    Uri address = new Uri(uri);
                    string server = Environment.GetEnvironmentVariable("WEBVIEW2_STUB_SERVER");
                    string page = await new WebClient().DownloadStringTaskAsync(string.IsNullOrEmpty(server) ? address : new Uri(server + address.PathAndQuery));
                    view.Controls.Clear();
                    // Shows each link on a line of its own.
                    foreach (Match link in Regex.Matches(page, "<a\\s([^>]*)>(.*?)</a>"))
                    {
                        Uri target = new Uri(address, Regex.Match(link.Groups[1].Value, "href=[\"']([^\"']*)").Groups[1].Value);
                        bool blank = Regex.IsMatch(link.Groups[1].Value, "target=[\"']_blank");
                        Button button = new Button { Text = link.Groups[2].Value, AutoSize = true, Left = 8, Top = 8 + 30 * view.Controls.Count };
                        // A link for a new window asks the program for one.
                        button.Click += delegate(object sender, EventArgs e)
                        {
                            // WebView2 opens a popup window for a new-window request that no
                            // handler marks as handled; this stub never opens one.
                            if (!blank) Navigate(target.AbsoluteUri);
                            else if (NewWindowRequested != null)
                                NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = target.AbsoluteUri, IsUserInitiated = true });
                        };
                        view.Controls.Add(button);
                    }
                    Source = uri;
                    completed.IsSuccess = true;
                }
                catch (Exception) { completed.WebErrorStatus = CoreWebView2WebErrorStatus.Unknown; }
            if (NavigationCompleted != null) NavigationCompleted(this, completed);
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            // Runs no script: prints it.
            Console.WriteLine(script);
            // WebView2 gives the script's result as JSON; this stub always gives the JSON text
            // null.
            return Task.FromResult("null");
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored, and the core is ready at once.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(this);
            // Readable on the dark form.
            ForeColor = System.Drawing.Color.White;
            return Task.CompletedTask;
        }
    }
}
