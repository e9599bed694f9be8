/*
 * Hosts the training portal in a WebView2 window and keeps navigation inside one host's /training/
 * pages over HTTPS on the default port. When the form is first shown, it prepares a per-user
 * browser profile and a persisted installation id, then turns off host objects and web messaging.
 * It also wires the navigation handlers and loads the software page. Each successful navigation
 * resizes the window: compact for the login page and full otherwise. On the login page, a script
 * writes the machine name and installation id into the page.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class TrainingHub : Form
{
    readonly WebView2 browser = new WebView2();
    bool compact;
    string installationId;

    /// <summary>
    /// CreateNew only writes a fresh GUID when the file is absent; if it already exists, the
    /// IOException is swallowed and the stored value is read instead. The result is the first 12 of
    /// the 32 hex digits, upper-cased, or "" when the file holds no valid GUID.
    /// </summary>
    static string InstallationId(string directory)
    {
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "installation.id");
        try
        {
            using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (StreamWriter writer = new StreamWriter(stream))
                writer.Write(Guid.NewGuid().ToString("N"));
        }
        catch (IOException) { }
        Guid id;
        if (!Guid.TryParse(File.ReadAllText(path), out id)) return "";
        return id.ToString("N").Substring(0, 12).ToUpperInvariant();
    }

    /// <summary>
    /// The early return keeps repeated navigations to the same kind of page from resizing and
    /// recentring. Sizes are clamped to the working area with margins; for example, a 1366×728 area
    /// gives 1200×675 in full mode and 516×622 when compact.
    /// </summary>
    void SetCompact(bool login)
    {
        if (compact == login) return;
        compact = login;
        Rectangle work = Screen.FromControl(this).WorkingArea;
        MinimumSize = login ? new Size(375, 440) : new Size(Math.Min(800, work.Width), Math.Min(490, work.Height));
        ClientSize = new Size(Math.Min(login ? 516 : 1200, work.Width - 24), Math.Min(login ? 622 : 675, work.Height - 48));
        CenterToScreen();
    }

    /// <summary>
    /// These full-size defaults match compact starting false, so the first non-login page causes no
    /// resize.
    /// </summary>
    TrainingHub()
    {
        Text = "TALTELOR Training Hub";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1200, 675);
        MinimumSize = new Size(800, 490);
        BackColor = Color.FromArgb(8, 13, 32);
        browser.Dock = DockStyle.Fill;
        Controls.Add(browser);
        Shown += OpenInterface;
    }

    /// <summary>
    /// Any exception during setup is reported as a missing runtime, and the form closes.
    /// </summary>
    async void OpenInterface(object sender, EventArgs args)
    {
        try
        {
            string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalteLor", "PortalWebView");
            // The id file lives in a sibling folder of the browser profile; any failure leaves an
            // empty id, which the login page shows as a dash.
            try { installationId = InstallationId(Path.Combine(Path.GetDirectoryName(profile), "TrainingHubClient")); }
            catch (IOException) { installationId = ""; }
            catch (UnauthorizedAccessException) { installationId = ""; }
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile, null);
            await browser.EnsureCoreWebView2Async(environment);
            CoreWebView2 web = browser.CoreWebView2;
            web.Settings.AreHostObjectsAllowed = false;
            web.Settings.IsWebMessageEnabled = false;
            web.Settings.IsStatusBarEnabled = false;
            web.Settings.IsZoomControlEnabled = false;
            web.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
            {
                Uri uri;
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
                    uri.Host != "tech.taltelor.com" || !uri.IsDefaultPort ||
                    !uri.AbsolutePath.StartsWith("/training/", StringComparison.Ordinal))
                    e.Cancel = true;
            };
            // Handled is set first so no popup WebView is ever created; only user-initiated HTTPS
            // links without user info go to the default browser.
            web.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
            {
                e.Handled = true;
                Uri uri;
                if (!e.IsUserInitiated || !Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) ||
                    uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo)) return;
                try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
                catch (Exception) { MessageBox.Show("Pautan tidak dapat dibuka dalam pelayar.", Text); }
            };
            web.NavigationCompleted += async delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
            {
                if (e.IsSuccess)
                {
                    Uri current;
                    // Login means an exact match on the path and the "?p=login" query; any other
                    // query counts as a full-size page.
                    bool login = Uri.TryCreate(web.Source, UriKind.Absolute, out current) &&
                        current.Scheme == "https" && current.Host == "tech.taltelor.com" && current.IsDefaultPort &&
                        current.AbsolutePath == "/training/index.php" && current.Query == "?p=login";
                    SetCompact(login);
                    if (!login) return;
                    JavaScriptSerializer json = new JavaScriptSerializer();
                    // The script rechecks the location because the page may have changed before it
                    // runs. Values pass through JavaScriptSerializer so they are embedded as
                    // JavaScript string literals.
                    string script = "if(location.origin==='https://tech.taltelor.com'&&location.pathname==='/training/index.php'&&" +
                        "location.search==='?p=login'&&document.getElementById('machine')){document.getElementById('pc-name').textContent=" +
                        json.Serialize(Environment.MachineName) + ";document.getElementById('pc-install').textContent=" +
                        json.Serialize(string.IsNullOrEmpty(installationId) ? "—" : installationId) + ";document.getElementById('machine').hidden=false;}";
                    try { await web.ExecuteScriptAsync(script); }
                    catch (InvalidOperationException) { }
                    return;
                }
                // Cancelled navigations include those blocked by the NavigationStarting filter, so
                // blocked links raise no error box. BeginInvoke shows the dialog after the handler
                // returns, and Retry reloads the software page.
                if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                    BeginInvoke(new Action(delegate
                    {
                        if (MessageBox.Show("Portal tidak dapat dicapai. Semak sambungan internet dan cuba lagi.", Text,
                            MessageBoxButtons.RetryCancel, MessageBoxIcon.Information) == DialogResult.Retry)
                            web.Navigate("https://tech.taltelor.com/training/index.php?p=software");
                    }));
            };
            web.Navigate("https://tech.taltelor.com/training/index.php?p=software");
        }
        catch (Exception e)
        {
            MessageBox.Show("Aplikasi memerlukan Microsoft Edge WebView2 Runtime.\n" + e.Message, Text);
            Close();
        }
    }

    /// <summary>
    /// WinForms and WebView2 need a single-threaded apartment UI thread.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new TrainingHub());
    }
}
