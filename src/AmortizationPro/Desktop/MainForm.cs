/*
 * Hosts a WebView2 page that provides the interface and acts as the native side of its message
 * protocol. Once the form is shown, the browser is set up, the local wwwroot folder is mapped to a
 * virtual HTTPS host, and index.html is loaded. JSON messages from the page are dispatched by
 * their "type" field to file dialogs, printing, or the license manager. Replies are posted back to
 * the page as JSON messages. License status is also pushed after every completed navigation.
 */
using System.Drawing;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AmortizationPro.Desktop;

public sealed class MainForm : Form
{
    private const string VirtualHost = "amortization.local";
    private readonly WebView2 _webView = new();
    private readonly LicenseManager _licenseManager = new();

    public MainForm()
    {
        Text = "Amortization Pro";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1050, 700);
        BackColor = Color.FromArgb(243, 246, 251);
        AutoScaleMode = AutoScaleMode.Dpi;

        _webView.Dock = DockStyle.Fill;
        _webView.DefaultBackgroundColor = BackColor;
        Controls.Add(_webView);

        // Browser setup waits until the window is shown, and InitializeBrowserAsync handles its
        // own failures so the async handler does not throw.
        Shown += async (_, _) => await InitializeBrowserAsync();
    }

    private async Task InitializeBrowserAsync()
    {
        try
        {
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANRERIA Incorporated", "Amortization Pro", "WebView2");
            Directory.CreateDirectory(userData);
            // Passing null for the browser folder uses the installed WebView2 runtime, and the
            // user data folder keeps browser profile data apart from license.json.
            var environment = await CoreWebView2Environment.CreateAsync(null, userData);
            await _webView.EnsureCoreWebView2Async(environment);

            var core = _webView.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = true;
            core.Settings.AreBrowserAcceleratorKeysEnabled = true;
            core.WebMessageReceived += Core_WebMessageReceived;
            core.NewWindowRequested += Core_NewWindowRequested;
            // Sends the status after every page load, so a reloaded page gets the current trial
            // state without having to ask for it.
            core.NavigationCompleted += (_, _) => SendLicenseStatus();

            var wwwroot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
            var indexPath = Path.Combine(wwwroot, "index.html");
            if (!File.Exists(indexPath)) throw new FileNotFoundException("The interface file wwwroot\\index.html was not copied to the output folder.", indexPath);

            core.SetVirtualHostNameToFolderMapping(VirtualHost, wwwroot, CoreWebView2HostResourceAccessKind.Allow);
            _webView.Source = new Uri($"https://{VirtualHost}/index.html");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                "Amortization Pro could not start its modern interface.\r\n\r\n" + ex.Message + "\r\n\r\nMake sure the Microsoft Edge WebView2 Runtime and the .NET 8 Desktop Runtime are installed.",
                "Unable to start Amortization Pro",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            // Closing the main form ends Application.Run, so a failed start exits the program.
            Close();
        }
    }

    private void Core_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Marking the request handled stops WebView2 from opening its own popup. The URI is passed
        // to the shell's default handler instead, and any launch failure is ignored.
        e.Handled = true;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri) { UseShellExecute = true });
        }
        catch { }
    }

    private void Core_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // Any parse failure, a non-string "type", or an exception from a handler below ends up
            // in the warning box. Unknown types are ignored.
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            var message = document.RootElement;
            if (!message.TryGetProperty("type", out var typeElement)) return;

            switch (typeElement.GetString())
            {
                case "saveCsv":
                    SaveCsv(message);
                    break;
                case "saveLoan":
                    SaveLoan(message);
                    break;
                case "openLoan":
                    OpenLoan();
                    break;
                case "print":
                    _webView.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.System);
                    break;
                case "getLicenseStatus":
                    SendLicenseStatus();
                    break;
                case "registerSoftware":
                    RegisterSoftware(message);
                    break;
                case "requestScheduleUse":
                    RequestScheduleUse();
                    break;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Amortization Pro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void SendLicenseStatus(string? message = null)
    {
        // Returns without sending when called before the browser is ready. `message` is serialized
        // as null when it is not given.
        if (_webView.CoreWebView2 is null) return;
        var status = _licenseManager.GetStatus();
        var payload = new
        {
            type = "licenseStatus",
            registered = status.registered,
            installationId = status.installationId,
            useCount = status.useCount,
            useLimit = status.useLimit,
            restricted = status.restricted,
            message
        };
        _webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(payload));
    }

    private void RegisterSoftware(JsonElement message)
    {
        var passcode = GetString(message, "passcode", string.Empty);
        var success = _licenseManager.TryRegister(passcode);
        // Status is read after TryRegister so the reply reflects a registration that just
        // succeeded.
        var status = _licenseManager.GetStatus();
        var response = new
        {
            type = "registrationResult",
            success,
            registered = status.registered,
            installationId = status.installationId,
            useCount = status.useCount,
            useLimit = status.useLimit,
            restricted = status.restricted,
            message = success
                ? "Registration complete. The principal amount is now unrestricted."
                : "The passcode does not match this Installation ID."
        };
        _webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(response));
    }

    private void RequestScheduleUse()
    {
        // The page receives both the earlier and the current restriction state, so it can allow
        // the use that reaches the limit.
        var result = _licenseManager.BeginScheduleUse();
        var status = result.Status;
        var response = new
        {
            type = "scheduleUseStatus",
            restrictedBefore = result.RestrictedBefore,
            registered = status.registered,
            installationId = status.installationId,
            useCount = status.useCount,
            useLimit = status.useLimit,
            restricted = status.restricted
        };
        _webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(response));
    }

    private void SaveCsv(JsonElement message)
    {
        var fileName = GetString(message, "fileName", "amortization-schedule.csv");
        var content = GetString(message, "content", string.Empty);

        using var dialog = new SaveFileDialog
        {
            Title = "Export amortization schedule",
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            FileName = fileName,
            AddExtension = true,
            DefaultExt = "csv",
            OverwritePrompt = true,
            RestoreDirectory = true
        };

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // Writes UTF-8 without a byte order mark.
            File.WriteAllText(dialog.FileName, content, new UTF8Encoding(false));
        }
    }

    private void SaveLoan(JsonElement message)
    {
        var fileName = GetString(message, "fileName", "amortization-loan.amort");
        var content = GetString(message, "content", string.Empty);

        // Parses the content only to check that it is JSON. Invalid content throws before the
        // dialog opens and is reported by the message handler.
        using var json = JsonDocument.Parse(content);
        using var dialog = new SaveFileDialog
        {
            Title = "Save amortization loan",
            Filter = "Amortization Pro files (*.amort)|*.amort|JSON files (*.json)|*.json|All files (*.*)|*.*",
            FileName = fileName,
            AddExtension = true,
            DefaultExt = "amort",
            OverwritePrompt = true,
            RestoreDirectory = true
        };

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            File.WriteAllText(dialog.FileName, content, new UTF8Encoding(false));
        }
    }

    private void OpenLoan()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Retrieve amortization loan",
            Filter = "Amortization Pro files (*.amort)|*.amort|JSON files (*.json)|*.json|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
            RestoreDirectory = true
        };

        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var content = File.ReadAllText(dialog.FileName, Encoding.UTF8);
        // Checks that the file holds valid JSON before forwarding it. The page receives the raw
        // text as a string field, not as a parsed object.
        using var json = JsonDocument.Parse(content);
        _webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "loanLoaded", content }));
    }

    /// <summary>
    /// A missing property or a JSON null yields `fallback`. A property that is not a string makes
    /// GetString throw, which the message handler reports.
    /// </summary>
    private static string GetString(JsonElement message, string propertyName, string fallback) =>
        message.TryGetProperty(propertyName, out var value) ? value.GetString() ?? fallback : fallback;
}
