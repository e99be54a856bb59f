using Lookup.Services;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace spfs
{
    /// <summary>
    /// One configured folder as the sync walks it: its AccessSource row, whose Key is the folder's
    /// name, and the service that lists it.
    /// </summary>
    public class LocalFolderAccessEntry : IInternetAccessEntry
    {
        public string Folder { get; set; }
        public IAccessSource AccessSource { get; set; }
        public IInternetService InternetService { get; } = new LocalFolderService();
    }

    public class LocalFolderItem : IInternetItem
    {
        public string Identifier { get; set; }
        public bool IsFolder { get; set; }
        public string name { get; set; }
        public long size { get; set; }
        public string downloadUrl { get; set; }
        public DateTimeOffset createdTime { get; set; }
    }

    /// <summary>
    /// Lists a folder on disk; Startup serves its files at /&lt;folder name&gt;/&lt;path&gt;.
    /// </summary>
    public class LocalFolderService : IInternetService
    {
        public async Task<IInternetItem[]> GetRootAsync(IInternetAccessEntry host, string path)
        {
            var folder = ((LocalFolderAccessEntry)host).Folder;
            var directory = new DirectoryInfo(Path.Combine(folder, path.Trim('/')));
            return directory.EnumerateFileSystemInfos().Select(info =>
            {
                var itemPath = (path.Trim('/') + "/" + info.Name).TrimStart('/');
                return new LocalFolderItem
                {
                    // The hash has no '_', so the identifier stays one segment of a key.
                    Identifier = $"{host.AccessSource.Key}/{itemPath}".GetStringStableHashCode(),
                    IsFolder = info is DirectoryInfo,
                    name = info.Name,
                    // A folder's size is the total of the files below it.
                    size = info is FileInfo file ? file.Length : ((DirectoryInfo)info).EnumerateFiles("*", SearchOption.AllDirectories).Sum(c => c.Length),
                    downloadUrl = BuildFileUrl(host, itemPath),
                    createdTime = info.CreationTime,
                };
            }).ToArray<IInternetItem>();
        }

        public string BuildFileUrl(IInternetAccessEntry host, string path)
        {
            var segments = path.Trim('/').Split('/').Prepend(host.AccessSource.Key).Select(Uri.EscapeDataString);
            return EnvConfig.GetHost() + "/" + string.Join("/", segments);
        }
    }
}
