/*
 * Builds the video filter panel and the favorites menu of the main form and loads a filtered video
 * list from a server described by a downloaded config. Grade, subject and version buttons write
 * the shared currentVideo*Id fields and reload the list. LoadVideoListAsync disables those buttons
 * while it runs, fetches the config and calls DownloadVideoListAsync, and it draws the result only
 * if isVideoMode is still set. DownloadVideoListAsync sends the three ids, reads the response
 * through JSON paths from the config, can decode an embedded payload, and filters items by count,
 * type and module. The favorites side tracks the selected list with two flags.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Diandu
{
    partial class Form1
    {
        /// <summary>
        /// Each key is the id sent to the server as gradeId, and each value is the button text. The
        /// subject and version tables work the same way for subjectId and versionId.
        /// </summary>
        private static readonly KeyValuePair<int, string>[] VideoGradeOptions =
        {
            new KeyValuePair<int, string>(3, "一年级"),
            new KeyValuePair<int, string>(4, "二年级"),
            new KeyValuePair<int, string>(5, "三年级"),
            new KeyValuePair<int, string>(6, "四年级"),
            new KeyValuePair<int, string>(7, "五年级"),
            new KeyValuePair<int, string>(8, "六年级")
        };
        private static readonly KeyValuePair<int, string>[] VideoSubjectOptions =
        {
            new KeyValuePair<int, string>(25, "语文"),
            new KeyValuePair<int, string>(26, "数学"),
            new KeyValuePair<int, string>(27, "英语")
        };
        private static readonly Dictionary<int, string> VideoVersionNames = new Dictionary<int, string>
        {
            { 263, "人教版" },
            { 264, "北师大版" },
            { 265, "外研版" }
        };
        private Panel videoFilterPanel;
        private FlowLayoutPanel videoGradeButtonsPanel;
        private FlowLayoutPanel videoSubjectButtonsPanel;
        private FlowLayoutPanel videoVersionButtonsPanel;
        private FlowLayoutPanel favoriteMenuPanel;
        private bool videoListFontResourcesDisposed;
        private bool isVideoListResizeHandlerBound;

        /// <summary>
        /// Linear search for the pair whose key equals id. For example, id 26 in
        /// VideoSubjectOptions gives 数学, and an id not in the list gives fallback.
        /// </summary>
        private static string GetVideoFilterName(IEnumerable<KeyValuePair<int, string>> options, int id, string fallback)
        {
            foreach (KeyValuePair<int, string> option in options)
            {
                if (option.Key == id) return option.Value;
            }
            return fallback;
        }

        //// 视频分类面板：年级、学科、版本 ////
        private void InitializeVideoCategoryPanel()
        {
            FlowLayoutPanel panel = CreateModeFlowPanel();
            // The returned button panels are kept in fields because VideoFilterButton_Click tells
            // the three groups apart by comparing a button's Parent with them.
            videoGradeButtonsPanel = AddVideoFilterGroup(panel, "年级", VideoGradeOptions, currentVideoGradeId);
            videoSubjectButtonsPanel = AddVideoFilterGroup(panel, "学科", VideoSubjectOptions, currentVideoSubjectId);
            videoVersionButtonsPanel = AddVideoFilterGroup(panel, "版本", VideoVersionNames, currentVideoVersionId);
            videoFilterPanel = panel;
            panel2.Controls.Add(videoFilterPanel);
        }

        private FlowLayoutPanel AddVideoFilterGroup(FlowLayoutPanel panel, string title, IEnumerable<KeyValuePair<int, string>> options, int selectedId)
        {
            Label label = new Label { Text = title, Height = 24, Font = videoFilterButtonFont, TextAlign = ContentAlignment.BottomLeft };
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Margin = Padding.Empty };
            foreach (KeyValuePair<int, string> option in options)
            {
                // VideoFilterButton_Click casts Tag to int, so this id must end up in the button's
                // Tag. The fixed width of 70 replaces any width set by CreateLeftPanelButton.
                Button button = CreateLeftPanelButton(option.Value, videoFilterButtonFont, option.Key, VideoFilterButton_Click);
                button.Width = 70;
                SetButtonSelected(button, option.Key == selectedId);
                buttons.Controls.Add(button);
            }
            panel.Controls.Add(label);
            panel.Controls.Add(buttons);
            return buttons;
        }

        private async void VideoFilterButton_Click(object sender, EventArgs e)
        {
            Button button = (Button)sender;
            int id = (int)button.Tag;
            // Any button outside the grade and subject panels is taken as a version button and
            // changes currentVideoVersionId.
            if (button.Parent == videoGradeButtonsPanel) currentVideoGradeId = id;
            else if (button.Parent == videoSubjectButtonsPanel) currentVideoSubjectId = id;
            else currentVideoVersionId = id;
            // Every control in the group is cast to Button, so a group panel must hold only
            // buttons. Exactly the clicked one ends up selected.
            foreach (Control control in button.Parent.Controls)
            {
                SetButtonSelected((Button)control, control == button);
            }
            await LoadVideoListAsync();
        }

        private async void button2_Click(object sender, EventArgs e)
        {
            ShowModePanel(button2, videoFilterPanel);
            await LoadVideoListAsync();
        }

        private async Task LoadVideoListAsync()
        {
            // The filter buttons stay disabled for the whole load, so a filter click cannot start
            // an overlapping request. The finally block re-enables them after success, error or an
            // early return.
            SetVideoFilterButtonsEnabled(false);
            ShowVideoListMessage("正在加载 " + GetCurrentVideoCategoryText() + " ……");
            try
            {
                DesktopVideoConfig videoConfig = await DesktopUpdateService.GetVideoConfigAsync();
                if (videoConfig == null || !videoConfig.Enabled) throw new Exception("视频功能暂未开放。");
                List<DiandutongVideoItem> videos = await DownloadVideoListAsync(videoConfig);
                // The user may have left video mode during the awaits. The result is then dropped
                // without touching the view, and the catch below stays silent for the same reason.
                if (!isVideoMode) return;
                if (videos.Count == 0) ShowVideoListMessage(GetCurrentVideoCategoryText() + "\r\n暂无视频。");
                else ShowVideoList(videos);
            }
            catch (Exception ex)
            {
                if (isVideoMode) ShowVideoListMessage(ex.Message);
            }
            finally
            {
                SetVideoFilterButtonsEnabled(true);
            }
        }

        private async Task<List<DiandutongVideoItem>> DownloadVideoListAsync(DesktopVideoConfig videoConfig)
        {
            // The current filter ids are handed to CreateVideoRequest under these names, together
            // with the configured request and list URL.
            Dictionary<string, string> values = new Dictionary<string, string>
            {
                { "gradeId", currentVideoGradeId.ToString() },
                { "subjectId", currentVideoSubjectId.ToString() },
                { "versionId", currentVideoVersionId.ToString() }
            };
            string json;
            using (HttpRequestMessage request = DesktopUpdateService.CreateVideoRequest(videoConfig.List.Request, videoConfig.Urls.List, values))
            {
                request.Headers.TryAddWithoutValidation("Origin", GetVideoRequestOrigin(videoConfig.Urls.List));
                using (HttpResponseMessage response = await httpClient.SendAsync(request))
                {
                    if (!response.IsSuccessStatusCode) throw new Exception("视频列表加载失败。");
                    json = await response.Content.ReadAsStringAsync();
                }
            }

            DesktopVideoResponseConfig rules = videoConfig.List.Response;
            JToken root = JToken.Parse(json);
            // A non-blank text at ErrorPath is treated as a server error and shown as the
            // exception message, even when the HTTP status was a success.
            string error = GetVideoTokenText(GetVideoTokenByPath(root, rules.ErrorPath));
            if (!string.IsNullOrWhiteSpace(error)) throw new Exception(error);
            // When EncodedDataPath is set, the text found there is decoded by
            // DecodeVideoResponseData and parsed as a new JSON document. ListPath is then resolved
            // inside that document instead of the outer response.
            if (!string.IsNullOrWhiteSpace(rules.EncodedDataPath))
                root = JToken.Parse(DecodeVideoResponseData(GetVideoTokenText(GetVideoTokenByPath(root, rules.EncodedDataPath))));
            // A blank ListPath means the root itself is the list. Anything that is not a JSON
            // array gives an empty result, which LoadVideoListAsync reports as no videos.
            JArray list = (string.IsNullOrWhiteSpace(rules.ListPath) ? root : GetVideoTokenByPath(root, rules.ListPath)) as JArray;

            List<DiandutongVideoItem> videos = new List<DiandutongVideoItem>();
            if (list == null) return videos;
            DesktopVideoItemConfig item = videoConfig.List.Item;
            DesktopVideoFilterConfig filter = videoConfig.List.Filter;
            foreach (JToken token in list)
            {
                DiandutongVideoItem video = new DiandutongVideoItem
                {
                    Id = GetVideoTokenText(GetVideoTokenByPath(token, item.IdPath)),
                    Name = GetVideoTokenText(GetVideoTokenByPath(token, item.TitlePath)),
                    ResourcesCount = GetVideoTokenInteger(GetVideoTokenByPath(token, item.CountPath))
                };
                // A zero Type or ModuleId turns that filter off. For example, with MinimumCount 1
                // and Type 2, an item with count 5 and type 3 is skipped, and one with count 0 is
                // skipped before its type is read.
                if (video.ResourcesCount < filter.MinimumCount) continue;
                if (filter.Type != 0 && GetVideoTokenInteger(GetVideoTokenByPath(token, item.TypePath)) != filter.Type) continue;
                if (filter.ModuleId != 0 && GetVideoTokenInteger(GetVideoTokenByPath(token, item.ModuleIdPath)) != filter.ModuleId) continue;
                videos.Add(video);
            }
            return videos;
        }

        //// 我的：收藏课本、收藏视频 ////
        private void InitializeFavoritesPanel()
        {
            favoriteMenuPanel = CreateModeFlowPanel();
            favoriteMenuPanel.Controls.Add(CreateLeftPanelButton("收藏课本", videoFilterButtonFont, true, FavoriteMenuButton_Click));
            favoriteMenuPanel.Controls.Add(CreateLeftPanelButton("收藏视频", videoFilterButtonFont, false, FavoriteMenuButton_Click));
            panel2.Controls.Add(favoriteMenuPanel);
            flowLayoutPanel1.Scroll += (s, e) => FavoriteList_Scrolled(s, e);
            flowLayoutPanel1.MouseWheel += (s, e) => FavoriteList_Scrolled(s, e);
        }

        private void FavoriteMenuButton_Click(object sender, EventArgs e)
        {
            Button button = (Button)sender;
            // Tag is true for the book button and false for the video button, so exactly one of
            // the two flags is set.
            isShowingBookFavorites = (bool)button.Tag;
            isShowingVideoFavorites = !isShowingBookFavorites;
            ShowMyFavorites();
        }

        private void button3_Click(object sender, EventArgs e)
        {
            ShowModePanel(button3, favoriteMenuPanel);
            ShowMyFavorites();
        }

        private void ShowMyFavorites()
        {
            foreach (Control control in favoriteMenuPanel.Controls)
            {
                SetButtonSelected((Button)control, (bool)control.Tag ? isShowingBookFavorites : isShowingVideoFavorites);
            }
            // Book favorites are reread from disk, newest first, on every call, whichever list is
            // selected. The visible target count goes back to 25 before ShowFavoriteList draws.
            currentFilteredBookFavorites = FavoriteStorageService.GetBookFavorites();
            favoriteBookVisibleTargetCount = 25;
            ShowFavoriteList();
        }
    }
}
