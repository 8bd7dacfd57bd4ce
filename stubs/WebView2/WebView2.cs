/*
 * Stand-in for the WebView2 SDK's WinForms control (Microsoft.Web.WebView2.WinForms), built off
 * Windows. It is an empty control: EnsureCoreWebView2Async only creates the stand-in
 * CoreWebView2, which loads URLs without drawing them.
 */
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public CoreWebView2? CoreWebView2 { get; private set; }

    public Task EnsureCoreWebView2Async()
    {
        CoreWebView2 ??= new CoreWebView2();
        return Task.CompletedTask;
    }
}
