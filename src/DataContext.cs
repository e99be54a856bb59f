/*
 * Defines the Entity Framework Core context over files, access entries, access sources and
 * key-value pairs, plus extension methods that query and write them. A context is built either
 * from injected options or, through the parameterless constructor, from EnvConfig, which must then
 * hold a SQL Server or a SQLite setting. On SQLite every DateTimeOffset property is stored through
 * a binary converter. DbRepo reads files by IMDb id and upserts KeyValue rows, splitting each key
 * on underscores into the P0 to P9 columns before saving.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace spfs
{
    public class DataContext : DbContext
    {
        public static readonly LoggerFactory _myLoggerFactory = new LoggerFactory(new[] { new Microsoft.Extensions.Logging.Debug.DebugLoggerProvider() });

        public DbSet<TheFile> Files { get; set; }
        public DbSet<AccessEntry> FileEntries { get; set; }
        public DbSet<AccessSource> AccessSources { get; set; }
        public DbSet<KeyValue> KeyValues { get; set; }
        public DataContext(DbContextOptions<DataContext> options) : base(options)
        {

        }
        /// <summary>
        /// For SQLite, every DateTimeOffset or DateTimeOffset? property found by reflection on each
        /// entity's CLR type is mapped through DateTimeOffsetToBinaryConverter, which stores it as
        /// a long, since the SQLite provider cannot order or compare DateTimeOffset columns
        /// natively. For example, TheFile's Created, RecordUpdated and RecordCreated all become
        /// integer columns. Other providers keep the default mapping.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder builder)
        {
            base.OnModelCreating(builder);
            if (Database.ProviderName == "Microsoft.EntityFrameworkCore.Sqlite")
                foreach (var entityType in builder.Model.GetEntityTypes())
                {
                    var properties = entityType.ClrType.GetProperties().Where(p => p.PropertyType == typeof(DateTimeOffset)
            || p.PropertyType == typeof(DateTimeOffset?));
                    foreach (var property in properties)
                    {
                        builder.Entity(entityType.Name).Property(property.Name).HasConversion(new DateTimeOffsetToBinaryConverter());
                    }
                }
        }
        /// <summary>
        /// Used where no options are injected, as in LocalPath; OnConfiguring then chooses the
        /// provider from EnvConfig.
        /// </summary>
        public DataContext() { }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Options passed through the other constructor already report IsConfigured, so this
            // branch only runs for contexts that have no provider yet.
            if (!optionsBuilder.IsConfigured)
            {
                var mssqlDb = EnvConfig.GetMSSQLDb();
                // A non-empty SQL Server connection string wins; otherwise SQLite is used, and
                // GetSqliteDb throws if no SQLite path is set either.
                if (mssqlDb != null)
                {
                    optionsBuilder.UseSqlServer(mssqlDb);
                }
                else
                {
                    optionsBuilder.UseSqlite($"Data Source={EnvConfig.GetSqliteDb()}");
                }
            }
        }
    }

    public static class DbRepo
    {
        /// <summary>
        /// Always passes throwError true, so any failure from the lookup or the save reaches the
        /// caller instead of becoming a false result.
        /// </summary>
        public static async Task SetValueAndSaveAsync(this DataContext context, string key, string value)
        {
            await TrySetAsync(context, key, value, throwError: true);
        }
        /// <summary>
        /// The distinct IMDb ids of the stored files: those in ids when it is not empty, else id
        /// with season s and episode e where given; null when there is neither.
        /// </summary>
        public static async Task<List<string>> GetFiles(this DataContext context, string id, string[] ids, int? s, int? e)
        {
            // This branch ignores id, s and e entirely.
            if (ids.IsNotNullOrCountEqualsZero())
            {
                return await context.Files.Where(c => ids.Contains(c.IMDbID)).Select(c => c.IMDbID).Distinct().ToListAsync();
            }
            if (id.IsNullOrEmptyString())
            {
                return null;
            }
            // Every filter narrows the same IMDb id, so the distinct result holds at most one
            // element. For id "tt1", s 2 and e null, it is ["tt1"] if any season 2 file of tt1
            // exists, and empty otherwise.
            var files = context.Files.Where(c => c.IMDbID == id);
            if (s != null) files = files.Where(c => c.Season == s);
            if (e != null) files = files.Where(c => c.Episode == e);
            return await files.Select(c => c.IMDbID).Distinct().ToListAsync();
        }
        public static async Task<List<string>> GetSimpleIMDbIDsAsync(this DataContext context)
        {
            // Returns one entry per id, however many files share it, across movies and episodes
            // alike.
            return await context.Files.Select(c => c.IMDbID).Distinct().ToListAsync();
        }
        public static async Task<List<TheFile>> GetTVShowIndexIncludeImdbIDsAsync(this DataContext context)
        {
            // A non-null Season marks an episode file; whole entities are returned, but Entries is
            // not included.
            return await context.Files.Where(c => c.Season != null).ToListAsync();
        }
        /// <summary>
        /// The stored file with this file's IMDb id, with its Entries so that Url and Uri are
        /// filled; null when there is none.
        /// </summary>
        public static TheFile LocalPath(this TheFile file)
        {
            // The context is disposed when the method returns, which is why Entries is loaded
            // eagerly in the same query.
            using var context = new DataContext();
            return context.Files.Include(c => c.Entries).FirstOrDefault(c => c.IMDbID == file.IMDbID);
        }
        /// <summary>
        /// Inserts or updates one KeyValue row and saves. Find checks entities the context already
        /// tracks before it queries the database. With throwError false, any exception, including
        /// one from SaveChangesAsync, becomes a false result; with true it is rethrown unchanged.
        /// </summary>
        static async Task<bool> TrySetAsync(DataContext con, string key, string value, bool throwError = false)
        {
            try
            {
                var now = NZDateTime.Now;

                var item = con.KeyValues.Find(key);
                if (item != null)
                {
                    item.Value = value;
                    item.RecordUpdated = now;
                    // The key does not change on update, so re-splitting writes the same parts;
                    // SplitValues never clears a column.
                    SplitValues(item);
                }
                else
                {
                    var model = new KeyValue { Key = key, Value = value, RecordCreated = now, RecordUpdated = now };
                    SplitValues(model);
                    con.KeyValues.Add(model);
                }
                await con.SaveChangesAsync();

                return true;
            }
            catch (Exception)
            {
                if (throwError)
                {
                    throw;
                }
                return false;
            }
        }
        /// <summary>
        /// Copies the first ten underscore-separated segments of the key into P0 to P9, skipping
        /// empty segments and ignoring any past the tenth. Example: "show_tt1__3" sets P0 "show"
        /// and P1 "tt1", leaves P2 as it was, and sets P3 "3".
        /// </summary>
        static void SplitValues(KeyValue kv)
        {
            var keys = kv.Key.Split('_');
            for (var i = 0; i < keys.Length; i++)
            {
                if (i == 0 && !string.IsNullOrEmpty(keys[0]))
                {
                    kv.P0 = keys[0];
                }
                if (i == 1 && !string.IsNullOrEmpty(keys[1]))
                {
                    kv.P1 = keys[1];
                }
                if (i == 2 && !string.IsNullOrEmpty(keys[2]))
                {
                    kv.P2 = keys[2];
                }
                if (i == 3 && !string.IsNullOrEmpty(keys[3]))
                {
                    kv.P3 = keys[3];
                }
                if (i == 4 && !string.IsNullOrEmpty(keys[4]))
                {
                    kv.P4 = keys[4];
                }
                if (i == 5 && !string.IsNullOrEmpty(keys[5]))
                {
                    kv.P5 = keys[5];
                }
                if (i == 6 && !string.IsNullOrEmpty(keys[6]))
                {
                    kv.P6 = keys[6];
                }
                if (i == 7 && !string.IsNullOrEmpty(keys[7]))
                {
                    kv.P7 = keys[7];
                }
                if (i == 8 && !string.IsNullOrEmpty(keys[8]))
                {
                    kv.P8 = keys[8];
                }
                if (i == 9 && !string.IsNullOrEmpty(keys[9]))
                {
                    kv.P9 = keys[9];
                }

            }
        }
    }
}
