/*
 * Entry point: initializes WinForms settings, then runs the main window.
 */
namespace AmortizationPro.Desktop;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
