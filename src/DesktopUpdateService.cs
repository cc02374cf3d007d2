/*
 * Fetches two remote JSON documents from a root URL that the DIANDU_CONFIG_ROOT environment
 * variable can override. The app config drives a version check and an optional download-and-update
 * dialog, and the video config carries a book section that is kept alongside it. CheckForUpdate
 * blocks on the app config, compares versions and routes through ShowUpdateMessage to
 * TryDownloadAndStartPortableUpdate. GetVideoConfigAsync keeps the video and book sections in
 * static fields for ten minutes behind a semaphore and falls back to a copy saved under local
 * application data. CreateVideoRequest, AppendRequestQuery and FillRequestTemplate turn a request
 * section into an HttpRequestMessage, and the remaining classes are the Json.NET shapes of both
 * documents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Diandu
{
    /// <summary>
    /// All state lives in static fields, so every caller in the process shares one HTTP client, one
    /// cache and one semaphore.
    /// </summary>
    internal static class DesktopUpdateService
    {
        private static readonly string ConfigRootUrl = (Environment.GetEnvironmentVariable("DIANDU_CONFIG_ROOT") ?? "https://config.example").Trim().TrimEnd('/');
        private static readonly string AppConfigUrl = ConfigRootUrl + "/api/desktop/app-config";
        /// <summary>
        /// Limit in UTF-16 characters (65,536) for the app config body, enforced while reading by
        /// ReadLimitedTextAsync.
        /// </summary>
        private const int MaxAppConfigCharacters = 64 * 1024;
        private static readonly string VideoConfigUrl = ConfigRootUrl + "/api/desktop/video/config";
        /// <summary>
        /// Character limit (262,144) for the video config body, also applied to the disk copy in
        /// LoadVideoConfigCache.
        /// </summary>
        private const int MaxVideoConfigCharacters = 256 * 1024;

        /// <summary>
        /// Shared by both config downloads; the 8-second timeout covers each SendAsync, and a
        /// timeout surfaces as an exception that the callers turn into a default or null result.
        /// The TimeoutMs values inside the video and book sections are not applied to this client.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(8)
        };
        /// <summary>
        /// Minimum time between download attempts; it counts from the attempt rather than from a
        /// success, so a failed download is also not retried for ten minutes.
        /// </summary>
        private static readonly TimeSpan VideoConfigRefreshInterval = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Lets only one refresh run at a time; the fast path of GetVideoConfigAsync reads the
        /// fields below without waiting on it.
        /// </summary>
        private static readonly SemaphoreSlim videoConfigSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Last accepted video section, also returned when a later refresh fails or throws.
        /// </summary>
        private static DesktopVideoConfig cachedVideoConfig;
        /// <summary>
        /// Replaced together with cachedVideoConfig, and null when the book section fails
        /// IsValidBookConfig.
        /// </summary>
        private static DesktopBookConfig cachedBookConfig;
        /// <summary>
        /// Together with lastVideoConfigLoadUtc decides whether the cached result is still fresh;
        /// both are set before the download starts.
        /// </summary>
        private static bool videoConfigLoadAttempted;
        private static DateTime lastVideoConfigLoadUtc = DateTime.MinValue;

        /// <summary>
        /// Returns true wherever nothing requires an update: a missing, failed or unparsable
        /// config, a disabled update section, no newer version, or any exception. Returns false for
        /// a mandatory update regardless of the user's choice, and for an optional update whose
        /// download dialog closes with OK.
        /// </summary>
        public static bool CheckForUpdate()
        {
            try
            {
                // Blocks the calling thread until the request finishes or the client timeout
                // fires; the ConfigureAwait(false) calls inside keep continuations off a UI
                // synchronization context, so blocking here does not deadlock.
                DesktopAppConfigResponse config = LoadAppConfigAsync().GetAwaiter().GetResult();
                if (config == null || config.Code != 0 || config.Update == null)
                {
                    return true;
                }

                DesktopUpdateInfo update = config.Update;
                if (!update.Enabled)
                {
                    return true;
                }

                string currentVersionText = Application.ProductVersion;
                Version currentVersion = ParseVersion(currentVersionText);
                Version latestVersion = ParseVersion(update.LatestVersion);
                Version minimumVersion = ParseVersion(update.MinimumVersion);
                bool hasNewVersion = latestVersion > currentVersion;
                bool belowMinimumVersion = currentVersion < minimumVersion;
                // Force only matters when a newer version exists, while being below the minimum
                // forces the update even if latestVersion is not above the current version.
                bool mustUpdate = belowMinimumVersion || (update.Force && hasNewVersion);

                if (!hasNewVersion && !belowMinimumVersion)
                {
                    return true;
                }

                return ShowUpdateMessage(currentVersionText, update, mustUpdate);
            }
            catch
            {
                // Any failure, including a network timeout or a JSON error, lets the current
                // version keep running.
                return true;
            }
        }

        /// <summary>
        /// Returns null for a non-success status or an oversized or blank body; a network failure
        /// or malformed JSON throws and is handled by the catch in CheckForUpdate.
        /// </summary>
        private static async Task<DesktopAppConfigResponse> LoadAppConfigAsync()
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, AppConfigUrl))
            {
                // Asks caches and intermediaries neither to serve nor to keep a stored copy, so a
                // version change on the server is seen at once.
                request.Headers.CacheControl = new CacheControlHeaderValue
                {
                    NoCache = true,
                    NoStore = true
                };

                // Uses the default completion option, so the body is buffered before the status is
                // checked, unlike DownloadVideoConfigAsync, which streams it.
                using (HttpResponseMessage response = await httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return null;
                    }

                    if (response.Content.Headers.ContentLength.HasValue
                        && response.Content.Headers.ContentLength.Value > MaxVideoConfigCharacters)
                    {
                        return null;
                    }

                    // Yields null once the text would pass the limit, and the whitespace check
                    // below then rejects that null.
                    string json = await ReadLimitedTextAsync(
                        response.Content,
                        MaxAppConfigCharacters).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(json) || json.Length > MaxAppConfigCharacters)
                    {
                        return null;
                    }

                    // Fields missing from the JSON keep their defaults, for example Code 0 and
                    // Update null.
                    return JsonConvert.DeserializeObject<DesktopAppConfigResponse>(json);
                }
            }
        }

        /// <summary>
        /// Reads the body in 4,096-character chunks and returns null as soon as the total would
        /// exceed maximumCharacters, so an oversized body is never held in full. Returns null for
        /// null content or a non-positive limit, and an empty string for an empty body.
        /// </summary>
        private static async Task<string> ReadLimitedTextAsync(
            HttpContent content,
            int maximumCharacters)
        {
            if (content == null || maximumCharacters <= 0)
            {
                return null;
            }

            // The reader honours a byte order mark and otherwise decodes UTF-8; with leaveOpen
            // false, disposing the reader also closes the stream.
            using (Stream stream = await content.ReadAsStreamAsync().ConfigureAwait(false))
            using (StreamReader reader = new StreamReader(
                stream,
                Encoding.UTF8,
                true,
                4096,
                false))
            {
                StringBuilder builder = new StringBuilder();
                char[] buffer = new char[4096];
                while (true)
                {
                    int read = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    if (read <= 0)
                    {
                        break;
                    }

                    // Written as a subtraction so builder.Length + read cannot overflow. Example
                    // with a limit of 65,536: 65,000 characters held and 600 read gives 65,000 >
                    // 64,936, so null; a body of exactly 65,536 characters is accepted.
                    if (builder.Length > maximumCharacters - read)
                    {
                        return null;
                    }

                    builder.Append(buffer, 0, read);
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Builds one dialog text from both versions and the server message, or a default text, and
        /// returns the value CheckForUpdate reports: false for a mandatory update, and otherwise
        /// false only when the download form closed with OK.
        /// </summary>
        private static bool ShowUpdateMessage(string currentVersion, DesktopUpdateInfo update, bool mustUpdate)
        {
            // A blank latest version is shown as a fixed placeholder word.
            string latestVersion = string.IsNullOrWhiteSpace(update.LatestVersion) ? "未知" : update.LatestVersion;
            string message = string.IsNullOrWhiteSpace(update.Message) ? "本次版本包含功能更新和问题修复。" : update.Message.Trim();
            string text = "发现新版本\r\n\r\n"
                + "当前版本：" + currentVersion + "\r\n"
                + "最新版本：" + latestVersion + "\r\n\r\n"
                + "更新内容：\r\n"
                + message;

            // A mandatory update returns false whether the user answers Yes or No and whether or
            // not the download succeeds.
            if (mustUpdate)
            {
                text += "\r\n\r\n当前版本已经需要更新，更新后才能继续使用。";
                DialogResult downloadResult = MessageBox.Show(
                    text + "\r\n\r\n是否立即下载并更新？",
                    "软件更新",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);
                if (downloadResult == DialogResult.Yes)
                {
                    TryDownloadAndStartPortableUpdate(update);
                }
                return false;
            }

            DialogResult result = MessageBox.Show(
                text + "\r\n\r\n是否立即下载并更新？\r\n选择“否”可以暂时继续使用当前版本。",
                "发现新版本",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);

            // Because of the &&, the download is only attempted after Yes; a failed or cancelled
            // download falls through and lets the current version continue.
            if (result == DialogResult.Yes && TryDownloadAndStartPortableUpdate(update))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks the package description in a fixed order and stops at the first missing or wrong
        /// field with an explanatory message box: download URL, SHA-256, package type "zip",
        /// platform "win-x64", then a positive size. Only when all pass does it open the download
        /// form modally, and true means that form closed with OK.
        /// </summary>
        private static bool TryDownloadAndStartPortableUpdate(DesktopUpdateInfo update)
        {
            // A null update returns false without any message.
            if (update == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(update.DownloadUrl))
            {
                MessageBox.Show(
                    "新版本下载地址暂未配置。",
                    "软件更新",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return false;
            }

            if (string.IsNullOrWhiteSpace(update.Sha256))
            {
                MessageBox.Show(
                    "服务器暂未配置更新包 SHA-256，为了安全，无法自动更新。",
                    "软件更新",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }

            // Compared case-insensitively, so "ZIP" passes, and any other type is refused.
            if (!string.Equals(update.PackageType, "zip", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    "服务器更新包类型配置有误，暂时无法自动更新。",
                    "软件更新",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }

            if (!string.Equals(update.Platform, "win-x64", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    "服务器更新包平台配置有误，暂时无法自动更新。",
                    "软件更新",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }

            if (update.PackageSizeBytes <= 0)
            {
                MessageBox.Show(
                    "服务器暂未配置更新包大小，为了安全，无法自动更新。",
                    "软件更新",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }

            // The form receives every checked value, including the expected size and hash, and is
            // disposed once ShowDialog returns.
            using (UpdateDownloadForm downloadForm = new UpdateDownloadForm(
                update.DownloadUrl,
                update.Sha256,
                update.LatestVersion,
                update.PackageType,
                update.Platform,
                update.PackageSizeBytes))
            {
                return downloadForm.ShowDialog() == DialogResult.OK;
            }
        }

        /// <summary>
        /// Returns the video section, trying a fresh download at most once per refresh interval and
        /// otherwise falling back to the in-memory copy, then the disk copy, then null. Calls
        /// within ten minutes of the last attempt get the cached value, which is null if that
        /// attempt and both fallbacks failed.
        /// </summary>
        internal static async Task<DesktopVideoConfig> GetVideoConfigAsync()
        {
            DateTime now = DateTime.UtcNow;
            // Fast path that skips the semaphore while the last attempt is under ten minutes old.
            if (videoConfigLoadAttempted && now - lastVideoConfigLoadUtc < VideoConfigRefreshInterval)
            {
                return cachedVideoConfig;
            }

            await videoConfigSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked again after waiting, because another caller may have refreshed while
                // this one was blocked; without it, queued callers would each download again.
                now = DateTime.UtcNow;
                if (videoConfigLoadAttempted && now - lastVideoConfigLoadUtc < VideoConfigRefreshInterval)
                {
                    return cachedVideoConfig;
                }

                // Marked before the download, so a failed or slow download still starts the
                // interval and throttles retries.
                videoConfigLoadAttempted = true;
                lastVideoConfigLoadUtc = now;
                DesktopVideoConfigResponse response = await DownloadVideoConfigAsync().ConfigureAwait(false);
                if (IsValidVideoConfigResponse(response))
                {
                    cachedVideoConfig = response.Data.Video;
                    // The book section is optional: an invalid one is dropped without rejecting
                    // the video section.
                    cachedBookConfig = IsValidBookConfig(response.Data.Book) ? response.Data.Book : null;
                    // Saves the accepted response so a later start without network can fall back
                    // to it.
                    SaveVideoConfigCache(response);
                    return cachedVideoConfig;
                }

                // A failed refresh keeps serving the previous good copy, including its book
                // section, rather than the disk copy.
                if (cachedVideoConfig != null)
                {
                    return cachedVideoConfig;
                }

                // Reached only when nothing valid is in memory, for example on the first call
                // after start; the disk copy must pass the same validation as a download.
                DesktopVideoConfigResponse cachedResponse = LoadVideoConfigCache();
                if (IsValidVideoConfigResponse(cachedResponse))
                {
                    cachedVideoConfig = cachedResponse.Data.Video;
                    cachedBookConfig = IsValidBookConfig(cachedResponse.Data.Book) ? cachedResponse.Data.Book : null;
                    return cachedVideoConfig;
                }

                return null;
            }
            catch
            {
                // Any exception that escapes the steps above returns whatever is cached, possibly
                // null, and the finally block still releases the semaphore.
                return cachedVideoConfig;
            }
            finally
            {
                videoConfigSemaphore.Release();
            }
        }

        /// <summary>
        /// The book section has no loader of its own and is filled as a side effect of
        /// GetVideoConfigAsync, so it is null whenever the video section is invalid, even if the
        /// book part would have passed.
        /// </summary>
        internal static async Task<DesktopBookConfig> GetBookConfigAsync()
        {
            await GetVideoConfigAsync().ConfigureAwait(false);
            return cachedBookConfig;
        }

        //// 按配置生成请求：query 进入地址，params 进入 POST 请求体；{name} 由 values 填写 ////
        internal static HttpRequestMessage CreateVideoRequest(DesktopVideoRequestConfig config, string url, IDictionary<string, string> values)
        {
            // A blank method defaults to GET; any other value is trimmed and upper-cased, so "
            // post" becomes "POST".
            string method = string.IsNullOrWhiteSpace(config.Method) ? "GET" : config.Method.Trim().ToUpperInvariant();
            // Query entries are always appended to the URL, whatever the method.
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), AppendRequestQuery(url, config.Query, values));
            // A GET request never gets a body, so its params entries are ignored.
            if (method != "GET" && config.Parameters != null)
            {
                Dictionary<string, string> body = new Dictionary<string, string>();
                foreach (KeyValuePair<string, object> parameter in config.Parameters)
                {
                    // Every value is converted to text before filling, so a number in params is
                    // sent as a JSON string when the body type is json.
                    body[parameter.Key] = FillRequestTemplate(parameter.Value, values);
                }

                // A bodyType of "json" in any case sends a serialized object; any other or missing
                // bodyType sends form-urlencoded pairs.
                request.Content = string.Equals(config.BodyType, "json", StringComparison.OrdinalIgnoreCase)
                    ? (HttpContent)new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
                    : new FormUrlEncodedContent(body);
            }

            // The caller owns the returned request and its content and is responsible for
            // disposing them.
            return request;
        }

        internal static string AppendRequestQuery(string url, Dictionary<string, object> query, IDictionary<string, string> values)
        {
            if (query == null || query.Count == 0)
            {
                return url;
            }

            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, object> parameter in query)
            {
                parts.Add(Uri.EscapeDataString(parameter.Key) + "=" + Uri.EscapeDataString(FillRequestTemplate(parameter.Value, values)));
            }

            return url + (url.IndexOf('?') >= 0 ? "&" : "?") + string.Join("&", parts);
        }

        /// <summary>
        /// Converts value with the invariant culture (null becomes an empty string, a JSON number
        /// 20 becomes "20") and replaces each "{key}" with its value, one pair at a time in
        /// enumeration order. Matching is ordinal and case-sensitive, and a later pair can replace
        /// a placeholder that an earlier value introduced. values must not be null because it is
        /// enumerated.
        /// </summary>
        internal static string FillRequestTemplate(object value, IDictionary<string, string> values)
        {
            string text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
            foreach (KeyValuePair<string, string> pair in values)
            {
                text = text.Replace("{" + pair.Key + "}", pair.Value);
            }

            return text;
        }

        /// <summary>
        /// Uses ResponseHeadersRead so the Content-Length check happens before any body is read,
        /// then reads at most MaxVideoConfigCharacters. Every failure, including timeouts and
        /// malformed JSON, returns null, so callers only ever receive a deserialized object or
        /// null.
        /// </summary>
        private static async Task<DesktopVideoConfigResponse> DownloadVideoConfigAsync()
        {
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, VideoConfigUrl))
                {
                    request.Headers.CacheControl = new CacheControlHeaderValue
                    {
                        NoCache = true,
                        NoStore = true
                    };

                    using (HttpResponseMessage response = await httpClient.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            return null;
                        }

                        // A declared length over 1 MiB is refused up front; a missing length is
                        // still bounded by the character limit while reading.
                        if (response.Content.Headers.ContentLength.HasValue
                            && response.Content.Headers.ContentLength.Value > 1024 * 1024)
                        {
                            return null;
                        }

                        string json = await ReadLimitedTextAsync(
                            response.Content,
                            MaxVideoConfigCharacters).ConfigureAwait(false);
                        if (string.IsNullOrWhiteSpace(json) || json.Length > MaxVideoConfigCharacters)
                        {
                            return null;
                        }

                        return JsonConvert.DeserializeObject<DesktopVideoConfigResponse>(json);
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts only code 0 with schemaVersion 1 and checks presence and ranges, not meaning.
        /// The request, response, item, filter and html sections must exist, the timeout must be
        /// 1,000 to 60,000 ms and maxResponseBytes 1 KiB to 16 MiB. The root, list and play URLs
        /// must be absolute non-loopback http or https. The Enabled flags are not checked.
        /// </summary>
        private static bool IsValidVideoConfigResponse(DesktopVideoConfigResponse response)
        {
            if (response == null
                || response.Code != 0
                || response.Data == null
                || response.Data.SchemaVersion != 1
                || response.Data.Video == null)
            {
                return false;
            }

            DesktopVideoConfig video = response.Data.Video;
            if (string.IsNullOrWhiteSpace(video.Version)
                || video.Network == null
                || video.Urls == null
                || video.List == null
                || video.Episodes == null
                || video.Play == null)
            {
                return false;
            }

            // Example: a timeoutMs of 500 or a maxResponseBytes of 20,000,000 rejects the whole
            // response, not just that field.
            if (video.Network.TimeoutMs < 1000
                || video.Network.TimeoutMs > 60000
                || video.Network.MaxResponseBytes < 1024
                || video.Network.MaxResponseBytes > 16 * 1024 * 1024)
            {
                return false;
            }

            if (!IsValidRemoteUrl(video.Urls.Root)
                || !IsValidRemoteUrl(video.Urls.List)
                || !IsValidRemoteUrl(video.Urls.Play))
            {
                return false;
            }

            if (video.List.Request == null
                || video.List.Response == null
                || video.List.Item == null
                || video.List.Filter == null
                || video.Episodes.Request == null
                || video.Episodes.Html == null
                || video.Play.Request == null
                || video.Play.Response == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the same kind of checks as the video section, plus URL templates: init must
        /// contain {bookid}, page must contain both {bookid} and {pageNum}, and the list request
        /// method must be GET in any case.
        /// </summary>
        private static bool IsValidBookConfig(DesktopBookConfig book)
        {
            if (book == null
                || string.IsNullOrWhiteSpace(book.Version)
                || book.Network == null
                || book.Urls == null
                || book.List == null
                || book.List.Request == null
                || book.List.Response == null
                || book.List.Item == null)
            {
                return false;
            }

            if (book.Network.TimeoutMs < 1000
                || book.Network.TimeoutMs > 60000
                || book.Network.MaxResponseBytes < 1024
                || book.Network.MaxResponseBytes > 16 * 1024 * 1024)
            {
                return false;
            }

            if (!IsValidRemoteUrl(book.Urls.Root) || !IsValidRemoteUrl(book.Urls.List))
            {
                return false;
            }

            if (!IsValidRemoteTemplateUrl(book.Urls.Init, "{bookid}")
                || !IsValidRemoteTemplateUrl(book.Urls.Page, "{bookid}", "{pageNum}"))
            {
                return false;
            }

            // A missing method also fails here, since null never equals "GET".
            if (!string.Equals(book.List.Request.Method, "GET", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        private static bool IsValidRemoteTemplateUrl(string value, params string[] requiredTokens)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string candidate = value.Trim();
            if (requiredTokens != null)
            {
                foreach (string token in requiredTokens)
                {
                    if (string.IsNullOrWhiteSpace(token) || candidate.IndexOf(token, StringComparison.Ordinal) < 0)
                    {
                        return false;
                    }

                    candidate = candidate.Replace(token, "1");
                }
            }

            return IsValidRemoteUrl(candidate);
        }

        private static bool IsValidRemoteUrl(string value)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri))
            {
                return false;
            }

            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }

            if (uri.IsLoopback || string.IsNullOrWhiteSpace(uri.Host))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Per-user path under the local application data folder, shared by saving and loading.
        /// </summary>
        private static string GetVideoConfigCachePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Diandu",
                "desktop-video-config.json");
        }

        /// <summary>
        /// Best-effort: any I/O or serialization error is swallowed, and the in-memory cache stays
        /// the result. The response is validated again so that only data passing
        /// IsValidVideoConfigResponse reaches disk.
        /// </summary>
        private static void SaveVideoConfigCache(DesktopVideoConfigResponse response)
        {
            try
            {
                if (!IsValidVideoConfigResponse(response))
                {
                    return;
                }

                string path = GetVideoConfigCachePath();
                string directory = Path.GetDirectoryName(path);
                if (string.IsNullOrWhiteSpace(directory))
                {
                    return;
                }

                Directory.CreateDirectory(directory);
                string json = JsonConvert.SerializeObject(response, Formatting.None);
                // Writes the full text to a side file first, so a failure partway through the
                // write leaves the previous cache file intact.
                string tempPath = path + ".tmp";
                File.WriteAllText(tempPath, json, new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    try
                    {
                        // Swaps the new file in over the existing one; if that throws, the copy
                        // below overwrites it instead and the side file is removed.
                        File.Replace(tempPath, path, null);
                    }
                    catch
                    {
                        File.Copy(tempPath, path, true);
                        if (File.Exists(tempPath))
                        {
                            File.Delete(tempPath);
                        }
                    }
                }
                else
                {
                    // On the first save the side file is simply renamed into place.
                    File.Move(tempPath, path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the deserialized disk copy or null without validating it; GetVideoConfigAsync
        /// does the validation. Files of zero bytes or over 512 KiB are skipped before reading, and
        /// text over MaxVideoConfigCharacters is skipped after reading.
        /// </summary>
        private static DesktopVideoConfigResponse LoadVideoConfigCache()
        {
            try
            {
                string path = GetVideoConfigCachePath();
                if (!File.Exists(path))
                {
                    return null;
                }

                FileInfo fileInfo = new FileInfo(path);
                if (fileInfo.Length <= 0 || fileInfo.Length > 512 * 1024)
                {
                    return null;
                }

                string json = File.ReadAllText(path, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(json) || json.Length > MaxVideoConfigCharacters)
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<DesktopVideoConfigResponse>(json);
            }
            catch
            {
                return null;
            }
        }

        private static Version ParseVersion(string value)
        {
            Version parsedValue;
            if (Version.TryParse(string.IsNullOrWhiteSpace(value) ? "" : value.Trim(), out parsedValue))
            {
                return parsedValue;
            }

            return new Version(0, 0, 0, 0);
        }
    }

    /// <summary>
    /// Shape of the app config; CheckForUpdate uses only Code, where 0 means usable, and Update.
    /// </summary>
    internal sealed class DesktopAppConfigResponse
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("msg")]
        public string Message { get; set; }

        [JsonProperty("update")]
        public DesktopUpdateInfo Update { get; set; }

        [JsonProperty("notice")]
        public DesktopNoticeInfo Notice { get; set; }

        [JsonProperty("advertisement")]
        public DesktopAdvertisementInfo Advertisement { get; set; }
    }

    //// 应用配置中的公告与广告：程序暂未读取其内容 ////
    internal sealed class DesktopNoticeInfo
    {
    }

    internal sealed class DesktopAdvertisementInfo
    {
    }

    /// <summary>
    /// Top-level video config document; IsValidVideoConfigResponse requires Code 0 and a present
    /// Data.
    /// </summary>
    internal sealed class DesktopVideoConfigResponse
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("msg")]
        public string Message { get; set; }

        [JsonProperty("data")]
        public DesktopVideoConfigData Data { get; set; }
    }

    internal sealed class DesktopVideoConfigData
    {
        /// <summary>
        /// Only schema 1 is accepted, and any other number rejects the whole document.
        /// </summary>
        [JsonProperty("schemaVersion")]
        public int SchemaVersion { get; set; }

        [JsonProperty("video")]
        public DesktopVideoConfig Video { get; set; }

        /// <summary>
        /// Optional: a missing or invalid book section leaves the book config null without
        /// affecting the video section.
        /// </summary>
        [JsonProperty("book")]
        public DesktopBookConfig Book { get; set; }
    }

    internal sealed class DesktopVideoConfig
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        /// <summary>
        /// Deserialized but not part of the validation in this class.
        /// </summary>
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("network")]
        public DesktopVideoNetworkConfig Network { get; set; }

        [JsonProperty("urls")]
        public DesktopVideoUrlsConfig Urls { get; set; }

        [JsonProperty("list")]
        public DesktopVideoListConfig List { get; set; }

        [JsonProperty("episodes")]
        public DesktopVideoEpisodesConfig Episodes { get; set; }

        [JsonProperty("play")]
        public DesktopVideoPlayConfig Play { get; set; }
    }

    internal sealed class DesktopVideoNetworkConfig
    {
        /// <summary>
        /// Must be 1,000 to 60,000 for the section to pass validation; a missing value deserializes
        /// as 0 and fails.
        /// </summary>
        [JsonProperty("timeoutMs")]
        public int TimeoutMs { get; set; }

        /// <summary>
        /// Must be 1,024 to 16,777,216 for the section to pass validation.
        /// </summary>
        [JsonProperty("maxResponseBytes")]
        public int MaxResponseBytes { get; set; }
    }

    /// <summary>
    /// Each of these URLs must be absolute, http or https, and not loopback.
    /// </summary>
    internal sealed class DesktopVideoUrlsConfig
    {
        [JsonProperty("root")]
        public string Root { get; set; }

        [JsonProperty("list")]
        public string List { get; set; }

        [JsonProperty("play")]
        public string Play { get; set; }
    }

    internal sealed class DesktopVideoListConfig
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("strategy")]
        public string Strategy { get; set; }

        [JsonProperty("request")]
        public DesktopVideoRequestConfig Request { get; set; }

        [JsonProperty("response")]
        public DesktopVideoResponseConfig Response { get; set; }

        [JsonProperty("item")]
        public DesktopVideoItemConfig Item { get; set; }

        [JsonProperty("filter")]
        public DesktopVideoFilterConfig Filter { get; set; }
    }

    internal sealed class DesktopVideoEpisodesConfig
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("strategy")]
        public string Strategy { get; set; }

        [JsonProperty("request")]
        public DesktopVideoRequestConfig Request { get; set; }

        [JsonProperty("html")]
        public DesktopVideoHtmlConfig Html { get; set; }
    }

    internal sealed class DesktopVideoPlayConfig
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("strategy")]
        public string Strategy { get; set; }

        [JsonProperty("request")]
        public DesktopVideoRequestConfig Request { get; set; }

        [JsonProperty("response")]
        public DesktopVideoResponseConfig Response { get; set; }

        [JsonProperty("proxyMediaThroughServer")]
        public bool ProxyMediaThroughServer { get; set; }
    }

    /// <summary>
    /// Read by CreateVideoRequest: Method defaults to GET, BodyType "json" selects a JSON body,
    /// Parameters become the body only for non-GET methods, and Query is always appended to the
    /// URL. Values are typed object so that both JSON numbers and strings pass through
    /// FillRequestTemplate.
    /// </summary>
    internal sealed class DesktopVideoRequestConfig
    {
        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("bodyType")]
        public string BodyType { get; set; }

        [JsonProperty("signStrategy")]
        public string SignStrategy { get; set; }

        [JsonProperty("params")]
        public Dictionary<string, object> Parameters { get; set; }

        [JsonProperty("query")]
        public Dictionary<string, object> Query { get; set; }
    }

    internal sealed class DesktopVideoResponseConfig
    {
        [JsonProperty("errorPath")]
        public string ErrorPath { get; set; }

        [JsonProperty("encodedDataPath")]
        public string EncodedDataPath { get; set; }

        [JsonProperty("listPath")]
        public string ListPath { get; set; }

        [JsonProperty("successPath")]
        public string SuccessPath { get; set; }

        [JsonProperty("urlPath")]
        public string UrlPath { get; set; }

        [JsonProperty("m3u8Path")]
        public string M3U8Path { get; set; }
    }

    internal sealed class DesktopVideoItemConfig
    {
        [JsonProperty("idPath")]
        public string IdPath { get; set; }

        [JsonProperty("titlePath")]
        public string TitlePath { get; set; }

        [JsonProperty("countPath")]
        public string CountPath { get; set; }

        [JsonProperty("typePath")]
        public string TypePath { get; set; }

        [JsonProperty("moduleIdPath")]
        public string ModuleIdPath { get; set; }
    }

    /// <summary>
    /// These integers default to 0 when absent from the JSON.
    /// </summary>
    internal sealed class DesktopVideoFilterConfig
    {
        [JsonProperty("minimumCount")]
        public int MinimumCount { get; set; }

        [JsonProperty("type")]
        public int Type { get; set; }

        [JsonProperty("moduleId")]
        public int ModuleId { get; set; }
    }

    internal sealed class DesktopVideoHtmlConfig
    {
        [JsonProperty("itemClass")]
        public string ItemClass { get; set; }

        [JsonProperty("idAttribute")]
        public string IdAttribute { get; set; }

        [JsonProperty("vipAttribute")]
        public string VipAttribute { get; set; }

        [JsonProperty("titleClass")]
        public string TitleClass { get; set; }
    }

    internal sealed class DesktopBookConfig
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("network")]
        public DesktopBookNetworkConfig Network { get; set; }

        [JsonProperty("urls")]
        public DesktopBookUrlsConfig Urls { get; set; }

        [JsonProperty("list")]
        public DesktopBookListConfig List { get; set; }
    }

    internal sealed class DesktopBookNetworkConfig
    {
        [JsonProperty("timeoutMs")]
        public int TimeoutMs { get; set; }

        [JsonProperty("maxResponseBytes")]
        public int MaxResponseBytes { get; set; }
    }

    internal sealed class DesktopBookUrlsConfig
    {
        [JsonProperty("root")]
        public string Root { get; set; }

        [JsonProperty("list")]
        public string List { get; set; }

        /// <summary>
        /// Must contain {bookid} for the book section to pass validation.
        /// </summary>
        [JsonProperty("init")]
        public string Init { get; set; }

        /// <summary>
        /// Must contain both {bookid} and {pageNum} for the book section to pass validation.
        /// </summary>
        [JsonProperty("page")]
        public string Page { get; set; }
    }

    internal sealed class DesktopBookListConfig
    {
        [JsonProperty("request")]
        public DesktopBookListRequestConfig Request { get; set; }

        [JsonProperty("response")]
        public DesktopBookListResponseConfig Response { get; set; }

        [JsonProperty("item")]
        public DesktopBookItemConfig Item { get; set; }
    }

    internal sealed class DesktopBookListRequestConfig
    {
        /// <summary>
        /// Must be GET in any case, or the whole book section is dropped.
        /// </summary>
        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("query")]
        public Dictionary<string, object> Query { get; set; }
    }

    internal sealed class DesktopBookListResponseConfig
    {
        [JsonProperty("codePath")]
        public string CodePath { get; set; }

        [JsonProperty("successCode")]
        public int SuccessCode { get; set; }

        [JsonProperty("listPath")]
        public string ListPath { get; set; }

        [JsonProperty("cachedPath")]
        public string CachedPath { get; set; }
    }

    internal sealed class DesktopBookItemConfig
    {
        [JsonProperty("idPath")]
        public string IdPath { get; set; }

        [JsonProperty("titlePath")]
        public string TitlePath { get; set; }

        [JsonProperty("gradePath")]
        public string GradePath { get; set; }

        [JsonProperty("updateTimePath")]
        public string UpdateTimePath { get; set; }

        [JsonProperty("coverPath")]
        public string CoverPath { get; set; }

        [JsonProperty("coverUrlPath")]
        public string CoverUrlPath { get; set; }
    }

    /// <summary>
    /// Update section of the app config; TryDownloadAndStartPortableUpdate requires DownloadUrl,
    /// Sha256, PackageType "zip", Platform "win-x64" and a positive PackageSizeBytes before it
    /// opens the download form.
    /// </summary>
    internal sealed class DesktopUpdateInfo
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Parsed with Version.TryParse, so unparsable text counts as 0.0.0.0.
        /// </summary>
        [JsonProperty("latestVersion")]
        public string LatestVersion { get; set; }

        [JsonProperty("minimumVersion")]
        public string MinimumVersion { get; set; }

        /// <summary>
        /// Makes the update mandatory only when latestVersion is above the current version.
        /// </summary>
        [JsonProperty("force")]
        public bool Force { get; set; }

        [JsonProperty("downloadUrl")]
        public string DownloadUrl { get; set; }

        [JsonProperty("packageType")]
        public string PackageType { get; set; }

        [JsonProperty("platform")]
        public string Platform { get; set; }

        [JsonProperty("packageSizeBytes")]
        public long PackageSizeBytes { get; set; }

        [JsonProperty("sha256")]
        public string Sha256 { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
