using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;

namespace Diandu
{
    public class DiandutongBookInitResult
    {
        public string Title { get; set; }
        public List<ReaderPageSummary> Pages { get; set; }
        public DiandutongDirectPageData FirstPage { get; set; }
    }

    public class DiandutongDirectPageData
    {
        public int PageNum { get; set; }
        public int PageIndex { get; set; }
        public string ImageUrl { get; set; }
        public List<ReaderHotspot> Hotspots { get; set; }
    }

    public class DiandutongAjaxPageResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("pageNum")]
        public int PageNum { get; set; }

        [JsonProperty("pageIndex")]
        public int PageIndex { get; set; }

        [JsonProperty("image")]
        public string Image { get; set; }

        [JsonProperty("audioDir")]
        public string AudioDirectory { get; set; }

        [JsonProperty("hotspots")]
        public List<ReaderHotspot> Hotspots { get; set; }
    }

    public class E63ApiResponse<T>
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("msg")]
        public string Message { get; set; }

        [JsonProperty("data")]
        public T Data { get; set; }
    }

    public class E63BookInitData
    {
        [JsonProperty("book")]
        public E63BookInfo Book { get; set; }

        [JsonProperty("pages")]
        public List<E63BookPageData> Pages { get; set; }
    }

    public class E63BookInfo
    {
        [JsonProperty("bookid")]
        public string BookId { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }
    }

    public class E63BookPageData
    {
        [JsonProperty("bookid")]
        public string BookId { get; set; }

        [JsonProperty("bookTitle")]
        public string BookTitle { get; set; }

        [JsonProperty("pageNum")]
        [JsonConverter(typeof(FlexibleIntegerConverter))]
        public int PageNum { get; set; }

        [JsonProperty("pageIndex")]
        [JsonConverter(typeof(FlexibleIntegerConverter))]
        public int PageIndex { get; set; }

        [JsonProperty("dir")]
        public string Dir { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("imageUrl")]
        public string ImageUrl { get; set; }

        [JsonProperty("hotspots")]
        public List<ReaderHotspot> Hotspots { get; set; }
    }
}
