// Stand-in for the browser engine: a WinForms control that renders nothing and runs no script.
using System;
using System.Windows.Forms;

namespace CefSharp
{
    /// <summary>
    /// A frame of the loaded page.
    /// </summary>
    public interface IFrame
    {
        bool IsMain { get; }
    }

    public class AddressChangedEventArgs : EventArgs
    {
        public AddressChangedEventArgs(string address)
        {
            Address = address;
        }

        public string Address { get; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(IFrame frame)
        {
            Frame = frame;
        }

        public IFrame Frame { get; }
    }

    /// <summary>
    /// A message the page posted.
    /// </summary>
    public class JavascriptMessageReceivedEventArgs : EventArgs
    {
        public object Message { get; set; }
    }

    public static class WebBrowserExtensions
    {
        /// <summary>
        /// Queues a script on the main frame; the stand-in drops it.
        /// </summary>
        public static void ExecuteScriptAsync(this CefSharp.WinForms.ChromiumWebBrowser browser, string script)
        {
        }
    }
}

namespace CefSharp.WinForms
{
    /// <summary>
    /// Once its handle is created it reports the address it was given through AddressChanged and
    /// a loaded main frame through FrameLoadEnd.
    /// </summary>
    public class ChromiumWebBrowser : Control
    {
        sealed class MainFrame : IFrame
        {
            public bool IsMain => true;
        }

        readonly string _address;

        public ChromiumWebBrowser(string address)
        {
            _address = address;
        }

        public event EventHandler<AddressChangedEventArgs> AddressChanged;

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        /// <summary>
        /// Never raised: no page runs, so none posts a message.
        /// </summary>
        public event EventHandler<JavascriptMessageReceivedEventArgs> JavascriptMessageReceived { add { } remove { } }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Posted, so the caller finishes setting up the control before the page "loads".
            BeginInvoke(new Action(() =>
            {
                AddressChanged?.Invoke(this, new AddressChangedEventArgs(_address));
                FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(new MainFrame()));
            }));
        }
    }
}
