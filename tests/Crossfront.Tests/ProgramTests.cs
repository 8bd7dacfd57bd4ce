using System.IO;
using System.Windows.Forms;
using Xunit;

namespace CrossfrontDesktop.Tests;

/// <summary>
/// The start, the crash report and the launch URL. Each test writes its crash log into a folder of
/// its own, which Mono takes for the local application data folder.
/// </summary>
public sealed class ProgramTests : IDisposable
{
    private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "crossfront-tests-" + Guid.NewGuid().ToString("N"));

    public ProgramTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);

    private string CrashLog => Path.Combine(_dataHome, "Crossfront", "logs", $"crash-{DateTime.Now:yyyy-MM-dd}.log");

    [Fact]
    public void Start_RunsTheMainFormAndReturnsZeroWhenItCloses()
    {
        using var server = new PageServer();
        using var app = RunningApp.Start(server.Url);

        RunningApp.WaitUntil(() => !app.OverlayVisible());
        RunningApp.Close(app.Form);

        Assert.Equal(0, app.WaitForExit());
    }

    [Fact]
    public void Start_WithoutWebView2Runtime_ShowsGermanMessageAndReturnsTwo()
    {
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "/nonexistent");
        try
        {
            using var app = RunningApp.Start();
            var message = app.WaitForDialog("Crossfront — WebView2 Runtime fehlt");
            Assert.Contains("Bitte installieren Sie die WebView2 Runtime", RunningApp.DialogText(message));
            RunningApp.Close(message);

            Assert.Equal(2, app.WaitForExit());
        }
        finally
        {
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
        }
    }

    [Fact]
    public void UiThreadError_IsLoggedAndShownWithTheLogPath_UnobservedTaskErrorIsOnlyLogged()
    {
        using var server = new PageServer();
        using var app = RunningApp.Start(server.Url);

        app.ThrowOnUiThread("Testfehler im UI-Thread");
        var dialog = app.WaitForDialog("Crossfront — Unerwarteter Fehler");
        var text = RunningApp.DialogText(dialog);
        Assert.Contains("Ursache: Testfehler im UI-Thread", text);
        Assert.Contains("Diagnose-Protokoll:\n" + CrashLog, text);
        Assert.Contains("UI-Thread", File.ReadAllText(CrashLog));
        RunningApp.Close(dialog);
        RunningApp.WaitUntil(() => !dialog.Visible);

        LoseFaultedTask();
        RunningApp.WaitUntil(() =>
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return File.ReadAllText(CrashLog).Contains("verlorene Aufgabe");
        });
        Assert.Contains("UnobservedTask", File.ReadAllText(CrashLog));
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), form => form is not MainForm && form.Visible);
    }

    [Fact]
    public void UiThreadError_WhenNoLogCanBeWritten_IsShownWithoutLogPath()
    {
        // A file where the log folder should be makes the log unwritable.
        File.WriteAllText(_dataHome, "");
        using var server = new PageServer();
        using var app = RunningApp.Start(server.Url);

        app.ThrowOnUiThread("Testfehler");
        var text = RunningApp.DialogText(app.WaitForDialog("Crossfront — Unerwarteter Fehler"));

        Assert.Contains("Ursache: Testfehler", text);
        Assert.DoesNotContain("Diagnose-Protokoll", text);
    }

    [Fact]
    public void InvalidLaunchUrl_IsLoggedAsArgumentExceptionAndDefaultTargetLoads()
    {
        using var app = RunningApp.Start("/arcade/lobby");

        // Whether something answers on the default target or not, that target is what the window loads.
        Assert.Equal(new Uri(LaunchOptions.DefaultTargetUrl), app.On(f => RunningApp.Field<Uri>(f, "_targetUrl")));
        var log = File.ReadAllText(CrashLog);
        Assert.Contains("LaunchOptions", log);
        Assert.Contains("System.ArgumentException: Die Start-URL „/arcade/lobby“", log);
    }

    [Theory]
    [InlineData(new string[0], LaunchOptions.DefaultTargetUrl, false)]
    [InlineData(new[] { "https://spiel.example/arcade?x=1" }, "https://spiel.example/arcade?x=1", false)]
    [InlineData(new[] { "ftp://spiel.example/" }, LaunchOptions.DefaultTargetUrl, true)]
    [InlineData(new[] { "kein link" }, LaunchOptions.DefaultTargetUrl, true)]
    public void LaunchOptions_AcceptOnlyAbsoluteHttpUrls(string[] args, string target, bool warns)
    {
        var options = LaunchOptions.Parse(args);

        Assert.Equal(new Uri(target), options.TargetUrl);
        Assert.Equal(warns, options.UrlWarning is not null);
    }

    public void Dispose()
    {
        if (Directory.Exists(_dataHome))
        {
            Directory.Delete(_dataHome, recursive: true);
        }
        else
        {
            File.Delete(_dataHome);
        }

        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
    }

    /// <summary>
    /// Faults a task on a thread that then ends, so Mono's stack scan keeps no reference to it.
    /// </summary>
    private static void LoseFaultedTask()
    {
        var thread = new Thread(() =>
            Task.Run(() => throw new InvalidOperationException("verlorene Aufgabe")).ContinueWith(_ => { }).Wait());
        thread.Start();
        thread.Join();
    }
}
