/*
 * Stand-in for the WebView2 SDK (Microsoft.Web.WebView2.Core), built off Windows where the Edge
 * WebView2 runtime can't run. It holds only the members that Crossfront calls. It renders no page
 * and runs no script: Navigate makes a real HTTP GET and reports its outcome through the
 * navigation events, ExecuteScriptAsync answers "null", CallDevToolsProtocolMethodAsync answers
 * "{}", the page never enters HTML fullscreen and posts no web message. Scripts that would run are
 * written to System.Diagnostics.Trace.
 */
using System.Diagnostics;
using System.IO;
using System.Net;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2WebErrorStatus
{
    Unknown,
    CertificateCommonNameIsIncorrect,
    CertificateExpired,
    CertificateIsInvalid,
    CertificateRevoked,
    ServerUnreachable,
    Timeout,
    ErrorHttpInvalidServerResponse,
    ConnectionAborted,
    ConnectionReset,
    Disconnected,
    CannotConnect,
    HostNameNotResolved
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs()
    {
    }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(int httpStatusCode, CoreWebView2WebErrorStatus webErrorStatus)
    {
        HttpStatusCode = httpStatusCode;
        WebErrorStatus = webErrorStatus;
    }

    public bool IsSuccess => HttpStatusCode is > 0 and < 400;

    public int HttpStatusCode { get; }

    public CoreWebView2WebErrorStatus WebErrorStatus { get; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    private readonly string _message;

    internal CoreWebView2WebMessageReceivedEventArgs(string message) => _message = message;

    public string TryGetWebMessageAsString() => _message;
}

public class CoreWebView2
{
    internal CoreWebView2()
    {
    }

    public bool ContainsFullScreenElement { get; private set; }

#pragma warning disable CS0067 // Raised only by a page engine, which the stand-in doesn't have.
    public event EventHandler<object>? ContainsFullScreenElementChanged;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
#pragma warning restore CS0067
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        Trace.WriteLine(javaScript, "WebView2 stand-in, script not run");
        return Task.FromResult("null");
    }

    public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
    {
        Trace.WriteLine($"{methodName} {parametersAsJson}", "WebView2 stand-in, script not run");
        return Task.FromResult("{}");
    }

    /// <summary>
    /// Loads the URL off the UI thread and raises NavigationCompleted on the caller's context.
    /// </summary>
    public async void Navigate(string uri)
    {
        NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs());
        var result = await Task.Run(() => Load(uri));
        NavigationCompleted?.Invoke(this, result);
    }

    private static CoreWebView2NavigationCompletedEventArgs Load(string uri)
    {
        try
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Timeout = 30000;
            using var response = (HttpWebResponse)request.GetResponse();
            using (var body = response.GetResponseStream())
            {
                body.CopyTo(Stream.Null);
            }

            return new CoreWebView2NavigationCompletedEventArgs((int)response.StatusCode, CoreWebView2WebErrorStatus.Unknown);
        }
        catch (WebException exception) when (exception.Response is HttpWebResponse response)
        {
            using (response)
            {
                return new CoreWebView2NavigationCompletedEventArgs((int)response.StatusCode, CoreWebView2WebErrorStatus.Unknown);
            }
        }
        catch (WebException exception)
        {
            return new CoreWebView2NavigationCompletedEventArgs(0, MapFailure(exception.Status));
        }
    }

    private static CoreWebView2WebErrorStatus MapFailure(WebExceptionStatus status) => status switch
    {
        WebExceptionStatus.NameResolutionFailure => CoreWebView2WebErrorStatus.HostNameNotResolved,
        WebExceptionStatus.ConnectFailure => CoreWebView2WebErrorStatus.CannotConnect,
        WebExceptionStatus.Timeout => CoreWebView2WebErrorStatus.Timeout,
        WebExceptionStatus.ConnectionClosed => CoreWebView2WebErrorStatus.ConnectionAborted,
        WebExceptionStatus.KeepAliveFailure or WebExceptionStatus.ReceiveFailure or WebExceptionStatus.SendFailure
            => CoreWebView2WebErrorStatus.ConnectionReset,
        WebExceptionStatus.TrustFailure or WebExceptionStatus.SecureChannelFailure
            => CoreWebView2WebErrorStatus.CertificateIsInvalid,
        _ => CoreWebView2WebErrorStatus.Unknown
    };
}

public class CoreWebView2Environment
{
    /// <summary>
    /// Throws like the real loader when WEBVIEW2_BROWSER_EXECUTABLE_FOLDER names a folder that
    /// doesn't exist.
    /// </summary>
    public static string GetAvailableBrowserVersionString()
    {
        var folder = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
        if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
        {
            throw new WebView2RuntimeNotFoundException($"Couldn't find a WebView2 runtime in '{folder}'.");
        }

        return "0.0.0.0 (WebView2 stand-in)";
    }
}

public class WebView2RuntimeNotFoundException : Exception
{
    public WebView2RuntimeNotFoundException(string message)
        : base(message)
    {
    }
}
