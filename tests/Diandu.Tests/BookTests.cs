/*
 * Drives the main window's textbook mode through its own controls and private handlers. It covers
 * switching to the catalogue, filtering by grade, opening a book, keeping favourites per grade
 * with paging, and the two ways a book list is downloaded and cached. Dispose closes every open
 * form, so windows left by one test do not carry into the next. Tests that depend on the starting
 * favourites delete the favourites file first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Diandu.Tests.TestSupport;

namespace Diandu.Tests
{
    public class BookTests : IDisposable
    {
        public void Dispose() => CloseAll();

        /// <summary>
        /// Searching only gradeFilterPanel matches a grade button by its caption, not any other
        /// button with the same text.
        /// </summary>
        private static Button GradeButton(Form1 form, string text) => FindButton(Get<FlowLayoutPanel>(form, "gradeFilterPanel"), text);

        [Fact]
        public void CatalogueListsTheChosenGradeWithCoversAndOpensTheReader()
        {
            Form1 form = StartMainWindow();
            // The window starts on the favourites view, so the catalogue is reached through the
            // switch button. Its rows arrive asynchronously and must be pumped for.
            Get<Button>(form, "bookViewSwitchButton").PerformClick();
            PumpUntil(() => RowTitles(form).Count > 0);
            // The default grade is 一年级上册, and within a grade the English book is listed before the
            // Chinese one.
            Assert.Equal(new[] { "英语 一年级上册", "语文 一年级上册" }, RowTitles(form));
            FlowLayoutPanel content = Get<FlowLayoutPanel>(form, "flowLayoutPanel1");
            // Covers load after the rows appear, so the test waits until every PictureBox in the
            // content panel has an image.
            PumpUntil(() => All(content).OfType<PictureBox>().All(box => box.Image != null));

            GradeButton(form, "二年级下册").PerformClick();
            PumpUntil(() => RowTitles(form).Contains("语文 二年级下册"));
            Assert.Equal(new[] { "英语 二年级下册", "语文 二年级下册" }, RowTitles(form));

            GradeButton(form, "六年级下册").PerformClick();
            // A grade with no books yields the message panel instead of rows. ContentMessage
            // returns null until that panel exists, hence the null check.
            PumpUntil(() => ContentMessage(form) != null && ContentMessage(form).Contains("暂无课本"));

            GradeButton(form, "一年级上册").PerformClick();
            PumpUntil(() => RowTitles(form).Count == 2);
            // The handler is invoked directly with the first card as sender, and a ReaderForm must
            // then be open.
            Call(form, "BookCard_Click", content.Controls[0], EventArgs.Empty);
            Assert.Contains(Application.OpenForms.Cast<Form>(), f => f is ReaderForm);
        }

        [Fact]
        public void FavoriteBooksAreKeptPerGradeAcrossRestartsAndCanBeRemoved()
        {
            // Favourites persist in a file, so it is deleted first; the restart assertions then
            // depend only on this test's clicks.
            ClearFavorites();
            Form1 form = StartMainWindow();
            Get<Button>(form, "bookViewSwitchButton").PerformClick();
            PumpUntil(() => RowTitles(form).Count == 2);
            // Controls[0] is the English first-grade book, by the order checked in the catalogue
            // test.
            FindButton(Get<FlowLayoutPanel>(form, "flowLayoutPanel1").Controls[0], "收藏").PerformClick();
            GradeButton(form, "二年级下册").PerformClick();
            PumpUntil(() => RowTitles(form).Contains("语文 二年级下册"));
            // Here Controls[1] is the Chinese 二年级下册 book, so the two favourites sit under
            // different grades.
            Button favoriteButton = FindButton(Get<FlowLayoutPanel>(form, "flowLayoutPanel1").Controls[1], "收藏");
            favoriteButton.PerformClick();
            Assert.Equal("已收藏", favoriteButton.Text);
            form.Close();

            // A new window reads favourites back from disk and opens on the favourites view for
            // the default grade, showing only the book favourited under it.
            form = StartMainWindow();
            Assert.Equal(new[] { "英语 一年级上册" }, RowTitles(form));
            GradeButton(form, "二年级下册").PerformClick();
            Assert.Equal(new[] { "语文 二年级下册" }, RowTitles(form));
            // Removing the only favourite of this grade leaves the empty message, while the other
            // grade's favourite stays stored.
            FindButton(form, "移除").PerformClick();
            Assert.Contains("还没有收藏的课本", ContentMessage(form));
            Assert.False(FavoriteStorageService.IsBookFavorite("pep-cn-2b"));
            Assert.True(FavoriteStorageService.IsBookFavorite("pep-en-1a"));
        }

        [Fact]
        public void FavoriteViewShowsTwentyFiveBooksThenMoreOnScrollingDown()
        {
            ClearFavorites();
            // Thirty favourites are stored under grade 1, term a, each one minute older than the
            // last, so b0 is newest and b29 oldest.
            for (int i = 0; i < 30; i++)
                FavoriteStorageService.AddBookFavorite(new BookFavoriteItem { Book = new BookCover { bookid = "b" + i, title = "课本 " + i }, GradeNumber = 1, Term = "a", AddedAt = DateTime.Now.AddMinutes(-i) });
            Form1 form = StartMainWindow();
            // The first page holds 25 of the 30.
            Assert.Equal(25, RowTitles(form).Count);

            FlowLayoutPanel content = Get<FlowLayoutPanel>(form, "flowLayoutPanel1");
            // Scrolling to the bottom and calling the handler directly loads the remaining five.
            // The last row is then the oldest item, so the list runs newest first.
            content.AutoScrollPosition = new System.Drawing.Point(0, content.VerticalScroll.Maximum);
            Call(form, "FavoriteList_Scrolled", content, EventArgs.Empty);
            Assert.Equal(30, RowTitles(form).Count);
            Assert.Equal("课本 29", RowTitles(form).Last());
        }

        [Fact]
        public void ConfiguredListPathsAndBuiltInGradeBookFormatGiveTheSameBooksAndAFailureCodeFails()
        {
            // The forms context is installed so awaited continuations resume on this thread while
            // Await pumps. The form is never shown and only supplies its private download methods.
            UseFormsContext();
            using (Form1 form = new Form1())
            {
                DesktopBookConfig config = Await<DesktopBookConfig>(DesktopUpdateService.GetBookConfigAsync());
                // With the remote book config, the configured paths are used. With null, the
                // built-in grade-book format under currentBookApiUrl is used, and that field is
                // pointed at the server's /api/books below.
                List<BookCover> configured = Await<List<BookCover>>(Call(form, "DownloadBookListAsync", config, 2, "b"));
                Set(form, "currentBookApiUrl", ServerRoot + "/api/books");
                List<BookCover> builtIn = Await<List<BookCover>>(Call(form, "DownloadBookListAsync", null, 2, "b"));

                Assert.Equal(new[] { "pep-en-2b", "pep-cn-2b" }, configured.Select(book => book.bookid));
                // Both routes must give the same titles, grades and covers in the same order. Ids
                // are checked only for the configured route.
                Assert.Equal(configured.Select(book => book.title + book.grade + book.coverUrl + book.cover), builtIn.Select(book => book.title + book.grade + book.coverUrl + book.cover));
                // The server fails grade 9 term a, so both routes must throw. Assert.Throws
                // matches the exact Exception type, not subclasses. The configured route's message
                // is checked as well.
                Assert.Equal("服务器返回错误。", Assert.Throws<Exception>(() => Await<List<BookCover>>(Call(form, "DownloadBookListAsync", config, 9, "a"))).Message);
                Assert.Throws<Exception>(() => Await<List<BookCover>>(Call(form, "DownloadBookListAsync", null, 9, "a")));
            }
        }

        [Fact]
        public void CachedListIsUsedBeforeTheServer()
        {
            UseFormsContext();
            using (Form1 form = new Form1())
            {
                // One list is loaded before the key is read, because the key is built from
                // currentBookConfigVersion and currentBookApiUrl as they stand after a load.
                Await<List<BookCover>>(Call(form, "GetBookListAsync", 1, "b"));
                // The key has the form version|api url|grade|term, so for grade 5, term b it ends
                // in |5|b.
                string key = Get<string>(form, "currentBookConfigVersion") + "|" + Get<string>(form, "currentBookApiUrl") + "|5|b";
                DesktopCacheService.WriteJson("books", key, new List<BookCover> { new BookCover { bookid = "cached", title = "缓存课本" } });

                // An entry already exists under that key, so the list comes from the cache and the
                // single cached book is returned.
                List<BookCover> books = Await<List<BookCover>>(Call(form, "GetBookListAsync", 5, "b"));

                Assert.Equal("cached", books.Single().bookid);
            }
        }
    }
}
