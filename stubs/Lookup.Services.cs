// Replacement for the outside Lookup.Services library, which no registry serves: the types
// TheFileSyncTask walks a content source with. spfs.LocalFolderService implements them.
using System;
using System.Threading.Tasks;

namespace Lookup.Services
{
    public interface IAccessSource
    {
        string Key { get; }
    }

    public interface IInternetAccessEntry
    {
        IAccessSource AccessSource { get; }
        IInternetService InternetService { get; }
    }

    public interface IInternetService
    {
        Task<IInternetItem[]> GetRootAsync(IInternetAccessEntry host, string path);
        string BuildFileUrl(IInternetAccessEntry host, string path);
    }

    public interface IInternetItem
    {
        string Identifier { get; }
        bool IsFolder { get; }
        string name { get; }
        long size { get; }
        string downloadUrl { get; }
        DateTimeOffset createdTime { get; }
    }
}
