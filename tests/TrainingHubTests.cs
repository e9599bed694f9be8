// The program's jobs, through its own form and the WebView2 stand-in.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own data folder, captured
/// console and message-box timer. The environment variables and current directory are process-wide,
/// and each test sets them again.
/// </summary>
public sealed class TrainingHubTests : IDisposable
{
    /// <summary>
    /// The address the form is expected to show after starting, and still to show after each
    /// navigation it refuses.
    /// </summary>
    const string Software = "https://tech.taltelor.com/training/index.php?p=software";
    /// <summary>
    /// Reflection reaches the form's non-public constructor and its non-public static
    /// InstallationId.
    /// </summary>
    static readonly Type Hub = Assembly.Load("TrainingHub").GetType("TrainingHub");
    /// <summary>
    /// Path.GetTempPath ends with a separator, so appending a GUID gives a new folder inside it.
    /// </summary>
    readonly string data = Directory.CreateDirectory(Path.GetTempPath() + Guid.NewGuid()).FullName;
    readonly List<string> messages = new List<string>();
    readonly StringWriter output = new StringWriter();
    readonly Timer timer = new Timer();
    /// <summary>
    /// The result the timer gives each message box. Cancel holds unless a test changes it before
    /// Start.
    /// </summary>
    DialogResult answer = DialogResult.Cancel;
    Form hub;
    WebView2 browser;

    public TrainingHubTests()
    {
        // Through the stub's server variable, every portal page is read from this one file, so
        // every page shows these six links. The four that open a new window test which outside
        // addresses are handed on.
        File.WriteAllText(Directory.CreateDirectory(data + "/training").FullName + "/index.php", "<a href='?p=login'>login</a><a href='?p=software'>software</a>" +
            "<a href='https://a.org/ok' target='_blank'>ok</a><a href='https://a.org/no' target='_blank'>no</a>" +
            "<a href='http://a.org/http' target='_blank'>http</a><a href='https://u@a.org/user' target='_blank'>user</a>");
        Environment.SetEnvironmentVariable("WEBVIEW2_STUB_SERVER", "file://" + data);
        // Mono's data folder, and where it looks for a link's program.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        // Relative paths such as the https:/a.org folder then land in the data folder, which
        // Dispose deletes.
        Environment.CurrentDirectory = data;
        // The stub prints each script it is given, so the tests read the form's scripts from this
        // writer.
        Console.SetOut(output);
        // Answers each message box and keeps its text.
        timer.Tick += delegate
        {
            // ToList copies the open forms first, because setting DialogResult closes a box and
            // changes Application.OpenForms during the loop.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                if (form != hub && form.DialogResult == DialogResult.None)
                {
                    // The box's text is read from its non-public msgbox_text field, so this works
                    // only where the message-box form has that field.
                    messages.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                    form.DialogResult = answer;
                }
        };
    }

    // Shows the form as Main does, until it has a page or has closed.
    void Start()
    {
        // The true argument lets Activator call a non-public parameterless constructor.
        hub = (Form)Activator.CreateInstance(Hub, true);
        browser = (WebView2)hub.Controls[0];
        timer.Start();
        hub.Show();
        // Link buttons appear only once the stub has loaded a page. A form that closes during
        // setup is disposed, so both outcomes end the wait.
        Assert.True(Pump(delegate { return hub.IsDisposed || browser.Controls.Count > 0; }));
    }

    bool Pump(Func<bool> done)
    {
        // DoEvents runs timer ticks, clicks and the stub's awaited downloads on this thread. After
        // 10 seconds the final check decides the result.
        DateTime end = DateTime.Now.AddSeconds(10);
        while (!done() && DateTime.Now < end) Application.DoEvents();
        return done();
    }

    void Click(string text)
    {
        // First throws when no button has that text, for example before a page has loaded.
        browser.Controls.OfType<Button>().First(delegate(Button link) { return link.Text == text; }).PerformClick();
    }

    public void Dispose()
    {
        timer.Dispose();
        hub.Dispose();
        Directory.Delete(data, true);
    }

    [Fact]
    public void StartsAndOpensThePortal()
    {
        Start();
        Assert.Equal("TALTELOR Training Hub", hub.Text);
        Assert.Equal(new Size(1200, 675), hub.ClientSize);
        Assert.Equal(new Size(800, 490), hub.MinimumSize);
        Assert.Equal(Color.FromArgb(8, 13, 32), hub.BackColor);
        Assert.Equal(DockStyle.Fill, browser.Dock);
        Assert.Equal(Software, browser.CoreWebView2.Source);
        // The profile folder must be under the folder the constructor set as XDG_DATA_HOME.
        Assert.True(Directory.Exists(data + "/TalteLor/PortalWebView"));
        CoreWebView2Settings settings = browser.CoreWebView2.Settings;
        // All four settings are true by default in the stub, so this shows that the form turned
        // each one off.
        Assert.False(settings.AreHostObjectsAllowed || settings.IsWebMessageEnabled || settings.IsStatusBarEnabled || settings.IsZoomControlEnabled);
    }

