/*
 * Stand-in for the WebView2 runtime: the Windows Forms and WPF controls. Neither draws the page
 * (the browser is headless); each creates its CoreWebView2 on the thread that calls
 * EnsureCoreWebView2Async and closes the environment's browser when it is disposed.
 */
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : System.Windows.Forms.Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= await CoreWebView2.CreateAsync(environment);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Environment.Close();
            base.Dispose(disposing);
        }
    }
}

namespace Microsoft.Web.WebView2.Wpf
{
    public class WebView2 : System.Windows.FrameworkElement, IDisposable
    {
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;
        public System.Drawing.Color DefaultBackgroundColor { get; set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= await CoreWebView2.CreateAsync(environment);
        }

        public void Dispose() => CoreWebView2?.Environment.Close();
    }
}
