// Replacement for the outside bosxixi.Toolkit library, which no registry serves: only the
// members this program calls, written from their callers.
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace bosxixi.Toolkit
{
    public static class Extensions
    {
        static readonly HttpClient http = new HttpClient();

        public static bool IsNull(this object o) => o == null;

        public static bool IsNullOrCountEqualsZero(this IEnumerable source) => source == null || !source.GetEnumerator().MoveNext();

        public static bool IsNotNullOrCountEqualsZero(this IEnumerable source) => !source.IsNullOrCountEqualsZero();

        public static bool IsNullOrEmptyString(this string s) => string.IsNullOrEmpty(s);

        public static bool IsNotNullOrEmptyString(this string s) => !string.IsNullOrEmpty(s);

        public static string ToJSONString(this object o) => JsonConvert.SerializeObject(o);

        public static T FromJSONObject<T>(this string json) => JsonConvert.DeserializeObject<T>(json);

        public static string FromBase64(this string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64));

        /// <summary>
        /// 32-bit FNV-1a over the UTF-8 bytes, read as a signed int: the same in every process.
        /// </summary>
        public static int GetStableHashCode(this string s)
        {
            uint hash = 2166136261;
            foreach (var b in Encoding.UTF8.GetBytes(s))
            {
                hash = (hash ^ b) * 16777619;
            }
            return unchecked((int)hash);
        }

        public static string GetStringStableHashCode(this string s) => s.GetStableHashCode().ToString();

        /// <summary>
        /// The body of a GET, or null when the host can't be reached or does not answer 2xx.
        /// </summary>
        public static async Task<string> GetUrlStringAsync(this string url)
        {
            try
            {
                return await http.GetStringAsync(url);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public static class NZDateTime
    {
        static readonly TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById("Pacific/Auckland");

        public static DateTimeOffset Now => TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone);
    }
}

namespace bosxixi.Toolkit.Db { }

namespace bosxixi.Toolkit14 { }

namespace Norsavan.DotNet.Toolkit { }
