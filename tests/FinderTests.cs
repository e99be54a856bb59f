/*
 * Runs the built server and checks the api/Finder look-ups, first against an empty database and
 * then against two files seeded straight into the same SQLite file through DataContext. The seeded
 * files differ in verify flag, season and episode, duration and entry state, so that most look-ups
 * return exactly one of them and a wrong filter fails an Assert.Single.
 */
using bosxixi.Toolkit;
using bosxixi.ScorpioPlayer.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Xunit;

namespace spfs.Tests
{
    public class FinderTests
    {
        /// <summary>
        /// These are the parameterless Finder look-ups. The first test expects each of them to
        /// answer 404, not an empty list, when no files are stored.
        /// </summary>
        static readonly string[] lists = { "GetFilesRequiredVerify", "GetFilesNewlyAdded", "GetFilesDurationEmpty", "NewHighSpeed", "TVShows", "LowSpeed" };

        [Fact]
        public async Task EveryLookupAnswers404OnAnEmptyDatabase()
        {
            using var server = await new Server().StartAsync();

            foreach (var path in lists.Append("GetFiles?id=tt1"))
            {
                Assert.Equal(HttpStatusCode.NotFound, (await server.Get("api/Finder/" + path)).StatusCode);
            }
            // The POST form of GetFiles takes a JSON array of ids, and with nothing stored it also
            // answers 404.
            Assert.Equal(HttpStatusCode.NotFound, (await server.Http.PostAsJsonAsync(server.Url + "/api/Finder/GetFiles", new[] { "tt1" })).StatusCode);
        }

        [Fact]
        public async Task LookupsAnswerTheStoredFiles()
        {
            using var server = await new Server().StartAsync();
            var now = DateTimeOffset.Now;
            using (var context = new DataContext())
            {
                // The source is added first so the entries' AccessSourceKey names an existing row.
                context.AccessSources.Add(new AccessSource { Key = "movies", ContentSource = ContentSource.FileServer, IsActive = true });
                // File a is a movie that needs verifying and has an active entry. File b is an
                // episode with a duration and an inactive entry. Both have the same RecordCreated.
                context.Files.Add(new TheFile { Key = "a", IMDbID = "tt1", RequiredVerify = true, RecordCreated = now, Entries = new List<AccessEntry> { new AccessEntry { Key = "a1", Url = "http://x/a", AccessSourceKey = "movies", IsActive = true } } });
                context.Files.Add(new TheFile { Key = "b", IMDbID = "tt2", Season = 1, Episode = 2, DurationSeconds = 60, RecordCreated = now, Entries = new List<AccessEntry> { new AccessEntry { Key = "b1", Url = "http://x/b", AccessSourceKey = "movies", IsActive = false } } });
                context.SaveChanges();
            }

            // Season and episode narrow the id. id=tt2&s=1&e=2 finds b, while s=2 alone matches
            // nothing and answers 404, as does a request with no id at all.
            Assert.Equal("http://x/b", Assert.Single(await server.GetJson<TheFile[]>("api/Finder/GetFiles?id=tt2&s=1&e=2")).Url);
            Assert.Equal(HttpStatusCode.NotFound, (await server.Get("api/Finder/GetFiles?id=tt2&s=2")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await server.Get("api/Finder/GetFiles")).StatusCode);
            // An id with no stored file, here tt9, is left out of the answer and does not fail the
            // request.
            var posted = await server.Http.PostAsJsonAsync(server.Url + "/api/Finder/GetFiles", new[] { "tt1", "tt9" });
            Assert.Equal("http://x/a", Assert.Single((await posted.Content.ReadAsStringAsync()).FromJSONObject<TheFile[]>()).Url);

            Assert.Equal("a", Assert.Single(await server.GetJson<TheFile[]>("api/Finder/GetFilesRequiredVerify")).Key);
            Assert.Equal("b", Assert.Single(await server.GetJson<TheFile[]>("api/Finder/GetFilesNewlyAdded")).Key);
            Assert.Equal("a", Assert.Single(await server.GetJson<TheFile[]>("api/Finder/GetFilesDurationEmpty")).Key);
            Assert.Equal("b", Assert.Single(await server.GetJson<TheFile[]>("api/Finder/TVShows")).Key);
            // Only the active entry of a content source 3 counts.
            Assert.Equal("tt1", await server.Http.GetStringAsync(server.Url + "/api/Finder/NewHighSpeed"));
            // LowSpeed lists the ids of both files, whether their entry is active or not. The
            // order is not fixed, so it is sorted before comparing.
            Assert.Equal(new[] { "tt1", "tt2" }, (await server.GetJson<string[]>("api/Finder/LowSpeed")).OrderBy(c => c));
        }
    }
}
