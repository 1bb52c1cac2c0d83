// Stand-in for the WebView2 control of Microsoft.Web.WebView2.WinForms, whose Edge runtime exists
// only on Windows. It holds only what MainForm calls and shows the page in Debian's Chromium, which
// reaches the program through the loopback server in CoreWebView2.cs.
using System.Diagnostics;
using System.Drawing;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private Process? _browser;
    private Uri? _source;

    public Color DefaultBackgroundColor { get; set; }

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        if (CoreWebView2 is null) CoreWebView2 = new CoreWebView2(this, environment);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads back the loopback address shown, so a test can reach the page the program serves.
    /// </summary>
    public Uri? Source
    {
        get => _source;
        set
        {
            _source = CoreWebView2.ToLoopback(value!);
            if (_browser is null) StartBrowser(_source);
        }
    }

    private void StartBrowser(Uri url)
    {
        var command = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER") is { Length: > 0 } set ? set : "chromium";
        // Without the background switches Chromium keeps calling out to services this machine
        // cannot reach.
        var arguments = $"--app={url} --user-data-dir=\"{CoreWebView2.Environment.UserDataFolder}\" --no-first-run --disable-background-networking --disable-component-update --disable-sync";
        // Chromium refuses to run as root with its sandbox on.
        if (Environment.UserName == "root") arguments += " --no-sandbox";
        try
        {
            _browser = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false });
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"WebView2 stand-in: {command} did not start ({ex.Message}); open {url} in a browser.");
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (_browser is { HasExited: false }) _browser.Kill();
            _browser?.Dispose();
            CoreWebView2?.Dispose();
        }
        base.Dispose(disposing);
    }
}
