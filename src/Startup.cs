using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using System.IO;
using System.Text.Json.Serialization;

namespace spfs
{
    public class Startup
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // DataContext picks SQL Server or SQLite itself in OnConfiguring.
            services.AddDbContext<DataContext>();
            // A file's entries point back at the file, so cycles are left out of the JSON.
            services.AddControllers().AddJsonOptions(o => o.JsonSerializerOptions.ReferenceHandler = ReferenceHandler.IgnoreCycles);
            services.AddSignalR();
        }

        public void Configure(IApplicationBuilder app)
        {
            // The code has no migrations, so the schema is created from the model.
            using (var context = new DataContext())
            {
                context.Database.EnsureCreated();
            }
            // Each folder is served at /<name>/..., where the urls the sync stores point.
            foreach (var folder in EnvConfig.GetFileServerFolders())
            {
                app.UseStaticFiles(new StaticFileOptions
                {
                    FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder.Value)),
                    RequestPath = "/" + folder.Key,
                    ServeUnknownFileTypes = true,
                });
            }
            app.UseRouting();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                endpoints.MapHub<LogHub>("/LogHub");
            });
        }
    }
}
