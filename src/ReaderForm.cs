/*
 * Shows a book page by page in a Windows Forms window and plays audio for the hotspots on each
 * page. The DiandutongReaderClient supplies the page list and the first page. Each page image is
 * shown zoomed in a PictureBox, with a HotspotControl laid over it for every hotspot, placed from
 * the hotspot's fractional coordinates. Taps and horizontal swipes go through one set of mouse
 * handlers, which either change the page or start hotspot audio through NAudio's
 * MediaFoundationReader and WaveOutEvent. Audio loads pass one at a time through a semaphore, and
 * StopAudio bumps audioLoadVersion so any older load drops its result. Play-all and repeat modes
 * chain clips from the PlaybackStopped event, and closing cancels one shared token and raises the
 * flag that CanUpdateReaderUi checks after every await.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NAudio.Wave;

namespace Diandu
{
    /// <summary>
    /// Owns all reader state on the UI thread. Async handlers resume on the UI synchronization
    /// context, so fields are read and written without locks, but every await is a point where the
    /// form may start closing or the user may start another action.
    /// </summary>
    public class ReaderForm : Form
    {
        /// <summary>
        /// Set in FormClosing and again in FormClosed. Once it is true, CanUpdateReaderUi returns
        /// false, so continuations that resume after closing has begun leave controls alone.
        /// </summary>
        private bool isReaderClosing;

        /// <summary>
        /// Checked after each await before touching controls. It returns false once closing has
        /// begun or the form is disposing or disposed.
        /// </summary>
        private bool CanUpdateReaderUi()
        {
            return !isReaderClosing && !IsDisposed && !Disposing;
        }
        /// <summary>
        /// Set once in the constructor. Its bookid is sent with every page request, and its title
        /// is the second fallback for the window title.
        /// </summary>
        private readonly BookCover currentBook;
        /// <summary>
        /// Owned by this form and disposed in ReaderForm_FormClosed, after StopAudio.
        /// </summary>
        private readonly DiandutongReaderClient diandutongClient = new DiandutongReaderClient();
        /// <summary>
        /// One token source for the form's whole lifetime. Page loads, image downloads, audio loads
        /// and the 200 ms gaps between clips all observe its token. It is cancelled only when the
        /// form closes and is never reset.
        /// </summary>
        private readonly CancellationTokenSource readerLoadCancellation = new CancellationTokenSource();
        /// <summary>
        /// Initial and maximum count are both 1, so only one PlayHotspotAudioAsync call at a time
        /// runs between WaitAsync and Release. A second tap waits for the first load to finish,
        /// then sees the bumped version and returns false.
        /// </summary>
        private readonly SemaphoreSlim audioLoadGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cache of fonts made by GetReaderFont. Several controls share these instances, so they
        /// are disposed only in Dispose, after the controls themselves.
        /// </summary>
        private readonly List<Font> readerFontResources = new List<Font>();

        /// <summary>
        /// Ordered by ascending PageNum with no duplicates, as built in LoadInitDataAsync.
        /// currentPageIndex and the directory list index both point into this list.
        /// </summary>
        private List<ReaderPageSummary> pages = new List<ReaderPageSummary>();
        /// <summary>
        /// Hotspots of the displayed page. After RenderHotspots, entry i matches the HotspotControl
        /// whose HotspotIndex is i.
        /// </summary>
        private List<ReaderHotspot> hotspots = new List<ReaderHotspot>();

        /// <summary>
        /// Position in pages. currentPageNum holds the server's page number. Both change together
        /// in ApplyDirectPageDataAsync, and only after the new image has downloaded.
        /// </summary>
        private int currentPageIndex;
        private int currentPageNum;
        /// <summary>
        /// Cursor shared by play-all and repeat. In play-all it is the next hotspot to try on the
        /// current page; in repeat it is the next index inside the chosen range. Both stop methods
        /// reset it to 0.
        /// </summary>
        private int currentHotspotIndex;
        /// <summary>
        /// Hotspot whose audio was most recently started, or -1. The play button replays it when no
        /// output exists, and RenderHotspots uses it to keep the highlight.
        /// </summary>
        private int currentAudioIndex = -1;
        /// <summary>
        /// Inclusive repeat range, with -1 meaning not chosen yet. While either end is -1 in repeat
        /// mode, hotspot taps pick range ends instead of playing.
        /// </summary>
        private int repeatStartIndex = -1;
        private int repeatEndIndex = -1;

        private bool isPlayingAll;
        private bool isRepeating;
        private bool showHotspots = true;
        private bool showTranslation = true;

        /// <summary>
        /// Current output and reader. Both are null when nothing is loaded. PlayHotspotAudioAsync
        /// sets both, and StopAudio or DisposeCompletedAudio clears both.
        /// </summary>
        private WaveOutEvent audioOutput;
        private MediaFoundationReader audioReader;
        /// <summary>
        /// Incremented by StopAudio and FormClosing. A load copies it before awaiting and gives up
        /// if the value has changed when it resumes.
        /// </summary>
        private int audioLoadVersion;

        /// <summary>
        /// True for the whole of GoToPageAsync. A second page request returns at once while it is
        /// set, and MouseDown ignores presses.
        /// </summary>
        private bool isChangingPage;

        /// <summary>
        /// Swipe state from MouseDown to MouseUp. Points are in screen coordinates,
        /// swipeHotspotIndex is -1 when the press began off any hotspot, and swipeCaptureControl is
        /// the control holding mouse capture.
        /// </summary>
        private bool isSwipeTracking;
        private int swipeHotspotIndex = -1;
        private Point swipeStartPoint;
        private Point swipeCurrentPoint;
        private Control swipeCaptureControl;

        private System.ComponentModel.IContainer components;
        private TableLayoutPanel rootLayout;
        private TableLayoutPanel translationLayout;
        private Panel topPanel;
        private Panel pageHostPanel;
        private Panel bottomPanel;
        private Panel translationPanel;
        private PictureBox pictureBoxPage;
        private Label labelTitle;
        private Label labelLoading;
        private Label labelToast;
        private Label labelTranslation;
        private Button buttonBack;
        private Button buttonPrevious;
        private Button buttonNext;
        private Button buttonDirectory;
        private Button buttonPlayAll;
        private Button buttonRepeat;
        private Button buttonSettings;
        private Button buttonAudioPlay;
        private AudioProgressSlider trackBarAudio;
        private System.Windows.Forms.Timer toastTimer;
        private System.Windows.Forms.Timer audioProgressTimer;

        /// <summary>
        /// primaryColor fills the header, footer, toast and translation panel. dangerColor marks
        /// the play-all or repeat button while that mode runs.
        /// </summary>
        private readonly Color primaryColor = Color.FromArgb(74, 163, 255);
        private readonly Color dangerColor = Color.FromArgb(229, 115, 115);

        /// <summary>
        /// InitializeComponent runs first and hooks Load, so the book data loads only when the form
        /// is shown. BuildReaderUi then clears and rebuilds every control.
        /// </summary>
        public ReaderForm(BookCover book)
        {
            InitializeComponent();

            if (book == null)
            {
                throw new ArgumentNullException(nameof(book));
            }

            this.currentBook = book;
            BuildReaderUi();
        }

        /// <summary>
        /// Linear search matching point size within 0.01 and the same style. For example, the
        /// toast's 10F Bold request and every bottom button get the same instance. A miss creates a
        /// font and adds it to the cache.
        /// </summary>
        private Font GetReaderFont(float size, FontStyle style)
        {
            foreach (var font in readerFontResources)
            {
                if (Math.Abs(font.SizeInPoints - size) < 0.01f && font.Style == style)
                {
                    return font;
                }
            }

            var created = new Font("Microsoft YaHei UI", size, style);
            readerFontResources.Add(created);
            return created;
        }

        /// <summary>
        /// Errors are swallowed per font, so one failed Dispose does not skip the rest. Clearing
        /// the list makes a second call do nothing.
        /// </summary>
        private void DisposeReaderFontResources()
        {
            foreach (var font in readerFontResources)
            {
                try
                {
                    font.Dispose();
                }
                catch
                {
                }
            }

            readerFontResources.Clear();
        }

        /// <summary>
        /// Places the floating labels and buttons before the first load so the loading label shows
        /// centred. LoadInitDataAsync catches its own failures, so this async void handler does not
        /// throw.
        /// </summary>
        private async void ReaderForm_Load(object sender, EventArgs e)
        {
            PositionFloatingControls();
            await LoadInitDataAsync();
        }

        /// <summary>
        /// Needs a bookid, shows the loading label, and fetches the title, page list and first page
        /// in one call. It fills pages before calling ApplyDirectPageDataAsync, because that method
        /// resolves the page index against pages.
        /// </summary>
        private async Task LoadInitDataAsync()
        {
            if (string.IsNullOrWhiteSpace(currentBook.bookid))
            {
                ShowToast("缺少bookid。", 2000);
                return;
            }

            ShowLoading("正在加载课本……");

            try
            {
                var cancellationToken = readerLoadCancellation.Token;
                DiandutongBookInitResult initResult = await diandutongClient.LoadBookAsync(currentBook.bookid, cancellationToken);
                // Throws if closing began during the request. The silent
                // OperationCanceledException catch then drops the result.
                cancellationToken.ThrowIfCancellationRequested();

                if (!CanUpdateReaderUi())
                {
                    return;
                }

                // Fallback order: the server's title, then the BookCover's title, then a fixed
                // default. Each blank or whitespace value moves to the next.
                string title = initResult.Title;
                if (string.IsNullOrWhiteSpace(title))
                {
                    title = currentBook.title;
                }
                if (string.IsNullOrWhiteSpace(title))
                {
                    title = "课本点读";
                }

                labelTitle.Text = title;
                Text = title;

                // Drops null entries and page numbers of 0 or less, keeps the first entry for each
                // number, and sorts ascending. Example: pages 3, 1, 3 (second copy), 0 → [1, 3].
                pages = (initResult.Pages ?? new List<ReaderPageSummary>())
                    .Where(page => page != null && page.PageNum > 0)
                    .GroupBy(page => page.PageNum)
                    .Select(group => group.First())
                    .OrderBy(page => page.PageNum)
                    .ToList();

                // These checks throw a plain Exception. The catch below turns it into a
                // five-second toast with the message, and finally still hides the loading label.
                if (pages.Count == 0)
                {
                    throw new Exception("没有返回目录数据。");
                }

                if (initResult.FirstPage == null)
                {
                    throw new Exception("没有返回第一页数据。");
                }

                await ApplyDirectPageDataAsync(initResult.FirstPage, cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Cancellation takes the catch above and shows nothing. Other errors show a toast
                // only while the UI can still be updated.
                if (CanUpdateReaderUi())
                {
                    ShowToast("课本加载失败：" + ex.Message, 5000);
                }
            }
            finally
            {
                if (CanUpdateReaderUi())
                {
                    HideLoading();
                }
            }
        }

        /// <summary>
        /// keepPlayingAll is true only when play-all moves to the next page, so its state survives
        /// the change. Every other caller stops play-all and repeat first, which also stops any
        /// audio.
        /// </summary>
        private async Task GoToPageAsync(int pageNum, bool keepPlayingAll)
        {
            // No new page load starts once the form is closing or the token is cancelled.
            if (!CanUpdateReaderUi() || readerLoadCancellation.IsCancellationRequested)
            {
                return;
            }

            var cancellationToken = readerLoadCancellation.Token;

            // Runs on the UI thread up to its first await, so this check and the assignment below
            // cannot interleave with another click. The second request is dropped, not queued.
            if (isChangingPage)
            {
                return;
            }

            isChangingPage = true;

            // The navigation buttons stay disabled until finally, so clicks during the load are
            // not accepted.
            if (buttonPrevious != null)
            {
                buttonPrevious.Enabled = false;
            }
            if (buttonNext != null)
            {
                buttonNext.Enabled = false;
            }

            if (!keepPlayingAll)
            {
                StopPlayAll();
                StopRepeatMode();
            }

            ShowLoading("正在加载第" + pageNum + "页……");

            try
            {
                // Fetches one page's data by page number. Image download and state swap happen in
                // ApplyDirectPageDataAsync.
                DiandutongDirectPageData pageData = await diandutongClient.LoadPageAsync(currentBook.bookid, pageNum, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                await ApplyDirectPageDataAsync(pageData, cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (CanUpdateReaderUi())
                {
                    ShowToast("页面加载失败：" + ex.Message, 5000);
                }
            }
            finally
            {
                // Cleared even when closing, so the flag never stays stuck. Controls are touched
                // only while the UI can update.
                isChangingPage = false;

                if (CanUpdateReaderUi())
                {
                    HideLoading();
                    if (buttonPrevious != null)
                    {
                        buttonPrevious.Enabled = true;
                    }
                    if (buttonNext != null)
                    {
                        buttonNext.Enabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the page's index, downloads its image, and only then replaces number, index,
        /// hotspots and image together. A failed or cancelled download leaves the previous page
        /// fully in place. Throws on null data, and the caller's catch shows that as a toast.
        /// </summary>
        private async Task ApplyDirectPageDataAsync(
            DiandutongDirectPageData pageData,
            CancellationToken cancellationToken)
        {
            if (pageData == null)
            {
                throw new Exception("页面数据为空。");
            }

            cancellationToken.ThrowIfCancellationRequested();

            int nextPageNum = pageData.PageNum;
            int nextPageIndex;

            // Trusts the server's PageIndex only when it is inside pages. Otherwise it searches by
            // PageNum, and if nothing matches it falls back to 0. Example: PageIndex 12 with 10
            // pages and PageNum 7 → index of page 7 in the list.
            if (pageData.PageIndex >= 0 && pageData.PageIndex < pages.Count)
            {
                nextPageIndex = pageData.PageIndex;
            }
            else
            {
                nextPageIndex = pages.FindIndex(page => page.PageNum == nextPageNum);
                if (nextPageIndex < 0)
                {
                    nextPageIndex = 0;
                }
            }

            // A null hotspot list becomes empty, and RenderHotspots then removes all hotspot
            // controls.
            var nextHotspots = pageData.Hotspots ?? new List<ReaderHotspot>();
            Image newImage = null;

            try
            {
                // Kept in newImage until handed to the PictureBox, so finally disposes it if
                // cancellation or closing stops the method first.
                newImage = await diandutongClient.DownloadImageAsync(pageData.ImageUrl, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                if (!CanUpdateReaderUi())
                {
                    return;
                }

                // The old image is kept until the PictureBox points at the new one, then disposed.
                var oldImage = pictureBoxPage.Image;

                currentPageNum = nextPageNum;
                currentPageIndex = nextPageIndex;
                hotspots = nextHotspots;

                pictureBoxPage.Image = newImage;
                // Nulling the local hands ownership to the PictureBox, so finally does not dispose
                // the displayed image.
                newImage = null;

                if (oldImage != null)
                {
                    oldImage.Dispose();
                }

                // One-based position. Example: currentPageIndex 2 with 15 pages shows 3/15.
                buttonDirectory.Text = "目录 " + (currentPageIndex + 1) + "/" + pages.Count;
                RenderHotspots();
            }
            finally
            {
                if (newImage != null)
                {
                    newImage.Dispose();
                }
            }
        }

        /// <summary>
        /// Delegates to the client. An empty or whitespace result means the hotspot has no playable
        /// audio.
        /// </summary>
        private string NormalizeUrl(string url)
        {
            return diandutongClient.NormalizeUrl(url);
        }

        /// <summary>
        /// Keeps one HotspotControl per hotspot, reusing existing ones and adding or removing only
        /// the difference. It then places each control over the zoomed image. Called after a page
        /// loads, when the PictureBox resizes, and after settings change.
        /// </summary>
        private void RenderHotspots()
        {
            if (pictureBoxPage == null || pictureBoxPage.IsDisposed)
            {
                return;
            }

            // With no image, no hotspots, or an image area of zero size, all hotspot controls are
            // removed instead of being placed.
            if (pictureBoxPage.Image == null || hotspots == null || hotspots.Count == 0)
            {
                ClearHotspotControls();
                return;
            }

            var imageRect = GetImageDisplayRectangle(pictureBoxPage);
            if (imageRect.Width <= 0 || imageRect.Height <= 0)
            {
                ClearHotspotControls();
                return;
            }

            // Sorted by HotspotIndex so reused controls keep their order. New controls are
            // appended, and the loop below gives every control its index.
            var controls = pictureBoxPage.Controls
                .OfType<HotspotControl>()
                .OrderBy(control => control.HotspotIndex)
                .ToList();

            pictureBoxPage.SuspendLayout();
            try
            {
                // New controls get the swipe handlers, so a tap on a hotspot runs through
                // MouseDown and MouseUp like any swipe.
                while (controls.Count < hotspots.Count)
                {
                    var control = new HotspotControl();
                    AttachSwipeEvents(control);
                    pictureBoxPage.Controls.Add(control);
                    controls.Add(control);
                }

                // Extra controls come off the end. Their handlers are detached before the control
                // is disposed.
                while (controls.Count > hotspots.Count)
                {
                    int removeIndex = controls.Count - 1;
                    var control = controls[removeIndex];
                    controls.RemoveAt(removeIndex);
                    control.MouseDown -= ReaderSwipe_MouseDown;
                    control.MouseMove -= ReaderSwipe_MouseMove;
                    control.MouseUp -= ReaderSwipe_MouseUp;
                    pictureBoxPage.Controls.Remove(control);
                    control.Dispose();
                }

                for (int i = 0; i < hotspots.Count; i++)
                {
                    var hotspot = hotspots[i];
                    var control = controls[i];

                    // Maps fractions of the image onto the displayed rectangle. Example: imageRect
                    // (100, 0, 800, 600) with X1 0.25, Y1 0.5, X2 0.5, Y2 0.55 → left 300, top
                    // 300, width 200, height 30.
                    int left = imageRect.Left + (int)Math.Round(hotspot.X1 * imageRect.Width);
                    int top = imageRect.Top + (int)Math.Round(hotspot.Y1 * imageRect.Height);
                    int width = (int)Math.Round((hotspot.X2 - hotspot.X1) * imageRect.Width);
                    int height = (int)Math.Round((hotspot.Y2 - hotspot.Y1) * imageRect.Height);

                    // Each box is at least 4×4 pixels, so a hotspot with zero or inverted width or
                    // height still gets a small box.
                    width = Math.Max(4, width);
                    height = Math.Max(4, height);

                    control.HotspotIndex = i;
                    control.Tag = i;
                    control.SetBounds(left, top, width, height);
                    control.ShowHotspot = showHotspots;
                    // Follows currentAudioIndex, so the playing hotspot stays highlighted after a
                    // resize re-layout.
                    control.IsActive = i == currentAudioIndex;
                    // Applied in index order, so where boxes overlap the higher index ends up on
                    // top.
                    control.BringToFront();
                }
            }
            finally
            {
                // No layout pass is forced, because every control's bounds were set explicitly
                // above.
                pictureBoxPage.ResumeLayout(false);
            }
        }

        /// <summary>
        /// Removes every HotspotControl from the PictureBox. If a hotspot holds mouse capture, it
        /// releases capture and clears the swipe state first, so no half-finished swipe points at a
        /// disposed control.
        /// </summary>
        private void ClearHotspotControls()
        {
            if (pictureBoxPage == null || pictureBoxPage.IsDisposed)
            {
                return;
            }

            if (swipeCaptureControl is HotspotControl)
            {
                try
                {
                    if (!swipeCaptureControl.IsDisposed)
                    {
                        swipeCaptureControl.Capture = false;
                    }
                }
                catch
                {
                }

                swipeCaptureControl = null;
                isSwipeTracking = false;
                swipeHotspotIndex = -1;
            }

            var controls = pictureBoxPage.Controls.OfType<HotspotControl>().ToList();
            foreach (var control in controls)
            {
                control.MouseDown -= ReaderSwipe_MouseDown;
                control.MouseMove -= ReaderSwipe_MouseMove;
                control.MouseUp -= ReaderSwipe_MouseUp;
                pictureBoxPage.Controls.Remove(control);
                control.Dispose();
            }
        }

        /// <summary>
        /// Works out where the Zoom size mode draws the image inside the PictureBox. Example:
        /// client 1000×600 with an 800×1200 image → scale min(1.25, 0.5) = 0.5 → 400×600 at left
        /// 300, top 0. Returns Rectangle.Empty when either size is zero or there is no image.
        /// </summary>
        private Rectangle GetImageDisplayRectangle(PictureBox pictureBox)
        {
            if (pictureBox.Image == null)
            {
                return Rectangle.Empty;
            }

            int controlWidth = pictureBox.ClientSize.Width;
            int controlHeight = pictureBox.ClientSize.Height;
            int imageWidth = pictureBox.Image.Width;
            int imageHeight = pictureBox.Image.Height;

            if (controlWidth <= 0 || controlHeight <= 0 || imageWidth <= 0 || imageHeight <= 0)
            {
                return Rectangle.Empty;
            }

            double scale = Math.Min((double)controlWidth / imageWidth, (double)controlHeight / imageHeight);
            int displayWidth = (int)Math.Round(imageWidth * scale);
            int displayHeight = (int)Math.Round(imageHeight * scale);
            int left = (controlWidth - displayWidth) / 2;
            int top = (controlHeight - displayHeight) / 2;

            return new Rectangle(left, top, displayWidth, displayHeight);
        }

        /// <summary>
        /// Route for a tap on a hotspot. While a repeat range is being chosen, the tap picks a
        /// range end. Otherwise it stops any running mode and plays the hotspot on its own.
        /// </summary>
        private async Task HandleHotspotClickAsync(int index)
        {
            // Out-of-range indices, for example a stale tap arriving after a page change shrank
            // the list, are ignored.
            if (index < 0 || hotspots == null || index >= hotspots.Count)
            {
                return;
            }

            // 如果处于复读模式且未设置复读范围，则由复读模式处理
            if (isRepeating)
            {
                // 复读模式下，只有在没有设置复读范围时才用于选择起始/结束热点
                if (repeatStartIndex == -1 || repeatEndIndex == -1)
                {
                    await HandleRepeatHotspotClickAsync(index);
                    return;
                }
            }

            // 如果自动播放进行中，保持自动播放的设计行为：点击会停止自动播放
            if (isPlayingAll)
            {
                StopPlayAll();
            }

            // 如果处于复读模式，停止复读模式
            if (isRepeating)
            {
                StopRepeatMode();
            }

            await PlayHotspotAudioAsync(index);
        }

        /// <summary>
        /// Passing -1 clears every highlight, because no control has that index.
        /// </summary>
        private void HighlightCurrentHotspot(int index)
        {
            foreach (var control in pictureBoxPage.Controls.OfType<HotspotControl>())
            {
                control.IsActive = control.HotspotIndex == index;
            }
        }

        /// <summary>
        /// Returns true only when playback actually started. It returns false for a bad index, no
        /// audio, cancellation, a newer request, or an error. Play-all skips to the next hotspot on
        /// false, and repeat treats false as failure only if repeat is still on.
        /// </summary>
        private async Task<bool> PlayHotspotAudioAsync(int index)
        {
            if (!CanUpdateReaderUi())
            {
                return false;
            }

            if (index < 0 || index >= hotspots.Count)
            {
                return false;
            }

            var hotspot = hotspots[index];
            string audioUrl = NormalizeUrl(hotspot.Audio);

            if (string.IsNullOrWhiteSpace(audioUrl))
            {
                ShowToast("这个热点没有音频。", 2000);
                return false;
            }

            // StopAudio bumps audioLoadVersion, which marks any older load as stale. The new value
            // is copied just below and checked after each await.
            StopAudio();

            int currentVersion = audioLoadVersion;
            var cancellationToken = readerLoadCancellation.Token;
            // Highlight and translation update before the audio loads, so a tap shows its result
            // at once.
            currentAudioIndex = index;
            HighlightCurrentHotspot(index);
            ShowTranslation(hotspot.Translation);

            MediaFoundationReader pendingReader = null;
            bool gateEntered = false;

            try
            {
                // gateEntered records whether WaitAsync succeeded, so finally releases the
                // semaphore only then. A cancelled wait never entered it.
                await audioLoadGate.WaitAsync(cancellationToken);
                gateEntered = true;

                cancellationToken.ThrowIfCancellationRequested();
                // If a newer tap or a stop bumped the version while this call waited, it returns
                // false and leaves the newer load alone.
                if (currentVersion != audioLoadVersion || !CanUpdateReaderUi())
                {
                    return false;
                }

                // The client returns the source to open, which may differ from audioUrl. The
                // comparison in the catch below tells the two apart.
                string audioSource = await diandutongClient.GetAudioPlaybackSourceAsync(audioUrl, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                if (currentVersion != audioLoadVersion || !CanUpdateReaderUi())
                {
                    return false;
                }

                try
                {
                    // Opens the source on a thread-pool thread, so the UI thread is not blocked
                    // while it opens. Cancellation is rethrown unchanged.
                    pendingReader = await Task.Run(() => new MediaFoundationReader(audioSource), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    // 如果是本地缓存文件解析失败，尝试删除并走原始URL流式播放
                    if (!string.Equals(audioSource, audioUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        // Only when the source was something other than the URL itself: the cached
                        // copy is removed and the URL is opened instead. If the URL itself failed,
                        // the error goes to the general catch.
                        diandutongClient.RemoveCachedAudio(audioUrl);
                        cancellationToken.ThrowIfCancellationRequested();
                        pendingReader = await Task.Run(() => new MediaFoundationReader(audioUrl), cancellationToken);
                    }
                    else
                    {
                        throw;
                    }
                }
                // Checked again after the open. A stale or cancelled result is disposed by finally
                // through pendingReader.
                cancellationToken.ThrowIfCancellationRequested();
                if (currentVersion != audioLoadVersion || !CanUpdateReaderUi())
                {
                    return false;
                }

                // Ownership moves to the fields. Nulling pendingReader keeps finally from
                // disposing the reader now in use.
                audioReader = pendingReader;
                pendingReader = null;
                audioOutput = new WaveOutEvent();
                // Hooked before Play, so a natural end reaches audioOutput_PlaybackStopped.
                // StopAudio unhooks it first, so manual stops never advance play-all or repeat.
                audioOutput.PlaybackStopped += audioOutput_PlaybackStopped;
                audioOutput.Init(audioReader);
                audioOutput.Play();

                buttonAudioPlay.Text = "❚❚";
                audioProgressTimer.Start();
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                // A failure is shown only if this load is still current. A superseded load fails
                // quietly.
                if (CanUpdateReaderUi() && currentVersion == audioLoadVersion)
                {
                    StopAudio();
                    ShowToast("音频播放失败：" + ex.Message, 3500);
                }
                return false;
            }
            finally
            {
                // Disposes a reader that was opened but never handed to the fields. The semaphore
                // is released last.
                if (pendingReader != null)
                {
                    pendingReader.Dispose();
                }

                if (gateEntered)
                {
                    audioLoadGate.Release();
                }
            }
        }

        /// <summary>
        /// Bumps the version, stops the progress timer, unhooks and disposes the output, then
        /// disposes the reader. With nothing playing, it only bumps the version and resets the
        /// button and slider. Controls are reset to zero progress only while the UI can update.
        /// </summary>
        private void StopAudio()
        {
            audioLoadVersion++;

            if (audioProgressTimer != null)
            {
                try
                {
                    audioProgressTimer.Stop();
                }
                catch
                {
                }
            }

            if (audioOutput != null)
            {
                // Unhooked before Stop, so this stop cannot be taken for the end of a clip and
                // start the next one.
                audioOutput.PlaybackStopped -= audioOutput_PlaybackStopped;
                try
                {
                    audioOutput.Stop();
                }
                catch
                {
                }
                audioOutput.Dispose();
                audioOutput = null;
            }

            if (audioReader != null)
            {
                audioReader.Dispose();
                audioReader = null;
            }

            if (CanUpdateReaderUi())
            {
                buttonAudioPlay.Text = "▶";
                trackBarAudio.Value = 0;
            }
        }

        /// <summary>
        /// Queues handling on the UI thread with BeginInvoke and passes the output that stopped, so
        /// the handler can tell whether it is still current. The InvalidOperationException catch
        /// covers a handle destroyed between the check and the call.
        /// </summary>
        private void audioOutput_PlaybackStopped(object sender, StoppedEventArgs e)
        {
            var output = sender as WaveOutEvent;
            if (output == null || !CanUpdateReaderUi() || !IsHandleCreated)
            {
                return;
            }

            try
            {
                BeginInvoke(new Action<WaveOutEvent, Exception>(HandleAudioPlaybackStopped), output, e.Exception);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Acts only for the output that is still current, since a replaced or stopped output's
        /// event is stale. After a normal end it frees the audio and, if play-all or repeat is
        /// running, starts the next clip after a 200 ms gap.
        /// </summary>
        private async void HandleAudioPlaybackStopped(WaveOutEvent completedOutput, Exception error)
        {
            if (!CanUpdateReaderUi())
            {
                return;
            }

            // 只处理最新正在播放的播放器完成事件
            if (!ReferenceEquals(completedOutput, audioOutput))
            {
                return;
            }

            // Unlike StopAudio, this does not bump audioLoadVersion and leaves the slider at its
            // end.
            DisposeCompletedAudio();

            if (!CanUpdateReaderUi())
            {
                return;
            }

            // A playback error ends both modes, so the chain does not keep failing clip after
            // clip.
            if (error != null)
            {
                ShowToast("音频播放失败", 2000);
                StopPlayAll();
                StopRepeatMode();
                return;
            }

            try
            {
                if (isPlayingAll)
                {
                    // Play-all moves the cursor here. Repeat moves its own cursor inside
                    // PlayNextRepeatHotspotAsync, so it has no increment.
                    currentHotspotIndex++;
                    // Closing cancels this delay, and the catch below ends the chain quietly.
                    await Task.Delay(200, readerLoadCancellation.Token);

                    // Checked again because the user may have stopped the mode or closed the form
                    // during the delay.
                    if (CanUpdateReaderUi() && isPlayingAll)
                    {
                        await PlayNextHotspotInPlayAllAsync();
                    }
                }
                else if (isRepeating)
                {
                    await Task.Delay(200, readerLoadCancellation.Token);

                    if (CanUpdateReaderUi() && isRepeating)
                    {
                        await PlayNextRepeatHotspotAsync();
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Frees the finished output and reader without touching the load version. The slider shows
        /// full progress, and the play button can then replay currentAudioIndex through
        /// buttonAudioPlay_Click.
        /// </summary>
        private void DisposeCompletedAudio()
        {
            audioProgressTimer.Stop();

            if (audioOutput != null)
            {
                audioOutput.PlaybackStopped -= audioOutput_PlaybackStopped;
                audioOutput.Dispose();
                audioOutput = null;
            }

            if (audioReader != null)
            {
                audioReader.Dispose();
                audioReader = null;
            }

            buttonAudioPlay.Text = "▶";
            trackBarAudio.Value = trackBarAudio.Maximum;
        }

        /// <summary>
        /// With no output, either never started or finished, it replays the last hotspot if there
        /// is one. Otherwise it toggles between playing and paused. A Stopped state is left as it
        /// is.
        /// </summary>
        private async void buttonAudioPlay_Click(object sender, EventArgs e)
        {
            if (audioOutput == null)
            {
                if (currentAudioIndex >= 0)
                {
                    await PlayHotspotAudioAsync(currentAudioIndex);
                }

                return;
            }

            if (audioOutput.PlaybackState == PlaybackState.Playing)
            {
                audioOutput.Pause();
                buttonAudioPlay.Text = "▶";
            }
            else if (audioOutput.PlaybackState == PlaybackState.Paused)
            {
                audioOutput.Play();
                buttonAudioPlay.Text = "❚❚";
            }
        }

        /// <summary>
        /// Maps playback position onto the slider. Example: total 8000 ms, current 2000 ms, Maximum
        /// 1000 → 250. A total of 0 or less is skipped to avoid dividing by zero.
        /// </summary>
        private void audioProgressTimer_Tick(object sender, EventArgs e)
        {
            if (audioReader == null)
            {
                return;
            }

            double total = audioReader.TotalTime.TotalMilliseconds;
            if (total <= 0)
            {
                return;
            }

            double current = audioReader.CurrentTime.TotalMilliseconds;

            // Clamped because the computed value can fall outside the slider's range.
            int value = (int)Math.Round(current / total * trackBarAudio.Maximum);
            value = Math.Max(trackBarAudio.Minimum, Math.Min(trackBarAudio.Maximum, value));

            trackBarAudio.Value = value;
        }

        /// <summary>
        /// Scroll fires only for mouse or keyboard changes in AudioProgressSlider, not when the
        /// timer sets Value, so timer updates never seek. Example: Value 500 of 1000 on an 8000 ms
        /// clip → seek to 4000 ms.
        /// </summary>
        private void trackBarAudio_Scroll(object sender, EventArgs e)
        {
            if (audioReader == null)
            {
                return;
            }

            double total = audioReader.TotalTime.TotalMilliseconds;
            if (total <= 0)
            {
                return;
            }

            double ratio = (double)trackBarAudio.Value / trackBarAudio.Maximum;

            audioReader.CurrentTime = TimeSpan.FromMilliseconds(total * ratio);
        }

        /// <summary>
        /// Turns HTML line breaks and newlines into spaces, trims the ends, and collapses runs of
        /// spaces. Example: "Hello&lt;br/&gt;\n  world " → "Hello world". Null or whitespace gives
        /// "".
        /// </summary>
        private string NormalizeTranslationText(string translation)
        {
            if (string.IsNullOrWhiteSpace(translation))
            {
                return "";
            }

            string text = translation
                .Replace("<br />", " ")
                .Replace("<br/>", " ")
                .Replace("<br>", " ")
                .Replace("\r\n", " ")
                .Replace("\n", " ")
                .Replace("\r", " ")
                .Trim();

            // Each pass halves runs of spaces until no two spaces are next to each other.
            while (text.Contains("  "))
            {
                text = text.Replace("  ", " ");
            }

            return text;
        }

        /// <summary>
        /// Hides the whole panel, including the player row, and clears the text. Audio keeps
        /// playing.
        /// </summary>
        private void labelTranslation_Click(object sender, EventArgs e)
        {
            HideTranslation();
        }

        /// <summary>
        /// When translations are turned off in settings, the panel stays hidden even though the
        /// text exists. Otherwise PositionFloatingControls resizes the panel for the new text and
        /// pins it to the bottom.
        /// </summary>
        private void ShowTranslation(string translation)
        {
            if (!showTranslation)
            {
                translationPanel.Visible = false;
                return;
            }

            labelTranslation.Text = NormalizeTranslationText(translation);
            translationPanel.Visible = true;
            PositionFloatingControls();
        }

        private void HideTranslation()
        {
            if (translationPanel != null)
            {
                translationPanel.Visible = false;
            }

            if (labelTranslation != null)
            {
                labelTranslation.Text = "";
            }
        }

        /// <summary>
        /// Acts as a toggle. The button text and colour are set in StartPlayAllAsync and
        /// StopPlayAll.
        /// </summary>
        private async void buttonPlayAll_Click(object sender, EventArgs e)
        {
            if (isPlayingAll)
            {
                StopPlayAll();
                return;
            }

            await StartPlayAllAsync();
        }

        /// <summary>
        /// Starts from hotspot 0 of the current page, not the first page, and continues through the
        /// following pages. Repeat is stopped first. A page with no hotspots only shows a toast.
        /// </summary>
        private async Task StartPlayAllAsync()
        {
            if (hotspots == null || hotspots.Count == 0)
            {
                ShowToast("这页没有热点。", 2000);
                return;
            }

            StopRepeatMode();
            StopAudio();
            isPlayingAll = true;
            currentHotspotIndex = 0;

            buttonPlayAll.Text = "停止";
            SetButtonActive(buttonPlayAll, true);
            SetButtonActive(buttonRepeat, false);

            await PlayNextHotspotInPlayAllAsync();
        }

        /// <summary>
        /// Loops until one clip starts, then returns. The next step comes from
        /// HandleAudioPlaybackStopped. Hotspots that fail to play are skipped, and after the last
        /// hotspot it loads the next page. It ends with a toast once the last page is done.
        /// </summary>
        private async Task PlayNextHotspotInPlayAllAsync()
        {
            while (isPlayingAll && CanUpdateReaderUi())
            {
                // 播放当前页
                if (hotspots != null && currentHotspotIndex < hotspots.Count)
                {
                    bool playStarted = await PlayHotspotAudioAsync(currentHotspotIndex);
                    if (!isPlayingAll || !CanUpdateReaderUi())
                    {
                        return;
                    }

                    // A clip is now playing. Its PlaybackStopped handling moves the cursor and
                    // calls back here.
                    if (playStarted)
                    {
                        return;
                    }

                    currentHotspotIndex++;
                    // Yields between skipped hotspots, so a page with many unplayable hotspots
                    // does not hold the UI thread through the whole run.
                    await Task.Yield();
                }
                // 切换到下一页
                else if (pages != null && currentPageIndex < pages.Count - 1)
                {
                    // Resets the cursor before loading, so playback starts at hotspot 0 of the new
                    // page. keepPlayingAll true keeps this mode alive through GoToPageAsync.
                    int nextPageNum = pages[currentPageIndex + 1].PageNum;
                    currentHotspotIndex = 0;
                    await GoToPageAsync(nextPageNum, true);
                    if (!isPlayingAll || !CanUpdateReaderUi())
                    {
                        return;
                    }

                    // The page number did not change when the load failed, was dropped because a
                    // page change was already running, or ended early. Play-all stops instead of
                    // retrying the same page forever.
                    if (currentPageNum != nextPageNum)
                    {
                        StopPlayAll();
                        return;
                    }
                }
                // 播放完成
                else
                {
                    ShowToast("整本朗读完成。", 2000);
                    StopPlayAll();
                    return;
                }
            }
        }

        /// <summary>
        /// Also stops audio and clears the highlight and translation, whether or not play-all was
        /// running. GoToPageAsync depends on this when it stops everything before a manual page
        /// change.
        /// </summary>
        private void StopPlayAll()
        {
            isPlayingAll = false;
            currentHotspotIndex = 0;

            buttonPlayAll.Text = "播放";
            SetButtonActive(buttonPlayAll, false);

            StopAudio();
            currentAudioIndex = -1;
            HighlightCurrentHotspot(-1);
            HideTranslation();
        }

        private async void buttonRepeat_Click(object sender, EventArgs e)
        {
            if (isRepeating)
            {
                StopRepeatMode();
                return;
            }

            await StartRepeatModeAsync();
        }

        /// <summary>
        /// Enters repeat mode with no range chosen, so the next two hotspot taps go to
        /// HandleRepeatHotspotClickAsync. A page without hotspots only shows a toast.
        /// </summary>
        private async Task StartRepeatModeAsync()
        {
            // 初始化复读模式，提示用户点击热点
            await Task.Yield();

            if (hotspots == null || hotspots.Count == 0)
            {
                ShowToast("这页没有热点。", 2000);
                return;
            }

            // Play-all is stopped before isRepeating is set, which also clears any highlight and
            // translation left from play-all.
            StopPlayAll();
            StopAudio();
            isRepeating = true;
            repeatStartIndex = -1;
            repeatEndIndex = -1;
            currentHotspotIndex = 0;

            buttonRepeat.Text = "取消";
            SetButtonActive(buttonRepeat, true);
            SetButtonActive(buttonPlayAll, false);
            ShowToast("请先点击起始热点", 2000);
        }

        /// <summary>
        /// The first tap sets the start. The second sets the end, which must not be lower than the
        /// start, and begins looping. Example: taps on 2 then 5 play 2, 3, 4, 5, 2, and so on.
        /// Tapping the start again gives a one-hotspot loop.
        /// </summary>
        private async Task HandleRepeatHotspotClickAsync(int index)
        {
            if (!isRepeating)
            {
                return;
            }

            // 第一次点击：设置起始热点
            if (repeatStartIndex == -1)
            {
                repeatStartIndex = index;
                HighlightCurrentHotspot(index);
                ShowToast("再选终止热点", 2000);
                return;
            }

            // 第二次点击：设置终止热点并开始复读
            if (repeatEndIndex == -1)
            {
                // An end tap before the start only shows a toast. The start is kept, so the next
                // tap is still treated as the end.
                if (index < repeatStartIndex)
                {
                    ShowToast("终止热点需在起始热点之后", 2000);
                    return;
                }

                repeatEndIndex = index;
                // 不高亮热点框，避免干扰。

                ShowToast("开始复读第" + (repeatStartIndex + 1) + "至第" + (repeatEndIndex + 1) + "个热点", 2000);
                currentHotspotIndex = repeatStartIndex;
                await PlayNextRepeatHotspotAsync();
            }
        }

        /// <summary>
        /// Plays the cursor's hotspot and moves the cursor, wrapping back past the end. Example:
        /// range 2..4 with cursor 5 → cursor reset to 2, plays 2, cursor becomes 3.
        /// </summary>
        private async Task PlayNextRepeatHotspotAsync()
        {
            if (!isRepeating || repeatStartIndex < 0 || repeatEndIndex < 0)
            {
                return;
            }

            // 确保在范围内
            if (currentHotspotIndex > repeatEndIndex)
            {
                currentHotspotIndex = repeatStartIndex;
            }

            int index = currentHotspotIndex;
            currentHotspotIndex++;

            // 加载期间点了别的热点或取消了复读，这次加载只是被取代，不算失败
            if (!await PlayHotspotAudioAsync(index) && isRepeating)
            {
                ShowToast("复读失败，请取消后重试。", 2000);
                StopRepeatMode();
            }
        }

        /// <summary>
        /// Clears the range and cursor, restores the button, and stops audio, even if repeat was
        /// not running. It is called from page changes, play-all start, and errors.
        /// </summary>
        private void StopRepeatMode()
        {
            isRepeating = false;
            repeatStartIndex = -1;
            repeatEndIndex = -1;
            currentHotspotIndex = 0;

            buttonRepeat.Text = "复读";
            SetButtonActive(buttonRepeat, false);

            StopAudio();
            currentAudioIndex = -1;
            HighlightCurrentHotspot(-1);
            HideTranslation();
        }

        /// <summary>
        /// Removing before adding keeps a control from getting the handlers twice. Removing a
        /// handler that is not attached does nothing.
        /// </summary>
        private void AttachSwipeEvents(Control control)
        {
            if (control == null)
            {
                return;
            }

            control.MouseDown -= ReaderSwipe_MouseDown;
            control.MouseMove -= ReaderSwipe_MouseMove;
            control.MouseUp -= ReaderSwipe_MouseUp;
            control.MouseDown += ReaderSwipe_MouseDown;
            control.MouseMove += ReaderSwipe_MouseMove;
            control.MouseUp += ReaderSwipe_MouseUp;
        }

        /// <summary>
        /// Records the start in screen coordinates, so movement measures the same whether the press
        /// began on the PictureBox or on a hotspot inside it. Capture keeps Move and Up on this
        /// control even after the pointer leaves it.
        /// </summary>
        private void ReaderSwipe_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            // Presses during a page load or before pages exist start no tracking.
            if (isChangingPage || pages == null || pages.Count == 0)
            {
                return;
            }

            var control = sender as Control;
            if (control == null)
            {
                return;
            }

            swipeStartPoint = Control.MousePosition;
            swipeCurrentPoint = swipeStartPoint;

            var hotspotControl = control as HotspotControl;
            if (hotspotControl != null)
            {
                swipeHotspotIndex = hotspotControl.HotspotIndex;
            }
            else
            {
                swipeHotspotIndex = -1;
            }

            isSwipeTracking = true;
            swipeCaptureControl = control;

            try
            {
                if (!control.IsDisposed && control.IsHandleCreated)
                {
                    control.Capture = true;
                }
            }
            catch
            {
            }
        }

        private void ReaderSwipe_MouseMove(object sender, MouseEventArgs e)
        {
            if (!isSwipeTracking)
            {
                return;
            }

            // Only movement with the left button held updates the end point.
            if ((e.Button & MouseButtons.Left) != MouseButtons.Left)
            {
                return;
            }

            swipeCurrentPoint = Control.MousePosition;
        }

        /// <summary>
        /// Decides between a swipe and a tap. The swipe threshold is one eighth of the page width,
        /// clamped to 70..180 pixels. Example: width 1000 → 125, and a drag 150 left and 40 down
        /// passes because 150 &gt; 40 × 1.35 = 54, so the next page loads. Width 400 gives 50,
        /// raised to 70.
        /// </summary>
        private async void ReaderSwipe_MouseUp(object sender, MouseEventArgs e)
        {
            if (!isSwipeTracking || e.Button != MouseButtons.Left)
            {
                return;
            }

            // Copied before the swipe state is reset below.
            int tappedHotspotIndex = swipeHotspotIndex;
            swipeCurrentPoint = Control.MousePosition;

            var captureControl = swipeCaptureControl;
            // Cleared before releasing capture, so ClearHotspotControls sees no tracking in
            // progress.
            swipeCaptureControl = null;

            if (captureControl != null)
            {
                try
                {
                    if (!captureControl.IsDisposed && captureControl.IsHandleCreated)
                    {
                        captureControl.Capture = false;
                    }
                }
                catch
                {
                }
            }

            isSwipeTracking = false;
            swipeHotspotIndex = -1;

            int deltaX = swipeCurrentPoint.X - swipeStartPoint.X;
            int deltaY = swipeCurrentPoint.Y - swipeStartPoint.Y;
            int absDeltaX = Math.Abs(deltaX);
            int absDeltaY = Math.Abs(deltaY);

            int pageWidth = 0;
            if (pictureBoxPage != null && !pictureBoxPage.IsDisposed)
            {
                pageWidth = pictureBoxPage.ClientSize.Width;
            }

            int swipeThreshold = Math.Max(70, Math.Min(180, pageWidth / 8));

            // Horizontal movement must reach the threshold and exceed vertical movement by a
            // factor of 1.35, so diagonal or mostly vertical drags do not turn pages.
            if (absDeltaX >= swipeThreshold && absDeltaX > absDeltaY * 1.35)
            {
                // Dragging toward the left brings the next page, and dragging toward the right
                // brings the previous one.
                if (deltaX < 0)
                {
                    await GoToNextPageAsync();
                }
                else
                {
                    await GoToPreviousPageAsync();
                }

                return;
            }

            // A release that is not a swipe counts as a tap only if the press began on a hotspot.
            // Taps on the bare page do nothing.
            if (tappedHotspotIndex >= 0)
            {
                await HandleHotspotClickAsync(tappedHotspotIndex);
            }
        }

        private void buttonBack_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Shows toasts at the first page or when there is no page list, and otherwise loads the
        /// page before the current one. Like every manual change, it stops play-all and repeat.
        /// </summary>
        private async Task GoToPreviousPageAsync()
        {
            if (isChangingPage)
            {
                return;
            }

            if (pages == null || pages.Count == 0)
            {
                ShowToast("没有目录数据。", 2000);
                return;
            }

            if (currentPageIndex <= 0)
            {
                ShowToast("已经是第一页。", 2000);
                return;
            }

            await GoToPageAsync(pages[currentPageIndex - 1].PageNum, false);
        }

        /// <summary>
        /// Mirrors GoToPreviousPageAsync in the other direction, with its toast at the last page.
        /// </summary>
        private async Task GoToNextPageAsync()
        {
            if (isChangingPage)
            {
                return;
            }

            if (pages == null || pages.Count == 0)
            {
                ShowToast("没有目录数据。", 2000);
                return;
            }

            if (currentPageIndex >= pages.Count - 1)
            {
                ShowToast("已经是最后一页。", 2000);
                return;
            }

            await GoToPageAsync(pages[currentPageIndex + 1].PageNum, false);
        }

        private async void buttonPrevious_Click(object sender, EventArgs e)
        {
            await GoToPreviousPageAsync();
        }

        private async void buttonNext_Click(object sender, EventArgs e)
        {
            await GoToNextPageAsync();
        }

        /// <summary>
        /// Opens a modal list of pages. List row i is pages[i], because rows are added in list
        /// order. The chosen page loads after the dialog closes.
        /// </summary>
        private async void buttonDirectory_Click(object sender, EventArgs e)
        {
            if (pages.Count == 0)
            {
                ShowToast("没有目录数据。", 2000);
                return;
            }

            using (var directoryForm = new Form())
            {
                directoryForm.Text = "课本目录";
                directoryForm.StartPosition = FormStartPosition.CenterParent;
                directoryForm.Size = new Size(430, 600);
                directoryForm.MinimumSize = new Size(350, 450);

                var listBox = new ListBox();
                listBox.Dock = DockStyle.Fill;
                listBox.Font = GetReaderFont(10F, FontStyle.Regular);
                listBox.ItemHeight = 32;

                foreach (var page in pages)
                {
                    listBox.Items.Add(page);
                }

                // Preselects the current page, so pressing the button without choosing reopens the
                // same page.
                if (currentPageIndex >= 0 && currentPageIndex < listBox.Items.Count)
                {
                    listBox.SelectedIndex = currentPageIndex;
                }

                var button = new Button();
                button.Dock = DockStyle.Bottom;
                button.Height = 45;
                button.Text = "打开这一页";
                button.BackColor = primaryColor;
                button.ForeColor = Color.White;
                button.FlatStyle = FlatStyle.Flat;
                button.DialogResult = DialogResult.OK;
                directoryForm.AcceptButton = button;

                // A double-click on a row closes the dialog with OK, the same as the button.
                listBox.DoubleClick += delegate
                {
                    if (listBox.SelectedIndex >= 0)
                    {
                        directoryForm.DialogResult = DialogResult.OK;
                        directoryForm.Close();
                    }
                };

                directoryForm.Controls.Add(listBox);
                directoryForm.Controls.Add(button);

                // Cancelling or closing the dialog loads nothing. The list index maps straight
                // back into pages.
                if (directoryForm.ShowDialog(this) == DialogResult.OK && listBox.SelectedIndex >= 0)
                {
                    var selectedPage = pages[listBox.SelectedIndex];
                    await GoToPageAsync(selectedPage.PageNum, false);
                }
            }
        }

        /// <summary>
        /// The checkboxes take effect only when the dialog returns OK. Hiding translations clears
        /// any translation on screen, and RenderHotspots applies the new hotspot visibility to
        /// every control.
        /// </summary>
        private void buttonSettings_Click(object sender, EventArgs e)
        {
            using (var settingsForm = new Form())
            {
                settingsForm.Text = "页面设置";
                settingsForm.StartPosition = FormStartPosition.CenterParent;
                settingsForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                settingsForm.MaximizeBox = false;
                settingsForm.MinimizeBox = false;
                settingsForm.ClientSize = new Size(360, 190);

                var hotspotCheckBox = new CheckBox();
                hotspotCheckBox.Left = 30;
                hotspotCheckBox.Top = 35;
                hotspotCheckBox.Width = 280;
                hotspotCheckBox.Text = "显示热点框";
                hotspotCheckBox.Checked = showHotspots;

                var translationCheckBox = new CheckBox();
                translationCheckBox.Left = 30;
                translationCheckBox.Top = 80;
                translationCheckBox.Width = 280;
                translationCheckBox.Text = "显示中文翻译框";
                translationCheckBox.Checked = showTranslation;

                var okButton = new Button();
                okButton.Left = 120;
                okButton.Top = 130;
                okButton.Width = 120;
                okButton.Height = 36;
                okButton.Text = "确定";
                okButton.BackColor = primaryColor;
                okButton.ForeColor = Color.White;
                okButton.FlatStyle = FlatStyle.Flat;
                okButton.DialogResult = DialogResult.OK;
                settingsForm.AcceptButton = okButton;

                settingsForm.Controls.Add(hotspotCheckBox);
                settingsForm.Controls.Add(translationCheckBox);
                settingsForm.Controls.Add(okButton);

                if (settingsForm.ShowDialog(this) == DialogResult.OK)
                {
                    showHotspots = hotspotCheckBox.Checked;
                    showTranslation = translationCheckBox.Checked;

                    if (!showTranslation)
                    {
                        HideTranslation();
                    }

                    RenderHotspots();
                }
            }
        }

        /// <summary>
        /// Brought to front and positioned again, so the label sits centred over the page area.
        /// </summary>
        private void ShowLoading(string text)
        {
            labelLoading.Text = text;
            labelLoading.Visible = true;
            labelLoading.BringToFront();
            PositionFloatingControls();
        }

        private void HideLoading()
        {
            labelLoading.Visible = false;
        }

        /// <summary>
        /// Restarting the timer gives each new toast its full duration and drops the time left on
        /// the previous one.
        /// </summary>
        private void ShowToast(string message, int duration = 2000)
        {
            labelToast.Text = message;
            labelToast.Visible = true;
            labelToast.BringToFront();
            PositionFloatingControls();

            toastTimer.Stop();
            toastTimer.Interval = duration;
            toastTimer.Start();
        }

        private void toastTimer_Tick(object sender, EventArgs e)
        {
            toastTimer.Stop();
            labelToast.Visible = false;
        }

        private void pictureBoxPage_Resize(object sender, EventArgs e)
        {
            RenderHotspots();
        }

        private void pageHostPanel_Resize(object sender, EventArgs e)
        {
            PositionFloatingControls();
        }

        /// <summary>
        /// Runs only once. It clears both mode flags, so pending chain steps do nothing. It bumps
        /// the audio version, so in-flight loads drop their result, and it cancels the shared
        /// token. Disposal is left to FormClosed.
        /// </summary>
        private void ReaderForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (isReaderClosing)
            {
                return;
            }

            isReaderClosing = true;
            isPlayingAll = false;
            isRepeating = false;
            // With the version bumped, any PlayHotspotAudioAsync waiting on an await returns false
            // and disposes its reader.
            audioLoadVersion++;

            try
            {
                readerLoadCancellation.Cancel();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cancels again, which has no further effect if FormClosing already did. It then stops
        /// audio without touching controls, because CanUpdateReaderUi is false. After that it
        /// disposes the client, timers, hotspot controls and page image.
        /// </summary>
        private void ReaderForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            isReaderClosing = true;

            try
            {
                readerLoadCancellation.Cancel();
            }
            catch
            {
            }

            StopAudio();
            diandutongClient.Dispose();

            if (audioProgressTimer != null)
            {
                audioProgressTimer.Stop();
                audioProgressTimer.Dispose();
            }

            if (toastTimer != null)
            {
                toastTimer.Stop();
                toastTimer.Dispose();
            }

            ClearHotspotControls();

            if (pictureBoxPage.Image != null)
            {
                pictureBoxPage.Image.Dispose();
                pictureBoxPage.Image = null;
            }
        }

        /// <summary>
        /// Fonts are disposed after base.Dispose, so every control that uses a cached font has been
        /// disposed first.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);

            if (disposing)
            {
                DisposeReaderFontResources();
            }
        }

        /// <summary>
        /// Owner-drawn horizontal slider. Setting Value in code only repaints. Scroll is raised
        /// only when mouse or keyboard input actually changes the value.
        /// </summary>
        private sealed class AudioProgressSlider : Control
        {
            private int minimum;
            private int maximum = 1000;
            private int currentValue;
            private Color trackColor = Color.FromArgb(110, Color.White);
            private Color progressColor = Color.White;
            private Color thumbColor = Color.White;
            private int trackThickness = 4;
            private int progressThickness = 7;
            private int thumbSize = 10;
            private bool isDragging;

            public event EventHandler Scroll;

            public AudioProgressSlider()
            {
                SetStyle(
                    ControlStyles.UserPaint |
                    ControlStyles.ResizeRedraw |
                    ControlStyles.SupportsTransparentBackColor |
                    ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer,
                    true);

                BackColor = Color.Transparent;
                Cursor = Cursors.Hand;
                TabStop = true;
                MinimumSize = new Size(60, 12);
            }

            /// <summary>
            /// Pushes the maximum up to keep it above the minimum, then clamps the current value
            /// again.
            /// </summary>
            public int Minimum
            {
                get { return minimum; }
                set
                {
                    minimum = value;
                    if (maximum <= minimum)
                    {
                        maximum = minimum + 1;
                    }
                    Value = currentValue;
                    Invalidate();
                }
            }

            public int Maximum
            {
                get { return maximum; }
                set
                {
                    // Never less than minimum + 1. Example: with minimum 0, setting 0 gives 1,
                    // which keeps later divisions by the range from dividing by zero.
                    maximum = Math.Max(minimum + 1, value);
                    Value = currentValue;
                    Invalidate();
                }
            }

            public int Value
            {
                get { return currentValue; }
                set
                {
                    // Clamped to the range. An unchanged value skips the repaint.
                    int newValue = Math.Max(minimum, Math.Min(maximum, value));
                    if (currentValue == newValue)
                    {
                        return;
                    }

                    currentValue = newValue;
                    Invalidate();
                }
            }

            public Color TrackColor
            {
                get { return trackColor; }
                set { trackColor = value; Invalidate(); }
            }

            public Color ProgressColor
            {
                get { return progressColor; }
                set { progressColor = value; Invalidate(); }
            }

            public Color ThumbColor
            {
                get { return thumbColor; }
                set { thumbColor = value; Invalidate(); }
            }

            public int TrackThickness
            {
                get { return trackThickness; }
                set { trackThickness = Math.Max(1, value); Invalidate(); }
            }

            public int ProgressThickness
            {
                get { return progressThickness; }
                set { progressThickness = Math.Max(1, value); Invalidate(); }
            }

            public int ThumbSize
            {
                get { return thumbSize; }
                set { thumbSize = Math.Max(4, value); Invalidate(); }
            }

            /// <summary>
            /// Draws the track, the filled progress line, and a round thumb between insets of half
            /// the thumb plus one. Example: width 200, thumb 10 → left 6, right 194; value 250 of
            /// 0..1000 → thumbX 6 + 47 = 53.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);

                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                int centerY = ClientSize.Height / 2;
                int left = thumbSize / 2 + 1;
                int right = Math.Max(left, ClientSize.Width - thumbSize / 2 - 1);

                double ratio = maximum == minimum ? 0 : (double)(currentValue - minimum) / (maximum - minimum);
                ratio = Math.Max(0, Math.Min(1, ratio));
                int thumbX = left + (int)Math.Round((right - left) * ratio);

                using (var trackPen = new Pen(trackColor, trackThickness))
                {
                    trackPen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    trackPen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    e.Graphics.DrawLine(trackPen, left, centerY, right, centerY);
                }

                // At zero progress the filled line is skipped, so its round caps do not leave a
                // dot.
                if (thumbX > left)
                {
                    using (var progressPen = new Pen(progressColor, progressThickness))
                    {
                        progressPen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                        progressPen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                        e.Graphics.DrawLine(progressPen, left, centerY, thumbX, centerY);
                    }
                }

                int thumbLeft = thumbX - thumbSize / 2;
                int thumbTop = centerY - thumbSize / 2;
                using (var thumbBrush = new SolidBrush(thumbColor))
                {
                    e.Graphics.FillEllipse(thumbBrush, thumbLeft, thumbTop, thumbSize, thumbSize);
                }
            }

            /// <summary>
            /// Capture keeps the drag going outside the control, and Focus lets the arrow keys
            /// reach OnKeyDown.
            /// </summary>
            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);

                if (e.Button != MouseButtons.Left)
                {
                    return;
                }

                isDragging = true;
                Capture = true;
                Focus();
                SetValueFromMouse(e.X);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);

                if (!isDragging)
                {
                    return;
                }

                SetValueFromMouse(e.X);
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);

                if (e.Button != MouseButtons.Left)
                {
                    return;
                }

                if (isDragging)
                {
                    SetValueFromMouse(e.X);
                }

                isDragging = false;
                Capture = false;
            }

            /// <summary>
            /// Each key press moves by one hundredth of the range, at least 1. The form's range of
            /// 0..1000 gives a step of 10.
            /// </summary>
            protected override void OnKeyDown(KeyEventArgs e)
            {
                base.OnKeyDown(e);

                int step = Math.Max(1, (maximum - minimum) / 100);

                if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Down)
                {
                    SetValueFromKeyboard(currentValue - step);
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Up)
                {
                    SetValueFromKeyboard(currentValue + step);
                    e.Handled = true;
                }
            }

            /// <summary>
            /// Uses the same insets as OnPaint, but right is kept at least one pixel past left, so
            /// a narrow control never divides by zero. Example: width 200, thumb 10, mouseX 100 →
            /// ratio 94/188 = 0.5 → value 500.
            /// </summary>
            private void SetValueFromMouse(int mouseX)
            {
                int left = thumbSize / 2 + 1;
                int right = Math.Max(left + 1, ClientSize.Width - thumbSize / 2 - 1);
                int clampedX = Math.Max(left, Math.Min(right, mouseX));
                double ratio = (double)(clampedX - left) / (right - left);
                int newValue = minimum + (int)Math.Round(ratio * (maximum - minimum));
                SetUserValue(newValue);
            }

            private void SetValueFromKeyboard(int newValue)
            {
                SetUserValue(newValue);
            }

            /// <summary>
            /// Raises Scroll only when the value really changed, so a key press at either end of
            /// the range makes no seek.
            /// </summary>
            private void SetUserValue(int newValue)
            {
                var oldValue = currentValue;
                Value = newValue;
                if (oldValue != currentValue)
                {
                    OnScroll(EventArgs.Empty);
                }
            }

            private void OnScroll(EventArgs e)
            {
                var handler = Scroll;
                if (handler != null)
                {
                    handler(this, e);
                }
            }
        }

        /// <summary>
        /// Builds a three-row layout: a 50-pixel header, the page area filling the rest, and a
        /// 50-pixel footer. It then wires every handler and creates both timers. The timers are not
        /// in components, so FormClosed disposes them itself.
        /// </summary>
        private void BuildReaderUi()
        {
            SuspendLayout();
            Controls.Clear();
            Text = "课本点读";
            StartPosition = FormStartPosition.CenterParent;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(900, 650);
            BackColor = Color.White;
            Font = GetReaderFont(9F, FontStyle.Regular);

            rootLayout = new TableLayoutPanel();
            rootLayout.Dock = DockStyle.Fill;
            rootLayout.Margin = Padding.Empty;
            rootLayout.Padding = Padding.Empty;
            rootLayout.ColumnCount = 1;
            rootLayout.RowCount = 3;
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));

            BuildTopPanel();
            BuildPagePanel();
            BuildBottomPanel();

            rootLayout.Controls.Add(topPanel, 0, 0);
            rootLayout.Controls.Add(pageHostPanel, 0, 1);
            rootLayout.Controls.Add(bottomPanel, 0, 2);
            Controls.Add(rootLayout);

            FormClosing += ReaderForm_FormClosing;
            FormClosed += ReaderForm_FormClosed;
            buttonBack.Click += buttonBack_Click;
            buttonPrevious.Click += buttonPrevious_Click;
            buttonNext.Click += buttonNext_Click;
            buttonDirectory.Click += buttonDirectory_Click;
            buttonPlayAll.Click += buttonPlayAll_Click;
            buttonRepeat.Click += buttonRepeat_Click;
            buttonSettings.Click += buttonSettings_Click;
            buttonAudioPlay.Click += buttonAudioPlay_Click;
            trackBarAudio.Scroll += trackBarAudio_Scroll;
            pictureBoxPage.Resize += pictureBoxPage_Resize;
            // The PictureBox gets the swipe handlers too, so a swipe can start on blank page area
            // as well as on a hotspot.
            AttachSwipeEvents(pictureBoxPage);
            pageHostPanel.Resize += pageHostPanel_Resize;

            toastTimer = new System.Windows.Forms.Timer();
            toastTimer.Interval = 2000;
            toastTimer.Tick += toastTimer_Tick;

            audioProgressTimer = new System.Windows.Forms.Timer();
            // The slider updates every 200 ms while the timer runs, which is only between Play and
            // a stop.
            audioProgressTimer.Interval = 200;
            audioProgressTimer.Tick += audioProgressTimer_Tick;

            ResumeLayout();
        }

        private void BuildTopPanel()
        {
            topPanel = new Panel();
            topPanel.Dock = DockStyle.Fill;
            topPanel.BackColor = primaryColor;
            topPanel.Padding = new Padding(8, 7, 8, 7);

            var layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 2;
            layout.RowCount = 1;
            layout.Margin = Padding.Empty;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            // The button has no text. buttonBack_Paint draws its arrow instead.
            buttonBack = CreateTopButton("");
            buttonBack.Paint += buttonBack_Paint;

            labelTitle = new Label();
            labelTitle.Dock = DockStyle.Fill;
            labelTitle.Text = "课本点读";
            labelTitle.ForeColor = Color.White;
            labelTitle.TextAlign = ContentAlignment.MiddleCenter;
            labelTitle.Font = GetReaderFont(11F, FontStyle.Bold);
            labelTitle.AutoEllipsis = true;

            layout.Controls.Add(buttonBack, 0, 0);
            layout.Controls.Add(labelTitle, 1, 0);
            topPanel.Controls.Add(layout);
        }

        private Button CreateTopButton(string text)
        {
            var button = new Button();
            button.Dock = DockStyle.Fill;
            button.Text = text;
            button.ForeColor = Color.White;
            button.BackColor = Color.FromArgb(110, 255, 255, 255);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = button.BackColor;
            button.FlatAppearance.MouseDownBackColor = button.BackColor;
            button.UseVisualStyleBackColor = false;
            button.Cursor = Cursors.Hand;
            button.Margin = new Padding(2);
            button.Padding = Padding.Empty;
            button.TextAlign = ContentAlignment.MiddleCenter;
            return button;
        }

        /// <summary>
        /// Draws a left arrow 16 pixels wide at the button's centre: a horizontal shaft plus two
        /// 6-pixel strokes meeting at its left end.
        /// </summary>
        private void buttonBack_Paint(object sender, PaintEventArgs e)
        {
            var button = sender as Button;
            if (button == null)
            {
                return;
            }

            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            int centerX = button.ClientSize.Width / 2;
            int centerY = button.ClientSize.Height / 2;
            int left = centerX - 8;
            int right = centerX + 8;

            using (var pen = new Pen(Color.White, 2.2F))
            {
                pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                e.Graphics.DrawLine(pen, left, centerY, right, centerY);
                e.Graphics.DrawLine(pen, left, centerY, left + 6, centerY - 6);
                e.Graphics.DrawLine(pen, left, centerY, left + 6, centerY + 6);
            }
        }

        /// <summary>
        /// The PictureBox fills the panel. The nav buttons, translation panel, loading label and
        /// toast are placed by PositionFloatingControls, which also sets their stacking order.
        /// </summary>
        private void BuildPagePanel()
        {
            pageHostPanel = new Panel();
            pageHostPanel.Dock = DockStyle.Fill;
            pageHostPanel.Margin = Padding.Empty;
            pageHostPanel.Padding = Padding.Empty;
            pageHostPanel.BackColor = Color.White;

            pictureBoxPage = new PictureBox();
            pictureBoxPage.Dock = DockStyle.Fill;
            pictureBoxPage.BackColor = Color.White;
            pictureBoxPage.SizeMode = PictureBoxSizeMode.Zoom;

            buttonPrevious = CreatePageNavigationButton("‹");
            buttonNext = CreatePageNavigationButton("›");

            translationPanel = CreateTranslationPanel();

            labelLoading = new Label();
            labelLoading.Size = new Size(260, 48);
            labelLoading.TextAlign = ContentAlignment.MiddleCenter;
            labelLoading.Text = "正在加载……";
            labelLoading.BackColor = Color.FromArgb(230, Color.White);
            labelLoading.ForeColor = Color.FromArgb(60, 60, 60);
            labelLoading.BorderStyle = BorderStyle.FixedSingle;
            labelLoading.Visible = false;

            labelToast = new Label();
            labelToast.Size = new Size(360, 46);
            labelToast.TextAlign = ContentAlignment.MiddleCenter;
            labelToast.BackColor = primaryColor;
            labelToast.ForeColor = Color.White;
            labelToast.Font = GetReaderFont(10F, FontStyle.Bold);
            labelToast.BorderStyle = BorderStyle.FixedSingle;
            labelToast.Visible = false;

            pageHostPanel.Controls.Add(pictureBoxPage);
            pageHostPanel.Controls.Add(translationPanel);
            pageHostPanel.Controls.Add(buttonPrevious);
            pageHostPanel.Controls.Add(buttonNext);
            pageHostPanel.Controls.Add(labelLoading);
            pageHostPanel.Controls.Add(labelToast);
        }

        private Button CreatePageNavigationButton(string text)
        {
            var button = new Button();
            button.Size = new Size(42, 54);
            button.Text = text;
            button.Font = GetReaderFont(22F, FontStyle.Bold);
            button.ForeColor = Color.White;
            button.BackColor = primaryColor;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.Cursor = Cursors.Hand;
            return button;
        }

        /// <summary>
        /// Two rows, translation text above and player below. The 27-pixel heights here are only
        /// starting values, which AdjustTranslationPanelHeight replaces whenever the panel is
        /// shown.
        /// </summary>
        private Panel CreateTranslationPanel()
        {
            var panel = new Panel();
            panel.Dock = DockStyle.None;
            panel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            panel.Height = 58;
            panel.BackColor = primaryColor;
            panel.Padding = new Padding(11, 2, 11, 2);
            panel.Margin = Padding.Empty;
            panel.Visible = false;

            translationLayout = new TableLayoutPanel();
            translationLayout.Dock = DockStyle.Fill;
            translationLayout.Margin = Padding.Empty;
            translationLayout.Padding = Padding.Empty;
            translationLayout.RowCount = 2;
            translationLayout.ColumnCount = 1;
            translationLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 27F));
            translationLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 27F));

            labelTranslation = new Label();
            labelTranslation.Dock = DockStyle.Fill;
            labelTranslation.AutoSize = false;
            labelTranslation.Margin = Padding.Empty;
            labelTranslation.Padding = new Padding(4, 0, 4, 0);
            labelTranslation.ForeColor = Color.White;
            labelTranslation.BackColor = Color.Transparent;
            labelTranslation.Font = GetReaderFont(10F, FontStyle.Regular);
            labelTranslation.TextAlign = ContentAlignment.MiddleCenter;
            labelTranslation.AutoEllipsis = false;
            labelTranslation.Cursor = Cursors.Hand;
            labelTranslation.Click += labelTranslation_Click;

            var playerArea = new Panel();
            playerArea.Dock = DockStyle.Fill;
            playerArea.Margin = new Padding(0, 2, 0, 0);
            playerArea.Padding = Padding.Empty;
            playerArea.BackColor = Color.FromArgb(40, Color.White);

            buttonAudioPlay = new Button();
            buttonAudioPlay.Dock = DockStyle.Left;
            buttonAudioPlay.Width = 32;
            buttonAudioPlay.Margin = Padding.Empty;
            buttonAudioPlay.Text = "▶";
            buttonAudioPlay.ForeColor = Color.White;
            buttonAudioPlay.Font = GetReaderFont(10F, FontStyle.Bold);
            buttonAudioPlay.TextAlign = ContentAlignment.MiddleCenter;
            buttonAudioPlay.BackColor = Color.Transparent;
            buttonAudioPlay.FlatStyle = FlatStyle.Flat;
            buttonAudioPlay.FlatAppearance.BorderSize = 0;
            buttonAudioPlay.FlatAppearance.MouseOverBackColor = Color.Transparent;
            buttonAudioPlay.FlatAppearance.MouseDownBackColor = Color.Transparent;
            buttonAudioPlay.UseVisualStyleBackColor = false;
            buttonAudioPlay.Cursor = Cursors.Hand;

            trackBarAudio = new AudioProgressSlider();
            trackBarAudio.Dock = DockStyle.Fill;
            trackBarAudio.Margin = new Padding(3, 5, buttonAudioPlay.Width + 3, 5);
            trackBarAudio.BackColor = Color.Transparent;
            trackBarAudio.Minimum = 0;
            trackBarAudio.Maximum = 1000;
            trackBarAudio.TrackColor = Color.FromArgb(110, Color.White);
            trackBarAudio.ProgressColor = Color.White;
            trackBarAudio.ThumbColor = Color.White;
            trackBarAudio.TrackThickness = 4;
            trackBarAudio.ProgressThickness = 7;
            trackBarAudio.ThumbSize = 10;

            playerArea.Controls.Add(trackBarAudio);
            playerArea.Controls.Add(buttonAudioPlay);
            translationLayout.Controls.Add(labelTranslation, 0, 0);
            translationLayout.Controls.Add(playerArea, 0, 1);
            panel.Controls.Add(translationLayout);

            return panel;
        }

        /// <summary>
        /// Four buttons in four equal 25 percent columns across the footer.
        /// </summary>
        private void BuildBottomPanel()
        {
            bottomPanel = new Panel();
            bottomPanel.Dock = DockStyle.Fill;
            bottomPanel.Margin = Padding.Empty;
            bottomPanel.BackColor = primaryColor;
            bottomPanel.Padding = new Padding(8);

            var layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 4;
            layout.RowCount = 1;

            for (int i = 0; i < 4; i++)
            {
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            }

            buttonDirectory = CreateBottomButton("目录");
            buttonPlayAll = CreateBottomButton("播放");
            buttonRepeat = CreateBottomButton("复读");
            buttonSettings = CreateBottomButton("设置");

            layout.Controls.Add(buttonDirectory, 0, 0);
            layout.Controls.Add(buttonPlayAll, 1, 0);
            layout.Controls.Add(buttonRepeat, 2, 0);
            layout.Controls.Add(buttonSettings, 3, 0);
            bottomPanel.Controls.Add(layout);
        }

        /// <summary>
        /// The inactive background here matches the one in SetButtonActive, so turning a mode off
        /// restores the original look.
        /// </summary>
        private Button CreateBottomButton(string text)
        {
            var button = new Button();
            button.Dock = DockStyle.Fill;
            button.Margin = new Padding(3, 0, 3, 0);
            button.Text = text;
            button.ForeColor = Color.White;
            button.BackColor = Color.FromArgb(95, 255, 255, 255);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = button.BackColor;
            button.FlatAppearance.MouseDownBackColor = button.BackColor;
            button.UseVisualStyleBackColor = false;
            button.Font = GetReaderFont(10F, FontStyle.Bold);
            button.Cursor = Cursors.Hand;
            return button;
        }

        /// <summary>
        /// Sets only the basics and hooks Load. BuildReaderUi later clears the controls, maximizes
        /// the window and sets its own minimum size.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(920, 735);
            Name = "ReaderForm";
            Text = "课本点读";
            Load += ReaderForm_Load;
            ResumeLayout(false);
        }

        /// <summary>
        /// Hover and press colours are set to the same value, so the flat button keeps one colour
        /// while the mouse is over it.
        /// </summary>
        private void SetButtonActive(Button button, bool active)
        {
            Color color = active ? dangerColor : Color.FromArgb(95, 255, 255, 255);
            button.BackColor = color;
            button.FlatAppearance.MouseOverBackColor = color;
            button.FlatAppearance.MouseDownBackColor = color;
        }

        /// <summary>
        /// Sizes the text row to fit the wrapped translation at the page width. Example: measured
        /// height 40 → row 46, panel 46 + 27 + 4 = 77. Empty text hides the label and leaves only
        /// the player row, 27 + 4 = 31.
        /// </summary>
        private void AdjustTranslationPanelHeight()
        {
            if (translationPanel == null || translationLayout == null || labelTranslation == null || pageHostPanel == null)
            {
                return;
            }

            const int playerRowHeight = 27;
            const int textMinimumHeight = 27;
            const int textTopBottomPadding = 6;

            if (string.IsNullOrWhiteSpace(labelTranslation.Text))
            {
                labelTranslation.Visible = false;
                translationLayout.RowStyles[0].Height = 0;
                translationLayout.RowStyles[1].Height = playerRowHeight;
                translationPanel.Height = playerRowHeight + translationPanel.Padding.Vertical;
                return;
            }

            labelTranslation.Visible = true;
            // The usable width subtracts the panel's and label's horizontal padding, and is at
            // least 1 so the measurement never gets a zero width.
            int contentWidth = Math.Max(1, pageHostPanel.ClientSize.Width - translationPanel.Padding.Horizontal - labelTranslation.Padding.Horizontal);
            Size measured = TextRenderer.MeasureText(
                labelTranslation.Text,
                labelTranslation.Font,
                new Size(contentWidth, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);

            int textHeight = Math.Max(textMinimumHeight, measured.Height + textTopBottomPadding);
            translationLayout.RowStyles[0].Height = textHeight;
            translationLayout.RowStyles[1].Height = playerRowHeight;
            translationPanel.Height = textHeight + playerRowHeight + translationPanel.Padding.Vertical;
        }

        /// <summary>
        /// Resizes the translation panel if it is visible and pins it to the bottom across the full
        /// width. It centres the nav buttons, loading label and toast vertically on the page area,
        /// then raises them so the toast ends up on top.
        /// </summary>
        private void PositionFloatingControls()
        {
            if (pageHostPanel == null)
            {
                return;
            }

            if (translationPanel != null)
            {
                if (translationPanel.Visible)
                {
                    AdjustTranslationPanelHeight();
                }
                translationPanel.SetBounds(0, Math.Max(0, pageHostPanel.ClientSize.Height - translationPanel.Height), pageHostPanel.ClientSize.Width, translationPanel.Height);
            }

            // The PictureBox fills the host panel, so its height serves as the page area's height
            // for centring.
            int pageAreaHeight = pictureBoxPage.ClientSize.Height;
            int centerTop = Math.Max(0, (pageAreaHeight - buttonPrevious.Height) / 2);

            buttonPrevious.Left = 0;
            buttonPrevious.Top = centerTop;

            buttonNext.Left = Math.Max(0, pageHostPanel.ClientSize.Width - buttonNext.Width);
            buttonNext.Top = centerTop;

            labelLoading.Left = Math.Max(0, (pageHostPanel.ClientSize.Width - labelLoading.Width) / 2);
            labelLoading.Top = Math.Max(0, (pageAreaHeight - labelLoading.Height) / 2);

            labelToast.Left = Math.Max(0, (pageHostPanel.ClientSize.Width - labelToast.Width) / 2);
            labelToast.Top = Math.Max(0, (pageAreaHeight - labelToast.Height) / 2);

            if (translationPanel != null)
            {
                translationPanel.BringToFront();
            }
            buttonPrevious.BringToFront();
            buttonNext.BringToFront();
            labelLoading.BringToFront();
            labelToast.BringToFront();
        }
    }
}
