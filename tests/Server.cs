/*
 * Starts the program as a child dotnet process and lets tests talk to it over HTTP. Each instance
 * owns a temporary root, holding the database file and two media folders, and a free loopback
 * port. Start writes Config to disk as JSON, launches the process and points EnvConfig at the same
 * settings so tests can use DataContext directly. StartAsync then polls api/Version until the
 * server answers, and Dispose kills the process tree and deletes the root.
 */
using bosxixi.Toolkit;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace spfs.Tests
{
    /// <summary>
    /// The built program started as a user starts it (dotnet spfs.dll config.json) on a free port
    /// of 127.0.0.1, with a temporary SQLite file and the folders movies and tvshows.
    /// </summary>
    public sealed class Server : IDisposable
    {
        public readonly string Root = Directory.CreateTempSubdirectory("spfs").FullName;
        public readonly int Port = FreePort();
        /// <summary>
        /// Filled in the constructor but only written to disk by Start, so a test can add keys such
        /// as SPFS_DB_MSSQL between the two calls.
        /// </summary>
        public readonly Dictionary<string, string> Config;
        public readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// Written by the output handler on another thread and read through Output, so both sides
        /// lock it.
        /// </summary>
        readonly StringBuilder output = new StringBuilder();
        Process process;

        public string Url => $"http://127.0.0.1:{Port}";
        public string Output { get { lock (output) return output.ToString(); } }

        /// <summary>
        /// Passing another server's Url as host makes this server's host setting point there, which
        /// is how a test gives the sync a host that is not yet listening.
        /// </summary>
        public Server(string host = null)
        {
            Directory.CreateDirectory(Path.Combine(Root, "movies"));
            Directory.CreateDirectory(Path.Combine(Root, "tvshows"));
            Config = new Dictionary<string, string>
            {
                ["SPFS_DB_SQLITE"] = Path.Combine(Root, "spfs.db"),
                ["SPFS_HOST"] = host ?? Url,
                ["SPFS_IPPORT"] = $"127.0.0.1:{Port}",
                ["SPFS_FOLDER_movies"] = Path.Combine(Root, "movies"),
                ["SPFS_FOLDER_tvshows"] = Path.Combine(Root, "tvshows"),
            };
        }

        /// <summary>
        /// Binding port 0 lets the system pick a free port, which is read back and released before
        /// the server binds it.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Start()
        {
            var config = Path.Combine(Root, "config.json");
            File.WriteAllText(config, Config.ToJSONString());
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = Root };
            // A culture that writes decimals with a comma, as many users' machines do.
            info.Environment["LC_ALL"] = "de_DE.UTF-8";
            info.ArgumentList.Add(typeof(Program).Assembly.Location);
            info.ArgumentList.Add(config);
            process = Process.Start(info);
            // Each line the program prints is appended under the lock, and a test matches Output
            // against expected text.
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            // Rows are seeded and read with the program's own DataContext on the same file.
            EnvConfig.Configs = Config;
        }

        public async Task<Server> StartAsync()
        {
            Start();
            // Connection errors while the program starts are absorbed by Until, so this returns
            // once the server listens and answers 2xx.
            await Until(async () => (await Http.GetAsync(Url + "/api/Version")).IsSuccessStatusCode);
            return this;
        }

        /// <summary>
        /// Polls until the check holds, for at most a minute.
        /// </summary>
        public static async Task Until(Func<Task<bool>> check)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    if (await check()) return;
                }
                catch (HttpRequestException) when (watch.Elapsed.TotalSeconds < 60) { }
                if (watch.Elapsed.TotalSeconds > 60) throw new TimeoutException();
                await Task.Delay(200);
            }
        }

        /// <summary>
        /// SetLength gives the file its size without the test writing any data, so a
        /// 500,000,000-byte file costs little to create.
        /// </summary>
        public string AddFile(string path, long size)
        {
            var full = Path.Combine(Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            using var file = File.Create(full);
            file.SetLength(size);
            return full;
        }

        public Task<HttpResponseMessage> Get(string path) => Http.GetAsync($"{Url}/{path}");

        public async Task<T> GetJson<T>(string path) => (await Http.GetStringAsync($"{Url}/{path}")).FromJSONObject<T>();

        public Task<HttpResponseMessage> Set(string key, string value) => Http.PostAsJsonAsync(Url + "/api/KeyValue/Set", new { key, value });

        /// <summary>
        /// Waits until the sync has saved the run time of count root items.
        /// </summary>
        public Task WaitSyncedAsync(int count) => Until(async () =>
        {
            var response = await Get("api/KeyValue/StartsWith?k=SMF_TheFileSyncTask");
            // A 404 means no run time is saved yet and keeps polling. The count must match
            // exactly, so more rows than expected never end the wait.
            return response.IsSuccessStatusCode && (await response.Content.ReadAsStringAsync()).FromJSONObject<KeyValue[]>().Length == count;
        });

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, and waiting for exit lets the process close
            // the database file before the root folder is deleted.
            process?.Kill(true);
            process?.WaitForExit();
            Directory.Delete(Root, true);
        }
    }
}
