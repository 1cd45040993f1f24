// Stand-in for the Microsoft.Web.WebView2 package (assembly Microsoft.Web.WebView2.WinForms), used
// off Windows. The control is a plain panel: its page is not drawn here but shown in any browser
// through the HTTP bridge of its CoreWebView2 (see the Core stand-in), and messages the page posts
// are raised on this control's UI thread.

using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private SynchronizationContext uiContext;

        // Null until EnsureCoreWebView2Async is done.
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor { get; set; } = Color.White;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            try
            {
                if (CoreWebView2 == null)
                {
                    uiContext = SynchronizationContext.Current;
                    CoreWebView2 = new CoreWebView2(RunOnUiThread);
                }
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                var failed = new TaskCompletionSource<bool>();
                failed.SetException(e);
                return failed.Task;
            }
        }

        private void RunOnUiThread(Action action)
        {
            if (IsDisposed || Disposing) return;
            try
            {
                if (IsHandleCreated) BeginInvoke(action);
                else uiContext?.Post(_ => action(), null);
            }
            catch (InvalidOperationException) { } // handle gone while closing
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Close();
            base.Dispose(disposing);
        }
    }
}
