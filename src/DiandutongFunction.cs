/*
 * Defines the data shapes for the reader's books. These are results and page data passed to the
 * viewer, JSON response shapes whose wire names are set by JsonProperty, and a converter that
 * accepts an integer written as either a number or a string. E63BookPageData uses that converter
 * for its page number and index.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using Newtonsoft.Json;

namespace Diandu
{
    /// <summary>
    /// Groups the book title, the page list for the contents dialog and the data of the first page.
    /// </summary>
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

    /// <summary>
    /// Wire names are lowercase; AudioDirectory reads the "audioDir" key.
    /// </summary>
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

    /// <summary>
    /// Generic wrapper that holds a numeric code and a message next to a payload of type T.
    /// </summary>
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

        /// <summary>
        /// With the converter, both 12 and "12" deserialize to 12.
        /// </summary>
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

    //// 目录中的一页：目录对话框显示 ToString() ////
    public class ReaderPageSummary
    {
        public int PageNum { get; set; }
        public string Title { get; set; }

        public override string ToString()
        {
            // Example: PageNum 3 and Title " Unit 1 " give "第 3 页    Unit 1"; a blank title gives
            // just "第 3 页".
            return "第 " + PageNum + " 页" + (string.IsNullOrWhiteSpace(Title) ? "" : "    " + Title.Trim());
        }
    }

    //// 热点：坐标为页面图片宽高的比例 ////
    public class ReaderHotspot
    {
        [JsonProperty("x1")]
        public double X1 { get; set; }

        [JsonProperty("y1")]
        public double Y1 { get; set; }

        [JsonProperty("x2")]
        public double X2 { get; set; }

        [JsonProperty("y2")]
        public double Y2 { get; set; }

        [JsonProperty("audio")]
        public string Audio { get; set; }

        [JsonProperty("translation")]
        public string Translation { get; set; }
    }

    public class DiandutongVideoItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int ResourcesCount { get; set; }
    }

    //// 整数可以是 JSON 数字，也可以是数字字符串 ////
    public class FlexibleIntegerConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Newtonsoft consults this only when the converter is registered with a serializer;
            // the property attributes apply the converter directly.
            return objectType == typeof(int);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            int value;
            // Float tokens are rounded to the nearest integer with ties to even, so 3.7 gives 4
            // and 2.5 gives 2; values outside the int range throw.
            if (reader.TokenType == JsonToken.Integer || reader.TokenType == JsonToken.Float) return Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
            // Example: " 12 " gives 12, while "12.0" or "abc" fails to parse and falls through to
            // 0.
            if (reader.TokenType == JsonToken.String && int.TryParse(((string)reader.Value).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return value;
            // Null, boolean and any other token also yield 0.
            return 0;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Always written as a JSON number, never as a string.
            writer.WriteValue((int)value);
        }
    }
}
