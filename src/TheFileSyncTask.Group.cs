using bosxixi.ScorpioPlayer.Core;
using Lookup.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace spfs
{
    partial class TheFileSyncTask
    {
        /// <summary>
        /// Hands the root items of this run's folders to SyncItemsAsync: a TV run takes the folders
        /// whose name starts with "tv", a movie run the others.
        /// </summary>
        private async Task SyncGroupAsync()
        {
            var list = new List<(IInternetItem item, IInternetAccessEntry host)>();
            foreach (var folder in EnvConfig.GetFileServerFolders().Where(c => c.Key.StartsWith("tv", StringComparison.OrdinalIgnoreCase) == IsTv))
            {
                // Entries reference the folder's AccessSource row, so it must exist first.
                var source = context.AccessSources.Find(folder.Key);
                if (source == null)
                {
                    var now = DateTimeOffset.Now;
                    source = new AccessSource { Key = folder.Key, ContentSource = ContentSource.FileServer, IsActive = true, Created = now, RecordCreated = now, RecordUpdated = now };
                    context.AccessSources.Add(source);
                    await context.SaveChangesAsync();
                }
                var host = new LocalFolderAccessEntry { Folder = folder.Value, AccessSource = source };
                var items = await host.InternetService.GetRootAsync(host, "/");
                list.AddRange(items.Where(c => ItemNames.IsNullOrCountEqualsZero() || ItemNames.Contains(c.name)).Select(c => (c, (IInternetAccessEntry)host)));
            }
            await SyncItemsAsync(list);
        }
    }
}
