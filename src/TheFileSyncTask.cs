/*
 * Walks remote storage hosts, matches video files to IMDb entries and records them in a database.
 * SyncItemsAsync takes each (item, host) pair and skips any stamped within the last 48 hours
 * unless Force is set. It hands the rest to ProcessAsync, which descends folders and passes each
 * file path to ProcessFileAsync. ProcessFileAsync looks up an IMDb match, inserts or updates a
 * TheFile row keyed by path and size, and AddOrUpdateEntryAsync records the access URL for that
 * file. All database work goes through the context field, which RunAsync creates and disposes, so
 * these methods are meant to run inside RunAsync.
 */
using bosxixi.Toolkit;
using bosxixi.Toolkit.Db;
using bosxixi.ScorpioPlayer.Core.IMDb;
using Lookup.Services;
using Microsoft.EntityFrameworkCore;
using MoviesFinder;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using bosxixi.Toolkit14;

namespace spfs
{
    partial class TheFileSyncTask : ITask
    {
        /// <summary>
        /// Pairs an id with a time read from the index; JustRunned is true when that time is less
        /// than 48 hours before the local clock now, so a stamp from 47 hours ago counts and one
        /// from 49 hours ago does not.
        /// </summary>
        private class IDTime
        {
            public string Id { get; set; }
            public DateTime Time { get; set; }
            public bool JustRunned { get => (DateTime.Now - Time).TotalHours < 48; }
        }
        public bool IsTv;
        private DataContext context;
        public int ItemsAdded { get; set; }

        public async Task RunAsync()
        {
            Utils.Log("TheFileSyncTask v1.2");
            // The local and the field hold the same DataContext, which is disposed when RunAsync
            // finishes, so ProcessFileAsync and AddOrUpdateEntryAsync only work while this call is
            // running.
            using var context = this.context = new DataContext();
            await SyncGroupAsync();
        }

        public string[] ItemNames { get; set; }
        public bool Force { get; set; }

