/*
 * Serves HTTP endpoints over the KeyValues table of the injected DataContext: a lookup that splits
 * a key on underscores and filters the segment columns P0 to P9 plus a Key prefix, a prefix
 * delete, a set, and a purge that checks download-task entries against Files. All actions work
 * through the one context field, query through EF Core and persist with SaveChangesAsync. Purge
 * reads and writes the status strings "0", "1" and "2" held in Value.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Norsavan.DotNet.Toolkit;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

using Newtonsoft.Json;

namespace spfs.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class KeyValueController : ControllerBase
    {
        private readonly DataContext context;

        public KeyValueController(DataContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// 尝试匹配_分割的key
        /// </summary>
        /// <param name="k"></param>
        /// <returns></returns>
        [HttpGet("StartsWith")]
        public async Task<IActionResult> Get(string k)
        {
            try
            {
                // A null k throws here and is rethrown. For "a_b_c" the segments are "a", "b",
                // "c", so the loop adds P0 == "a", P1 == "b" and P2 == "c".
                var ks = k.Split('_');

                // 进行操作
                IQueryable<KeyValue> query = context.KeyValues.AsQueryable();
                // Each segment index gets its own column filter, and empty segments add none, so
                // "a__c" filters only P0 and P2. Segments from the eleventh on add no column
                // filter.
                for (int i=0; i<ks.Length; i++)
                {
                    if (i == 0 && !string.IsNullOrEmpty(ks[0]))
                    {
                        query = query.Where(c=>c.P0==ks[0]);
                    }
                    if (i == 1 && !string.IsNullOrEmpty(ks[1]))
                    {
                        query = query.Where(c=>c.P1==ks[1]);
                    }
                    if (i == 2 && !string.IsNullOrEmpty(ks[2]))
                    {
                        query = query.Where(c=>c.P2==ks[2]);
                    }
                    if (i == 3 && !string.IsNullOrEmpty(ks[3]))
                    {
                        query = query.Where(c=>c.P3 == ks[3]);
                    }
                    if (i == 4 && !string.IsNullOrEmpty(ks[4]))
                    {
                        query = query.Where(c => c.P4 == ks[4]);
                    }
                    if (i == 5 && !string.IsNullOrEmpty(ks[5]))
                    {
                        query = query.Where(c => c.P5 == ks[5]);
                    }
                    if (i == 6 && !string.IsNullOrEmpty(ks[6]))
                    {
                        query = query.Where(c => c.P6 == ks[6]);
                    }
                    if (i == 7 && !string.IsNullOrEmpty(ks[7]))
                    {
                        query = query.Where(c => c.P7 == ks[7]);
                    }
                    if (i == 8 && !string.IsNullOrEmpty(ks[8]))
                    {
                        query = query.Where(c => c.P8 == ks[8]);
                    }
                    if (i == 9 && !string.IsNullOrEmpty(ks[9]))
                    {
                        query = query.Where(c => c.P9 == ks[9]);
                    }
                }
                // The prefix test uses the whole k, so even segments skipped above still constrain
                // the match; "a__c" still requires Key to start with "a__c".
                query = query.Where(c => c.Key.StartsWith(k));
                var value = await query.ToListAsync();
                // An empty match yields 404 rather than an empty list.
                if (value.Any())
                {
                    return Ok(value);
                }
                else
                {
                    return NotFound();
                }
            }
            catch (Exception)
            {
                // The bare throw rethrows with the original stack, so the catch changes nothing
                // about the error.
                throw;
            }
        }


        /// <summary>
        /// 尝试匹配_分割的key
        /// </summary>
        /// <param name="k"></param>
        /// <returns></returns>
        [HttpDelete("StartsWith")]
        public async Task<IActionResult> Delete(string k)
        {
            try
            {
                // Only keys with at least three segments delete anything; "a_b" splits into two
                // parts and returns 200 without touching the table.
                var ks = k.Split('_');
                // ID删除
                if (ks.Length>2)
                {
                    var value = await context.KeyValues.Where(c => c.Key.StartsWith(k)).ToListAsync();
                    if (value.Any())
                    {
                        // 删除
                        context.KeyValues.RemoveRange(value);
                        await context.SaveChangesAsync();
                    }                    
                }
                // 200 is returned whether or not any rows were removed.
                return Ok();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 同Post请求，只是方便Axios调用
        /// </summary>
        /// <param name="body"></param>
        /// <returns></returns>
        [HttpPost("Set")]
        public async Task<IActionResult> Set([FromBody] KeyValue body)
        {
            try
            {
                // Only Key and Value of the posted body are passed on; its other columns are not
                // used here.
                await DbRepo.SetValueAndSaveAsync(context, body.Key, body.Value);
                return Ok();
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// 根据Action处理下载任务
        /// </summary>
        /// <returns></returns>
        [HttpGet("Purge")]
        public async Task<IActionResult> PurgeDownloadTask(string action)
        {
            try
            {
                // P1 marks download tasks and P2 holds the id compared against Files.IMDbID below.
                var kvs = await context.KeyValues.Where(c => c.P1 == "DownloadTasks").ToListAsync();
                // 统计数量
                var NotComplatedCount = kvs.Count(x => x.Value == "0");
                // These counts are taken before the status update, so the response reports the
                // state prior to this call.
                var ExistCount = kvs.Count(x => x.Value == "1");
                var DeletedCount = kvs.Count(x => x.Value == "2");
                // 更新任务状态
                if (action.Contains("1"))
                {
                    // With action "1" found files set Value to "1"; with "12" missing files also
                    // become "2"; with only "2" the outer check fails and nothing changes. A null
                    // action throws.
                    foreach (var item in kvs)
                    {
                        // This runs one synchronous query per task entry.
                        var file = context.Files.FirstOrDefault(c => c.IMDbID == item.P2);
                        if (file != null)
                        {
                            item.Value = "1";
                        }
                        else
                        {
                            if (action.Contains("2"))
                            {
                                // 标记为删除状态
                                item.Value = "2";
                            }
                        }
                    }
                }
                // Saves whatever statuses changed above; with no changes this commits nothing.
                await context.SaveChangesAsync();
                return Ok(new { NotComplatedCount, ExistCount , DeletedCount});
            }
            catch (Exception)
            {
                throw;
            }
        }

    }
}
