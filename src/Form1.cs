/*
 * Builds and maintains a scrollable list of video rows inside flowLayoutPanel1. From that list the
 * user can open a video in a player window or toggle it as a favorite. The same partial form also
 * holds the window's startup setup, its resize handling and fields shared with the book and
 * favorite views. Video data is JSON: small helpers walk dotted paths into it, turn tokens into
 * text or integers, and decode base64 response payloads. ShowVideoList rebuilds the panel from a
 * list of videos, marking favorites from FavoriteStorageService, and UpdateVideoListRowsLayout
 * then sizes each row; rows, spacer and message panel are found again only by their control Name
 * strings, which ties creation, layout and favorite refresh together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Diandu
{
    partial class Form1
    {
        /// <summary>
        /// Walks a dot-separated path such as "data.list" one object key at a time, trimming each
        /// segment and skipping empty ones, so "data..list" acts like "data.list". It returns null
        /// for a null root or blank path, and as soon as a step reaches a non-object (array or
        /// value) or a missing key; array indexes cannot be expressed.
        /// </summary>
        private JToken GetVideoTokenByPath(JToken root, string path)
        {
            if (root == null || string.IsNullOrWhiteSpace(path)) return null;
            JToken current = root;
            foreach (string part in path.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string key = part.Trim();
                JObject obj = current as JObject;
                if (obj == null) return null;
                current = obj[key];
                if (current == null) return null;
            }
            return current;
        }

        private string GetVideoTokenText(JToken token)
        {
            // Null and undefined tokens become an empty string, not null, so callers can
            // concatenate or parse without checks.
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined) return "";
            // Strings come back raw without JSON quotes; every other token is serialized
            // compactly, so the number 12 gives "12" and an object gives its JSON text.
            if (token.Type == JTokenType.String) return token.Value<string>() ?? "";
            return token.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Converts through the text form, so both the JSON number 5 and the string "5" yield 5.
        /// Anything that is not an invariant-culture integer, such as "5.0", "abc", an object or a
        /// value beyond int range, yields 0, which cannot be told apart from a real 0.
        /// </summary>
        private int GetVideoTokenInteger(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined) return 0;
            int value;
            if (int.TryParse(GetVideoTokenText(token), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return value;
            return 0;
        }

        /// <summary>
        /// Decodes base64 and reads the bytes as UTF-8; any failure, including null input, is
        /// replaced by a generic exception with a user-facing message, so the original error detail
        /// is lost.
        /// </summary>
        private string DecodeVideoResponseData(string base64Data)
        {
            try
            {
                byte[] bytes = Convert.FromBase64String(base64Data);
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                throw new Exception("视频列表加载失败。");
            }
        }

        private string GetVideoRequestOrigin(string requestUrl)
        {
            Uri uri;
            if (Uri.TryCreate(requestUrl, UriKind.Absolute, out uri)) return uri.GetLeftPart(UriPartial.Authority);
            return "http://www.diandutong.top";
        }
        /// <summary>
        /// Replaces the panel contents with one full-width row per video, followed by a bottom
        /// spacer.
        /// </summary>
        private void ShowVideoList(List<DiandutongVideoItem> videos)
        {
            EnsureVideoListResizeHandler();
            ClearBookCards();
            // Favorite ids are read once into a case-insensitive set of trimmed ids, so each row's
            // check is a set lookup rather than a storage query; "AB " and "ab" count as the same
            // video.
            List<VideoFavoriteItem> videoFavorites = FavoriteStorageService.GetVideoFavorites();
            HashSet<string> favoriteVideoIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (VideoFavoriteItem favorite in videoFavorites)
            {
                if (favorite != null && !string.IsNullOrWhiteSpace(favorite.Id)) favoriteVideoIds.Add(favorite.Id.Trim());
            }
            flowLayoutPanel1.SuspendLayout();
            try
            {
                foreach (DiandutongVideoItem video in videos)
                {
                    bool isFavorite = video != null && !string.IsNullOrWhiteSpace(video.Id) && favoriteVideoIds.Contains(video.Id.Trim());
                    Panel row = CreateVideoListRow(video, isFavorite);
                    flowLayoutPanel1.Controls.Add(row);
                    // A flow break after each row pushes the next control onto a new line, making
                    // the wrapping left-to-right panel behave as a vertical list.
                    flowLayoutPanel1.SetFlowBreak(row, true);
                }
                // Empty transparent 35px panel leaving room below the last row; its width is set
                // later by UpdateVideoListRowsLayout, which finds it by this Name.
                Panel spacer = new Panel();
                spacer.Name = "videoBottomSpacer";
                spacer.Height = 35;
                spacer.Margin = Padding.Empty;
                spacer.BackColor = Color.Transparent;
                flowLayoutPanel1.Controls.Add(spacer);
                flowLayoutPanel1.SetFlowBreak(spacer, true);
                // Rows get their width while layout is still suspended, so the resumed layout
                // flows them at their final size.
                UpdateVideoListRowsLayout();
                flowLayoutPanel1.AutoScrollPosition = new Point(0, 0);
            }
            finally
            {
                flowLayoutPanel1.ResumeLayout(true);
            }
            // Repeats the layout after pending messages run, when the client width may have
            // changed after ResumeLayout (for example once a vertical scrollbar appears);
            // BeginInvoke needs a window handle, hence the check.
            if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(UpdateVideoListRowsLayout));
        }

        /// <summary>
        /// Builds a row with a title, an episode count and a favorite button, each tagged with the
        /// same video object. Child positions are not set here: UpdateVideoListRowsLayout places
        /// them by looking up the Names "videoTitleLabel", "videoSubtitleLabel" and
        /// "videoAddButton", and RefreshVideoFavoriteButtons also finds the button by name.
        /// </summary>
        private Panel CreateVideoListRow(DiandutongVideoItem video, bool isFavorite)
        {
            Panel row = new Panel();
            row.Name = "videoListRow";
            row.Height = 82;
            row.Margin = new Padding(8, 6, 8, 6);
            row.BackColor = Color.White;
            row.BorderStyle = BorderStyle.FixedSingle;
            row.Cursor = Cursors.Hand;
            row.Tag = video;

            Label titleLabel = new Label();
            titleLabel.Name = "videoTitleLabel";
            // A blank name shows a placeholder title instead of an empty label.
            titleLabel.Text = string.IsNullOrWhiteSpace(video.Name) ? "未命名视频" : video.Name;
            titleLabel.AutoEllipsis = true;
            titleLabel.TextAlign = ContentAlignment.MiddleLeft;
            titleLabel.Font = videoListTitleFont;
            titleLabel.ForeColor = Color.FromArgb(31, 41, 55);
            titleLabel.BackColor = Color.Transparent;
            titleLabel.Cursor = Cursors.Hand;
            titleLabel.Tag = video;

            Label subtitleLabel = new Label();
            subtitleLabel.Name = "videoSubtitleLabel";
            subtitleLabel.Text = "共 " + video.ResourcesCount.ToString() + " 集";
            subtitleLabel.AutoEllipsis = true;
            subtitleLabel.TextAlign = ContentAlignment.MiddleLeft;
            subtitleLabel.Font = videoListSubtitleFont;
            subtitleLabel.ForeColor = Color.FromArgb(107, 114, 128);
            subtitleLabel.BackColor = Color.Transparent;
            subtitleLabel.Cursor = Cursors.Hand;
            subtitleLabel.Tag = video;

            Button addButton = new Button();
            addButton.Name = "videoAddButton";
            addButton.Text = "添加";
            addButton.Cursor = Cursors.Hand;
            addButton.FlatStyle = FlatStyle.Flat;
            addButton.UseVisualStyleBackColor = false;
            addButton.BackColor = Color.FromArgb(74, 163, 255);
            addButton.ForeColor = Color.White;
            addButton.FlatAppearance.BorderSize = 0;
            addButton.Font = videoListButtonFont;
            addButton.Tag = video;
            // Overrides the default text and color just set when the video is already a favorite.
            ApplyVideoFavoriteButtonState(addButton, isFavorite);

            // The row and both labels open the player, while the button has its own handler, so
            // clicking the button only toggles the favorite.
            row.Click += VideoListItem_Click;
            titleLabel.Click += VideoListItem_Click;
            subtitleLabel.Click += VideoListItem_Click;
            addButton.Click += VideoAddButton_Click;

            row.Controls.Add(titleLabel);
            row.Controls.Add(subtitleLabel);
            row.Controls.Add(addButton);
            return row;
        }

        /// <summary>
        /// Takes the video from the clicked control's Tag, falling back to its parent's Tag; videos
        /// without an id are ignored silently.
        /// </summary>
        private void VideoListItem_Click(object sender, EventArgs e)
        {
            Control source = sender as Control;
            if (source == null) return;
            DiandutongVideoItem video = source.Tag as DiandutongVideoItem;
            if (video == null && source.Parent != null) video = source.Parent.Tag as DiandutongVideoItem;
            if (video == null || string.IsNullOrWhiteSpace(video.Id)) return;
            OpenVideoPlayerWindow(video);
        }

        /// <summary>
        /// Toggles the favorite for the button's video: removes it if stored, otherwise stores a
        /// new entry together with the currently selected grade, subject and version ids. It then
        /// updates every matching button and writes a status message to textBox1. A storage
        /// exception shows a warning box; if it is thrown before the refresh, the buttons keep
        /// their old state.
        /// </summary>
        private void VideoAddButton_Click(object sender, EventArgs e)
        {
            Button button = sender as Button;
            DiandutongVideoItem video = button == null ? null : button.Tag as DiandutongVideoItem;
            if (button == null || video == null || string.IsNullOrWhiteSpace(video.Id)) return;
            try
            {
                string videoId = video.Id.Trim();
                // Storage is consulted rather than the button text, so the toggle follows the
                // saved state even if the button looks stale.
                if (FavoriteStorageService.IsVideoFavorite(videoId))
                {
                    FavoriteStorageService.RemoveVideoFavorite(videoId);
                    RefreshVideoFavoriteButtons(videoId);
                    textBox1.Text = "已取消视频收藏: \r\n\r\n" + video.Name;
                }
                else
                {
                    VideoFavoriteItem favorite = new VideoFavoriteItem
                    {
                        Id = videoId,
                        Name = string.IsNullOrWhiteSpace(video.Name) ? "未命名视频" : video.Name.Trim(),
                        ResourcesCount = video.ResourcesCount,
                        GradeId = currentVideoGradeId,
                        SubjectId = currentVideoSubjectId,
                        VersionId = currentVideoVersionId,
                        AddedAt = DateTime.Now
                    };
                    FavoriteStorageService.AddVideoFavorite(favorite);
                    RefreshVideoFavoriteButtons(videoId);
                    textBox1.Text = "视频已添加到收藏: \r\n\r\n" + favorite.Name + "\r\n\r\n共 " + favorite.ResourcesCount.ToString() + " 集。";
                }
            }
            catch
            {
                MessageBox.Show("收藏操作失败。", "收藏失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Sets the whole look on every call, so the result does not depend on the button's
        /// previous styling: favorites get a gray button labeled as added, others the blue add
        /// button.
        /// </summary>
        private void ApplyVideoFavoriteButtonState(Button button, bool isFavorite)
        {
            if (button == null) return;
            button.UseVisualStyleBackColor = false;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.ForeColor = Color.White;
            if (isFavorite)
            {
                button.Text = "已添加";
                button.BackColor = Color.FromArgb(107, 114, 128);
            }
            else
            {
                button.Text = "添加";
                button.BackColor = Color.FromArgb(74, 163, 255);
            }
        }

        /// <summary>
        /// Reads the favorite state from storage once and applies it to every row whose button Tag
        /// carries the same id, comparing trimmed ids case-insensitively, so duplicate rows for one
        /// video stay in sync. Only top-level panels named "videoListRow" are searched.
        /// </summary>
        private void RefreshVideoFavoriteButtons(string videoId)
        {
            if (string.IsNullOrWhiteSpace(videoId)) return;
            bool isFavorite = FavoriteStorageService.IsVideoFavorite(videoId);
            foreach (Control control in flowLayoutPanel1.Controls)
            {
                Panel row = control as Panel;
                if (row == null || row.Name != "videoListRow") continue;
                Button button = row.Controls["videoAddButton"] as Button;
                DiandutongVideoItem video = button == null ? null : button.Tag as DiandutongVideoItem;
                if (button == null || video == null) continue;
                if (string.Equals(video.Id == null ? "" : video.Id.Trim(), videoId.Trim(), StringComparison.OrdinalIgnoreCase))
                    ApplyVideoFavoriteButtonState(button, isFavorite);
            }
        }

        private void OpenVideoPlayerWindow(DiandutongVideoItem video)
        {
            if (video == null || string.IsNullOrWhiteSpace(video.Id))
            {
                MessageBox.Show("视频加载失败。", "视频播放失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                VideoPlayerForm player = new VideoPlayerForm(video.Id.Trim(), string.IsNullOrWhiteSpace(video.Name) ? "视频播放" : video.Name.Trim());
                // Show(this) makes the main form the owner, so the player stays above it and is
                // minimized and closed with it; the call does not block.
                player.Show(this);
                player.BringToFront();
                player.Activate();
            }
            catch
            {
                MessageBox.Show("视频加载失败。", "视频播放失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Replaces the list with a single bordered 150px message panel. It is named
        /// "videoMessagePanel" so that UpdateVideoListRowsLayout also resizes it, and its width is
        /// set after it joins the panel.
        /// </summary>
        private void ShowVideoListMessage(string message)
        {
            ClearBookCards();
            Panel panel = new Panel();
            panel.Name = "videoMessagePanel";
            panel.Height = 150;
            panel.Margin = new Padding(10);
            panel.BackColor = Color.White;
            panel.BorderStyle = BorderStyle.FixedSingle;

            Label label = new Label();
            label.Dock = DockStyle.Fill;
            label.Text = message;
            label.TextAlign = ContentAlignment.MiddleCenter;
            label.Font = videoListMessageFont;
            label.ForeColor = Color.FromArgb(107, 114, 128);
            panel.Controls.Add(label);

            flowLayoutPanel1.Controls.Add(panel);
            flowLayoutPanel1.SetFlowBreak(panel, true);
            panel.Width = GetVideoListAvailableWidth();
            flowLayoutPanel1.AutoScrollPosition = new Point(0, 0);
        }

        private void DisposeVideoListFontResources()
        {
            // The flag makes repeated calls do nothing; each Dispose is wrapped on its own so one
            // failure does not stop the others.
            if (videoListFontResourcesDisposed) return;
            videoListFontResourcesDisposed = true;
            try { videoListTitleFont.Dispose(); } catch { }
            try { videoListSubtitleFont.Dispose(); } catch { }
            try { videoListButtonFont.Dispose(); } catch { }
            try { videoListMessageFont.Dispose(); } catch { }
        }

        private void EnsureVideoListResizeHandler()
        {
            // ShowVideoList calls this on every load, and the flag keeps the handler from being
            // attached more than once, which would run the layout several times per resize.
            if (isVideoListResizeHandlerBound) return;
            flowLayoutPanel1.SizeChanged += VideoListPanel_SizeChanged;
            isVideoListResizeHandlerBound = true;
        }

        private void VideoListPanel_SizeChanged(object sender, EventArgs e)
        {
            // Resizes are ignored unless isVideoMode is set, so the book and favorite views that
            // share this panel are not re-laid out here.
            if (!isVideoMode) return;
            UpdateVideoListRowsLayout();
        }

        /// <summary>
        /// Fits every video row, the spacer and the message panel to the available width and
        /// positions each row's children absolutely; other controls are skipped.
        /// </summary>
        private void UpdateVideoListRowsLayout()
        {
            int availableWidth = GetVideoListAvailableWidth();
            foreach (Control control in flowLayoutPanel1.Controls)
            {
                if (control.Name == "videoBottomSpacer")
                {
                    control.Width = availableWidth;
                    continue;
                }
                if (control.Name == "videoMessagePanel")
                {
                    control.Width = availableWidth;
                    continue;
                }
                Panel row = control as Panel;
                if (row == null || row.Name != "videoListRow") continue;
                row.Width = availableWidth;
                Label titleLabel = row.Controls["videoTitleLabel"] as Label;
                Label subtitleLabel = row.Controls["videoSubtitleLabel"] as Label;
                Button addButton = row.Controls["videoAddButton"] as Button;
                int leftPadding = 14;
                int buttonWidth = 78;
                int buttonHeight = 34;
                // Left padding is counted three times (left edge, gap and right edge) beside the
                // button, e.g. client width 600 gives 600 - 42 - 78 = 480; never below 100.
                int textWidth = Math.Max(100, row.ClientSize.Width - leftPadding * 3 - buttonWidth);
                if (titleLabel != null) titleLabel.SetBounds(leftPadding, 10, textWidth, 34);
                if (subtitleLabel != null) subtitleLabel.SetBounds(leftPadding, 44, textWidth, 24);
                // Right-aligned with a 14px right gap and centered vertically; an 82px row with a
                // single border has a client height of 80, so top = (80 - 34) / 2 = 23.
                if (addButton != null) addButton.SetBounds(row.ClientSize.Width - leftPadding - buttonWidth, (row.ClientSize.Height - buttonHeight) / 2, buttonWidth, buttonHeight);
            }
        }

        private int GetVideoListAvailableWidth()
        {
            // Subtracts the panel padding, a full scrollbar width whether or not one is shown, and
            // a further 28px; e.g. client width 1000 with 15+15 padding and a 17px scrollbar gives
            // 1000 - 30 - 17 - 28 = 925. The result is never below 280.
            int width = flowLayoutPanel1.ClientSize.Width - flowLayoutPanel1.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 28;
            return Math.Max(280, width);
        }

        private void SetVideoFilterButtonsEnabled(bool enabled)
        {
            SetVideoButtonPanelEnabled(videoGradeButtonsPanel, enabled);
            SetVideoButtonPanelEnabled(videoSubjectButtonsPanel, enabled);
            SetVideoButtonPanelEnabled(videoVersionButtonsPanel, enabled);
        }
        /// <summary>
        /// Null panels are skipped, and only direct Button children change.
        /// </summary>
        private void SetVideoButtonPanelEnabled(FlowLayoutPanel panel, bool enabled)
        {
            if (panel == null) return;
            foreach (Control control in panel.Controls)
            {
                Button button = control as Button;
                if (button != null) button.Enabled = enabled;
            }
        }
        /// <summary>
        /// Builds a "grade / subject / version" label. Unknown grade and subject ids get the
        /// placeholder names passed here, and a version id missing from VideoVersionNames shows as
        /// a prefix plus the number, e.g. 263 becomes "版本263".
        /// </summary>
        private string GetCurrentVideoCategoryText()
        {
            string grade = GetVideoFilterName(VideoGradeOptions, currentVideoGradeId, "未知年级");
            string subject = GetVideoFilterName(VideoSubjectOptions, currentVideoSubjectId, "未知学科");
            string version;
            if (!VideoVersionNames.TryGetValue(currentVideoVersionId, out version)) version = "版本" + currentVideoVersionId.ToString();
            return grade + " / " + subject + " / " + version;
        }

        private List<BookFavoriteItem> currentFilteredBookFavorites = new List<BookFavoriteItem>();
        private int favoriteBookVisibleTargetCount = 25;
        private int lastFavoriteListLayoutWidth = -1;
        /// <summary>
        /// Fonts are created once as fields and shared by every control that uses them, rather than
        /// allocated per row.
        /// </summary>
        private readonly Font favoriteBookTitleFont = new Font("Microsoft YaHei UI", 10F, FontStyle.Regular);
        private readonly Font favoriteBookGradeFont = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Regular);
        private readonly Font favoriteVideoTitleFont = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
        private readonly Font favoriteVideoSubtitleFont = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Regular);
        private readonly Font favoriteEmptyMessageFont = new Font("Microsoft YaHei UI", 10F, FontStyle.Regular);
        private readonly Font videoListTitleFont = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
        private readonly Font videoListSubtitleFont = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Regular);
        private readonly Font videoListButtonFont = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular);
        private readonly Font videoListMessageFont = new Font("Microsoft YaHei UI", 10F, FontStyle.Regular);
        private string currentBookApiUrl = "https://dd.e63.cn/api/books";
        private string currentBookRootUrl = "https://dd.e63.cn/";
        private string currentBookConfigVersion = "builtin-v1";
        private bool currentBookFeatureEnabled = true;
        private bool showGradeFilterBorder = true;
        private bool isShowingBookFavorites = true;
        private bool isShowingVideoFavorites = true;
        private int currentGradeNumber = 1;
        private string currentTerm = "a";
        private string currentBookRegionText = "";
        /// <summary>
        /// Replaced only as a whole object; readers should take the current instance rather than
        /// keep an old one.
        /// </summary>
        private CancellationTokenSource coverLoadCancellation = new CancellationTokenSource();
        /// <summary>
        /// Four slots, initial and maximum both 4, so at most four holders run at once.
        /// </summary>
        private readonly SemaphoreSlim coverLoadSemaphore = new SemaphoreSlim(4, 4);
        private readonly Dictionary<Control, Font> responsiveFontResources = new Dictionary<Control, Font>();
        private readonly Dictionary<string, List<BookCover>> bookCache = new Dictionary<string, List<BookCover>>();
        /// <summary>
        /// Default video filter ids; VideoAddButton_Click also saves the current values with each
        /// new favorite.
        /// </summary>
        private int currentVideoGradeId = 8;
        private int currentVideoSubjectId = 27;
        private int currentVideoVersionId = 263;
        private readonly Font videoFilterButtonFont = new Font("Microsoft YaHei UI", 7.8F, FontStyle.Regular);
        //// 构造函数 ////
        public Form1()
        {
            // InitializeComponent must run first because InitializePage configures the
            // designer-created controls.
            InitializeComponent();
            InitializePage();
        }
        //// 构造函数 ////
        //// 页面初始化方法 ////
        private void InitializePage()
        {
            // Window setup: hides the second and third main buttons and textBox1, makes
            // flowLayoutPanel1 a wrapping auto-scroll panel, builds the filter and favorite
            // panels, sizes the window, wires resize handlers, then shows the book favorites.
            Text = "点读图书";
            DoubleBuffered = true;
            StartPosition = FormStartPosition.CenterScreen;
            RightToLeftLayout = false;

            button1.Text = "点读";
            button2.Text = "视频";
            button3.Text = "我的";

            button3.Visible = false;
            button3.Enabled = false;
            button2.Visible = false;
            button2.Enabled = false;
            button2.TabStop = false;

            button1.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            button2.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            button3.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            textBox1.Visible = false;
            textBox1.Enabled = false;
            textBox1.TabStop = false;
            panel2.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            textBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            flowLayoutPanel1.AutoScroll = true;
            flowLayoutPanel1.FlowDirection = FlowDirection.LeftToRight;
            flowLayoutPanel1.WrapContents = true;
            // The large bottom padding (220) and the scroll margin (180) leave empty room below
            // the last item when scrolled to the end.
            flowLayoutPanel1.Padding = new Padding(15, 15, 15, 220);
            flowLayoutPanel1.AutoScrollMargin = new Size(0, 180);
            flowLayoutPanel1.BackColor = Color.FromArgb(250, 252, 255);
            flowLayoutPanel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            BuildGradeFilterPanel();
            InitializeVideoCategoryPanel();
            if (videoFilterPanel != null)
            {
                videoFilterPanel.BorderStyle = BorderStyle.None;
                // Hiding or showing the filter panel repaints panel2.
                videoFilterPanel.VisibleChanged += (s, e) =>
                {
                    if (panel2 != null && !panel2.IsDisposed) panel2.Invalidate();
                };
            }
            InitializeFavoritesPanel();
            InitializeBookViewSwitchButton();
            gradeFilterPanel.Visible = true;
            gradeFilterPanel.Enabled = true;
            videoFilterPanel.Visible = false;
            if (favoriteMenuPanel != null) favoriteMenuPanel.Visible = false;
            SetActiveMainButton(button1);

            MinimumSize = new Size(900, 650);

            Rectangle workingArea = Screen.FromControl(this).WorkingArea;
            // Targets 90% of the screen's working area, capped at 1750x980 and never below
            // MinimumSize; a 1920x1040 area gives min(1750, 1728) = 1728 by min(980, 936) = 936.
            int targetWidth = Math.Min(1750, (int)(workingArea.Width * 0.90));
            int targetHeight = Math.Min(980, (int)(workingArea.Height * 0.90));
            Size = new Size(Math.Max(MinimumSize.Width, targetWidth), Math.Max(MinimumSize.Height, targetHeight));
            ResizeBegin += Form1_ResizeBegin;
            ResizeEnd += Form1_ResizeEnd;
            Resize += Form1_ResponsiveResize;
            ApplyResponsiveLeftLayout();
            ShowBookFavoritesView();
            // The call's result is not awaited, so construction does not wait for it.
            DesktopCacheService.CleanupAsync();
        }

        private void Form1_ResizeBegin(object sender, EventArgs e)
        {
            // While the user drags the border, layout is suspended on the form and its main
            // panels, and the flag makes Form1_ResponsiveResize skip work until ResizeEnd.
            if (WindowState == FormWindowState.Minimized) return;
            isDraggingWindowSize = true;
            SuspendLayout();
            if (panel2 != null && !panel2.IsDisposed) panel2.SuspendLayout();
            if (flowLayoutPanel1 != null && !flowLayoutPanel1.IsDisposed) flowLayoutPanel1.SuspendLayout();
            if (gradeFilterPanel != null && !gradeFilterPanel.IsDisposed) gradeFilterPanel.SuspendLayout();
            if (videoFilterPanel != null && !videoFilterPanel.IsDisposed) videoFilterPanel.SuspendLayout();
            if (favoriteMenuPanel != null && !favoriteMenuPanel.IsDisposed) favoriteMenuPanel.SuspendLayout();
        }
        private void Form1_ResizeEnd(object sender, EventArgs e)
        {
            // Resumes in the reverse order of suspension, passing false so no panel lays out on
            // its own, then applies the responsive layout once.
            isDraggingWindowSize = false;
            if (favoriteMenuPanel != null && !favoriteMenuPanel.IsDisposed) favoriteMenuPanel.ResumeLayout(false);
            if (videoFilterPanel != null && !videoFilterPanel.IsDisposed) videoFilterPanel.ResumeLayout(false);
            if (gradeFilterPanel != null && !gradeFilterPanel.IsDisposed) gradeFilterPanel.ResumeLayout(false);
            if (flowLayoutPanel1 != null && !flowLayoutPanel1.IsDisposed) flowLayoutPanel1.ResumeLayout(false);
            if (panel2 != null && !panel2.IsDisposed) panel2.ResumeLayout(false);
            ResumeLayout(false);
            ApplyResponsiveLeftLayout();
            // Favorite lists get a scheduled layout; otherwise the book list is wrapped again.
            if (IsFavoriteListVisible()) ScheduleFavoriteListLayout();
            else RefreshBookListWrapLayout();
        }
        private void Form1_ResponsiveResize(object sender, EventArgs e)
        {
            // Handles resizes that do not come from dragging, such as maximize or restore; Resize
            // events raised during a drag are skipped by the flag.
            if (WindowState == FormWindowState.Minimized) return;
            if (isDraggingWindowSize) return;
            ApplyResponsiveLeftLayout();
            if (IsFavoriteListVisible()) ScheduleFavoriteListLayout();
            else RefreshBookListWrapLayout();
        }

        private void RefreshBookListWrapLayout()
        {
            if (flowLayoutPanel1 == null || flowLayoutPanel1.IsDisposed) return;
            // AutoScrollPosition reads back negative, so Abs gives the offset to restore, e.g.
            // -300 becomes 300. Scrolling to the top first means controls are laid out from the
            // top and their Bottom values are not shifted by the scroll.
            int currentScroll = Math.Abs(flowLayoutPanel1.AutoScrollPosition.Y);
            flowLayoutPanel1.AutoScrollPosition = Point.Empty;
            flowLayoutPanel1.SuspendLayout();
            try
            {
                flowLayoutPanel1.FlowDirection = FlowDirection.LeftToRight;
                flowLayoutPanel1.WrapContents = true;
                flowLayoutPanel1.AutoScrollMinSize = Size.Empty;
            }
            finally
            {
                flowLayoutPanel1.ResumeLayout(true);
            }
            UpdateBookListScrollArea();
            flowLayoutPanel1.AutoScrollPosition = new Point(0, currentScroll);
        }

        private void UpdateBookListScrollArea()
        {
            if (flowLayoutPanel1 == null || flowLayoutPanel1.IsDisposed) return;
            // Finds the lowest visible control edge including its bottom margin and sets a scroll
            // height 40px beyond it, e.g. bottom 900 with margin 10 gives 950; with no visible
            // controls the minimum size is cleared.
            int bottom = 0;
            foreach (Control control in flowLayoutPanel1.Controls)
            {
                if (control == null || !control.Visible) continue;
                bottom = Math.Max(bottom, control.Bottom + control.Margin.Bottom);
            }
            if (bottom <= 0)
            {
                flowLayoutPanel1.AutoScrollMinSize = Size.Empty;
                return;
            }
            flowLayoutPanel1.AutoScrollMinSize = new Size(0, bottom + 40);
        }

        private void LayoutModeContentPanel(Panel contentPanel)
        {
            if (contentPanel == null || bookViewSwitchButton == null || panel2 == null) return;
            // Gap scales with window height and is clamped to 7-12, e.g. 936 / 130 = 7 and 1300 /
            // 130 = 10.
            int topGap = ClampInteger(ClientSize.Height / 130, 7, 12);
            int topY = bookViewSwitchButton.Bottom + topGap;
            int bottomLimit = panel2.ClientSize.Height - topGap;
            int height = Math.Max(100, bottomLimit - topY);
            // Sits under bookViewSwitchButton with the same left edge and width and reaches down
            // to panel2's bottom minus the gap, at least 100px tall; e.g. button bottom 120 and
            // gap 7 give top 127, and panel2 client height 900 gives height 893 - 127 = 766.
            contentPanel.SetBounds(bookViewSwitchButton.Left, topY, bookViewSwitchButton.Width, height);
        }
    }
}
