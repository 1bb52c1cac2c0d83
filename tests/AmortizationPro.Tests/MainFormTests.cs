/*
 * Runs MainForm end to end on a UI thread of its own and plays the web page from the test thread.
 * Each message goes out as a POST that the stub turns into a WebMessageReceived event on the
 * form's thread. Replies come back through the stub's poll queue and are kept in _received until a
 * test asks for them. File dialogs and message boxes are found among the open forms and answered
 * by setting their controls on the UI thread. Because each step crosses threads, every check waits
 * by polling instead of expecting an answer at once.
 */
using System.Net;
using System.Text.Json;
using AmortizationPro.Desktop;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace AmortizationPro.Tests;

/// <summary>
/// Starts MainForm as Program does and talks to the page's loopback address the way the page's
/// bridge script does: messages by POST, replies by polling.
/// </summary>
public sealed class MainFormTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "amortization-tests", Guid.NewGuid().ToString("N"));
    private readonly MainForm _form;
    private readonly Uri _page;
    private readonly List<JsonElement> _received = new();

    public MainFormTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
        // A browser that opens nothing: the test itself plays the page.
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER", "true");
        MainForm? form = null;
        // The form is created on the same thread that runs its message loop, because WinForms ties
        // a control to the thread that made it.
        var thread = new Thread(() =>
        {
            form = new MainForm();
            Application.Run(form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // The page address is known only once the form has set the WebView2's Source, which the
        // stub turns into the loopback address.
        _page = Wait(() => form?.Controls.OfType<WebView2>().Single().Source);
        _form = form!;
    }

    /// <summary>
    /// Closing the form on its own thread ends Application.Run, so the UI thread finishes.
    /// </summary>
    public void Dispose() => _form.Invoke(new Action(_form.Close));

    [Fact]
    public void PageIsServedAndLicenceMessagesComeBackWithTheCounts()
    {
        Assert.Contains("window.chrome.webview", new WebClient().DownloadString(_page));

        Post(new { type = "getLicenseStatus" });
        var status = Receive("licenseStatus");
        Assert.Equal((0, 5, false), (status.GetProperty("useCount").GetInt32(), status.GetProperty("useLimit").GetInt32(), status.GetProperty("registered").GetBoolean()));

        Post(new { type = "requestScheduleUse" });
        var use = Receive("scheduleUseStatus");
        Assert.Equal((false, 1), (use.GetProperty("restrictedBefore").GetBoolean(), use.GetProperty("useCount").GetInt32()));

        Post(new { type = "registerSoftware", passcode = "1111-2222-3333" });
        var registration = Receive("registrationResult");
        Assert.False(registration.GetProperty("success").GetBoolean());
        Assert.Equal("The passcode does not match this Installation ID.", registration.GetProperty("message").GetString());
        // The count is 1 because the requestScheduleUse above already counted a use in this test's
        // fresh licence file.
        Assert.Equal(1, registration.GetProperty("useCount").GetInt32());
    }

    [Fact]
    public void CsvAndLoanAreWrittenWhereTheDialogsSayAndTheLoanOpensAgain()
    {
        var csv = Path.Combine(_folder, "schedule.csv");
        Post(new { type = "saveCsv", fileName = "amortization-schedule.csv", content = "Payment,Payment Amount\r\n1,5.00\r\n" });
        AnswerDialog("Export amortization schedule", csv, "Save");
        // The stub answers the POST before the form handles it, so the file is awaited rather than
        // read at once.
        Assert.Equal("Payment,Payment Amount\r\n1,5.00\r\n", Wait(() => File.Exists(csv) ? File.ReadAllText(csv) : null));

        var loan = Path.Combine(_folder, "car.amort");
        const string content = "{\"principal\":2500,\"annualRate\":4.5,\"years\":3}";
        Post(new { type = "saveLoan", fileName = "amortization-loan.amort", content });
        AnswerDialog("Save amortization loan", loan, "Save");
        Wait(() => File.Exists(loan) ? loan : null);

        Post(new { type = "openLoan" });
        AnswerDialog("Retrieve amortization loan", loan, "Open");
        Assert.Equal(content, Receive("loanLoaded").GetProperty("content").GetString());
    }

    [Fact]
    public void LoanThatIsNotJsonIsRefusedWithAWarningAndNoDialog()
    {
        Post(new { type = "saveLoan", fileName = "amortization-loan.amort", content = "principal=2500" });
        var warning = Wait(() => FindForm("Amortization Pro"));
        // By the time the warning is up, the save dialog would already be open if the refusal had
        // come too late.
        Assert.Null(FindForm("Save amortization loan"));
        // The warning is dismissed so the form is free to close in Dispose.
        warning.Invoke(new Action(() => warning.Controls.OfType<Button>().Single().PerformClick()));
    }

    private static T Wait<T>(Func<T?> probe) where T : class
    {
        // Up to 200 probes with a 50 ms sleep after each miss, which gives about 10 seconds; a
        // null from the probe means not yet.
        for (var tries = 0; tries < 200; tries++, Thread.Sleep(50))
        {
            if (probe() is { } value) return value;
        }
        throw new TimeoutException();
    }

    // Looked up on the UI thread, which is the one that opens and closes the dialogs.
    private Form? FindForm(string title) => (Form?)_form.Invoke(new Func<Form?>(() =>
        Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == title && form is not MainForm)));

    /// <summary>
    /// Mono's file dialogs are forms: the path goes into the file name box and the button is clicked.
    /// </summary>
    private void AnswerDialog(string title, string path, string button)
    {
        var dialog = Wait(() => FindForm(title));
        dialog.Invoke(new Action(() =>
        {
            var controls = dialog.Controls.Cast<Control>().ToList();
            // Every combo box gets the path, which covers the file name box without having to pick
            // it out.
            foreach (var box in controls.OfType<ComboBox>()) box.Text = path;
            controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
        }));
    }

    /// <summary>
    /// UploadString sends a POST, and the stub answers 204 right away, before MainForm has handled
    /// the message.
    /// </summary>
    private void Post(object message) =>
        new WebClient().UploadString(new Uri(_page, "/__webview/message"), JsonSerializer.Serialize(message));

    private JsonElement Receive(string type)
    {
        // Each poll waits up to 20 seconds for the program to post something.
        for (var polls = 0; polls < 3; polls++)
        {
            // Replies of other types from earlier polls are kept, so a test may wait for them in
            // any order; a type asked for twice would return the first copy again.
            if (_received.FirstOrDefault(item => item.GetProperty("type").GetString() == type) is { ValueKind: JsonValueKind.Object } found) return found;
            using var poll = JsonDocument.Parse(new WebClient().DownloadString(new Uri(_page, "/__webview/poll")));
            // Clone lets each element outlive the JsonDocument, which is disposed at the end of
            // this iteration.
            _received.AddRange(poll.RootElement.EnumerateArray().Select(item => item.GetProperty("data").Clone()));
        }
        throw new TimeoutException("no " + type);
    }
}
