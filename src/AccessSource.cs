/*
 * Entity for one source of access entries, keyed by Key, with a Uri, a ContentSource value and an
 * active flag; it implements IAccessSource from Lookup.Services.
 */
using bosxixi.ScorpioPlayer.Core;
using System;
using System.ComponentModel.DataAnnotations;

namespace spfs
{
    public class AccessSource : Lookup.Services.IAccessSource
    {
        [Key]
        [MaxLength(400)]
        public string Key { get; set; }
        public string Uri { get; set; }
        public ContentSource ContentSource { get; set; }
        public bool IsActive { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset RecordUpdated { get; set; }
        public DateTimeOffset RecordCreated { get; set; }
    }
}
