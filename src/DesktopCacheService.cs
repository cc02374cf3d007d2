/*
 * Caches JSON metadata and binary resources under the user's local application data folder, using
 * hashed file names inside one folder per category. JSON reads check an in-memory dictionary first
 * and fall back to disk files wrapped in a versioned envelope, while resource bytes and audio
 * files are kept only on disk. Disk writes go to a .tmp file that then replaces the target, and
 * each resource write also updates a running byte total that can trigger size-based eviction.
 * Cleanup, which callers may run in the background through CleanupAsync, ages out old files,
 * evicts the least recently accessed resources above the size cap, removes stale temporary files
 * and prunes empty folders.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Diandu
{
    internal static class DesktopCacheService
    {
        /// <summary>
        /// Freshness window for the TryReadJson overload that takes no lifetime; older data is
        /// still returned when allowExpired is true, up to the metadata retention limit.
        /// </summary>
        public static readonly TimeSpan DefaultLifetime = TimeSpan.FromDays(15);
        /// <summary>
        /// Hard age limit for JSON entries in memory and on disk, measured from SavedAtUtc on reads
        /// and from last write time during Cleanup; anything older is deleted rather than returned.
        /// </summary>
        private static readonly TimeSpan MetadataMaximumRetention = TimeSpan.FromDays(60);
        /// <summary>
        /// Resources expire this long after their last write; reads only update the access time, so
        /// reading a resource does not extend its life.
        /// </summary>
        private static readonly TimeSpan ResourceMaximumRetention = TimeSpan.FromDays(15);
        /// <summary>
        /// Written into each envelope by WriteJson; on read, a file whose version differs counts as
        /// a miss and is deleted, so changing this discards all existing JSON files.
        /// </summary>
        private const int CacheSchemaVersion = 1;
        /// <summary>
        /// 5 GiB cap on the resource folder size, not counting .tmp files; going over it triggers
        /// eviction by oldest access time.
        /// </summary>
        private const long MaximumResourceCacheBytes = 5L * 1024L * 1024L * 1024L;
        /// <summary>
        /// A full resource cleanup runs after this many writes even under the size cap, so expired
        /// files are swept and the running total is recounted.
        /// </summary>
        private const int CleanupCheckInterval = 25;
        /// <summary>
        /// Running total of resource bytes; -1 means unknown and is recounted from disk on the next
        /// resource write. Guarded by resourceCacheLock.
        /// </summary>
        private static long trackedResourceCacheBytes = -1L;
        /// <summary>
        /// Resource writes since the last cleanup triggered from WriteResourceWithMaintenance;
        /// reset to 0 when that cleanup runs.
        /// </summary>
        private static int resourceWriteCount;
        /// <summary>
        /// Guards jsonMemoryCache only; JSON disk I/O happens outside it.
        /// </summary>
        private static readonly object cacheLock = new object();
        /// <summary>
        /// Serializes resource writes, tracked deletes and resource cleanup so the running total
        /// matches what those operations did.
        /// </summary>
        private static readonly object resourceCacheLock = new object();
        /// <summary>
        /// Keyed by category and key joined with '|' and compared case-insensitively; values are
        /// stored as object and checked against T on read.
        /// </summary>
        private static readonly Dictionary<string, MemoryJsonEntry> jsonMemoryCache = new Dictionary<string, MemoryJsonEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Once the dictionary grows past 500 entries it is cut back to 400 in one pass, so
        /// trimming does not run again on every later insert.
        /// </summary>
        private const int MaximumMemoryJsonEntries = 500;
        private const int MemoryJsonTrimTarget = 400;
        /// <summary>
        /// Layout: Metadata holds &lt;category&gt;/&lt;hash&gt;.json, and Resources holds
        /// &lt;category&gt;/&lt;hash&gt; with .bin or an audio extension.
        /// </summary>
        private static readonly string CacheRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Diandu",
            "Cache");
        private static readonly string MetadataRoot = Path.Combine(CacheRoot, "Metadata");
        private static readonly string ResourcesRoot = Path.Combine(CacheRoot, "Resources");

        /// <summary>
        /// Returns cached JSON data, checking memory first and then disk. isFresh reports whether
        /// the entry is within lifetime; with allowExpired, a stale but still retained entry also
        /// returns true. Disk hits are copied into memory and have their access time touched.
        /// </summary>
        public static bool TryReadJson<T>(string category, string key, TimeSpan lifetime, bool allowExpired, out T data, out bool isFresh)
        {
            data = default(T);
            isFresh = false;

            if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            var memoryKey = BuildMemoryKey(category, key);
            lock (cacheLock)
            {
                MemoryJsonEntry entry;
                // A memory entry holding another type is ignored and the disk copy is tried, which
                // is deserialized as T.
                if (jsonMemoryCache.TryGetValue(memoryKey, out entry) && entry != null && entry.Data is T)
                {
                    var memoryAge = DateTime.UtcNow - entry.SavedAtUtc;
                    // An entry past retention is dropped and the lookup goes on to disk, where the
                    // same age check deletes the file.
                    if (memoryAge > MetadataMaximumRetention)
                    {
                        jsonMemoryCache.Remove(memoryKey);
                    }
                    else
                    {
                        // Example: lifetime 15 days and an entry saved 20 days ago gives isFresh
                        // false; the value is returned only with allowExpired, otherwise the disk
                        // file is checked as well.
                        isFresh = memoryAge <= lifetime;
                        if (isFresh || allowExpired)
                        {
                            // Updating LastAccessUtc keeps this entry away from the
                            // least-recently-used trim.
                            entry.LastAccessUtc = DateTime.UtcNow;
                            data = (T)entry.Data;
                            return true;
                        }
                    }
                }
            }

            var path = GetMetadataPath(category, key);
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                // Read failures, malformed JSON and type mismatches all reach the catch, which
                // deletes the file so the next write starts clean.
                var json = File.ReadAllText(path, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(json))
                {
                    TryDeleteFile(path);
                    return false;
                }

                var envelope = JsonConvert.DeserializeObject<JsonCacheEnvelope<T>>(json);
                // A missing envelope, another schema version or null data makes the file unusable,
                // so it is removed.
                if (envelope == null || envelope.SchemaVersion != CacheSchemaVersion || envelope.Data == null)
                {
                    TryDeleteFile(path);
                    return false;
                }

                var age = DateTime.UtcNow - envelope.SavedAtUtc;
                if (age > MetadataMaximumRetention)
                {
                    TryDeleteFile(path);
                    return false;
                }

                isFresh = age <= lifetime;
                // A stale file still within retention is left on disk, because a later call with
                // allowExpired may still use it.
                if (!isFresh && !allowExpired)
                {
                    return false;
                }

                data = envelope.Data;
                lock (cacheLock)
                {
                    // The memory copy keeps the envelope's SavedAtUtc rather than the current
                    // time, so its age matches the disk file.
                    jsonMemoryCache[memoryKey] = new MemoryJsonEntry
                    {
                        SavedAtUtc = envelope.SavedAtUtc,
                        LastAccessUtc = DateTime.UtcNow,
                        Data = envelope.Data
                    };
                    TrimJsonMemoryCacheLocked();
                }
                // Touching changes only the access time, not the last write time that Cleanup uses
                // to age metadata.
                TryTouchFile(path);
                return true;
            }
            catch
            {
                TryDeleteFile(path);
                return false;
            }
        }

        /// <summary>
        /// Same as the full overload, with DefaultLifetime as the freshness window.
        /// </summary>
        public static bool TryReadJson<T>(string category, string key, bool allowExpired, out T data, out bool isFresh)
        {
            return TryReadJson<T>(category, key, DefaultLifetime, allowExpired, out data, out isFresh);
        }

        /// <summary>
        /// Stores data in memory and then on disk under the same SavedAtUtc. Null data or a blank
        /// category or key is ignored. Disk failures are swallowed, so a memory copy can exist
        /// without a file.
        /// </summary>
        public static void WriteJson<T>(string category, string key, T data)
        {
            if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(key) || data == null)
            {
                return;
            }

            var savedAt = DateTime.UtcNow;
            var memoryKey = BuildMemoryKey(category, key);
            lock (cacheLock)
            {
                jsonMemoryCache[memoryKey] = new MemoryJsonEntry
                {
                    SavedAtUtc = savedAt,
                    LastAccessUtc = savedAt,
                    Data = data
                };
                // Trimming runs after the insert so the new entry counts toward the limit; it has
                // the newest access time, so it is the last candidate for removal.
                TrimJsonMemoryCacheLocked();
            }

            try
            {
                var path = GetMetadataPath(category, key);
                EnsureDirectory(Path.GetDirectoryName(path));
                var envelope = new JsonCacheEnvelope<T>
                {
                    SchemaVersion = CacheSchemaVersion,
                    SavedAtUtc = savedAt,
                    Data = data
                };

                var serialized = JsonConvert.SerializeObject(envelope, Formatting.None);
                // Written through a temporary file, so the final path never holds a half-written
                // JSON file.
                WriteTextAtomic(path, serialized);
            }
            catch
            {
                // Cache writing must never interfere with reading or displaying a book.
            }
        }

        /// <summary>
        /// Must be called with cacheLock held. First removes null or over-age entries. If more than
        /// 500 remain, it then removes the least recently accessed ones until 400 are left.
        /// Example: 520 entries after the age pass leads to 120 removals.
        /// </summary>
        private static void TrimJsonMemoryCacheLocked()
        {
            if (jsonMemoryCache.Count > 0)
            {
                var nowUtc = DateTime.UtcNow;
                // Keys are copied with ToList before removal, because a Dictionary cannot be
                // changed while it is being enumerated.
                foreach (var staleKey in jsonMemoryCache
                    .Where(pair => pair.Value == null || nowUtc - pair.Value.SavedAtUtc > MetadataMaximumRetention)
                    .Select(pair => pair.Key)
                    .ToList())
                {
                    jsonMemoryCache.Remove(staleKey);
                }
            }

            if (jsonMemoryCache.Count <= MaximumMemoryJsonEntries)
            {
                return;
            }

            var removeCount = jsonMemoryCache.Count - MemoryJsonTrimTarget;
            if (removeCount <= 0)
            {
                return;
            }

            foreach (var key in jsonMemoryCache
                .OrderBy(pair => pair.Value == null ? DateTime.MinValue : (pair.Value.LastAccessUtc == default(DateTime) ? pair.Value.SavedAtUtc : pair.Value.LastAccessUtc))
                .Take(removeCount)
                .Select(pair => pair.Key)
                .ToList())
            {
                jsonMemoryCache.Remove(key);
            }
        }

        /// <summary>
        /// Reads a .bin resource. Files older than the resource retention, counted from last write,
        /// and empty files are deleted through DeleteTrackedResourceFile, which keeps the running
        /// byte total in step. A read error returns false and leaves the file in place.
        /// </summary>
        public static bool TryReadResourceBytes(string category, string key, out byte[] bytes)
        {
            bytes = null;
            if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            var path = GetResourcePath(category, key);
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                var lastWriteTimeUtc = File.GetLastWriteTimeUtc(path);
                if (DateTime.UtcNow - lastWriteTimeUtc > ResourceMaximumRetention)
                {
                    DeleteTrackedResourceFile(path);
                    return false;
                }

                var content = File.ReadAllBytes(path);
                if (content == null || content.Length == 0)
                {
                    DeleteTrackedResourceFile(path);
                    return false;
                }

                // Access time sets the order of size-based eviction in CleanupResourceCacheCore.
                TryTouchFile(path);
                bytes = content;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Stores bytes as &lt;hash&gt;.bin. Null or empty input is ignored, and any failure is
        /// swallowed.
        /// </summary>
        public static void WriteResourceBytes(string category, string key, byte[] bytes)
        {
            if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(key) || bytes == null || bytes.Length == 0)
            {
                return;
            }

            try
            {
                var path = GetResourcePath(category, key);
                EnsureDirectory(Path.GetDirectoryName(path));
                WriteResourceWithMaintenance(path, bytes);
            }
            catch
            {
                // A temporary resource may be unavailable; the caller can retrieve it again later.
            }
        }

        /// <summary>
        /// Deletes the .bin resource for this key and subtracts its size from the running total.
        /// </summary>
        public static void RemoveResource(string category, string key)
        {
            if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            try
            {
                DeleteTrackedResourceFile(GetResourcePath(category, key));
            }
            catch
            {
                // Cache cleanup must not affect normal reading.
            }
        }

        /// <summary>
        /// Looks up a resource stored with an audio or .bin extension and returns its full path,
        /// for callers that need a file rather than bytes. Empty and expired files are deleted, and
        /// a hit touches the access time. The extension goes through the same normalization as on
        /// write, so an unsupported one looks for the .bin file.
        /// </summary>
        public static bool TryGetResourceFilePath(string category, string key, string extension, out string filePath)
        {
            filePath = null;
            if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            var path = GetResourcePath(category, key, extension);
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                var info = new FileInfo(path);
                // info.Exists is checked again because the file may disappear between File.Exists
                // and this point.
                if (!info.Exists || info.Length <= 0)
                {
                    DeleteTrackedResourceFile(path);
                    return false;
                }

                var lastWriteTimeUtc = info.LastWriteTimeUtc;
                if (DateTime.UtcNow - lastWriteTimeUtc > ResourceMaximumRetention)
                {
                    DeleteTrackedResourceFile(path);
                    return false;
                }

                TryTouchFile(path);
                filePath = path;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes bytes under the normalized extension and returns the final path. It returns null
        /// when the input is empty, the write fails or the file is missing afterwards.
        /// </summary>
        public static string WriteResourceFileBytes(string category, string key, string extension, byte[] bytes)
        {
            if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(key) || bytes == null || bytes.Length == 0)
            {
                return null;
            }

            try
            {
                var path = GetResourcePath(category, key, extension);
                EnsureDirectory(Path.GetDirectoryName(path));
                WriteResourceWithMaintenance(path, bytes);
                return File.Exists(path) ? path : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same as the two-argument RemoveResource, but for a file stored with the given extension.
        /// </summary>
        public static void RemoveResource(string category, string key, string extension)
        {
            if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            try
            {
                DeleteTrackedResourceFile(GetResourcePath(category, key, extension));
            }
            catch
            {
            }
        }


        /// <summary>
        /// Value type of the memory cache; Data is held as object so one dictionary can hold every
        /// T.
        /// </summary>
        private sealed class MemoryJsonEntry
        {
            public DateTime SavedAtUtc { get; set; }
            public DateTime LastAccessUtc { get; set; }
            public object Data { get; set; }
        }

        /// <summary>
        /// On-disk wrapper for cached JSON. It keeps the schema version and save time next to the
        /// data, so a read can reject outdated or over-age files.
        /// </summary>
        private sealed class JsonCacheEnvelope<T>
        {
            public int SchemaVersion { get; set; }
            public DateTime SavedAtUtc { get; set; }
            public T Data { get; set; }
        }

        /// <summary>
        /// Runs all maintenance in order: memory trim, metadata ageing, resource ageing and size
        /// cap, temporary files, and empty folders. Empty folders come last so folders emptied by
        /// the earlier steps are removed in the same run. The disk steps catch their own errors.
        /// </summary>
        public static void Cleanup()
        {
            lock (cacheLock)
            {
                TrimJsonMemoryCacheLocked();
            }

            CleanupMetadataCache();
            CleanupResourceCache();
            CleanupTemporaryFiles();
            CleanupEmptyDirectories();
        }

        /// <summary>
        /// Runs Cleanup on a thread-pool thread; the two locks let it overlap with reads and
        /// writes.
        /// </summary>
        public static Task CleanupAsync()
        {
            return Task.Run(() => Cleanup());
        }

        /// <summary>
        /// Deletes .json files whose last write is older than the metadata retention; memory
        /// entries are aged separately by the trim that runs first.
        /// </summary>
        private static void CleanupMetadataCache()
        {
            try
            {
                if (!Directory.Exists(MetadataRoot))
                {
                    return;
                }

                var files = Directory.GetFiles(MetadataRoot, "*.json", SearchOption.AllDirectories);
                var now = DateTime.UtcNow;
                foreach (var file in files)
                {
                    try
                    {
                        var lastWriteTimeUtc = File.GetLastWriteTimeUtc(file);
                        if (now - lastWriteTimeUtc > MetadataMaximumRetention)
                        {
                            File.Delete(file);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Takes resourceCacheLock so this cleanup cannot interleave with a write that is updating
        /// the running total.
        /// </summary>
        private static void CleanupResourceCache()
        {
            lock (resourceCacheLock)
            {
                CleanupResourceCacheCore();
            }
        }

        /// <summary>
        /// The caller must hold resourceCacheLock. Deletes resources past retention, then sums the
        /// remaining sizes. If the sum exceeds 5 GiB, it deletes files in order of oldest access
        /// until the sum fits. Sets the running total to the result, or to -1 if enumeration fails
        /// so the next write recounts.
        /// </summary>
        private static void CleanupResourceCacheCore()
        {
            try
            {
                if (!Directory.Exists(ResourcesRoot))
                {
                    // No folder means nothing is cached, so the total is known to be zero.
                    trackedResourceCacheBytes = 0L;
                    return;
                }

                var files = Directory.GetFiles(ResourcesRoot, "*", SearchOption.AllDirectories)
                    .Where(filePath => !filePath.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                var now = DateTime.UtcNow;
                foreach (var file in files)
                {
                    try
                    {
                        var lastWriteTimeUtc = File.GetLastWriteTimeUtc(file);
                        if (now - lastWriteTimeUtc > ResourceMaximumRetention)
                        {
                            // Deleted directly rather than through DeleteTrackedResourceFile,
                            // because the total is rebuilt from the remaining files below.
                            File.Delete(file);
                        }
                    }
                    catch
                    {
                    }
                }

                // Listing the files again after the deletions gives the set the size total is
                // built from.
                var liveFiles = Directory.GetFiles(ResourcesRoot, "*", SearchOption.AllDirectories)
                    .Where(filePath => !filePath.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                var fileInfos = new List<FileInfo>();
                long totalBytes = 0L;
                foreach (var file in liveFiles)
                {
                    try
                    {
                        var info = new FileInfo(file);
                        if (!info.Exists)
                        {
                            continue;
                        }

                        fileInfos.Add(info);
                        totalBytes += info.Length;
                    }
                    catch
                    {
                    }
                }

                if (totalBytes <= MaximumResourceCacheBytes)
                {
                    trackedResourceCacheBytes = totalBytes;
                    return;
                }

                // Sorted by oldest access first. Example: a 5.2 GiB total with files of 0.1, 0.3
                // and 0.5 GiB in that order deletes the first two, leaving 4.8 GiB, and the loop
                // stops.
                fileInfos = fileInfos
                    .OrderBy(info => GetSafeLastAccessTimeUtc(info))
                    .ToList();

                foreach (var info in fileInfos)
                {
                    if (totalBytes <= MaximumResourceCacheBytes)
                    {
                        break;
                    }

                    try
                    {
                        var length = info.Length;
                        info.Delete();
                        // Subtracted only after Delete succeeds; a file that cannot be deleted
                        // still counts toward the total.
                        totalBytes -= length;
                    }
                    catch
                    {
                    }
                }

                trackedResourceCacheBytes = Math.Max(0L, totalBytes);
            }
            catch
            {
                // -1 marks the total as unknown, so WriteResourceWithMaintenance recalculates it.
                trackedResourceCacheBytes = -1L;
            }
        }

        /// <summary>
        /// Deletes .tmp files anywhere under the cache root once they are over an hour old; younger
        /// ones may belong to a write still in progress.
        /// </summary>
        private static void CleanupTemporaryFiles()
        {
            try
            {
                if (!Directory.Exists(CacheRoot))
                {
                    return;
                }

                var files = Directory.GetFiles(CacheRoot, "*.tmp", SearchOption.AllDirectories);
                var now = DateTime.UtcNow;
                foreach (var file in files)
                {
                    try
                    {
                        var lastWriteTimeUtc = File.GetLastWriteTimeUtc(file);
                        if (now - lastWriteTimeUtc > TimeSpan.FromHours(1))
                        {
                            File.Delete(file);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes empty folders under the cache root, deepest first.
        /// </summary>
        private static void CleanupEmptyDirectories()
        {
            try
            {
                if (!Directory.Exists(CacheRoot))
                {
                    return;
                }

                var directories = Directory.GetDirectories(CacheRoot, "*", SearchOption.AllDirectories)
                    .OrderByDescending(directory => directory.Length)
                    .ToArray();

                foreach (var directory in directories)
                {
                    try
                    {
                        if (!Directory.EnumerateFileSystemEntries(directory).Any())
                        {
                            // Non-recursive Delete; if an entry appeared in the meantime it
                            // throws, and the catch skips that folder.
                            Directory.Delete(directory);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Example: category "pages" and key "book1" give "pages|book1".
        /// </summary>
        private static string BuildMemoryKey(string category, string key)
        {
            return category + "|" + key;
        }

        private static string GetMetadataPath(string category, string key)
        {
            // Keys are hashed so that any key string becomes a fixed 64-character file name.
            return Path.Combine(MetadataRoot, MakeSafeCategory(category), HashKey(key) + ".json");
        }

        private static string GetResourcePath(string category, string key)
        {
            // Resources written without an extension use .bin. The extension overload falls back
            // to the same name for unsupported types, so both overloads then refer to one file.
            return Path.Combine(ResourcesRoot, MakeSafeCategory(category), HashKey(key) + ".bin");
        }

        private static string GetResourcePath(string category, string key, string extension)
        {
            var normalizedExtension = NormalizeResourceExtension(extension);
            return Path.Combine(ResourcesRoot, MakeSafeCategory(category), HashKey(key) + normalizedExtension);
        }

        /// <summary>
        /// Examples: "MP3" becomes ".mp3", " .Wav " becomes ".wav", and "flac" or a blank value
        /// becomes ".bin". Only the six listed audio extensions are kept.
        /// </summary>
        private static string NormalizeResourceExtension(string extension)
        {
            if (string.IsNullOrWhiteSpace(extension))
            {
                return ".bin";
            }

            extension = extension.Trim().ToLowerInvariant();
            if (!extension.StartsWith("."))
            {
                extension = "." + extension;
            }

            if (extension == ".mp3" || extension == ".m4a" || extension == ".aac" ||
                extension == ".wav" || extension == ".wma" || extension == ".ogg")
            {
                return extension;
            }

            return ".bin";
        }

        /// <summary>
        /// Keeps letters, digits, '-' and '_', and replaces every other character with '_', so
        /// "a.b" and "a b" both become "a_b". A blank category becomes "default".
        /// </summary>
        private static string MakeSafeCategory(string category)
        {
            if (string.IsNullOrWhiteSpace(category))
            {
                return "default";
            }

            var builder = new StringBuilder();
            foreach (var character in category)
            {
                if (char.IsLetterOrDigit(character) || character == '-' || character == '_')
                {
                    builder.Append(character);
                }
                else
                {
                    builder.Append('_');
                }
            }

            return builder.Length == 0 ? "default" : builder.ToString();
        }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 key as 64 lowercase hex characters; a null key is
        /// hashed as an empty string.
        /// </summary>
        private static string HashKey(string key)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(key ?? "");
                var hashBytes = sha.ComputeHash(bytes);
                var builder = new StringBuilder(hashBytes.Length * 2);
                foreach (var value in hashBytes)
                {
                    builder.Append(value.ToString("x2"));
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Skips a blank path; CreateDirectory also creates any missing parent folders.
        /// </summary>
        private static void EnsureDirectory(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                return;
            }

            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        private static void WriteTextAtomic(string filePath, string text)
        {
            EnsureDirectory(Path.GetDirectoryName(filePath));
            var temporaryPath = filePath + ".tmp";

            try
            {
                File.WriteAllText(temporaryPath, text ?? "", new UTF8Encoding(false));
                ReplaceFile(temporaryPath, filePath);
            }
            finally
            {
                TryDeleteFile(temporaryPath);
            }
        }

        /// <summary>
        /// The caller supplies the final path. Under resourceCacheLock, this writes the file and
        /// adjusts the running total by the size difference. It then runs a full resource cleanup
        /// when the total exceeds 5 GiB or 25 writes have passed.
        /// </summary>
        private static void WriteResourceWithMaintenance(string filePath, byte[] bytes)
        {
            if (string.IsNullOrWhiteSpace(filePath) || bytes == null || bytes.Length == 0)
            {
                return;
            }

            lock (resourceCacheLock)
            {
                // A total of -1 is unknown, so it is recounted from disk before the difference is
                // applied.
                if (trackedResourceCacheBytes < 0L)
                {
                    trackedResourceCacheBytes = CalculateResourceCacheBytes();
                }

                var oldLength = GetSafeFileLength(filePath);
                WriteBytesAtomic(filePath, bytes);
                // Setting the access time makes the new file sort as most recently used.
                TryTouchFile(filePath);
                var newLength = GetSafeFileLength(filePath);
                // Example: a total of 100 bytes with an existing 30-byte file replaced by 50 bytes
                // gives 120. A result below zero means the total drifted from disk, so it is
                // recounted.
                trackedResourceCacheBytes = trackedResourceCacheBytes - oldLength + newLength;
                if (trackedResourceCacheBytes < 0L)
                {
                    trackedResourceCacheBytes = CalculateResourceCacheBytes();
                }

                resourceWriteCount++;
                var isCleanupCheckDue = resourceWriteCount >= CleanupCheckInterval;
                if (trackedResourceCacheBytes > MaximumResourceCacheBytes || isCleanupCheckDue)
                {
                    resourceWriteCount = 0;
                    CleanupResourceCacheCore();
                }
            }
        }

        /// <summary>
        /// Sums the sizes of non-.tmp files under Resources. Files that fail to stat are skipped,
        /// so after errors the result can be lower than the real size.
        /// </summary>
        private static long CalculateResourceCacheBytes()
        {
            long total = 0L;
            try
            {
                if (!Directory.Exists(ResourcesRoot))
                {
                    return 0L;
                }

                foreach (var file in Directory.GetFiles(ResourcesRoot, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        if (file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        var info = new FileInfo(file);
                        if (info.Exists && info.Length > 0L)
                        {
                            total += info.Length;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return total;
        }

        /// <summary>
        /// Returns 0 for a blank path, a missing file or any error, so callers can subtract the
        /// result without further checks.
        /// </summary>
        private static long GetSafeFileLength(string filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    return 0L;
                }

                var info = new FileInfo(filePath);
                return info.Exists ? Math.Max(0L, info.Length) : 0L;
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>
        /// Deletes a resource and lowers the running total by its size. It does so only when the
        /// file had content, is really gone and the total is known; otherwise the total stays as it
        /// was.
        /// </summary>
        private static void DeleteTrackedResourceFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            lock (resourceCacheLock)
            {
                var oldLength = GetSafeFileLength(filePath);
                TryDeleteFile(filePath);
                if (oldLength > 0L && !File.Exists(filePath) && trackedResourceCacheBytes >= 0L)
                {
                    trackedResourceCacheBytes = Math.Max(0L, trackedResourceCacheBytes - oldLength);
                }
            }
        }

        private static void WriteBytesAtomic(string filePath, byte[] bytes)
        {
            EnsureDirectory(Path.GetDirectoryName(filePath));
            var temporaryPath = filePath + ".tmp";

            try
            {
                File.WriteAllBytes(temporaryPath, bytes);
                ReplaceFile(temporaryPath, filePath);
            }
            finally
            {
                TryDeleteFile(temporaryPath);
            }
        }

        /// <summary>
        /// File.Move does not overwrite an existing target, so the old file is deleted first;
        /// between the two calls the target path briefly has no file.
        /// </summary>
        private static void ReplaceFile(string temporaryPath, string finalPath)
        {
            if (File.Exists(finalPath))
            {
                File.Delete(finalPath);
            }

            File.Move(temporaryPath, finalPath);
        }

        /// <summary>
        /// Swallows every error; callers rely on this in finally blocks and catch handlers.
        /// </summary>
        private static void TryDeleteFile(string filePath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Changes only the last access time; the last write time, which drives expiry, is left
        /// untouched.
        /// </summary>
        private static void TryTouchFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.SetLastAccessTimeUtc(filePath, DateTime.UtcNow);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sort key for eviction. Falls back to the last write time when the access time is
        /// MinValue or more than a day in the future. Returns MinValue for null or unreadable
        /// files, which puts them first in line for deletion.
        /// </summary>
        private static DateTime GetSafeLastAccessTimeUtc(FileInfo info)
        {
            if (info == null)
            {
                return DateTime.MinValue;
            }

            try
            {
                var accessTimeUtc = info.LastAccessTimeUtc;
                if (accessTimeUtc == DateTime.MinValue || accessTimeUtc > DateTime.UtcNow.AddDays(1))
                {
                    return info.LastWriteTimeUtc;
                }

                return accessTimeUtc;
            }
            catch
            {
                try
                {
                    return info.LastWriteTimeUtc;
                }
                catch
                {
                    return DateTime.MinValue;
                }
            }
        }

    }
}
