/*
 * Starts the web host. It loads settings into EnvConfig.Configs from the first argument and prints
 * them with the SQL Server connection string masked. It then builds the host with Startup and
 * binds Kestrel to SPFS_IPPORT when that is set.
 */
using bosxixi.Toolkit;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace spfs
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            if (Debugger.IsAttached)
            {
                args = new[] { "d:/config.json" };
            }
            // The argument is read as a JSON file path if such a file exists, and otherwise as
            // Base64-encoded JSON; without arguments the environment is used.
            if (args != null && args.Length > 0)
            {
                if (File.Exists(args[0]))
                {
                    EnvConfig.Configs = File.ReadAllText(args[0]).FromJSONObject<Dictionary<string, string>>();
                }
                else
                {
                    EnvConfig.Configs = args[0].FromBase64().FromJSONObject<Dictionary<string, string>>();
                }
            }
            // Throws when no SPFS setting exists, which stops startup before the host is built.
            var configs = EnvConfig.GetConfigs();
            Console.WriteLine(configs.ToDictionary(c => c.Key, c => c.Key == "SPFS_DB_MSSQL" ? "***" : c.Value).ToJSONString());

            CreateHostBuilder(args).Build().Run();

        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
           .ConfigureWebHostDefaults(webBuilder =>
           {
               var listeningOnIpPort = EnvConfig.GetListenIPPort();
               var details = listeningOnIpPort?.Split(":");

               if (details.IsNotNullOrCountEqualsZero())
               {
                   var ip = details[0].Split('.');
                   var port = details[1];

                   webBuilder.UseStartup<Startup>().UseKestrel(c =>
                   {
                       c.Listen(new IPAddress(new[] {
                        byte.Parse(ip[0]),byte.Parse(ip[1]), byte.Parse(ip[2]), byte.Parse(ip[3])
                        }),int.Parse(port));
                   });
               }
               else
               {
                   webBuilder.UseStartup<Startup>();
               }
           });
    }
}
