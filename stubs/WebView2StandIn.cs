// Stand-in for Microsoft.Web.WebView2 (a browser engine, Windows only). Built only where Windows is
// not; -p:UseWindowsParts=true builds against the real package. It plays nothing: it shows and
// records the address it was told to play.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Uri source;

        public Uri Source
        {
            get => source;
            set
            {
                source = value;
                Text = value == null ? "" : "正在播放：" + value.AbsoluteUri;
                Invalidate();
            }
        }

        public Task EnsureCoreWebView2Async(Core.CoreWebView2Environment environment = null)
        {
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Color.White, Color.Black, TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
