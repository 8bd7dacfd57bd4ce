/*
 * Switches the host form between its normal window and a borderless window the size of the screen,
 * and injects page scripts that put the game element into HTML fullscreen or a CSS fallback. Two
 * flags feed one applied state: _isNativeBorderless, set by Toggle, and _isHtmlFullScreen, copied
 * from WebView2 in OnHtmlFullScreenChanged. SyncWindowState changes the window only when their OR
 * differs from _isFullscreenApplied, then raises FullscreenStateChanged. OnNavigationCompleted
 * runs the enter script again on a new page while borderless mode is still wanted. Static helpers
 * arm a game-surface observer and release pointer lock.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace CrossfrontDesktop;

/// <summary>
/// Vollbild für Spiele: rahmenloses Fenster plus HTML5 requestFullscreen auf .arcade-shell,
/// mit CSS-Fallback, falls der Web-Fullscreen nicht verfügbar ist.
/// </summary>
internal sealed class WindowFullscreenController
{
    /// <summary>
    /// These must match the literal strings the observer script posts through
    /// chrome.webview.postMessage.
    /// </summary>
    public const string MessageGameActive = "cf:game-active";
    public const string MessageGameInactive = "cf:game-inactive";

    /// <summary>
    /// Returns a status string. With no .arcade-shell, a [data-fullscreen-action] element and
    /// nothing in fullscreen, it only clicks that element and leaves the rest to the page.
    /// Otherwise it targets the shell or the root element. It removes the CSS fallback if the
    /// target is already fullscreen, and on /arcade paths without a shell it sets the fallback
    /// before requesting. After a successful request with a shell it removes the fallback; after a
    /// rejected one it pins the shell over the viewport. Each fallback change dispatches resize so
    /// the page lays itself out again.
    /// </summary>
    private const string EnterGameFullscreenScript = """
(() => {
  try {
    const applyCssFallback = (enable) => {
      const root = document.documentElement;
      if (!root) return;
      if (!enable) {
        const had = root.hasAttribute('data-cf-desktop-fs');
        root.removeAttribute('data-cf-desktop-fs');
        if (had) window.dispatchEvent(new Event('resize'));
        return;
      }
      let style = document.getElementById('cf-desktop-fs-style');
      if (!style) {
        style = document.createElement('style');
        style.id = 'cf-desktop-fs-style';
        style.textContent =
          'html[data-cf-desktop-fs="1"],html[data-cf-desktop-fs="1"] body{overflow:hidden!important;}' +
          'html[data-cf-desktop-fs="1"] .arcade-shell{' +
          'position:fixed!important;inset:0!important;z-index:2147483647!important;' +
          'width:100vw!important;height:100vh!important;height:100dvh!important;' +
          'max-width:none!important;max-height:none!important;min-height:0!important;' +
          'margin:0!important;border:0!important;border-radius:0!important;}';
        (document.head || root).appendChild(style);
      }
      root.setAttribute('data-cf-desktop-fs', '1');
      window.dispatchEvent(new Event('resize'));
    };

    const shell = document.querySelector('.arcade-shell');
    const actionBtn = !shell ? document.querySelector('[data-fullscreen-action]') : null;
    if (actionBtn && typeof actionBtn.click === 'function' && !document.fullscreenElement) {
      actionBtn.click();
      return 'clicked-action';
    }

    const target = shell || document.documentElement;
    if (!target) return 'no-target';
    if (document.fullscreenElement === target) {
      applyCssFallback(false);
      return 'already';
    }

    if (!shell && location.pathname.startsWith('/arcade')) {
      applyCssFallback(true);
    }

    if (typeof target.requestFullscreen === 'function') {
      const p = target.requestFullscreen();
      if (p && typeof p.then === 'function') {
        p.then(() => {
          if (shell) applyCssFallback(false);
        }).catch(() => {
          if (shell) applyCssFallback(true);
        });
      }
      return 'requested';
    }

    if (shell) applyCssFallback(true);
    return 'fallback';
  } catch {
    return 'error';
  }
})()
""";

    /// <summary>
    /// Always removes the fallback attribute, leaves browser fullscreen only if something is
    /// fullscreen, and ignores a rejected exit. It dispatches resize only when the CSS fallback had
    /// been on.
    /// </summary>
    private const string ExitGameFullscreenScript = """
(() => {
  try {
    const root = document.documentElement;
    const hadCss = Boolean(root && root.hasAttribute('data-cf-desktop-fs'));
    if (root) root.removeAttribute('data-cf-desktop-fs');
    if (document.fullscreenElement && typeof document.exitFullscreen === 'function') {
      document.exitFullscreen().catch(() => {});
    }
    if (hadCss) window.dispatchEvent(new Event('resize'));
    return 'exited';
  } catch {
    return 'error';
  }
})()
""";

    // Watches DOM mutations and posts game-active/inactive via the WebView host bridge
    // whenever the visibility of a game surface (.arcade-shell or canvas) changes.
    private const string BetaSurfaceObserverScript = """
(() => {
  try {
    const post = (active) => {
      if (window.chrome && window.chrome.webview) {
        window.chrome.webview.postMessage(active ? 'cf:game-active' : 'cf:game-inactive');
      }
    };
    const hasGame = () => {
      const shell = document.querySelector('.arcade-shell');
      if (shell && !shell.hidden) return true;
      const canvas = document.querySelector('canvas');
      return Boolean(canvas && !canvas.hidden);
    };
    if (!window.__cfBetaSurfaceObserver) {
      let last = null;
      let timer = 0;
      const check = () => {
        const now = hasGame();
        if (now !== last) {
          last = now;
          post(now);
        }
      };
      const schedule = () => {
        if (timer) return;
        timer = window.setTimeout(() => {
          timer = 0;
          check();
        }, 250);
      };
      const mo = new MutationObserver(schedule);
      const root = document.body || document.documentElement;
      if (root) {
        mo.observe(root, {
          childList: true,
          subtree: true,
          attributes: true,
          attributeFilter: ['hidden']
        });
      }
      window.__cfBetaSurfaceObserver = { check };
    }
    const activeNow = hasGame();
    post(activeNow);
    return activeNow ? 'active' : 'inactive';
  } catch {
    return 'error';
  }
})()
""";

    private const string ReleasePointerLockScript = """
if (document.pointerLockElement && typeof document.exitPointerLock === 'function') { document.exitPointerLock(); }
""";

    private readonly Form _form;

    /// <summary>
    /// _isFullscreenApplied records what SyncWindowState last applied to the form, which can differ
    /// from the two request flags until the next sync.
    /// </summary>
    private bool _isNativeBorderless;
    private bool _isHtmlFullScreen;
    private bool _isFullscreenApplied;
    /// <summary>
    /// Overwritten each time fullscreen is entered and restored when it is left, so these defaults
    /// only matter before the first entry.
    /// </summary>
    private FormWindowState _savedWindowState = FormWindowState.Maximized;
    private FormBorderStyle _savedBorderStyle = FormBorderStyle.Sizable;
    private Rectangle _savedBounds;

    public WindowFullscreenController(Form form)
    {
        _form = form;
    }

    public bool IsFullscreen => _isFullscreenApplied;

    public event EventHandler? FullscreenStateChanged;

    public void Toggle(CoreWebView2 core)
    {
        // Either flag counts as fullscreen. If the page entered HTML fullscreen by itself, Toggle
        // clears both flags and leaves fullscreen.
        var wantEnter = !(_isNativeBorderless || _isHtmlFullScreen);
        if (wantEnter)
        {
            _isNativeBorderless = true;
            SyncWindowState();
            // The window is changed before the script runs. The task is not awaited;
            // ApplyWebFullscreenAsync swallows its own script failures.
            ApplyWebFullscreenAsync(core, enter: true);
        }
        else
        {
            _isNativeBorderless = false;
            _isHtmlFullScreen = false;
            SyncWindowState();
            ApplyWebFullscreenAsync(core, enter: false);
        }
    }

    public void OnHtmlFullScreenChanged(CoreWebView2 core, bool isNavigating)
    {
        // isNavigating separates a real exit from fullscreen dropping because the page navigates.
        // During navigation borderless mode stays on, so OnNavigationCompleted can run the enter
        // script again.
        var wasHtml = _isHtmlFullScreen;
        _isHtmlFullScreen = core.ContainsFullScreenElement;

        // Browser hat HTML-Fullscreen verlassen (z. B. Esc) — Native-Borderless ebenfalls beenden.
        if (wasHtml && !_isHtmlFullScreen && _isNativeBorderless && !isNavigating)
        {
            _isNativeBorderless = false;
            ApplyWebFullscreenAsync(core, enter: false);
        }

        // Called in every case so the form follows the combined state, for example when the page
        // itself enters HTML fullscreen.
        SyncWindowState();
    }

    public void OnNavigationCompleted(CoreWebView2 core)
    {
        // Runs the enter script again only if borderless mode is still wanted and the new page is
        // not already in HTML fullscreen.
        if (_isNativeBorderless && !_isHtmlFullScreen)
        {
            ApplyWebFullscreenAsync(core, enter: true);
        }
    }

    /// <summary>
    /// Arms the beta-surface observer and reports whether a game surface is active.
    /// Returns false only when the page reports that no game (Arcade shell or canvas) is active.
    /// </summary>
    public static async Task<bool> ProbeAndObserveBetaSurfaceAsync(CoreWebView2 core)
    {
        if (core is null)
        {
            // Without a core the surface state is unknown, and it is treated as active.
            return true;
        }

        try
        {
            // The script installs its MutationObserver only once per document, marked by
            // window.__cfBetaSurfaceObserver. It batches mutations into one check after 250 ms and
            // posts only on change, yet every call still posts the current state.
            // ExecuteScriptAsync returns JSON, so the result is compared with the quoted string;
            // 'error', an exception or any other value counts as active.
            var result = await core.ExecuteScriptAsync(BetaSurfaceObserverScript);
            return !string.Equals(result, "\"inactive\"", StringComparison.Ordinal);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Releases an active pointer lock in the page.
    /// </summary>
    public static async Task ReleasePointerLockAsync(CoreWebView2 core)
    {
        if (core is null)
        {
            return;
        }

        try
        {
            await core.ExecuteScriptAsync(ReleasePointerLockScript);
        }
        catch
        {
            // ignore
        }
    }

    private void SyncWindowState()
    {
        // Example: borderless off but the page in HTML fullscreen still gives true, so the window
        // stays full-screen.
        var shouldBeFullscreen = _isNativeBorderless || _isHtmlFullScreen;
        if (_isFullscreenApplied == shouldBeFullscreen)
        {
            return;
        }

        _form.SuspendLayout();
        try
        {
            if (shouldBeFullscreen)
            {
                // Saved before anything changes. When the form is maximized or minimized,
                // RestoreBounds gives its normal-size rectangle, so leaving fullscreen returns to
                // that rectangle and not to the maximized one.
                _savedWindowState = _form.WindowState;
                _savedBorderStyle = _form.FormBorderStyle;
                _savedBounds = _form.WindowState == FormWindowState.Normal
                    ? _form.Bounds
                    : _form.RestoreBounds;

                // Picks the screen that holds the largest part of the form, so fullscreen happens
                // on the monitor the window is on.
                var screen = Screen.FromControl(_form);
                // The form is taken out of the maximized state so the new border style and bounds
                // apply to a normal window before it is maximized again.
                if (_form.WindowState == FormWindowState.Maximized)
                {
                    _form.WindowState = FormWindowState.Normal;
                }

                _form.FormBorderStyle = FormBorderStyle.None;
                // Screen bounds, unlike the working area, include the taskbar region, so the
                // window covers the whole monitor.
                _form.Bounds = screen.Bounds;
                _form.WindowState = FormWindowState.Maximized;
            }
            else
            {
                _form.FormBorderStyle = _savedBorderStyle;
                // Saved bounds are applied only in the Normal state and only if they meet
                // MinimumSize; an empty rectangle, for example, is skipped. After that the saved
                // state, such as Maximized, is restored.
                _form.WindowState = FormWindowState.Normal;
                if (_savedBounds.Width >= _form.MinimumSize.Width
                    && _savedBounds.Height >= _form.MinimumSize.Height)
                {
                    _form.Bounds = _savedBounds;
                }

                _form.WindowState = _savedWindowState;
                // The dark title bar is applied again after the border is restored.
                NativeWindowChrome.ApplyDarkTitleBar(_form.Handle);
            }

            // The applied flag changes only if the form updates finished without throwing. The
            // event is raised after ResumeLayout.
            _isFullscreenApplied = shouldBeFullscreen;
        }
        finally
        {
            _form.ResumeLayout(performLayout: true);
        }

        FullscreenStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private static async Task ApplyWebFullscreenAsync(CoreWebView2 core, bool enter)
    {
        if (core is null)
        {
            return;
        }

        // The exit script always runs through ExecuteScriptAsync. Only the enter script first
        // tries the DevTools path.
        var script = enter ? EnterGameFullscreenScript : ExitGameFullscreenScript;

        if (enter)
        {
            // Mit User-Gesture ausführen, damit requestFullscreen zugelassen wird.
            try
            {
                // Runtime.evaluate does not wait for the requestFullscreen promise (awaitPromise
                // false). The promise's own handlers in the script switch the CSS fallback.
                var evalParams = JsonSerializer.Serialize(new
                {
                    expression = script,
                    userGesture = true,
                    awaitPromise = false,
                    returnByValue = true
                });
                await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", evalParams);
                // Success returns here, so the script is not run a second time through
                // ExecuteScriptAsync.
                return;
            }
            catch
            {
                // Fällt auf ExecuteScriptAsync zurück.
            }
        }

        try
        {
            // When the DevTools call fails, the enter script runs here without the gesture flag; a
            // rejected requestFullscreen then leads the script to apply the CSS fallback.
            await core.ExecuteScriptAsync(script);
        }
        catch
        {
            // ignore
        }
    }
}
