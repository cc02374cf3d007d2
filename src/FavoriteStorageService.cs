/*
 * Keeps book and video favorites in one JSON file under the user's local application data folder.
 * Each query reads the whole file and each change rewrites it. Every change goes through Update,
 * which, under a shared lock, loads the file, applies the change to the in-memory lists and writes
 * a temp file that then replaces the old one. Reads sort newest first by AddedAt. Ids match
 * trimmed and case-insensitively, and adding an existing id replaces the earlier entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Diandu
{
    public class BookFavoriteItem
    {
        public BookCover Book { get; set; }
        public int GradeNumber { get; set; }
        public string Term { get; set; }
        public DateTime AddedAt { get; set; }
    }

    public class VideoFavoriteItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int ResourcesCount { get; set; }
        public int GradeId { get; set; }
        public int SubjectId { get; set; }
        public int VersionId { get; set; }
        public DateTime AddedAt { get; set; }
    }

    //// 收藏保存在 LocalApplicationData/Diandu/favorites.json ////
    internal static class FavoriteStorageService
    {
        /// <summary>
        /// Guards every read and every load-change-write cycle in this process, so two concurrent
        /// updates cannot both load the old file and lose one change.
        /// </summary>
        private static readonly object storageLock = new object();

        private sealed class FavoriteData
        {
            public List<BookFavoriteItem> Books { get; set; } = new List<BookFavoriteItem>();
            public List<VideoFavoriteItem> Videos { get; set; } = new List<VideoFavoriteItem>();
        }

        private static string GetStoragePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Diandu", "favorites.json");
        }

        /// <summary>
        /// Runs only while storageLock is held. A missing file, or a file holding JSON null, gives
        /// empty lists, and malformed JSON throws from JsonConvert to the caller. Entries with no
        /// book or a blank id are dropped here, so they also vanish from the file at the next
        /// Update.
        /// </summary>
        private static FavoriteData Load()
        {
            string path = GetStoragePath();
            if (!File.Exists(path)) return new FavoriteData();
            FavoriteData data = JsonConvert.DeserializeObject<FavoriteData>(File.ReadAllText(path, Encoding.UTF8)) ?? new FavoriteData();
            data.Books = (data.Books ?? new List<BookFavoriteItem>()).Where(item => item != null && item.Book != null && !string.IsNullOrWhiteSpace(item.Book.bookid)).ToList();
            data.Videos = (data.Videos ?? new List<VideoFavoriteItem>()).Where(item => item != null && !string.IsNullOrWhiteSpace(item.Id)).ToList();
            return data;
        }

        private static void Update(Action<FavoriteData> change)
        {
            lock (storageLock)
            {
                FavoriteData data = Load();
                change(data);
                string path = GetStoragePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The new content is written in full to favorites.json.tmp before the old file is
                // removed, as UTF-8 without a byte order mark, which Load reads back with
                // Encoding.UTF8.
                File.WriteAllText(path + ".tmp", JsonConvert.SerializeObject(data, Formatting.Indented), new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(path + ".tmp", path);
            }
        }

        private static bool SameId(string left, string right)
        {
            // Null counts as empty and both sides are trimmed, so " AB12 " matches "ab12". A blank
            // id never matches a stored one because Load drops blank ids.
            return string.Equals((left ?? "").Trim(), (right ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static List<BookFavoriteItem> GetBookFavorites()
        {
            lock (storageLock) return Load().Books.OrderByDescending(item => item.AddedAt).ToList();
        }

        public static bool IsBookFavorite(string bookId)
        {
            return GetBookFavorites().Any(item => SameId(item.Book.bookid, bookId));
        }

        public static void AddBookFavorite(BookFavoriteItem favorite)
        {
            Update(data =>
            {
                // Removing any entry with the same id before adding keeps one entry per book and
                // gives a re-added book its new AddedAt, which moves it to the top of
                // GetBookFavorites.
                data.Books.RemoveAll(item => SameId(item.Book.bookid, favorite.Book.bookid));
                data.Books.Add(favorite);
            });
        }

        public static void RemoveBookFavorite(string bookId)
        {
            Update(data => data.Books.RemoveAll(item => SameId(item.Book.bookid, bookId)));
        }

        public static List<VideoFavoriteItem> GetVideoFavorites()
        {
            lock (storageLock) return Load().Videos.OrderByDescending(item => item.AddedAt).ToList();
        }

        public static bool IsVideoFavorite(string videoId)
        {
            return GetVideoFavorites().Any(item => SameId(item.Id, videoId));
        }

        public static void AddVideoFavorite(VideoFavoriteItem favorite)
        {
            Update(data =>
            {
                data.Videos.RemoveAll(item => SameId(item.Id, favorite.Id));
                data.Videos.Add(favorite);
            });
        }

        public static void RemoveVideoFavorite(string videoId)
        {
            Update(data => data.Videos.RemoveAll(item => SameId(item.Id, videoId)));
        }
    }
}
