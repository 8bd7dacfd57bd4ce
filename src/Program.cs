/*
 * Starts the process. It installs handlers for UI-thread, AppDomain and unobserved task exceptions
 * before any form exists. It then requires the WebView2 runtime and returns exit code 2 without
 * it, parses the command-line arguments, and runs the main form, returning 0 when the form closes.
 * UI-thread and AppDomain errors are logged and shown in a message box; unobserved task errors are
 * only logged.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CrossfrontDesktop;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // CatchException sends UI-thread exceptions to ThreadException instead of ending the
        // process. This mode must be set before any control is created.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += OnThreadException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        ApplicationConfiguration.Initialize();

        if (!NativeWindowChrome.EnsureWebView2RuntimeInstalled())
        {
            return 2;
        }

        var launchOptions = LaunchOptions.Parse(args);
        // A URL warning does not stop startup; it is only written to the crash log as an
        // ArgumentException.
        if (!string.IsNullOrWhiteSpace(launchOptions.UrlWarning))
        {
            NativeWindowChrome.WriteCrashLog("LaunchOptions", new ArgumentException(launchOptions.UrlWarning));
        }

        using var form = new MainForm(launchOptions);
        Application.Run(form);
        return 0;
    }

    private static void OnThreadException(object? sender, ThreadExceptionEventArgs e)
        => ReportUnhandledException("UI-Thread", e.Exception);

    private static void OnDomainUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception exception)
        {
            ReportUnhandledException("AppDomain", exception);
        }
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        NativeWindowChrome.WriteCrashLog("UnobservedTask", e.Exception);
        // Marks the exception as observed once it has been logged.
        e.SetObserved();
    }

    private static void ReportUnhandledException(string source, Exception exception)
    {
        var logPath = NativeWindowChrome.WriteCrashLog(source, exception);
        // When WriteCrashLog returns null or an empty string, the dialog leaves out the log path
        // section.
        var suffix = string.IsNullOrEmpty(logPath)
            ? string.Empty
            : $"\n\nDiagnose-Protokoll:\n{logPath}";

        MessageBox.Show(
            $"In Crossfront ist ein unerwarteter Fehler aufgetreten.\n\nUrsache: {exception.Message}{suffix}",
            "Crossfront — Unerwarteter Fehler",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }
}
