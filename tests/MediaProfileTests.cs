/*
 * Checks that JSON media profiles stored under SMF_MediaProfile keys fill a file's attributes on a
 * later sync run. Two movies are synced first, then profiles are set for them. A third file then
 * gives a second run something to store, and that run is expected to fill duration, audio, video
 * and subtitle fields of the earlier files.
 */
using bosxixi.Toolkit;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace spfs.Tests
{
    public class MediaProfileTests
    {
        [Fact]
        public async Task StoredProfilesFillAttributesWhenALaterSyncAddsAnEntry()
        {
            using var server = await new Server().StartAsync();
            server.AddFile("movies/Inception.mkv", 1000);
            server.AddFile("movies/The.Matrix.1999.mkv", 1000);
            await server.Http.GetStringAsync(server.Url + "/api/Task");
            // Both movies are stored without a duration, so GetFilesDurationEmpty lists two.
            await server.WaitSyncedAsync(2);
            Assert.Equal(2, (await server.GetJson<TheFile[]>("api/Finder/GetFilesDurationEmpty")).Length);

            // The key is SMF_MediaProfile_, the IMDb id, '_' and the stable hash of name_size,
            // here the file name and its 1000-byte size. The duration 8880.5 is expected back as
            // 8880 whole seconds, and the 10-bit hevc stream as IsHEVC and IsHDR both true.
            await server.Set("SMF_MediaProfile_tt1375666_" + "Inception.mkv_1000".GetStableHashCode(), @"{""format"":{""duration"":""8880.5""},""streams"":[
                {""codec_name"":""hevc"",""codec_type"":""video"",""profile"":""Main"",""width"":1920,""height"":800,""bits_per_sample"":10},
                {""codec_type"":""audio"",""profile"":""LC"",""channels"":6},
                {""codec_type"":""subtitle"",""tags"":{""language"":""eng"",""title"":""English""}},
                {""codec_type"":""subtitle"",""tags"":{""language"":""fre""}}]}");
            // Without a format the longest video stream's duration is taken.
            await server.Set("SMF_MediaProfile_tt0133093_" + "The.Matrix.1999.mkv_1000".GetStableHashCode(), @"{""streams"":[
                {""codec_type"":""video"",""profile"":""High"",""width"":1280,""height"":720,""duration"":""8160.2""},
                {""codec_type"":""video"",""width"":640,""height"":360,""duration"":""8170.9""},
                {""codec_type"":""audio"",""channels"":2}]}");
            // A new file in the other folder is a third root item, so waiting for three saved run
            // times marks the end of the second run.
            server.AddFile("tvshows/Friends.S01E01.mkv", 1000);
            await server.Http.GetStringAsync(server.Url + "/api/Task");
            await server.WaitSyncedAsync(3);

            var inception = Assert.Single(await server.GetJson<TheFile[]>("api/Finder/GetFiles?id=tt1375666"));
            Assert.Equal((8880L, 6, 1920, 800), (inception.DurationSeconds, inception.AudioChannelCount, inception.VideoWidth, inception.VideoHeight));
            Assert.Equal((2, "eng,fre", "English", true, true), (inception.SubtitleCount, inception.SubtitleLanguages, inception.SubtitleLanguageTitles, inception.IsHEVC, inception.IsHDR));
            var matrix = Assert.Single(await server.GetJson<TheFile[]>("api/Finder/GetFiles?id=tt0133093"));
            // The duration 8170 comes from the longer 640x360 stream, while width and height are
            // those of the first video stream, 1280x720. With no hevc codec, both flags stay
            // false.
            Assert.Equal((8170L, 2, 1280, 720, false, false), (matrix.DurationSeconds, matrix.AudioChannelCount, matrix.VideoWidth, matrix.VideoHeight, matrix.IsHEVC, matrix.IsHDR));
            // The file with no profile stays as it was.
            Assert.Equal("tt0108778", Assert.Single(await server.GetJson<TheFile[]>("api/Finder/GetFilesDurationEmpty")).IMDbID);
        }
    }
}
