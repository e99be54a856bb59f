// Replacement for the outside core library (content sources, video types and the IMDb title
// search), which no registry serves. The online title search is replaced by a look-up in the
// small title list titles.tsv beside this file (IMDb id, type, title, year).
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace bosxixi.ScorpioPlayer.Core
{
    public enum ContentSource
    {
        FileServer = 3,
    }

    public static class OneDriveService
    {
        public static string Host { get; set; }
    }

    public static class Extension
    {
        public static readonly string[] VideoTypes = { ".mkv", ".mp4", ".avi", ".m2ts", ".ts", ".mov", ".wmv", ".m4v", ".flv", ".webm", ".mpg", ".mpeg" };
    }
}

namespace bosxixi.ScorpioPlayer.Core.IMDb
{
    public class IMDb
    {
        public string imdbID { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// "movie" or "series".
        /// </summary>
        public string Type { get; set; }
    }

    public static class IMDbService
    {
        static readonly IMDb[] titles = ReadTitles();

        static readonly Regex noise = new Regex(@"\b((19|20)\d{2}|S\d{1,2}E\d{1,3}|2160p|1080p|720p|480p|BluRay|WEB-DL|WEBRip|HDTV|x264|x265|HEVC)\b", RegexOptions.IgnoreCase);

        static IMDb[] ReadTitles()
        {
            using var reader = new StreamReader(typeof(IMDbService).Assembly.GetManifestResourceStream("titles.tsv"));
            return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split('\t'))
                .Select(c => new IMDb { imdbID = c[0], Type = c[1], Title = c[2] })
                .ToArray();
        }

        /// <summary>
        /// The title with imdbId when it is given, else the title that the cleaned file or folder
        /// name matches; null when nothing matches.
        /// </summary>
        public static async Task<IMDb> TryScorpioSearchAsync(string query, string imdbId)
        {
            if (!string.IsNullOrEmpty(imdbId))
            {
                return titles.FirstOrDefault(c => c.imdbID == imdbId);
            }
            var name = query;
            var ext = Path.GetExtension(name).ToLower();
            if (Extension.VideoTypes.Contains(ext))
            {
                name = name.Substring(0, name.Length - ext.Length);
            }
            name = name.Replace('.', ' ').Replace('_', ' ');
            var match = noise.Match(name);
            if (match.Success)
            {
                name = name.Substring(0, match.Index);
            }
            name = name.Trim(' ', '-', '(', '[');
            return titles.FirstOrDefault(c => string.Equals(c.Title, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class Helper
    {
        static readonly Regex mark = new Regex(@"\bS(\d{1,2})E(\d{1,3})", RegexOptions.IgnoreCase);

        public static string TVShowSeason(string fileName) => mark.Match(fileName).Groups[1].Value;

        public static string TVShowEpisode(string fileName) => mark.Match(fileName).Groups[2].Value;
    }
}
