/*
 * Entity for one stored media file, keyed by Key and tied to an IMDb id. Season and Episode are
 * set for TV episodes, alongside optional media details such as resolution, HDR, codec, audio and
 * subtitles. Url and Uri are not stored columns: they read the first loaded AccessEntry and are
 * null when Entries is null or empty.
 */
using bosxixi.Toolkit;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace spfs
{
    public class TheFile
    {

        [Key]
        [MaxLength(400)]
        public string Key { get; set; }

        [MaxLength(100)]
        public string IMDbID { get; set; } = null;

        [MaxLength(400)]
        public string ParentKey { get; set; } = null;

        [MaxLength(400)]
        public string FileName { get; set; } = null;

        /// <summary>
        /// Which entry counts as first depends on the order in which Entries was loaded.
        /// </summary>
        [NotMapped]
        public string Url => Entries?.FirstOrDefault()?.Url;

        [NotMapped]
        public string Uri => Entries?.FirstOrDefault()?.Uri;

        public virtual List<AccessEntry> Entries { get; set; } = null;

        public string Path { get; set; } = null;


        public long Size { get; set; } = 0;

        /// <summary>
        /// DbRepo treats a non-null Season as marking an episode file.
        /// </summary>
        public int? Season { get; set; } = null;

        public long? DurationSeconds { get; set; } = null;

        public int? Episode { get; set; } = null;

        public bool? IsHDR { get; set; } = null;

        public bool? IsHEVC { get; set; } = null;


        public bool? RequiredVerify { get; set; } = null;

        public bool? IsDolbyAtmos { get; set; } = null;

        public int? SubtitleCount { get; set; } = null;

        public string SubtitleLanguages { get; set; } = null;
        public string SubtitleLanguageTitles { get; set; } = null;

        public int? AudioChannelCount { get; set; } = null;

        public int? VideoWidth { get; set; } = null;

        public int? VideoHeight { get; set; } = null;

        [MaxLength(50)]
        public string Extension { get; set; } = null;

        public DateTimeOffset Created { get; set; }

        public DateTimeOffset RecordUpdated { get; set; }

        public DateTimeOffset RecordCreated { get; set; }

    }
}
