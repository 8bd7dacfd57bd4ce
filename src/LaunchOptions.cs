/*
 * Reads the command line. The first argument, when given, is the target URL: an absolute http or
 * https URL replaces the default target, anything else keeps the default and sets UrlWarning.
 * A warning never stops the start; Program only writes it to the crash log.
 */
namespace CrossfrontDesktop;

internal sealed class LaunchOptions
{
    /// <summary>
    /// Loaded when no valid URL is given on the command line.
    /// </summary>
    public const string DefaultTargetUrl = "http://localhost:8080/";

    private LaunchOptions(Uri targetUrl, string? urlWarning)
    {
        TargetUrl = targetUrl;
        UrlWarning = urlWarning;
    }

    public Uri TargetUrl { get; }

    public string? UrlWarning { get; }

    public static LaunchOptions Parse(string[] args)
    {
        var defaultTarget = new Uri(DefaultTargetUrl);
        if (args.Length == 0)
        {
            return new LaunchOptions(defaultTarget, null);
        }

        var target = ParseWebUrl(args[0]);
        return target is not null
            ? new LaunchOptions(target, null)
            : new LaunchOptions(
                defaultTarget,
                $"Die Start-URL „{args[0]}“ ist keine gültige http- oder https-Adresse und wird ignoriert. Geladen wird {DefaultTargetUrl}.");
    }

    /// <summary>
    /// Returns the URL only when it is absolute and uses http or https; otherwise null.
    /// </summary>
    public static Uri? ParseWebUrl(string text)
    {
        return Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri
            : null;
    }
}
