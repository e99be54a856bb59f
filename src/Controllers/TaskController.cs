/*
 * Exposes a GET endpoint that starts a movie sync and then a TV sync against the configured host.
 * It first checks that the host's version endpoint answers. A static AutoResetEvent keeps runs
 * from overlapping across requests. The handler takes the event, and it is released on early
 * failures or when the background work ends. Progress messages from Utils are broadcast to all
 * SignalR clients of LogHub.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using bosxixi.ScorpioPlayer.Core;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using MoviesFinder;
using Newtonsoft.Json;
using spfs.Controllers;

namespace spfs.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class TaskController : ControllerBase
    {
        private readonly ILogger<TaskController> _logger;
        private readonly IHubContext<LogHub> _hub;

        public TaskController(ILogger<TaskController> logger, IHubContext<LogHub> hub)
        {
            _logger = logger;
            _hub = hub;
        }

        /// <summary>
        /// Static and initially signaled, so all requests share it; each successful WaitOne resets
        /// it, admitting one run until Set is called.
        /// </summary>
        private static AutoResetEvent locker = new AutoResetEvent(true);

        [HttpGet]
        public async Task<IActionResult> Get()
        {
            try
            {
                // Waits at most one second; while another run holds the event the caller gets 400
                // instead of a second sync.
                if (!locker.WaitOne(1000))
                {
                    return BadRequest();
                }

                var host = EnvConfig.GetHost();
                var response = await (host + @"/api/Version").GetUrlStringAsync();
                // An empty reply from the host's version endpoint means it is unreachable; the lock
                // is released so that a later call can try again.
                if (response.IsNullOrEmptyString())
                {
                    locker.Set();
                    return BadRequest($"unable to reach host: {host}, make port is redirected");
                }

                // Both services read these static hosts, so they are set before the background
                // work starts.
                OneDriveService.Host = host;
                FinderServiceX.Host = host;

                // Not awaited, so the response returns at once; the continuation releases the
                // event whether the work finished or faulted.
                Task.Run(async () =>
                {
                    Utils.LogAction = async m =>
                    {
                        await _hub.Clients.All.SendAsync("ReceiveMessage", "Utils", m);
                    };

                    // Movies run first; an exception here skips the TV run.
                    var movieTask = new TheFileSyncTask() { IsTv = false };
                    await movieTask.RunAsync();

                    var tvTask = new TheFileSyncTask() { IsTv = true };
                    await tvTask.RunAsync();

                }).ContinueWith(t =>
                {
                    if (t.IsFaulted) _logger.LogError(t.Exception, "sync failed");
                    locker.Set();
                });

                return Ok(new
                {
                    host,
                    spfs = response
                });
            }
            catch (Exception e)
            {
                // Failures before the background work is launched release the event here.
                locker.Set();
                return BadRequest(e.Message);
            }
        }
    }
}
