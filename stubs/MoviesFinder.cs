// Replacement for the outside MoviesFinder library, which no registry serves: an HTTP client of
// the key-value API at Host, the same API this server offers under api/KeyValue.
using bosxixi.Toolkit;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace MoviesFinder
{
    public class KeyValue
    {
        public string Value { get; set; }
        public string P2 { get; set; }
    }

    public class FinderServiceX
    {
        static readonly HttpClient http = new HttpClient();

        public static string Host { get; set; }

        /// <summary>
        /// The callers' arguments pick nothing here: every instance talks to Host.
        /// </summary>
        public static FinderServiceX Create(string name = null, int index = 0, object options = null) => new FinderServiceX();

        /// <summary>
        /// The rows whose key starts with key, or null when there are none.
        /// </summary>
        public async Task<KeyValue[]> GetValuesAsync(string key)
        {
            var response = await http.GetAsync($"{Host}/api/KeyValue/StartsWith?k={Uri.EscapeDataString(key)}");
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
            response.EnsureSuccessStatusCode();
            return (await response.Content.ReadAsStringAsync()).FromJSONObject<KeyValue[]>();
        }

        public async Task<bool> SetValueAsync(string key, string value)
        {
            var body = new StringContent(new { key, value }.ToJSONString(), Encoding.UTF8, "application/json");
            var response = await http.PostAsync($"{Host}/api/KeyValue/Set", body);
            return response.IsSuccessStatusCode;
        }
    }
}
