/*
 * Checks the api/KeyValue endpoints on a running server. Set adds a key or replaces its value.
 * StartsWith matches whole '_' separated segments and fills P0 to P2 from them. Deleting by prefix
 * needs more than two segments. Purge reports counts over SMF_DownloadTasks rows and then marks
 * them.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace spfs.Tests
{
    public class KeyValueTests
    {
        [Fact]
        public async Task SetAddsOrUpdatesAndStartsWithMatchesSegments()
        {
            using var server = await new Server().StartAsync();
            // The second Set on the same key replaces the value instead of adding a row, so
            // StartsWith later returns a single row holding v2.
            await server.Set("A_B_C", "v");
            await server.Set("A_B_C", "v2");
            await server.Set("A_BB_C", "w");

            var row = Assert.Single(await server.GetJson<KeyValue[]>("api/KeyValue/StartsWith?k=A_B_C"));
            Assert.Equal(("v2", "A", "B", "C"), (row.Value, row.P0, row.P1, row.P2));
            // A_BB_C starts with A_B but its second segment is BB.
            Assert.Equal("A_B_C", Assert.Single(await server.GetJson<KeyValue[]>("api/KeyValue/StartsWith?k=A_B")).Key);
            // A trailing '_' gives the same single match as A_B, so the empty last segment adds no
            // condition.
            Assert.Equal("A_B_C", Assert.Single(await server.GetJson<KeyValue[]>("api/KeyValue/StartsWith?k=A_B_")).Key);
            Assert.Equal(HttpStatusCode.NotFound, (await server.Get("api/KeyValue/StartsWith?k=X")).StatusCode);
        }

        [Fact]
        public async Task DeleteRemovesOnlyKeysOfMoreThanTwoSegments()
        {
            using var server = await new Server().StartAsync();
            await server.Set("A_B_C", "v");
            await server.Set("A_B_D", "v");

            // A two-segment prefix still answers 200 but removes nothing, as the count of 2 that
            // follows shows. A three-segment key removes only its own row.
            Assert.Equal(HttpStatusCode.OK, (await server.Http.DeleteAsync(server.Url + "/api/KeyValue/StartsWith?k=A_B")).StatusCode);
            Assert.Equal(2, (await server.GetJson<KeyValue[]>("api/KeyValue/StartsWith?k=A_B")).Length);
            Assert.Equal(HttpStatusCode.OK, (await server.Http.DeleteAsync(server.Url + "/api/KeyValue/StartsWith?k=A_B_C")).StatusCode);
            Assert.Equal("A_B_D", Assert.Single(await server.GetJson<KeyValue[]>("api/KeyValue/StartsWith?k=A_B")).Key);
        }

        [Fact]
        public async Task PurgeCountsThenMarksDownloadTasks()
        {
            using var server = await new Server().StartAsync();
            using (var context = new DataContext())
            {
                // The stored file with IMDbID tt1 is what lets SMF_DownloadTasks_tt1 count as
                // existing once Purge has marked the rows.
                context.Files.Add(new TheFile { Key = "f", IMDbID = "tt1" });
                context.SaveChanges();
            }
            // The values 0, 0 and 2 give the counts 2 not completed, 0 existing and 1 deleted on
            // the first two calls.
            await server.Set("SMF_DownloadTasks_tt1", "0");
            await server.Set("SMF_DownloadTasks_tt2", "0");
            await server.Set("SMF_DownloadTasks_tt3", "2");

            Assert.Equal("{\"notComplatedCount\":2,\"existCount\":0,\"deletedCount\":1}", await server.Http.GetStringAsync(server.Url + "/api/KeyValue/Purge?action=0"));
            // The counts are taken before the marks.
            Assert.Equal("{\"notComplatedCount\":2,\"existCount\":0,\"deletedCount\":1}", await server.Http.GetStringAsync(server.Url + "/api/KeyValue/Purge?action=1"));
            // After the marks, one row counts as not completed and one as existing, and the value
            // under tt2 now reads 2.
            Assert.Equal("{\"notComplatedCount\":1,\"existCount\":1,\"deletedCount\":1}", await server.Http.GetStringAsync(server.Url + "/api/KeyValue/Purge?action=12"));
            Assert.Equal("2", (await server.GetJson<KeyValue[]>("api/KeyValue/StartsWith?k=SMF_DownloadTasks_tt2"))[0].Value);
        }
    }
}
