// Stand-in for NAudio's Windows-only playback parts (NAudio.WinMM's WaveOutEvent, a sound device,
// and NAudio.Wasapi's MediaFoundationReader, Windows' decoder). Built only where Windows is not;
// -p:UseWindowsParts=true builds against the real packages instead.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace NAudio.Wave
{
    /// <summary>Plays nothing aloud: reads its provider at the wave format's byte rate on a background thread.</summary>
    public class WaveOutEvent : IDisposable
    {
        private IWaveProvider provider;
        private Thread playbackThread;
        private volatile bool stopRequested;

        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        public PlaybackState PlaybackState { get; private set; } = PlaybackState.Stopped;

        public void Init(IWaveProvider waveProvider)
        {
            provider = waveProvider ?? throw new ArgumentNullException(nameof(waveProvider));
        }

        public void Play()
        {
            if (provider == null) throw new InvalidOperationException("Must call Init first");
            if (PlaybackState == PlaybackState.Stopped)
            {
                stopRequested = false;
                playbackThread = new Thread(PlaybackLoop) { IsBackground = true };
                PlaybackState = PlaybackState.Playing;
                playbackThread.Start();
                return;
            }
            PlaybackState = PlaybackState.Playing;
        }

        public void Pause()
        {
            if (PlaybackState == PlaybackState.Playing) PlaybackState = PlaybackState.Paused;
        }

        public void Stop()
        {
            // NAudio's WaveOutEvent sets PlaybackState to Stopped at once, but this stub leaves
            // that to the playback thread and blocks up to two seconds for it to end.
            stopRequested = true;
            Thread thread = playbackThread;
            if (thread != null && thread != Thread.CurrentThread) thread.Join(2000);
        }

        private void PlaybackLoop()
        {
            Exception error = null;
            try
            {
                int bytesPerTick = Math.Max(provider.WaveFormat.BlockAlign, provider.WaveFormat.AverageBytesPerSecond / 20);
                bytesPerTick -= bytesPerTick % Math.Max(1, provider.WaveFormat.BlockAlign);
                byte[] buffer = new byte[bytesPerTick];
                while (!stopRequested)
                {
                    if (PlaybackState == PlaybackState.Paused)
                    {
                        Thread.Sleep(20);
                        continue;
                    }
                    if (provider.Read(buffer, 0, buffer.Length) <= 0) break;
                    Thread.Sleep(50);
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            PlaybackState = PlaybackState.Stopped;
            PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
        }

        public void Dispose()
        {
            Stop();
        }
    }

    /// <summary>Decodes WAV only, through NAudio.Core's WaveFileReader; a URL is downloaded first.</summary>
    public class MediaFoundationReader : WaveStream
    {
        private readonly WaveFileReader reader;

        public MediaFoundationReader(string url)
        {
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                using (HttpClient client = new HttpClient())
                {
                    // This blocks the calling thread until the whole body has arrived, whereas
                    // NAudio's MediaFoundationReader streams from the URL.
                    reader = new WaveFileReader(new MemoryStream(client.GetByteArrayAsync(uri).GetAwaiter().GetResult()));
                }
            }
            else
            {
                reader = new WaveFileReader(url);
            }
        }

        public override WaveFormat WaveFormat => reader.WaveFormat;

        public override long Length => reader.Length;

        public override long Position
        {
            get => reader.Position;
            set => reader.Position = value;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return reader.Read(buffer, offset, count);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) reader.Dispose();
            base.Dispose(disposing);
        }
    }
}