    [Fact]
    public void KeepsTheInstallationId()
    {
        MethodInfo id = Hub.GetMethod("InstallationId", BindingFlags.NonPublic | BindingFlags.Static);
        object[] folder = { data };
        string first = (string)id.Invoke(null, folder);
        // The ID must be the start of the stored text in capitals. The login test expects it to be
        // 12 hexadecimal digits.
        Assert.StartsWith(first, File.ReadAllText(data + "/installation.id").ToUpperInvariant());
        Assert.Equal(first, id.Invoke(null, folder));
        File.WriteAllText(data + "/installation.id", "no guid");
        // Stored text that is not a GUID gives an empty ID.
        Assert.Equal("", id.Invoke(null, folder));
        // With no folder for the ID, the login page gets a dash.
        File.WriteAllText(Directory.CreateDirectory(data + "/TalteLor").FullName + "/TrainingHubClient", "");
        Start();
        Click("login");
        // The stub prints the script, so the text given to pc-install appears in the output.
        Assert.True(Pump(delegate { return output.ToString().Contains("('pc-install').textContent=\"—\""); }));
    }

    [Fact]
    public void KeepsToThePortalAndHandsOutsideLinksOn()
    {
        Start();
        // Each address differs from the portal in scheme, port, host or path. The check on Source
        // below shows that the form refused all of them.
        foreach (string uri in new[] { "http://tech.taltelor.com/training/", "https://tech.taltelor.com:8443/training/", "https://a.org/training/", "https://tech.taltelor.com/trainingx" })
            browser.CoreWebView2.Navigate(uri);
        // Dropped links: handed on, they would show a message.
        Click("http");
        Click("user");
        // Mono runs a program found at the link's path; it leaves a mark.
        Directory.CreateDirectory("https:/a.org");
        File.WriteAllText("https:/a.org/ok", "#!/bin/sh\ntouch $0.ran\n");
        Process.Start("chmod", "+x https:/a.org/ok").WaitForExit();
        // Opening succeeds and shows no message, so the one expected message must come from no,
        // which has no program at its path.
        Click("ok");
        Assert.True(Pump(delegate { return File.Exists("https:/a.org/ok.ran"); }));
        Assert.Equal(Software, browser.CoreWebView2.Source);
        Click("no");
        Assert.Equal(new[] { "Pautan tidak dapat dibuka dalam pelayar." }, messages);
    }

    [Fact]
    public void LoginPageTurnsCompactAndShowsTheMachine()
    {
        Start();
        Click("login");
        Assert.True(Pump(delegate { return hub.ClientSize == new Size(516, 622); }));
        Assert.Equal(new Size(375, 440), hub.MinimumSize);
        Rectangle work = Screen.FromControl(hub).WorkingArea;
        // The left margin minus the right margin must lie within two pixels, which means the
        // window is centred. For example, a working area 1920 wide starting at 0 and a window 532
        // wide at left 694 give 1388 + 532 − 1920 = 0.
        Assert.InRange(2 * (hub.Left - work.Left) + hub.Width - work.Width, -2, 2);
        Assert.InRange(2 * (hub.Top - work.Top) + hub.Height - work.Height, -2, 2);
        Assert.Matches("textContent=\"" + Environment.MachineName + "\";document.getElementById\\('pc-install'\\).textContent=\"[0-9A-F]{12}\"", output.ToString());
        // Another login page leaves the window where it is; another page turns it back.
        hub.Location = new Point(10, 20);
        // Recording the current length lets the next wait see the new script.
        int printed = output.ToString().Length;
        Click("login");
        Assert.True(Pump(delegate { return output.ToString().Length > printed; }));
        Assert.Equal(new Point(10, 20), hub.Location);
        Click("software");
        Assert.True(Pump(delegate { return hub.MinimumSize == new Size(800, 490); }));
        Assert.Equal(new Size(1200, 675), hub.ClientSize);
    }

    [Fact]
    public void OffersRetryWhenThePortalIsUnreachable()
    {
        string page = data + "/training/index.php";
        File.Move(page, data + "/away");
        // Retry makes the form try the portal again after the message.
        answer = DialogResult.Retry;
        // The page is back once the message is answered.
        timer.Tick += delegate { if (messages.Count > 0 && !File.Exists(page)) File.Move(data + "/away", page); };
        Start();
        // A single message means the second attempt succeeded.
        Assert.StartsWith("Portal tidak dapat dicapai.", Assert.Single(messages));
        Assert.Equal(Software, browser.CoreWebView2.Source);
    }

    [Fact]
    public void ClosesWhenTheBrowserCannotBeSetUp()
    {
        // A file in the data folder's place makes the profile fail.
        File.WriteAllText(data + "/TalteLor", "");
        // Start returns here because the form closes and is disposed.
        Start();
        Assert.True(hub.IsDisposed);
        Assert.StartsWith("Aplikasi memerlukan Microsoft Edge WebView2 Runtime.\n", Assert.Single(messages));
    }
}
