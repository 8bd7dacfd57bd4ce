/*
 * Covers its parent with a dark full-size panel holding a centered card that shows one of two
 * states: loading, with a sliding bar, or offline, with three buttons. ShowLoading starts a 24 ms
 * timer that moves the bar back and forth. ShowOffline stops that timer, hides the bar's track and
 * shows the button row. HideOverlay stops the timer and hides the panel. Button clicks are only
 * forwarded as RetryRequested, OpenInBrowserRequested and ExitRequested, so subscribers decide
 * what happens. DescribeWebError turns a WebView2 error status and HTTP code into a German
 * message.
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Timer = System.Windows.Forms.Timer;

namespace CrossfrontDesktop;

/// <summary>
/// WebView2-freier Ladeschirm bzw. Offline-Ersatzdokument für den Desktop-Client.
/// </summary>
internal sealed class OverlayHost : Panel
{
    private static readonly Color BgColor = Color.FromArgb(10, 15, 26);
    private static readonly Color CardBgColor = Color.FromArgb(17, 24, 39);
    private static readonly Color BorderColor = Color.FromArgb(30, 41, 59);
    private static readonly Color AccentCyan = Color.FromArgb(56, 189, 248);
    private static readonly Color TextPrimary = Color.FromArgb(241, 245, 249);
    private static readonly Color TextMuted = Color.FromArgb(148, 163, 184);
    private static readonly Color DangerAccent = Color.FromArgb(249, 115, 22);

    private readonly Panel _centerCard;
    private readonly Label _titleLabel;
    private readonly Label _subtitleLabel;
    private readonly Label _detailLabel;
    private readonly Panel _progressTrack;
    private readonly Panel _progressBar;
    private readonly FlowLayoutPanel _actionRow;
    private readonly Button _retryButton;
    private readonly Button _openBrowserButton;
    private readonly Button _exitButton;
    private readonly Timer _pulseTimer;
    private int _pulsePosition;

    /// <summary>
    /// True only while the panel and the button row are both visible. ShowOffline is the only
    /// method that shows the row, and ShowLoading hides it, so a loading overlay reports false.
    /// </summary>
    public bool IsOfflineVisible => Visible && _actionRow.Visible;

    public event EventHandler? RetryRequested;
    public event EventHandler? OpenInBrowserRequested;
    public event EventHandler? ExitRequested;

    public OverlayHost()
    {
        // Docking to Fill lets the overlay cover the whole parent. Double buffering reduces
        // flicker while the timer moves the bar.
        Dock = DockStyle.Fill;
        BackColor = BgColor;
        DoubleBuffered = true;

        // The card has a fixed size and its children use absolute positions: each label is 476 px
        // wide, which is 540 minus 32 px on both sides, so the labels span the card inside its
        // padding.
        _centerCard = new Panel
        {
            Size = new Size(540, 290),
            BackColor = CardBgColor,
            Padding = new Padding(32)
        };
        _centerCard.Paint += OnCardPaint;

        _titleLabel = new Label
        {
            AutoSize = false,
            Width = 476,
            Height = 42,
            Location = new Point(32, 30),
            Text = "CROSSFRONT",
            ForeColor = TextPrimary,
            Font = new Font("Segoe UI Semibold", 22F, FontStyle.Bold, GraphicsUnit.Point),
            TextAlign = ContentAlignment.MiddleCenter
        };

        _subtitleLabel = new Label
        {
            AutoSize = false,
            Width = 476,
            Height = 28,
            Location = new Point(32, 82),
            Text = "Verbinde mit Einsatzserver…",
            ForeColor = AccentCyan,
            Font = new Font("Segoe UI", 11.5F, FontStyle.Regular, GraphicsUnit.Point),
            TextAlign = ContentAlignment.MiddleCenter
        };

        _detailLabel = new Label
        {
            AutoSize = false,
            Width = 476,
            Height = 64,
            Location = new Point(32, 118),
            Text = "Initialisiere Grafik- und Sitzungsumgebung…",
            ForeColor = TextMuted,
            Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point),
            TextAlign = ContentAlignment.TopCenter
        };

        // The track is centered in the card: (540 − 340) / 2 = 100. The 110 px bar inside it
        // leaves 230 px of horizontal travel for the animation.
        _progressTrack = new Panel
        {
            Size = new Size(340, 6),
            Location = new Point(100, 198),
            BackColor = BorderColor
        };
        _progressBar = new Panel
        {
            Size = new Size(110, 6),
            Location = new Point(0, 0),
            BackColor = AccentCyan
        };
        _progressTrack.Controls.Add(_progressBar);

        // Sits at almost the same height as the progress track. The two never show together,
        // because ShowLoading and ShowOffline each show one and hide the other. The initial Left
        // is replaced by CenterCard once the row's auto-sized width is known.
        _actionRow = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.Transparent,
            Visible = false,
            Location = new Point(56, 206)
        };

        _retryButton = CreateButton("Erneut verbinden", AccentCyan, Color.FromArgb(6, 16, 28), primary: true);
        _retryButton.Click += (_, _) => RetryRequested?.Invoke(this, EventArgs.Empty);

        _openBrowserButton = CreateButton("Im Browser öffnen", BorderColor, TextPrimary, primary: false);
        _openBrowserButton.Click += (_, _) => OpenInBrowserRequested?.Invoke(this, EventArgs.Empty);

        _exitButton = CreateButton("Beenden", Color.FromArgb(30, 27, 36), TextMuted, primary: false);
        _exitButton.Click += (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty);

        _actionRow.Controls.Add(_retryButton);
        _actionRow.Controls.Add(_openBrowserButton);
        _actionRow.Controls.Add(_exitButton);

        _centerCard.Controls.Add(_titleLabel);
        _centerCard.Controls.Add(_subtitleLabel);
        _centerCard.Controls.Add(_detailLabel);
        _centerCard.Controls.Add(_progressTrack);
        _centerCard.Controls.Add(_actionRow);

        Controls.Add(_centerCard);

        // The timer is only created here; ShowLoading starts it. At 7 px per tick over the 460 px
        // round trip, one back-and-forth takes 66 ticks, about 1.6 s.
        _pulseTimer = new Timer { Interval = 24 };
        _pulseTimer.Tick += OnPulseTick;

        // Keeps the card centered on every resize. The call that follows positions it once with
        // the panel's initial size.
        Resize += (_, _) => CenterCard();
        CenterCard();
    }

    public void ShowLoading(string targetHost, string? subtitle = null)
    {
        _subtitleLabel.ForeColor = AccentCyan;
        _subtitleLabel.Text = subtitle ?? "Verbinde mit Einsatzserver…";
        _detailLabel.Text =
            $"Zielserver: {targetHost}\nF11 / Alt+Enter: Vollbild  •  Strg+Umschalt+U: Zugangslink / Token";

        _progressTrack.Visible = true;
        _actionRow.Visible = false;

        // Resets the animation so each loading display starts with the bar at the left edge.
        _pulsePosition = 0;
        _progressBar.Left = 0;

        Visible = true;
        // Raises the panel above its sibling controls in the parent so it hides whatever lies
        // beneath.
        BringToFront();
        CenterCard();
        _pulseTimer.Start();
    }

    public void ShowOffline(string targetUrl, string reason)
    {
        // The timer is stopped first so the hidden bar no longer moves while the offline text is
        // shown.
        _pulseTimer.Stop();
        _subtitleLabel.ForeColor = DangerAccent;
        _subtitleLabel.Text = "Einsatzserver derzeit nicht erreichbar";
        _detailLabel.Text = $"{reason}\nZiel: {targetUrl}";

        _progressTrack.Visible = false;
        _actionRow.Visible = true;

        Visible = true;
        BringToFront();
        CenterCard();
        // Puts keyboard focus on the retry button so Enter or Space triggers a retry.
        _retryButton.Focus();
    }

    /// <summary>
    /// Labels and the button row keep their last content; the next ShowLoading or ShowOffline call
    /// overwrites them.
    /// </summary>
    public void HideOverlay()
    {
        _pulseTimer.Stop();
        Visible = false;
    }

    public static string DescribeWebError(CoreWebView2WebErrorStatus status, int httpStatusCode)
    {
        // The HTTP code is checked before the status, so any code of 500 or more wins. For
        // example, Timeout with 503 gives the temporary-server message. Codes below 500, including
        // 0, go to the status switch.
        if (httpStatusCode >= 500)
        {
            return $"Der Server meldet einen temporären Fehler (HTTP {httpStatusCode}). Bitte in Kürze erneut versuchen.";
        }

        return status switch
        {
            CoreWebView2WebErrorStatus.HostNameNotResolved =>
                "Serveradresse konnte nicht aufgelöst werden (DNS/Offline). Bitte Internetverbindung prüfen.",
            CoreWebView2WebErrorStatus.ServerUnreachable or CoreWebView2WebErrorStatus.CannotConnect =>
                "Verbindung zum Server abgelehnt oder nicht erreichbar. Möglicherweise läuft gerade ein Neustart.",
            CoreWebView2WebErrorStatus.Timeout =>
                "Zeitüberschreitung beim Verbindungsaufbau zum Einsatzserver.",
            CoreWebView2WebErrorStatus.ConnectionAborted or CoreWebView2WebErrorStatus.ConnectionReset
                                                     or CoreWebView2WebErrorStatus.Disconnected =>
                "Die Netzwerkverbindung wurde unerwartet unterbrochen.",
            CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect
                                                     or CoreWebView2WebErrorStatus.CertificateExpired
                                                     or CoreWebView2WebErrorStatus.CertificateRevoked
                                                     or CoreWebView2WebErrorStatus.CertificateIsInvalid =>
                "TLS-/Zertifikatsprüfung fehlgeschlagen. Bitte Systemzeit und Netzwerk prüfen.",
            CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse =>
                "Ungültige Antwort vom Einsatzserver erhalten.",
            _ => $"Verbindungsfehler ({status}). Bitte Netzwerk prüfen und erneut versuchen."
        };
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Child controls are disposed by the base class because they are in Controls. The
            // timer is not a control, so it is stopped and disposed here.
            _pulseTimer.Stop();
            _pulseTimer.Dispose();
        }

        base.Dispose(disposing);
    }

    private void OnPulseTick(object? sender, EventArgs e)
    {
        // _pulsePosition runs from 0 to twice the travel width. In the first half the bar moves
        // right, and in the second half the position is mirrored so it moves back. With travel
        // 230, position 300 gives left 460 − 300 = 160. Past 460, the position wraps to 0.
        var travelWidth = _progressTrack.Width - _progressBar.Width;
        _pulsePosition += 7;
        if (_pulsePosition > travelWidth * 2)
        {
            _pulsePosition = 0;
        }

        var localLeft = _pulsePosition <= travelWidth ? _pulsePosition : travelWidth * 2 - _pulsePosition;
        _progressBar.Left = Math.Min(Math.Max(localLeft, 0), travelWidth);
    }

    private void CenterCard()
    {
        // Each axis is centered, but the card is never placed closer than 16 px to the top-left
        // corner. When the window is smaller than the card, the card overflows to the right and
        // bottom instead of being clipped at the left.
        _centerCard.Left = Math.Max(16, (ClientSize.Width - _centerCard.Width) / 2);
        _centerCard.Top = Math.Max(16, (ClientSize.Height - _centerCard.Height) / 2);
        // The button row is centered horizontally inside the card using its auto-sized width,
        // which depends on the button texts.
        _actionRow.Left = Math.Max(16, (_centerCard.Width - _actionRow.Width) / 2);
    }

    private static void OnCardPaint(object? sender, PaintEventArgs e)
    {
        // The handler is static, so it finds the card it paints through the sender.
        if (sender is not Panel panel)
        {
            return;
        }

        using var borderPen = new Pen(BorderColor, 1f);
        // Drawn one pixel short on width and height so the right and bottom edges of the border
        // fall inside the client area.
        e.Graphics.DrawRectangle(borderPen, 0, 0, panel.Width - 1, panel.Height - 1);

        using var accentBrush = new SolidBrush(AccentCyan);
        // A 3 px accent strip is painted along the top edge.
        e.Graphics.FillRectangle(accentBrush, 0, 0, panel.Width, 3);
    }

    private static Button CreateButton(string text, Color backColor, Color foreColor, bool primary)
    {
        // The primary button gets a wider minimum width (155 px against 120 px) and a bold font.
        // AutoSize still grows any button beyond its minimum when its text needs more room.
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            MinimumSize = new Size(primary ? 155 : 120, 38),
            Padding = new Padding(12, 0, 12, 0),
            Margin = new Padding(6, 0, 6, 0),
            FlatStyle = FlatStyle.Flat,
            BackColor = backColor,
            ForeColor = foreColor,
            Font = new Font("Segoe UI Semibold", 9.5F, primary ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point),
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderSize = 1;
        // The primary button has an accent-colored border; the others share a neutral border.
        button.FlatAppearance.BorderColor = primary ? AccentCyan : Color.FromArgb(51, 65, 85);
        return button;
    }
}
