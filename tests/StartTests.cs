/*
 * Starts the server and checks what it prints and answers at start-up: the settings it echoes,
 * with the SQL Server connection string masked, the version string and the configured folders.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace spfs.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task StartsFromConfigAndAnswersVersionAndFolders()
        {
            using var server = await new Server().StartAsync();

            // The program prints its settings as JSON on standard output, keyed by setting name.
            Assert.Contains("\"SPFS_FOLDER_movies\":", server.Output);
            using (var context = new DataContext())
            {
                Assert.Empty(context.Files.ToList());
            }
            Assert.Equal("1.1.1.0", await server.Http.GetStringAsync(server.Url + "/api/Version"));
            var folders = await server.GetJson<Dictionary<string, string>>("api/Folders");
            Assert.Equal(new[] { "movies", "tvshows" }, folders.Keys.OrderBy(c => c));
        }

        [Fact]
        public async Task PrintsSettingsWithSqlServerMasked()
        {
            using var server = new Server();
            server.Config["SPFS_DB_MSSQL"] = "Server=127.0.0.1,1;Password=secret";
            server.Start();

            await Server.Until(async () => server.Output.Contains("SPFS_DB_MSSQL"));
            Assert.Contains("\"SPFS_DB_MSSQL\":\"***\"", server.Output);
            Assert.DoesNotContain("secret", server.Output);
        }
    }
}
