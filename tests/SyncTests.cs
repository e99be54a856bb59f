/*
 * Drives full sync runs through api/Task on a running server and checks what they store: matched
 * videos and their urls, stored corrections, the answers when the host is unreachable or a run is
 * busy, and the SignalR log relay. Files are placed with AddFile before a run. The tests learn
 * that a run has ended from the SMF_TheFileSyncTask run times or from the printed output.
 */
using bosxixi.Toolkit;
using Microsoft.AspNetCore.SignalR.Client;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace spfs.Tests
{
    public class SyncTests
    {
        [Fact]
        public async Task SyncStoresMatchedVideosWithUrlsThatOpenThenSkipsJustRunItems()
        {
            using var server = await new Server().StartAsync();
            server.AddFile("movies/The Matrix (1999)/main.mkv", 500_000_000);
            server.AddFile("movies/The Matrix (1999)/sample.mkv", 1000);
            server.AddFile("movies/Inception.2010.1080p.mkv", 1000);
            server.AddFile("movies/readme.txt", 1000);
            // The readme is not a video and this film matches no title, so neither reaches
            // LowSpeed. Five root items still get run times: the Matrix folder, three movie files
            // and the Breaking Bad folder.
            server.AddFile("movies/Unknown.Film.2001.mkv", 1000);
            server.AddFile("tvshows/Breaking Bad/Breaking.Bad.S01E02.720p.mkv", 1000);

            // The task answers at once with the host and version, so the stored results are
            // awaited separately.
            Assert.Equal($"{{\"host\":\"{server.Url}\",\"spfs\":\"1.1.1.0\"}}", await server.Http.GetStringAsync(server.Url + "/api/Task"));
            await server.WaitSyncedAsync(5);

            Assert.Equal(new[] { "tt0133093", "tt0903747", "tt1375666" }, (await server.GetJson<string[]>("api/Finder/LowSpeed")).OrderBy(c => c));
            var episode = Assert.Single(await server.GetJson<TheFile[]>("api/Finder/GetFiles?id=tt0903747"));
            Assert.Equal((1, 2), (episode.Season, episode.Episode));
            // The large main file takes its parent folder's title; the sample does not.
            var movie = Assert.Single(await server.GetJson<TheFile[]>("api/Finder/GetFiles?id=tt0133093"));
            Assert.Equal("main.mkv", movie.FileName);
            // Only the headers are read. A Content-Length of 500,000,000 shows that the stored url
            // reaches the real file through the static file route.
            using (var file = await server.Http.GetAsync(movie.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                Assert.Equal(500_000_000, file.Content.Headers.ContentLength);
            }

            server.AddFile("tvshows/Breaking Bad/Breaking.Bad.S01E03.720p.mkv", 1000);
            await server.Http.GetStringAsync(server.Url + "/api/Task");
            // The second run prints IsJustRunned for each of the five root items and skips them,
            // so the new S01E03 episode is not stored.
            await Server.Until(async () => Regex.Matches(server.Output, "IsJustRunned: ").Count == 5);
            Assert.Equal(HttpStatusCode.NotFound, (await server.Get("api/Finder/GetFiles?id=tt0903747&s=1&e=3")).StatusCode);
        }

        [Fact]
        public async Task StoredCorrectionTakesPriorityOverTheNameAndClearsVerify()
        {
            using var server = await new Server().StartAsync();
            server.AddFile("movies/Inception.mkv", 1000);
            // The correction key is SMF_CorrectIMDbId_ followed by the stable hash of name_size,
            // written as a decimal string.
            await server.Set("SMF_CorrectIMDbId_" + "Inception.mkv_1000".GetStringStableHashCode(), "tt0133093");

            await server.Http.GetStringAsync(server.Url + "/api/Task");
            await server.WaitSyncedAsync(1);

            var file = Assert.Single(await server.GetJson<TheFile[]>("api/Finder/GetFilesNewlyAdded"));
            Assert.Equal(("tt0133093", false), (file.IMDbID, file.RequiredVerify));
        }

        [Fact]
        public async Task UnreachableHostAndBusySyncAnswer400AndReleaseTheLock()
        {
            using var host = new Server();
            using var server = await new Server(host.Url).StartAsync();
            // A thousand files make the run last, so the second call right after a successful one
            // finds it still running.
            for (var i = 0; i < 1000; i++) server.AddFile($"movies/{i}.txt", 1);

            var unreachable = await server.Get("api/Task");
            // The host setting names the second server, which is not started yet, so the task
            // answers 400 with the url it could not reach.
            Assert.Equal(HttpStatusCode.BadRequest, unreachable.StatusCode);
            Assert.Contains("unable to reach host: " + host.Url, await unreachable.Content.ReadAsStringAsync());

            await host.StartAsync();
            Assert.Equal(HttpStatusCode.OK, (await server.Get("api/Task")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await server.Get("api/Task")).StatusCode);
            // Once the run ends the lock is released, and a new call succeeds again.
            await Server.Until(async () => (await server.Get("api/Task")).IsSuccessStatusCode);
        }

        [Fact]
        public async Task LogHubRelaysTheSyncLogAndClientMessages()
        {
            using var server = await new Server().StartAsync();
            var hub = new HubConnectionBuilder().WithUrl(server.Url + "/LogHub").Build();
            var lines = new ConcurrentQueue<string>();
            // Each relayed line is recorded as user, colon, message. The sync's own log arrives
            // under the user Utils.
            hub.On<string, string>("ReceiveMessage", (user, message) => lines.Enqueue(user + ": " + message));
            await hub.StartAsync();

            await server.Http.GetStringAsync(server.Url + "/api/Task");
            await hub.InvokeAsync("SendMessage", "me", "hello");
            await Server.Until(async () => lines.Contains("Utils: TheFileSyncTask v1.2") && lines.Contains("me: hello"));
            await hub.DisposeAsync();
        }
    }
}
