using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace CrossfrontDesktop.Tests;

/// <summary>
/// The overlay, fullscreen and shortcut jobs through MainForm as Program.Main creates it. The
/// scripts that the page would run are read from what the WebView2 stand-in writes to Trace.
/// </summary>
public sealed class MainFormTests : TraceListener, IDisposable
{
    private readonly ConcurrentQueue<string> _scripts = new();

    public MainFormTests() => System.Diagnostics.Trace.Listeners.Add(this);

    [Fact]
    public void Loading_ShowsTargetHostHintAndSlidingBarUntilThePageAnswers()
    {
        using var server = new PageServer();
        server.Gate.Reset();
        using var app = RunningApp.Start(server.Url);

        var screen = RunningApp.WaitUntil(() => app.Screen() is var s && s.Contains("Verbinde mit Einsatzserver…") ? s : null);
        Assert.Contains("Zielserver: 127.0.0.1\nF11 / Alt+Enter: Vollbild  •  Strg+Umschalt+U: Zugangslink / Token", screen);
        var bar = app.On(f => RunningApp.Field<Panel>(RunningApp.Field<OverlayHost>(f, "_overlay"), "_progressBar"));
        var start = app.On(_ => bar.Left);
        RunningApp.WaitUntil(() => app.On(_ => bar.Left) != start);

        server.Gate.Set();
        RunningApp.WaitUntil(() => !app.OverlayVisible());
    }

    [Fact]
    public void Offline_ShowsGermanReasonTargetAndThreeButtons()
    {
        var closed = PageServer.ClosedUrl();
        using var app = RunningApp.Start(closed);

        var screen = RunningApp.WaitUntil(() => app.Screen() is var s && s.Contains("Einsatzserver derzeit nicht erreichbar") ? s : null);
        Assert.Contains("Verbindung zum Server abgelehnt oder nicht erreichbar. Möglicherweise läuft gerade ein Neustart.\nZiel: " + closed, screen);
        Assert.Contains("Erneut verbinden\nIm Browser öffnen\nBeenden", screen);
    }

    [Theory]
    [InlineData(CoreWebView2WebErrorStatus.Timeout, 503, "Der Server meldet einen temporären Fehler (HTTP 503).")]
    [InlineData(CoreWebView2WebErrorStatus.HostNameNotResolved, 0, "Serveradresse konnte nicht aufgelöst werden")]
    [InlineData(CoreWebView2WebErrorStatus.ServerUnreachable, 0, "Verbindung zum Server abgelehnt")]
    [InlineData(CoreWebView2WebErrorStatus.Timeout, 0, "Zeitüberschreitung")]
    [InlineData(CoreWebView2WebErrorStatus.Disconnected, 0, "unerwartet unterbrochen")]
    [InlineData(CoreWebView2WebErrorStatus.CertificateExpired, 0, "TLS-/Zertifikatsprüfung fehlgeschlagen")]
    [InlineData(CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse, 0, "Ungültige Antwort")]
    [InlineData(CoreWebView2WebErrorStatus.Unknown, 404, "Verbindungsfehler (Unknown).")]
    public void DescribeWebError_PutsServerErrorsFirstThenTheStatus(CoreWebView2WebErrorStatus status, int httpStatus, string reason)
    {
        Assert.Contains(reason, OverlayHost.DescribeWebError(status, httpStatus));
    }

    [Fact]
    public void Retry_AfterServerError_ShowsLoadingAndLoadsTheTargetAgain()
    {
        using var server = new PageServer { Status = 503 };
        using var app = RunningApp.Start(server.Url);
        RunningApp.WaitUntil(() => app.Screen().Contains("Der Server meldet einen temporären Fehler (HTTP 503)"));

        server.Status = 200;
        server.Gate.Reset();
        app.Click("Erneut verbinden");
        RunningApp.WaitUntil(() => app.Screen().Contains("Verbinde mit Einsatzserver…"));
        server.Gate.Set();

        RunningApp.WaitUntil(() => !app.OverlayVisible());
        Assert.Equal(2, server.Requests.Count);
    }

