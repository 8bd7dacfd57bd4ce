/*
 * The main window. It fills itself with the WebView2 control and lays the OverlayHost over it,
 * and it joins both with a WindowFullscreenController for itself. On load it shows the loading
 * screen, creates the WebView2 core and navigates to the target. A failed navigation shows the
 * offline screen with the German reason; a successful one hides the overlay, lets the fullscreen
 * controller run its scripts again and arms the game-surface observer. The overlay's buttons
 * retry, open the target in the system browser or close the window. F11 and Alt+Enter toggle
 * fullscreen; Ctrl+Shift+U releases the pointer lock and asks for an access link or token.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CrossfrontDesktop;

internal sealed class MainForm : Form
{
    private readonly WebView2 _webView;
    private readonly OverlayHost _overlay;
    private readonly WindowFullscreenController _fullscreen;
    private CoreWebView2? _core;
    private Uri _targetUrl;
    /// <summary>
    /// True from NavigationStarting to NavigationCompleted, so a fullscreen element that drops
    /// because the page navigates isn't taken for the user leaving fullscreen.
    /// </summary>
    private bool _isNavigating;

    public MainForm(LaunchOptions launchOptions)
    {
        _targetUrl = launchOptions.TargetUrl;

        Text = "Crossfront";
        Size = new Size(1280, 800);
        MinimumSize = new Size(800, 560);
        StartPosition = FormStartPosition.CenterScreen;

        _webView = new WebView2 { Dock = DockStyle.Fill };
        _overlay = new OverlayHost();
        BackColor = _overlay.BackColor;
        _fullscreen = new WindowFullscreenController(this);

        _overlay.RetryRequested += (_, _) => LoadTarget();
        _overlay.OpenInBrowserRequested += (_, _) => OpenInBrowser();
        _overlay.ExitRequested += (_, _) => Close();

        // The overlay is added last so it lies above the WebView2 control.
        Controls.Add(_webView);
        Controls.Add(_overlay);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        NativeWindowChrome.ApplyDarkTitleBar(Handle);
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        _overlay.ShowLoading(_targetUrl.Host);

        await _webView.EnsureCoreWebView2Async();
        var core = _webView.CoreWebView2!;
        core.NavigationStarting += (_, _) => _isNavigating = true;
        core.NavigationCompleted += OnNavigationCompleted;
        core.ContainsFullScreenElementChanged += (_, _) => _fullscreen.OnHtmlFullScreenChanged(core, _isNavigating);
        core.WebMessageReceived += (_, args) =>
        {
            if (args.TryGetWebMessageAsString() == WindowFullscreenController.MessageGameInactive)
            {
                LeaveFullscreen();
            }
        };
        _core = core;

        core.Navigate(_targetUrl.AbsoluteUri);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (_core is not null)
        {
            switch (keyData)
            {
                case Keys.F11:
                case Keys.Alt | Keys.Enter:
                    _fullscreen.Toggle(_core);
                    return true;
                case Keys.Control | Keys.Shift | Keys.U:
                    PromptForAccessLink(_core);
                    return true;
            }
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        _isNavigating = false;
        if (!e.IsSuccess)
        {
            _overlay.ShowOffline(_targetUrl.AbsoluteUri, OverlayHost.DescribeWebError(e.WebErrorStatus, e.HttpStatusCode));
            return;
        }

        _overlay.HideOverlay();
        _fullscreen.OnNavigationCompleted(_core!);
        if (!await WindowFullscreenController.ProbeAndObserveBetaSurfaceAsync(_core!))
        {
            LeaveFullscreen();
        }
    }

    private void LoadTarget()
    {
        _overlay.ShowLoading(_targetUrl.Host);
        _core?.Navigate(_targetUrl.AbsoluteUri);
    }

    /// <summary>
    /// Hands the target to the system browser. Mono on Linux can't open a URL through the shell,
    /// so there the desktop's opener, xdg-open, gets it.
    /// </summary>
    private void OpenInBrowser()
    {
        var startInfo = Environment.OSVersion.Platform == PlatformID.Unix
            ? new ProcessStartInfo("xdg-open", _targetUrl.AbsoluteUri) { UseShellExecute = false }
            : new ProcessStartInfo(_targetUrl.AbsoluteUri) { UseShellExecute = true };
        Process.Start(startInfo)?.Dispose();
    }

    /// <summary>
    /// Toggle leaves fullscreen whenever it is applied; it is only called then.
    /// </summary>
    private void LeaveFullscreen()
    {
        if (_fullscreen.IsFullscreen)
        {
            _fullscreen.Toggle(_core!);
        }
    }

    private async void PromptForAccessLink(CoreWebView2 core)
    {
        // The game may hold the pointer; the prompt can only be used once it is free.
        await WindowFullscreenController.ReleasePointerLockAsync(core);
        var input = Interaction.InputBox("Zugangslink oder Token", "Crossfront").Trim();
        // The page gets the keyboard back whatever the answer; Mono doesn't hand it back itself.
        _webView.Focus();
        if (input.Length == 0)
        {
            return;
        }

        _targetUrl = LaunchOptions.ParseWebUrl(input) ?? WithToken(_targetUrl, input);
        LoadTarget();
    }

    /// <summary>
    /// Puts the token on the target as query parameter token, replacing an earlier one.
    /// </summary>
    private static Uri WithToken(Uri target, string token)
    {
        var query = target.Query.TrimStart('?')
            .Split('&')
            .Where(part => part.Length > 0 && !part.StartsWith("token=", StringComparison.Ordinal))
            .Append("token=" + Uri.EscapeDataString(token));
        return new UriBuilder(target) { Query = string.Join("&", query) }.Uri;
    }
}
