/*
 * Fills in missing media attributes on file records from stored ffprobe JSON. RunAsync picks the
 * keys of files that have an IMDb id but lack an audio channel count or a duration, optionally
 * narrowed to one key. It passes each key to UpdateTheFileAttributeAsync on one shared
 * DataContext. That method reads the matching profile from the key-value table and copies
 * subtitle, video size, HEVC/HDR, duration and audio-channel facts onto the record, then saves.
 * GetIndexRuntime reads the same profile shape through FinderServiceX instead of the database.
 */
using bosxixi.Toolkit;
using MoviesFinder;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace spfs
{
    class UpdateTheFileAttributeTask : ITask
    {
        public class FFProbeProfile
        {
            /// <summary>
            /// Root of the ffprobe output as deserialized here; only streams and format are read by
            /// this class.
            /// </summary>
            public class Rootobject
            {
                public Stream[] streams { get; set; }
                public Format format { get; set; }
            }

            public class Format
            {
                /// <summary>
                /// Kept as text and parsed later with the invariant culture, so a value like
                /// "5400.640000" reads the same under any locale.
                /// </summary>
                public string duration { get; set; }
            }

            public class Tags
            {
                public string major_brand { get; set; }
                public string minor_version { get; set; }
                public string compatible_brands { get; set; }
                public DateTime? creation_time { get; set; }
                public string title { get; set; }
                public string encoder { get; set; }
                public string comment { get; set; }
            }

            public class Stream
            {
                public string profile { get; set; }
                public string codec_name { get; set; }
                public string codec_type { get; set; }
                public int width { get; set; }
                public int height { get; set; }
                public string duration { get; set; }
                public StreamTags tags { get; set; }
                /// <summary>
                /// Nullable so that Max over audio streams can yield null when no stream reports
                /// channels.
                /// </summary>
                public int? channels { get; set; }
                public int? bits_per_sample { get; set; }
            }

            public class Disposition
            {
                public int _default { get; set; }
                public int dub { get; set; }
                public int original { get; set; }
                public int comment { get; set; }
                public int lyrics { get; set; }
                public int karaoke { get; set; }
                public int forced { get; set; }
                public int hearing_impaired { get; set; }
                public int visual_impaired { get; set; }
                public int clean_effects { get; set; }
                public int attached_pic { get; set; }
                public int timed_thumbnails { get; set; }
            }

            public class StreamTags
            {
                public string title { get; set; }
                public string language { get; set; }
            }

        }

        /// <summary>
        /// Takes only the first value returned for the key; if the lookup returns null or no
        /// entries, or that entry's Value is null, the result is null.
        /// </summary>
        public static async Task<FFProbeProfile.Rootobject> GetIndexRuntime(string key)
        {
            var values = await FinderServiceX.Create("").GetValuesAsync(key);
            return values?.FirstOrDefault()?.Value?.FromJSONObject<FFProbeProfile.Rootobject>();
        }

        public string TheFileKey { get; set; }

        public async Task RunAsync()
        {
            using var context = new DataContext();
            // Records that already have both an audio channel count and a duration are skipped. A
            // record whose profile has no usable audio channels stays selected and is processed
            // again on later runs.
            var query = context.Files.Where(c => c.IMDbID != null && (c.AudioChannelCount == null || c.DurationSeconds == null));
            if (TheFileKey.IsNotNullOrEmptyString())
            {
                query = query.Where(c => c.Key == TheFileKey);
            }
            // Keys are materialized before the loop, so the query is not still being enumerated
            // while each file is saved.
            var result = query.Select(c => c.Key).ToArray();
            if (!result.IsNullOrCountEqualsZero())
                foreach (var key in result)
                {
                    await UpdateTheFileAttributeAsync(context, key);
                }
        }

        private async Task UpdateTheFileAttributeAsync(DataContext context, string theFileKey)
        {
            var theFile = context.Files.Find(theFileKey);
            // The profile key combines the file's IMDb id with a stable hash of its own key, e.g.
            // "SMF_MediaProfile_{IMDbID}_{hash}".
            var ffProbeData = context.KeyValues.Find($"SMF_MediaProfile_{theFile.IMDbID}_{theFileKey.GetStableHashCode()}");

            if (theFile != null && ffProbeData != null)
            {
                var ffProbeProfile = JsonConvert.DeserializeObject<FFProbeProfile.Rootobject>(ffProbeData.Value);

                var subtitleStreams = ffProbeProfile?.streams?.Where(c => c.codec_type == "subtitle")?.ToList();
                if (!subtitleStreams.IsNullOrCountEqualsZero())
                {
                    theFile.SubtitleCount = subtitleStreams.Count;
                    // Languages and titles are filtered separately. With three subtitle streams
                    // whose languages are "eng", empty and "fre", SubtitleCount is 3 but
                    // SubtitleLanguages is "eng,fre", so list positions need not match streams.
                    var languages = subtitleStreams.Where(c => !string.IsNullOrEmpty(c.tags?.language))?.ToArray();
                    if (languages.Length > 0)
                    {
                        theFile.SubtitleLanguages = string.Join(",", languages.Select(c => c.tags?.language));
                    }
                    var titles = subtitleStreams.Where(c => !string.IsNullOrEmpty(c.tags?.title))?.ToArray();
                    if (titles.Length > 0)
                    {
                        theFile.SubtitleLanguageTitles = string.Join(",", titles.Select(c => c.tags?.title));
                    }
                }

                var videoStreams = ffProbeProfile?.streams?.Where(c => c.codec_type == "video")?.ToList();
                if (!videoStreams.IsNullOrCountEqualsZero())
                {
                    // Width and height are maximized independently and may come from different
                    // video streams.
                    theFile.VideoWidth = videoStreams.Max(c => c.width);
                    theFile.VideoHeight = videoStreams.Max(c => c.height);
                }

                var profileStreams = ffProbeProfile?.streams?.Where(c => !string.IsNullOrEmpty(c.profile))?.ToList();
                if (!profileStreams.IsNullOrCountEqualsZero())
                {
                    // Every stream with a profile is checked, audio included: an HEVC stream of any
                    // profile, or a "main 10" profile, which ignores case.
                    if (profileStreams.Any(x => x.codec_name == "hevc" || x.profile.ToLower() == "main 10"))
                    {
                        theFile.IsHEVC = true;
                    }
                    else
                    {
                        theFile.IsHEVC = false;
                    }
                    // HDR is inferred only from a 10-bit sample depth on a stream that has a
                    // profile.
                    if (profileStreams.Any(x => x.bits_per_sample == 10))
                    {
                        theFile.IsHDR = true;
                    }
                    else
                    {
                        theFile.IsHDR = false;
                    }
                }

                // The container-level duration is tried first; the cast truncates fractions, so
                // "5400.64" gives 5400.
                if (theFile.DurationSeconds == null)
                {
                    var videoDuration = ffProbeProfile?.format?.duration;
                    if (!videoDuration.IsNullOrCountEqualsZero())
                    {
                        var formatDuration = TimeSpan.FromSeconds(double.Parse(videoDuration, CultureInfo.InvariantCulture));
                        theFile.DurationSeconds = (long)formatDuration.TotalSeconds;
                    }
                }
                // Falls back to the longest duration among video streams when the format gave
                // none.
                if (theFile.DurationSeconds == null)
                {
                    var durationStreams = ffProbeProfile?.streams?.Where(c => c.codec_type == "video")?.Where(c => c.duration != null)?.ToList();
                    if (!durationStreams.IsNullOrCountEqualsZero())
                    {
                        var durationSeconds = TimeSpan.FromSeconds(durationStreams.Max(d => double.Parse(d.duration, CultureInfo.InvariantCulture)));
                        theFile.DurationSeconds = (long)durationSeconds.TotalSeconds;
                    }
                }
                var audioStreams = ffProbeProfile?.streams?.Where(c => c.codec_type == "audio")?.ToList();
                if (!audioStreams.IsNullOrCountEqualsZero())
                {
                    // Max over int? skips nulls and returns null when every audio stream lacks
                    // channels.
                    theFile.AudioChannelCount = audioStreams.Max(d => d.channels);
                }

                // One save per file, so files already processed stay saved even if a later key
                // throws.
                await context.SaveChangesAsync();
            }
        }
    }
}
