/*
 * Entity for a string key-value pair. Its key, up to 400 characters, is also stored split on
 * underscores across P0 to P9, each up to 100 characters, by DbRepo.SplitValues. Unlike the other
 * entities, its timestamps are nullable.
 */
using bosxixi.Toolkit;
using System;
using System.ComponentModel.DataAnnotations;

namespace spfs
{
    public class KeyValue
    {

        [Key]
        [MaxLength(400)]
        public string Key { get; set; }
        public string Value { get; set; }

        [MaxLength(100)]
        public string P0 { get; set; }
        [MaxLength(100)]
        public string P1 { get; set; }
        [MaxLength(100)]
        public string P2 { get; set; }
        [MaxLength(100)]
        public string P3 { get; set; }
        [MaxLength(100)]
        public string P4 { get; set; }
        [MaxLength(100)]
        public string P5 { get; set; }
        [MaxLength(100)]
        public string P6 { get; set; }
        [MaxLength(100)]
        public string P7 { get; set; }
        [MaxLength(100)]
        public string P8 { get; set; }
        [MaxLength(100)]
        public string P9 { get; set; }
        public DateTimeOffset? RecordUpdated { get; set; }
        public DateTimeOffset? RecordCreated { get; set; }
    }
}
