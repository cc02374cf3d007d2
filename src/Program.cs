
/*
 * Defines the JSON shapes for a grade book list, a clickable red hotspot rectangle control, and
 * the program entry point. Main allows only one running instance through a named mutex. It then
 * runs an update check and opens Form1 only if that check allows it. The hotspot control redraws
 * itself whenever its active or visibility flag actually changes.
 */
using NAudio.Wave;

using Newtonsoft.Json;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Media;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using static System.Net.WebRequestMethods;
using Image = System.Drawing.Image;
using Size = System.Drawing.Size;


namespace Diandu
{
    public class GradeFilterInfo
    {
        /// <summary>
        /// Defaults are 0 and an empty string, so a new instance carries no grade number and no
        /// term.
        /// </summary>
        public int GradeNumber { get; set; } = 0;
        public string Term { get; set; } = "";
    }

    //接口的年级书本数据
    public class GradeBook
    {
        [JsonProperty("code")]
        public int code { get; set; }

        [JsonProperty("data")]
        public List<BookCover> data { get; set; } = new List<BookCover>();

        [JsonProperty("cached")]
        public bool cached { get; set; }

        /// <summary>
        /// True only when the response code is exactly 0; any other code, including a missing one
        /// that deserializes to 0, is read this way.
        /// </summary>
        [JsonIgnore]
        public bool success => code == 0;

        /// <summary>
        /// Always an empty string; it never reads anything from the response.
        /// </summary>
        [JsonIgnore]
        public string message => ""; // 如果需要可以深挖信息
    }
    
    public class BookCover
    {
        [JsonProperty("bookid")]
        public string bookid { get; set; }

        [JsonProperty("grade")]
        public string grade { get; set; }

        [JsonProperty("updatetime")]
        public string updatetime { get; set; }

        [JsonProperty("title")]
        public string title { get; set; }

        [JsonProperty("cover")]
        public string cover { get; set; }

        [JsonProperty("coverUrl")]
        public string coverUrl { get; set; }
    }
    
    public sealed class HotspotControl : System.Windows.Forms.Control
    {
        public int HotspotIndex { get; set; } = -1;

        private bool isActive;
        public bool IsActive
        {
            get => isActive;
            set
            {
                // Returning early on an unchanged value avoids a needless Invalidate and repaint.
                if (isActive == value) return;
                isActive = value;
                Invalidate();
            }
        }

        private bool showHotspot = true; // 默认显示

        public bool ShowHotspot
        {
            get => showHotspot;
            set
            {
                if (showHotspot == value) return;
                showHotspot = value;
                Invalidate(); // 立刻重绘
            }
        }

        public HotspotControl()
        {
            // The control draws itself and is double buffered. SupportsTransparentBackColor must
            // be set before BackColor is set to Transparent, otherwise WinForms throws.
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true
            );

            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // 控制开关
            if (!ShowHotspot && !IsActive)
                return;

            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            Color borderColor;
            Color fillColor;
            float borderWidth;

            // An active hotspot gets a 60-alpha fill and a 2px border. An inactive one gets a
            // 15-alpha fill and a 1px border.
            if (IsActive)
            {
                borderColor = Color.FromArgb(255, 255, 0, 0); // 明显
                fillColor = Color.FromArgb(60, 255, 0, 0);  // 半透明填充
                borderWidth = 2f;
            }
            else
            {
                borderColor = Color.FromArgb(210, 255, 0, 0); // 普通
                fillColor = Color.FromArgb(15, 255, 0, 0);  // 很淡
                borderWidth = 1f;
            }

            using (var brush = new SolidBrush(fillColor))
                g.FillRectangle(brush, ClientRectangle);

            using (var pen = new Pen(borderColor, borderWidth))
            {
                // Width and Height are reduced by one because DrawRectangle covers width plus one
                // pixels. Otherwise the right and bottom edges would fall outside the control and
                // be clipped.
                var rect = new Rectangle(0, 0, Width - 1, Height - 1);
                g.DrawRectangle(pen, rect);
            }
        }
    }
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            bool createdNew;
            // Requests initial ownership; createdNew comes back false when another process already
            // holds this mutex name.
            using (var singleInstanceMutex = new System.Threading.Mutex(true, "Diandu_E1D6B0A4_AB1D_492E_8E1D_20631B8CE073", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("Diandu 已经在运行。", "Diandu", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    bool shouldOpenMainForm = true;
                    try
                    {
                        // A false result ends Main without showing any window. An exception is
                        // caught and treated as true.
                        shouldOpenMainForm = DesktopUpdateService.CheckForUpdate();
                    }
                    catch
                    {
                        // 自动更新检查失败时，不阻塞用户进入软件。
                        shouldOpenMainForm = true;
                    }

                    if (!shouldOpenMainForm)
                        return;

                    // Blocks until Form1 closes, keeping the mutex held for the app's whole
                    // lifetime.
                    Application.Run(new Form1());
                }
                finally
                {
                    try
                    {
                        // Release is wrapped because ReleaseMutex throws if the calling thread
                        // does not own the mutex.
                        singleInstanceMutex.ReleaseMutex();
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }
    }

}