    [Fact]
    public void OpenInBrowser_HandsTheTargetToTheSystemBrowser()
    {
        // Off Windows the program opens URLs with xdg-open; a stand-in on PATH records what it gets.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "crossfront-browser-" + Guid.NewGuid().ToString("N"))).FullName;
        var opened = Path.Combine(folder, "opened");
        File.WriteAllText(Path.Combine(folder, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        Process.Start(new ProcessStartInfo("chmod", $"+x {folder}/xdg-open") { UseShellExecute = false })!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
        try
        {
            var closed = PageServer.ClosedUrl();
            using var app = RunningApp.Start(closed);
            RunningApp.WaitUntil(() => app.Screen().Contains("Im Browser öffnen"));

            app.Click("Im Browser öffnen");

            Assert.Equal(closed, RunningApp.WaitUntil(() => File.Exists(opened) ? File.ReadAllText(opened).Trim() : null));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void Exit_ClosesTheWindowAndProgramReturnsZero()
    {
        using var app = RunningApp.Start(PageServer.ClosedUrl());
        RunningApp.WaitUntil(() => app.Screen().Contains("Beenden"));

        app.Click("Beenden");

        Assert.Equal(0, app.WaitForExit());
    }

    [Fact]
    public void F11AndAltEnter_ToggleBorderlessScreenAndPageScripts()
    {
        using var server = new PageServer();
        using var app = RunningApp.Start(server.Url);
        RunningApp.WaitUntil(() => !app.OverlayVisible());
        var normal = app.On(f => f.Bounds);

        app.Press(Keys.F11);
        RunningApp.WaitUntil(() => app.On(f => f.FormBorderStyle == FormBorderStyle.None && f.Bounds == Screen.FromControl(f).Bounds));
        RunningApp.WaitUntil(() => Ran("Runtime.evaluate") && Ran("requestFullscreen"));

        app.Press(Keys.Alt | Keys.Enter);
        RunningApp.WaitUntil(() => app.On(f => f.FormBorderStyle == FormBorderStyle.Sizable && f.Bounds == normal));
        RunningApp.WaitUntil(() => Ran("document.exitFullscreen"));
    }

    [Fact]
    public void PageFullscreen_WindowFollowsKeepsBorderlessOverNavigationAndLeavesOnEsc()
    {
        using var server = new PageServer();
        using var app = RunningApp.Start(server.Url);
        RunningApp.WaitUntil(() => !app.OverlayVisible());

        app.PageFullscreen(true);
        Assert.True(app.On(f => f.FormBorderStyle == FormBorderStyle.None));
        app.PageFullscreen(false);
        Assert.True(app.On(f => f.FormBorderStyle == FormBorderStyle.Sizable));

        app.Press(Keys.F11);
        RunningApp.WaitUntil(() => app.On(f => f.FormBorderStyle == FormBorderStyle.None));
        app.PageFullscreen(true);

        // A navigation drops the page's fullscreen element: the window stays borderless, and the
        // enter script runs again on the new page.
        server.Gate.Reset();
        var core = app.Core;
        app.On(_ => { core.Navigate(server.Url); return true; });
        app.PageFullscreen(false);
        Assert.True(app.On(f => f.FormBorderStyle == FormBorderStyle.None));
        while (_scripts.TryDequeue(out _))
        {
        }

        server.Gate.Set();
        RunningApp.WaitUntil(() => Ran("requestFullscreen"));

        // Esc in the page leaves HTML fullscreen and borderless with it.
        app.PageFullscreen(true);
        app.PageFullscreen(false);
        Assert.True(app.On(f => f.FormBorderStyle == FormBorderStyle.Sizable));
    }

    [Fact]
    public void GameSurface_ObserverArmedOnLoadAndGameInactiveLeavesFullscreen()
    {
        using var server = new PageServer();
        using var app = RunningApp.Start(server.Url);
        RunningApp.WaitUntil(() => Ran("__cfBetaSurfaceObserver"));

        app.Press(Keys.F11);
        RunningApp.WaitUntil(() => app.On(f => f.FormBorderStyle == FormBorderStyle.None));
        app.PageMessage(WindowFullscreenController.MessageGameActive);
        Assert.True(app.On(f => f.FormBorderStyle == FormBorderStyle.None));

        app.PageMessage(WindowFullscreenController.MessageGameInactive);
        Assert.True(app.On(f => f.FormBorderStyle == FormBorderStyle.Sizable));
    }

    [Fact]
    public void AccessShortcut_ReleasesPointerLockBeforeThePromptAndCancelDoesNothing()
    {
        using var server = new PageServer();
        using var app = RunningApp.Start(server.Url);
        RunningApp.WaitUntil(() => !app.OverlayVisible());

        app.Press(Keys.Control | Keys.Shift | Keys.U);
        var prompt = app.WaitForDialog("Crossfront");
        Assert.True(Ran("document.exitPointerLock()"));
        Assert.Contains("Zugangslink oder Token", RunningApp.DialogText(prompt));
        RunningApp.Answer(prompt, null);

        RunningApp.WaitUntil(() => !prompt.Visible);
        Assert.False(app.OverlayVisible());
        Assert.Single(server.Requests);
    }

    [Fact]
    public void AccessShortcut_TokenReplacesTheEarlierOneAndLinkBecomesTheTarget()
    {
        using var server = new PageServer();
        using var app = RunningApp.Start(server.Url + "spiel?token=alt&modus=1");
        RunningApp.WaitUntil(() => !app.OverlayVisible());

        app.Press(Keys.Control | Keys.Shift | Keys.U);
        RunningApp.Answer(app.WaitForDialog("Crossfront"), "neu & geheim");
        RunningApp.WaitUntil(() => server.Requests.Count == 2);
        Assert.Equal("/spiel?modus=1&token=neu%20%26%20geheim", server.Requests.Last());

        app.Press(Keys.Control | Keys.Shift | Keys.U);
        RunningApp.Answer(app.WaitForDialog("Crossfront"), server.Url + "andere");
        RunningApp.WaitUntil(() => server.Requests.Count == 3);
        Assert.Equal("/andere", server.Requests.Last());
        RunningApp.WaitUntil(() => !app.OverlayVisible());
    }

    public override void Write(string? message) => _scripts.Enqueue(message ?? "");

    public override void WriteLine(string? message) => _scripts.Enqueue(message ?? "");

    public new void Dispose()
    {
        System.Diagnostics.Trace.Listeners.Remove(this);
        base.Dispose();
    }

    private bool Ran(string fragment) => _scripts.Any(script => script.Contains(fragment));
}