        private async Task SyncItemsAsync(List<(IInternetItem item, IInternetAccessEntry host)> list)
        {
            var count = 0;
            foreach (var (item, host) in list)
            {
                // index is taken before the increment, so with 4 items the log reads 0/4 0.0%, 1/4
                // 25.0%, 2/4 50.0%, 3/4 75.0% and never reaches 100%.
                var index = count++;
                Utils.Log($"{index}/{list.Count} - {(((double)index / list.Count) * 100).ToString("0.0")}%");
                Utils.Progress(index / (double)list.Count);
                try
                {
                    if (!Force)
                    {
                        var isJustRunned = await IsJustRunnedAsync(item.Identifier);
                        if (isJustRunned)
                        {
                            WriteMessage("IsJustRunned: " + item.Identifier);
                            continue;
                        }
                    }
                    // The item starts a one-element path chain that ProcessAsync extends as it
                    // descends.
                    await ProcessAsync(host, new[] { item });
                    // The stamp is written only after ProcessAsync returns without throwing, so a
                    // failed item is retried on the next run; it is stored as DateTime.ToBinary
                    // text, which GetIndexIDTimeAsync turns back with long.Parse and
                    // DateTime.FromBinary.
                    if (item.Identifier is string id && id.IsNotNullOrEmptyString())
                    {
                        await Utils.SaveIndexAsync("SMF_TheFileSyncTask_" + id, DateTime.Now.ToBinary().ToString());
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one item is logged and the loop moves on to the next item.
                    Utils.Log(ex.Message);
                    Utils.Log(ex.StackTrace);
                }
            }
        }

        private async Task<IDTime[]> GetIndexIDTimeAsync(string id = null)
        {
            var key = "SMF_TheFileSyncTask";
            // Without an id this reads the shared key. With an id it reads the per-item key
            // written in SyncItemsAsync.
            if (id.IsNotNullOrEmptyString()) key = "SMF_TheFileSyncTask_" + id;
            var arr = await FinderServiceX.Create(string.Empty, 0, null).GetValuesAsync(key);
            // Each stored value becomes an IDTime with P2 as its id; a null result from the
            // service gives null rather than an empty array.
            return arr?.Select(c => new IDTime { Id = c.P2, Time = DateTime.FromBinary(long.Parse(c.Value)) }).ToArray();
        }

        private async Task<bool> IsJustRunnedAsync(string id)
        {
            // Only the first entry is checked; no entries or a null array yields false, so the
            // item is processed.
            return (await GetIndexIDTimeAsync(id))?.FirstOrDefault()?.JustRunned == true;
        }

        /// <summary>
        /// items is the chain from the top item down to the current one, so joining their names
        /// gives the remote path.
        /// </summary>
        private async Task ProcessAsync(IInternetAccessEntry host, IInternetItem[] items)
        {
            // If any element of the chain is a file, the chain is treated as a file path whose
            // last element is the file.
            if (items.Any(c => !c.IsFolder))
            {
                await ProcessFileAsync(host, items);
            }
            else
            {
                var path = string.Join("/", items.Select(c => c.name));
                // A null or empty listing ends this branch without doing anything.
                if (await host.InternetService.GetRootAsync(host, "/" + path) is IInternetItem[] arr && !arr.IsNullOrCountEqualsZero())
                {
                    foreach (var item in arr)
                    {
                        if (item.IsFolder)
                        {
                            await ProcessAsync(host, items.Append(item).ToArray());
                        }
                        else if (!item.IsFolder && item.size > 0)
                        {
                            await ProcessFileAsync(host, items.Append(item).ToArray());
                        }
                    }
                }
            }
        }

        private HashSet<string> ProcessId = new HashSet<string>();

        /// <summary>
        /// Returns at once if cancellation was requested; otherwise it only writes its name to the
        /// log.
        /// </summary>
        public async Task LoadHashedSubtitleAsync(System.Threading.CancellationToken stoppingToken)
        {
            if (stoppingToken.IsCancellationRequested) return;
            Utils.Log("LoadHashedSubtitleAsync");
        }

        private async Task ProcessFileAsync(IInternetAccessEntry host, IInternetItem[] items)
        {
            var fileInfo = items.LastOrDefault();
            // Zero-size entries are ignored, as are extensions outside VideoTypes and the .m2ts
            // extension.
            if (fileInfo.size > 0)
            {
                var ext = new FileInfo(fileInfo.name).Extension?.ToLower();
                if (bosxixi.ScorpioPlayer.Core.Extension.VideoTypes.Contains(ext) && ext != ".m2ts")
                {
                    var key = string.Join("/", items.Select(c => c.name));
                    var url = host.InternetService.BuildFileUrl(host, key);
                    // fileKey adds the size to the path, e.g. Movies/A/a.mkv of 5000 bytes gives
                    // Movies/A/a.mkv_5000, so a file replaced with one of a different size gets a
                    // new row.
                    var fileKey = $"{key}_{fileInfo.size}";
                    var now = DateTimeOffset.Now;
                    var fileName = fileInfo.name;
                    var theFile = new TheFile()
                    {
                        Extension = ext,
                        FileName = fileName,
                        Created = fileInfo.createdTime,
                        Size = fileInfo.size,
                        Key = fileKey,
                        Path = key,
                        RecordCreated = now,
                        RecordUpdated = now,
                    };
                    string imdbId = null;
                    var corrected = false;
                    // A stored correction, looked up by a stable hash of fileKey, overrides the
                    // name search: its first value is used as the IMDb id and the file is marked
                    // as not needing verification.
                    if (await Utils.GetIndexAsync($"SMF_CorrectIMDbId_{theFile.Key.GetStringStableHashCode()}") is MoviesFinder.KeyValue[] arr)
                    {
                        imdbId = arr.FirstOrDefault().Value;
                        corrected = true;
                        theFile.RequiredVerify = false;
                    }
                    var iMDb = await IMDbService.TryScorpioSearchAsync(imdbId ?? fileName, imdbId);
                    // When nothing matched and a parent folder exists, the folder name is tried
                    // instead, but only for a file larger than 60% of the parent's size and above
                    // the fixed byte threshold, and not named 0.mkv to 4.mkv; e.g. a
                    // 7,000,000,000-byte file in a 10,000,000,000-byte folder passes the 60% test.
                    if (iMDb == null && items.Length > 1)
                    {
                        var parent = items.SkipLast(1).LastOrDefault();
                        if (fileInfo.size > parent.size * 0.6 && fileInfo.size > 409629778L && fileInfo.name != "0.mkv" && fileInfo.name != "1.mkv" && fileInfo.name != "2.mkv" && fileInfo.name != "3.mkv" && fileInfo.name != "4.mkv")
                        {
                            iMDb = await IMDbService.TryScorpioSearchAsync(parent.name, null);
                        }
                    }

                    // Without both an id and a title, nothing is written for the file.
                    if (iMDb is IMDb match && !string.IsNullOrEmpty(match.imdbID) && !string.IsNullOrEmpty(match.Title))
                    {
                        theFile.IMDbID = match.imdbID;

                        // Season and episode are parsed from the file name only for series, and
                        // each is kept only when it parses as an integer.
                        if (match.Type == "series")
                        {
                            var season = Helper.TVShowSeason(theFile.FileName);
                            if (!string.IsNullOrEmpty(season) && int.TryParse(season, out var seasonInt))
                            {
                                theFile.Season = seasonInt;
                            }
                            var episode = Helper.TVShowEpisode(theFile.FileName);
                            if (!string.IsNullOrEmpty(episode) && int.TryParse(episode, out var episodeInt))
                            {
                                theFile.Episode = episodeInt;
                            }
                        }
                        var file = context.Files.FirstOrDefault(c => c.Key == fileKey);
                        if (file != null)
                        {
                            file.Size = theFile.Size;
                            file.IMDbID = theFile.IMDbID;
                            file.Created = theFile.Created;
                            // A missing season or episode does not clear a value already stored on
                            // the row.
                            if (theFile.Season != null) file.Season = theFile.Season;
                            if (theFile.Episode != null) file.Episode = theFile.Episode;
                            file.RecordUpdated = now;
                            if (corrected) file.RequiredVerify = false;
                            await context.SaveChangesAsync();
                            WriteMessage("Update " + theFile.FileName);
                        }
                        else
                        {
                            context.Files.Add(theFile);
                            await context.SaveChangesAsync();
                            WriteMessage("Add " + theFile.FileName);
                            ItemsAdded++;
                        }
                        // fileKey is passed as the key, so the entry's TheFileKey matches
                        // TheFile.Key.
                        await AddOrUpdateEntryAsync(host, fileInfo, url, fileKey, now, theFile);
                    }
                }
            }
        }

        private async Task AddOrUpdateEntryAsync(IInternetAccessEntry host, IInternetItem lastItem, string url, string key, DateTimeOffset now, TheFile theFile)
        {
            // The entry key adds a stable hash of the URL to fileKey, so the same file reached
            // through different URLs gets separate entries.
            var fileKey = $"{key}_{url.GetStableHashCode()}";
            if (context.FileEntries.FirstOrDefault(c => c.Key == fileKey) is AccessEntry fileEntry)
            {
                // An existing entry is refreshed only if it was last updated over 2 hours ago or
                // its download URL changed; otherwise it is left as is.
                if ((now - fileEntry.RecordUpdated).TotalHours > 2 || fileEntry.Uri != lastItem.downloadUrl)
                {
                    fileEntry.Url = url;
                    fileEntry.Uri = lastItem.downloadUrl;
                    fileEntry.RecordUpdated = now;
                    fileEntry.AccessSourceKey = host.AccessSource.Key;
                    fileEntry.TheFileKey = key;
                    fileEntry.IsActive = true;
                    await context.SaveChangesAsync();
                    WriteMessage("Update Entry " + theFile.FileName);
                }
            }
            else
            {
                var entry = new AccessEntry()
                {
                    Url = url,
                    Uri = lastItem.downloadUrl,
                    RecordUpdated = now,
                    AccessSourceKey = host.AccessSource.Key,
                    TheFileKey = key,
                    IsActive = true,
                    Key = fileKey,
                    Created = now,
                    RecordCreated = now,
                };
                context.FileEntries.Add(entry);
                await context.SaveChangesAsync();
                WriteMessage("Add Entry " + theFile.FileName);
                // UpdateTheFileAttributeTask runs after each new entry is saved, not after updates
                // to existing entries.
                await new UpdateTheFileAttributeTask().RunAsync();
            }
        }

        private void WriteMessage(string message)
        {
            Utils.Log(message);
        }
    }
}
