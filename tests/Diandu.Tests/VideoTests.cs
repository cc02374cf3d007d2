/*
 * Exercises video mode in the main window and the video player. It covers category filtering,
 * video favourites next to a book favourite, and opening and playing episodes. It also covers the
 * static helpers that read episode lists from HTML and play addresses from JSON by configured
 * rules. StartVideoMode clears favourites, waits for button2 to appear, switches to video mode and
 * waits for the first rows.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
using static Diandu.Tests.TestSupport;

namespace Diandu.Tests
{
    public class VideoTests : IDisposable
    {
        public void Dispose() => CloseAll();

        private static Form1 StartVideoMode()
        {
            ClearFavorites();
            Form1 form = StartMainWindow();
            // button2 is not visible immediately after start-up, so the click waits for it.
            PumpUntil(() => Get<Button>(form, "button2").Visible);
            Get<Button>(form, "button2").PerformClick();
            PumpUntil(() => RowTitles(form).Count > 0);
            return form;
        }

        [Fact]
        public void VideoModeListsTheCategoryLessFilteredItemsAndEachCategoryItsOwn()
        {
            Form1 form = StartVideoMode();
            // With no category picked, three series are listed, and one row's episode-count label
            // reads 共 6 集.
            Assert.Equal(3, RowTitles(form).Count);
            Assert.StartsWith("六年级英语上册 Unit 1", RowTitles(form)[0]);
            Assert.Contains(All(Get<FlowLayoutPanel>(form, "flowLayoutPanel1")).OfType<Label>(), label => label.Text == "共 6 集");

            Panel filters = Get<Panel>(form, "videoFilterPanel");
            // Picking a grade disables the subject buttons until that grade's data has loaded. The
            // grade alone has no videos, so the empty-category message shows.
            FindButton(filters, "一年级").PerformClick();
            Assert.False(FindButton(filters, "语文").Enabled);
            PumpUntil(() => FindButton(filters, "语文").Enabled);
            Assert.Equal("该分类暂无视频资源。", ContentMessage(form));
            // Picking the Chinese subject then lists its two first-grade videos in order.
            FindButton(filters, "语文").PerformClick();
            PumpUntil(() => RowTitles(form).Count > 0);
            Assert.Equal(new[] { "一年级语文上册 识字 1 天地人", "一年级语文上册 识字 2 金木水火土" }, RowTitles(form));
        }

        [Fact]
        public void AddedVideoAppearsUnderMyFavoritesAndCanBeRemoved()
        {
            Form1 form = StartVideoMode();
            // The first row is the 六年级英语上册 Unit 1 series, and its add button turns to 已添加 at once.
            Button add = FindButton(Get<FlowLayoutPanel>(form, "flowLayoutPanel1").Controls[0], "添加");
            add.PerformClick();
            Assert.Equal("已添加", add.Text);
            // A book favourite is stored directly so the favourites page holds both kinds.
            FavoriteStorageService.AddBookFavorite(new BookFavoriteItem { Book = new BookCover { bookid = "pep-en-2b", title = "英语 二年级下册" }, GradeNumber = 2, Term = "b", AddedAt = DateTime.Now });
            form.Close();

            form = StartMainWindow();
            PumpUntil(() => Get<Button>(form, "button3").Visible);
            // The 我的 page lists the book before the video, and clicking the book row opens the
            // reader.
            Get<Button>(form, "button3").PerformClick();
            Assert.Equal(new[] { "英语 二年级下册", "六年级英语上册 Unit 1 How can I get there?" }, RowTitles(form));
            Call(form, "FavoriteRow_Click", Get<FlowLayoutPanel>(form, "flowLayoutPanel1").Controls[0], EventArgs.Empty);
            Assert.Contains(Application.OpenForms.Cast<Form>(), f => f is ReaderForm);

            // The 收藏视频 entry narrows the page to videos only. Removing the single one leaves the
            // empty message and empty storage.
            FindButton(Get<FlowLayoutPanel>(form, "favoriteMenuPanel"), "收藏视频").PerformClick();
            Assert.Equal(new[] { "六年级英语上册 Unit 1 How can I get there?" }, RowTitles(form));
            FindButton(form, "移除").PerformClick();
            Assert.Equal("还没有收藏。", ContentMessage(form));
            Assert.Empty(FavoriteStorageService.GetVideoFavorites());
        }

        [Fact]
        public void VideoRowOpensThePlayerWhichPlaysTheChosenEpisode()
        {
            Form1 form = StartVideoMode();
            // The handler is called with the first row as sender. Exactly one player opens, titled
            // with the series name.
            Call(form, "VideoListItem_Click", Get<FlowLayoutPanel>(form, "flowLayoutPanel1").Controls[0], EventArgs.Empty);
            VideoPlayerForm player = Application.OpenForms.OfType<VideoPlayerForm>().Single();
            Assert.Equal("六年级英语上册 Unit 1 How can I get there?", player.Text);
            ListBox episodes = All(player).OfType<ListBox>().Single();
            // Episodes arrive asynchronously, and the fifth is marked VIP in its text.
            PumpUntil(() => episodes.Items.Count == 6);
            Assert.Equal("【VIP】第5集", episodes.Items[4].ToString());

            WebView2 view = All(player).OfType<WebView2>().Single();
            // Selecting the second episode sets the web view's Source to the media address the
            // server gives for it.
            episodes.SelectedIndex = 1;
            PumpUntil(() => view.Source != null);
            Assert.Equal(ServerRoot + "/media/v8001-2.mp4", view.Source.AbsoluteUri);
            // The server refuses the third episode, and the player's only label shows the server's
            // reason after 视频播放失败.
            episodes.SelectedIndex = 2;
            Label message = All(player).OfType<Label>().Single();
            PumpUntil(() => message.Text.StartsWith("视频播放失败"));
            Assert.Equal("视频播放失败：该集暂不能播放：版权方要求下架。", message.Text);
            player.Close();
        }

        [Fact]
        public void EpisodesAreReadFromTheConfiguredHtmlRules()
        {
            DesktopVideoHtmlConfig rules = new DesktopVideoHtmlConfig { ItemClass = "ep", IdAttribute = "data-key", VipAttribute = "data-paid", TitleClass = "name" };
            // The first item has extra classes, a nested tag and an entity. The second lacks an
            // id, and the third has no element with the title class.
            string html = "<div class=\"list\"><a data-paid=\"true\" class=\"x ep\" data-key=\"11\"><b class=\"name\">第一集 <i>Hello</i> &amp; hi</b></a>"
                + "<a class=\"ep\"><b class=\"name\">no id</b></a><a class=\"ep\" data-key=\"12\"><span>untitled</span></a></div>";

            var episodes = VideoPlayerForm.ParseEpisodes(html, rules);

            // An item whose class list contains ep matches even alongside other classes. One
            // without the id attribute is skipped.
            Assert.Equal(new[] { "11", "12" }, episodes.Select(e => e.Id));
            // The title is the element's inner text, with tags stripped and &amp; decoded.
            Assert.Equal("第一集 Hello & hi", episodes[0].Title);
            Assert.True(episodes[0].IsVip);
            Assert.False(episodes[1].IsVip);
            // A missing title becomes 第 n 集, where n counts kept episodes, so the third element is
            // titled as episode 2. A missing VIP attribute means not VIP.
            Assert.Equal("第 2 集", episodes[1].Title);
        }

        [Fact]
        public void PlayAnswerGivesTheAddressOrTheServersError()
        {
            DesktopVideoResponseConfig rules = new DesktopVideoResponseConfig { SuccessPath = "ok", UrlPath = "data.url", M3U8Path = "data.hls", ErrorPath = "error.text" };
            // The success flag accepts 1 as well as true, and an empty url falls back to the m3u8
            // path.
            Assert.Equal("http://media.test/a.m3u8", VideoPlayerForm.ReadPlayAddress("{\"ok\":1,\"data\":{\"url\":\"\",\"hls\":\"http://media.test/a.m3u8\"}}", rules));
            // When both addresses are present, the url path wins.
            Assert.Equal("http://media.test/b.mp4", VideoPlayerForm.ReadPlayAddress("{\"ok\":true,\"data\":{\"url\":\"http://media.test/b.mp4\",\"hls\":\"http://media.test/b.m3u8\"}}", rules));
            // A false flag throws an Exception carrying the text found at the error path.
            Assert.Equal("需要会员", Assert.Throws<Exception>(() => VideoPlayerForm.ReadPlayAddress("{\"ok\":false,\"error\":{\"text\":\"需要会员\"}}", rules)).Message);
        }
    }
}
