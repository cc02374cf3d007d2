/*
 * Exercises the page reader and DiandutongReaderClient against the server named in TestSupport. It
 * covers opening a book at its first page, hotspot playback and translations, and overriding or
 * cancelling a repeat clip while its audio is still loading. It also covers server errors,
 * template-filled page and directory data, audio cached as files, and lenient page-number parsing.
 * Reader windows are really shown, and Dispose closes them after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;
using static Diandu.Tests.TestSupport;

namespace Diandu.Tests
{
    public class ReaderTests : IDisposable
    {
        public void Dispose() => CloseAll();

        /// <summary>
        /// Only bookid is set on the cover; the title and pages shown later come from the server as
        /// the reader loads.
        /// </summary>
        private static ReaderForm OpenReader(string bookId)
        {
            UseFormsContext();
            ReaderForm reader = new ReaderForm(new BookCover { bookid = bookId });
            reader.Show();
            return reader;
        }

        [Fact]
        public void BookOpensAtPageOneAndAHotspotShowsItsTranslationAndPlaysToTheEnd()
        {
            ReaderForm reader = OpenReader("pep-en-1a");
            PictureBox page = Get<PictureBox>(reader, "pictureBoxPage");
            // Page one of this book has three hotspots, so their appearance means the page has
            // loaded.
            PumpUntil(() => page.Controls.OfType<HotspotControl>().Count() == 3);
            Assert.Equal("英语 一年级上册", Get<Label>(reader, "labelTitle").Text);
            // The directory button shows the current page over the page count, here 1 of 4.
            Assert.Equal("目录 1/4", Get<Button>(reader, "buttonDirectory").Text);

            // Playing hotspot 0 shows its translation and turns the play button into the pause
            // glyph. When the clip ends, the button returns to ▶ and the track bar sits at 1000.
            Await<bool>(Call(reader, "PlayHotspotAudioAsync", 0));
            Assert.Equal("你好！我是 Sarah。", Get<Label>(reader, "labelTranslation").Text);
            Assert.Equal("❚❚", Get<Button>(reader, "buttonAudioPlay").Text);
            PumpUntil(() => Get<Button>(reader, "buttonAudioPlay").Text == "▶");
            // Value is read through reflection, so the test does not rely on the track bar's
            // concrete type.
            Assert.Equal(1000, Get<Control>(reader, "trackBarAudio").GetType().GetProperty("Value").GetValue(Get<Control>(reader, "trackBarAudio")));

            Get<Button>(reader, "buttonNext").PerformClick();
            PumpUntil(() => Get<Button>(reader, "buttonDirectory").Text == "目录 2/4");
            // Hotspot 2 on page 2 has no audio, which gives a toast instead of playback.
            Await<bool>(Call(reader, "PlayHotspotAudioAsync", 2));
            Assert.Equal("这个热点没有音频。", Get<Label>(reader, "labelToast").Text);
        }

        [Fact]
        public void ARepeatClipStillLoadingGivesWayToATappedHotspotOrToCancel()
        {
            ReaderForm reader = OpenReader("pep-en-1a");
            PumpUntil(() => Get<PictureBox>(reader, "pictureBoxPage").Controls.OfType<HotspotControl>().Count() == 3);
            // Holding the reader's own audioLoadGate keeps an audio load started by a tap from
            // finishing until the test releases it.
            SemaphoreSlim gate = Get<SemaphoreSlim>(reader, "audioLoadGate");
            // The same sequence runs twice. First a tapped hotspot interrupts the pending repeat
            // clip, then the repeat button cancels it.
            foreach (bool cancel in new[] { false, true })
            {
                Get<Button>(reader, "buttonRepeat").PerformClick();
                PumpUntil(() => Get<bool>(reader, "isRepeating"));
                // The first tap in repeat mode is not awaited. The gate is then taken, so the
                // second tap's repeat clip is left loading.
                Call(reader, "HandleHotspotClickAsync", 1);
                gate.Wait();
                Task repeat = (Task)Call(reader, "HandleHotspotClickAsync", 2);
                // While that load waits, either another hotspot is tapped or repeat is switched
                // off, and only then is the gate released.
                Task tapped = cancel ? Task.CompletedTask : (Task)Call(reader, "HandleHotspotClickAsync", 0);
                if (cancel) Get<Button>(reader, "buttonRepeat").PerformClick();
                gate.Release();
                PumpUntil(() => repeat.IsCompleted && tapped.IsCompleted);
                // Neither path may end in the repeat-failure toast. A tap leaves audio playing, a
                // cancel leaves it stopped, and repeat mode is left in both cases.
                Assert.NotEqual("复读失败，请取消后重试。", Get<Label>(reader, "labelToast").Text);
                Assert.Equal(cancel ? "▶" : "❚❚", Get<Button>(reader, "buttonAudioPlay").Text);
                Assert.Equal("复读", Get<Button>(reader, "buttonRepeat").Text);
                // Playback must end before the next round so the two rounds do not overlap.
                PumpUntil(() => Get<Button>(reader, "buttonAudioPlay").Text == "▶");
            }
        }

        [Fact]
        public void UnknownBookShowsTheServersMessage()
        {
            ReaderForm reader = OpenReader("no-such-book");
            // The toast label becomes visible once the load fails, and it quotes the server's
            // message with the book id.
            PumpUntil(() => Get<Label>(reader, "labelToast").Visible);
            Assert.Equal("课本加载失败：没有找到这本课本（no-such-book）。", Get<Label>(reader, "labelToast").Text);
        }

        [Fact]
        public void ClientFillsTemplatesAndPlacesPagesInTheDirectory()
        {
            UseFormsContext();
            using (DiandutongReaderClient client = new DiandutongReaderClient())
            {
                // LoadBookAsync builds the page directory from the server's templates, and
                // ToString gives a page's directory line.
                DiandutongBookInitResult book = Await<DiandutongBookInitResult>(client.LoadBookAsync("pep-cn-1a", CancellationToken.None));
                Assert.Equal(new[] { 1, 2 }, book.Pages.Select(page => page.PageNum));
                Assert.Equal("第 2 页    识字 金木水火土", book.Pages[1].ToString());
                // PageIndex counts from 0 while PageNum counts from 1, so page 2 loads with index
                // 1.
                Assert.Equal(0, book.FirstPage.PageIndex);
                Assert.Equal(ServerRoot + "/pages/pep-cn-1a/1.png", book.FirstPage.ImageUrl);

                DiandutongDirectPageData page = Await<DiandutongDirectPageData>(client.LoadPageAsync("pep-cn-1a", 2, CancellationToken.None));
                Assert.Equal(1, page.PageIndex);
                Assert.Equal(0.15, page.Hotspots[0].X1);
                // NormalizeUrl turns the hotspot's audio path into an absolute address under the
                // server root.
                Assert.Equal(ServerRoot + "/audio/pep-cn-1a/2-0.wav", client.NormalizeUrl(page.Hotspots[0].Audio));

                // An unknown page number throws an Exception that carries the server's message.
                Exception error = Assert.Throws<Exception>(() => Await<DiandutongDirectPageData>(client.LoadPageAsync("pep-cn-1a", 9, CancellationToken.None)));
                Assert.Equal("没有这一页。", error.Message);
            }
        }

        [Fact]
        public void AudioIsCachedAsAFileAndTheUrlIsTheFallback()
        {
            UseFormsContext();
            using (DiandutongReaderClient client = new DiandutongReaderClient())
            {
                string url = ServerRoot + "/audio/pep-en-2a/3-1.wav";
                // A reachable clip is downloaded into a local file that keeps the .wav extension,
                // and the file's path is returned.
                string source = Await<string>(client.GetAudioPlaybackSourceAsync(url, CancellationToken.None));
                Assert.True(File.Exists(source));
                Assert.EndsWith(".wav", source);

                // RemoveCachedAudio deletes the file cached for that address.
                client.RemoveCachedAudio(url);
                Assert.False(File.Exists(source));
                // For a clip the server does not have, the original address is returned unchanged
                // as the fallback.
                string missing = ServerRoot + "/audio/pep-en-2a/2-2.wav";
                Assert.Equal(missing, Await<string>(client.GetAudioPlaybackSourceAsync(missing, CancellationToken.None)));
            }
        }

        [Fact]
        public void PageNumbersAreReadFromNumbersOrNumericStrings()
        {
            // A pageNum given as a numeric string is converted to an int.
            E63BookPageData page = JsonConvert.DeserializeObject<E63BookPageData>("{\"pageNum\":\"7\",\"pageIndex\":6}");
            Assert.Equal(7, page.PageNum);
            Assert.Equal(6, page.PageIndex);
            // A non-numeric string is not an error; PageNum is simply left at 0.
            Assert.Equal(0, JsonConvert.DeserializeObject<E63BookPageData>("{\"pageNum\":\"seven\"}").PageNum);
        }
    }
}
