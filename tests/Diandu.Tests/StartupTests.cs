/*
 * Checks the main window's state right after start-up and the rule that rejects loopback remote
 * addresses.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;
using static Diandu.Tests.TestSupport;

namespace Diandu.Tests
{
    public class StartupTests : IDisposable
    {
        public void Dispose() => CloseAll();

        [Fact]
        public void MainWindowOpensInBookModeWithFavoritesViewAndRemoteConfiguration()
        {
            ClearFavorites();
            Form1 form = StartMainWindow();
            Button button1 = Get<Button>(form, "button1");
            Button button2 = Get<Button>(form, "button2");
            Panel panel2 = Get<Panel>(form, "panel2");
            // The checks wait until button2 is visible, by which time the remote video
            // configuration has been saved to desktop-video-config.json.
            PumpUntil(() => button2.Visible);

            Assert.True(Get<Button>(form, "button3").Visible);
            Assert.Same(panel2, Get<Button>(form, "bookViewSwitchButton").Parent);
            Assert.Same(panel2, Get<FlowLayoutPanel>(form, "gradeFilterPanel").Parent);
            Assert.True(Get<FlowLayoutPanel>(form, "gradeFilterPanel").Visible);
            Assert.False(Get<Panel>(form, "videoFilterPanel").Visible);
            // The selected mode button is highlighted in this blue.
            Assert.Equal(System.Drawing.Color.FromArgb(74, 163, 255), button1.BackColor);
            Assert.Contains("还没有收藏的课本", ContentMessage(form));
            Assert.True(Get<FlowLayoutPanel>(form, "gradeFilterPanel").Top > Get<Button>(form, "bookViewSwitchButton").Bottom);
            Assert.True(File.Exists(Path.Combine(DataFolder, "desktop-video-config.json")));

            // Widening the window must stretch the content panel to the client area's right edge
            // after one message pass.
            form.Width += 200;
            Application.DoEvents();
            Assert.Equal(form.ClientSize.Width, Get<FlowLayoutPanel>(form, "flowLayoutPanel1").Right);
        }

        [Fact]
        public void RemoteUrlsNamingThisMachineByLoopbackAreRejected()
        {
            Type service = typeof(Form1).Assembly.GetType("Diandu.DesktopUpdateService");
            // Call with a Type invokes the static method. Both loopback spellings are refused,
            // while the server root is accepted.
            Assert.False((bool)Call(service, "IsValidRemoteUrl", "http://127.0.0.1:8765/api"));
            Assert.False((bool)Call(service, "IsValidRemoteUrl", "http://localhost:8765/api"));
            Assert.True((bool)Call(service, "IsValidRemoteUrl", ServerRoot + "/api"));
        }
    }
}
