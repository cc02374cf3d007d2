/*
 * Plays a video's episodes in a window. On Load it fetches the shared video config, requests the
 * episode page, parses episodes from its HTML and lists them. Choosing an episode requests a play
 * response for its id, reads a media URL from that JSON and points a WebView2 at it. The config is
 * kept in videoConfig for every play request, and playLoadVersion lets only the newest selection
 * update the view. ParseEpisodes and ReadPlayAddress take the markup and JSON shapes from the
 * config's rules.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;

namespace Diandu
{
    internal sealed class VideoEpisode
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public bool IsVip { get; set; }

        /// <summary>
        /// The ListBox shows this text for each item, so VIP episodes carry the prefix in the list
        /// and in the label while playing.
        /// </summary>
        public override string ToString()
        {
            return IsVip ? "【VIP】" + Title : Title;
        }
    }

    //// 视频播放：按配置读取分集列表和播放地址，用 WebView2 播放 ////
    public class VideoPlayerForm : Form
    {
        private readonly string videoId;
        private readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private readonly ListBox episodeListBox;
        private readonly Label messageLabel;
        private readonly WebView2 webView;
        private DesktopVideoConfig videoConfig;
        private int playLoadVersion;

        public VideoPlayerForm(string videoId, string title)
        {
            this.videoId = videoId;
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1100, 700);
            MinimumSize = new Size(700, 450);

            webView = new WebView2();
            webView.Dock = DockStyle.Fill;
            webView.BackColor = Color.Black;

            episodeListBox = new ListBox();
            episodeListBox.Dock = DockStyle.Left;
            episodeListBox.Width = 260;
            episodeListBox.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Regular);
            episodeListBox.ItemHeight = 30;
            episodeListBox.SelectedIndexChanged += EpisodeListBox_SelectedIndexChanged;

            messageLabel = new Label();
            messageLabel.Dock = DockStyle.Top;
            messageLabel.Height = 40;
            messageLabel.TextAlign = ContentAlignment.MiddleCenter;
            messageLabel.BackColor = Color.FromArgb(74, 163, 255);
            messageLabel.ForeColor = Color.White;
            messageLabel.Text = "正在加载分集……";

            // WinForms docks the last-added control first, so the Top label spans the full width,
            // the list takes the left side under it and the WebView2 fills the rest.
            Controls.Add(webView);
            Controls.Add(episodeListBox);
            Controls.Add(messageLabel);
            Load += VideoPlayerForm_Load;
            FormClosed += (s, e) => httpClient.Dispose();
        }

        private async void VideoPlayerForm_Load(object sender, EventArgs e)
        {
            await LoadEpisodesAsync();
        }

        private async Task LoadEpisodesAsync()
        {
            try
            {
                videoConfig = await DesktopUpdateService.GetVideoConfigAsync();
                if (videoConfig == null || !videoConfig.Enabled) throw new Exception("视频功能暂未开放。");
                string html = await SendAsync(videoConfig.Episodes.Request, videoConfig.Urls.Root, null);
                List<VideoEpisode> episodes = ParseEpisodes(html, videoConfig.Episodes.Html);
                // The form can be closed while the requests run. An empty list is turned into an
                // error so that it shows in the label.
                if (IsDisposed) return;
                if (episodes.Count == 0) throw new Exception("这个视频暂无分集。");
                episodeListBox.Items.AddRange(episodes.ToArray());
                messageLabel.Text = "共 " + episodes.Count + " 集，请选择要播放的一集。";
            }
            catch (Exception ex)
            {
                if (!IsDisposed) messageLabel.Text = "分集加载失败：" + ex.Message;
            }
        }

        private async void EpisodeListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            VideoEpisode episode = episodeListBox.SelectedItem as VideoEpisode;
            if (episode != null) await PlayEpisodeAsync(episode);
        }

        private async Task PlayEpisodeAsync(VideoEpisode episode)
        {
            // For example, picking episode 1 (version 1) and then episode 2 (version 2) before the
            // first answer arrives makes episode 1's call return at the check below. A slow
            // earlier response therefore cannot replace the newer one, and its errors are not
            // shown.
            int version = ++playLoadVersion;
            messageLabel.Text = "正在加载：" + episode.Title;
            try
            {
                // Episodes appear in the list only after videoConfig has been loaded, so it is set
                // whenever this runs.
                string json = await SendAsync(videoConfig.Play.Request, videoConfig.Urls.Play, episode.Id);
                string mediaUrl = ReadPlayAddress(json, videoConfig.Play.Response);
                if (IsDisposed || version != playLoadVersion) return;
                await webView.EnsureCoreWebView2Async();
                webView.Source = new Uri(mediaUrl);
                messageLabel.Text = episode.ToString();
            }
            catch (Exception ex)
            {
                if (!IsDisposed && version == playLoadVersion) messageLabel.Text = "视频播放失败：" + ex.Message;
            }
        }

        private async Task<string> SendAsync(DesktopVideoRequestConfig requestConfig, string url, string episodeId)
        {
            Dictionary<string, string> values = new Dictionary<string, string> { { "videoId", videoId }, { "episodeId", episodeId ?? "" } };
            using (HttpRequestMessage request = DesktopUpdateService.CreateVideoRequest(requestConfig, url, values))
            using (HttpResponseMessage response = await httpClient.SendAsync(request))
            {
                if (!response.IsSuccessStatusCode) throw new Exception("服务器返回 " + (int)response.StatusCode + "。");
                return await response.Content.ReadAsStringAsync();
            }
        }

        //// 分集：class 含 itemClass 的元素，编号和 VIP 取自属性，标题取自 class 含 titleClass 的元素 ////
        internal static List<VideoEpisode> ParseEpisodes(string html, DesktopVideoHtmlConfig rules)
        {
            List<VideoEpisode> episodes = new List<VideoEpisode>();
            // The class must contain ItemClass as a whole word, so "item" matches class="ep item"
            // but not class="items".
            Regex itemPattern = new Regex("<[a-zA-Z][^>]*class\\s*=\\s*\"[^\"]*\\b" + Regex.Escape(rules.ItemClass) + "\\b[^\"]*\"[^>]*>", RegexOptions.IgnoreCase);
            Regex titlePattern = new Regex("<([a-zA-Z][a-zA-Z0-9]*)[^>]*class\\s*=\\s*\"[^\"]*\\b" + Regex.Escape(rules.TitleClass) + "\\b[^\"]*\"[^>]*>(.*?)</\\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            MatchCollection items = itemPattern.Matches(html ?? "");
            for (int i = 0; i < items.Count; i++)
            {
                // Each item's region runs from its own tag to the next item's tag or the end of
                // the page, so a title is searched only inside its own item.
                int end = i + 1 < items.Count ? items[i + 1].Index : html.Length;
                string tag = items[i].Value;
                Match title = titlePattern.Match(html.Substring(items[i].Index, end - items[i].Index));
                string id = GetAttribute(tag, rules.IdAttribute);
                // Items without an id are skipped and do not count toward the numbering of
                // untitled episodes.
                if (string.IsNullOrWhiteSpace(id)) continue;
                string vip = GetAttribute(tag, rules.VipAttribute);
                episodes.Add(new VideoEpisode
                {
                    Id = id,
                    Title = title.Success ? WebUtility.HtmlDecode(Regex.Replace(title.Groups[2].Value, "<[^>]*>", "")).Trim() : "第 " + (episodes.Count + 1) + " 集",
                    IsVip = vip == "1" || string.Equals(vip, "true", StringComparison.OrdinalIgnoreCase)
                });
            }
            return episodes;
        }

        private static string GetAttribute(string tag, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            // The name must follow whitespace and the value must be double-quoted. With name id,
            // data-id="7" is not taken, and id='7' gives an empty string.
            Match match = Regex.Match(tag, "\\s" + Regex.Escape(name) + "\\s*=\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value).Trim() : "";
        }

        //// 播放应答：successPath 为真时取 urlPath，没有则取 m3u8Path；否则报告 errorPath ////
        internal static string ReadPlayAddress(string json, DesktopVideoResponseConfig rules)
        {
            JToken root = JToken.Parse(json);
            string success = GetText(root, rules.SuccessPath);
            string error = GetText(root, rules.ErrorPath);
            // A blank SuccessPath skips the check. Otherwise the value must be 1 or true in any
            // case, since a JSON boolean reads as True.
            if (!string.IsNullOrWhiteSpace(rules.SuccessPath) && success != "1" && !string.Equals(success, "true", StringComparison.OrdinalIgnoreCase))
                throw new Exception(string.IsNullOrWhiteSpace(error) ? "服务器没有返回播放地址。" : error);
            string url = GetText(root, rules.UrlPath);
            if (string.IsNullOrWhiteSpace(url)) url = GetText(root, rules.M3U8Path);
            Uri uri;
            // The URL comes from UrlPath, else from M3U8Path, and must parse as an absolute URI.
            // Otherwise the server's error text, or a default message, is thrown.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) throw new Exception(string.IsNullOrWhiteSpace(error) ? "服务器没有返回播放地址。" : error);
            return uri.AbsoluteUri;
        }

        private static string GetText(JToken root, string path)
        {
            // A blank path, a path that selects nothing, or a JSON null gives an empty string. Any
            // other token gives its trimmed ToString text.
            JToken token = string.IsNullOrWhiteSpace(path) ? null : root.SelectToken(path);
            return token == null || token.Type == JTokenType.Null ? "" : token.ToString().Trim();
        }
    }
}
