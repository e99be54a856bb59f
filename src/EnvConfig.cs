/*
 * Resolves the application's settings from the static Configs dictionary, which Program fills from
 * a JSON file or a Base64 argument, and falls back to environment variables. Each getter checks
 * Configs first, so Configs must be set before the first read for it to take effect. Required
 * settings throw ArgumentNullException when absent. The SQL Server connection string and the
 * listen address return null instead, so callers can fall back to SQLite or to Kestrel's default
 * binding.
 */
using bosxixi.Toolkit;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace spfs
{
    public static class EnvConfig
    {
        /// <summary>
        /// Replaced wholesale by Program.Main; the getters never write to it, so values read from
        /// the environment are not cached.
        /// </summary>
        public static Dictionary<string, string> Configs = new Dictionary<string, string>();
        public static Dictionary<string, string> GetConfigs()
        {
            if (Configs.IsNotNullOrCountEqualsZero())
            {
                return Configs;
            }

            // The non-generic IDictionary is round-tripped through JSON into a string dictionary,
            // and only keys starting with SPFS are kept; this is redone on every call.
            IDictionary vals = Environment.GetEnvironmentVariables();
            var json = vals.ToJSONString();
            Dictionary<string, string> newConfigs = json.FromJSONObject<Dictionary<string, string>>()
                    .Where(c => c.Key.StartsWith("SPFS"))
                    .ToDictionary(c => c.Key, c => c.Value);

            if (newConfigs.IsNotNullOrCountEqualsZero())
            {
                return newConfigs;
            }
            else
            {
                throw new ArgumentNullException("EnvironmentVariable [SPFS]");
            }
        }

        public static Dictionary<string, string> GetFileServerFolders()
        {
            if (Configs.IsNotNullOrCountEqualsZero())
            {
                // When Configs is set, its matches are returned even if there are none, and
                // nothing is thrown. The prefix is removed from each key, so SPFS_FOLDER_movies
                // maps the name movies to its path.
                return Configs.Where(c => c.Key.StartsWith("SPFS_FOLDER_"))
                    .ToDictionary(c => c.Key.Replace("SPFS_FOLDER_", string.Empty), c => c.Value);
            }
            IDictionary vals = Environment.GetEnvironmentVariables();
            var json = vals.ToJSONString();

            Dictionary<string, string> newFolders = json.FromJSONObject<Dictionary<string, string>>()
                    .Where(c => c.Key.StartsWith("SPFS_FOLDER_"))
                    .ToDictionary(c => c.Key.Replace("SPFS_FOLDER_", string.Empty), c => c.Value);

            if (newFolders.IsNotNullOrCountEqualsZero())
            {
                return newFolders;
            }
            else
            {
                throw new ArgumentNullException("EnvironmentVariable [SPFS_FOLDER_]");
            }
        }

        public static string GetSqliteDb()
        {
            if (Configs.IsNotNullOrCountEqualsZero())
            {
                // A key present in Configs wins even if its value is empty; otherwise the
                // environment variable must be non-empty.
                if (Configs.ContainsKey("SPFS_DB_SQLITE"))
                {
                    return Configs.FirstOrDefault(c => c.Key == "SPFS_DB_SQLITE").Value;
                }
            }

            var envVar = Environment.GetEnvironmentVariable("SPFS_DB_SQLITE");

            if (envVar.IsNotNullOrEmptyString())
            {
                return envVar;
            }
            else
            {
                throw new ArgumentNullException("EnvironmentVariable [SPFS_DB_SQLITE]");
            }
        }

        public static string GetMSSQLDb()
        {
            if (Configs.IsNotNullOrCountEqualsZero())
            {
                if (Configs.ContainsKey("SPFS_DB_MSSQL"))
                {
                    return Configs.FirstOrDefault(c => c.Key == "SPFS_DB_MSSQL").Value;
                }
            }

            var envVar = Environment.GetEnvironmentVariable("SPFS_DB_MSSQL");

            if (envVar.IsNotNullOrEmptyString())
            {
                return envVar;
            }
            else
            {
                // Null here makes DataContext fall back to SQLite.
                return null;
            }
        }

        public static string GetHost()
        {
            if (Configs.IsNotNullOrCountEqualsZero())
            {
                if (Configs.ContainsKey("SPFS_HOST"))
                {
                    return Configs.FirstOrDefault(c => c.Key == "SPFS_HOST").Value;
                }
            }

            var envVar = Environment.GetEnvironmentVariable("SPFS_HOST");

            if (envVar.IsNotNullOrEmptyString())
            {
                return envVar;
            }
            else
            {
                throw new ArgumentNullException("EnvironmentVariable [SPFS_HOST]");
            }
        }

        public static string GetListenIPPort()
        {
            if (Configs.IsNotNullOrCountEqualsZero())
            {
                if (Configs.ContainsKey("SPFS_IPPORT"))
                {
                    return Configs.FirstOrDefault(c => c.Key == "SPFS_IPPORT").Value;
                }
            }

            var envVar = Environment.GetEnvironmentVariable("SPFS_IPPORT");

            if (envVar.IsNotNullOrEmptyString())
            {
                return envVar;
            }
            else
            {
                return null;

            }
        }

    }
}
