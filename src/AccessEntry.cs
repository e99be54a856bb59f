/*
 * Entity that links one TheFile to one AccessSource and carries its own Uri and Url. TheFileKey
 * and AccessSourceKey hold the foreign keys behind the two navigation properties. TheFile.Url and
 * Uri read the first such entry.
 */
using bosxixi.ScorpioPlayer.Core;
using System;
using System.ComponentModel.DataAnnotations;

namespace spfs
{
    public class AccessEntry
    {
        [Key]
        [MaxLength(400)]
        public string Key { get; set; }
        public string Uri { get; set; }
        public string Url { get; set; }
        [MaxLength(400)]
        public string TheFileKey { get; set; }
        public virtual TheFile TheFile { get; set; }
        [MaxLength(400)]
        public string AccessSourceKey { get; set; }
        public virtual AccessSource AccessSource { get; set; }
        public bool IsActive { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset RecordUpdated { get; set; }
        public DateTimeOffset RecordCreated { get; set; }
    }
}
